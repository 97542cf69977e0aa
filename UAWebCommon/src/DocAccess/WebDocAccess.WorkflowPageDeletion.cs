/*
 * Decides whether the current user may delete one page of the document set by Authorize. The page
 * must belong to that document and its file must have been created by the user. It must also be
 * newer than the last workflow history entry of the listed process types, which is read from the
 * first configured approval server. The answer and any error travel in a BoolResult, and every
 * exception becomes an error result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using Uniarchiv;
using Uniarchiv.ApproveService;
using Uniarchiv.UACommonDlg.WorkflowDlg;
using Uniarchiv.UACommonUD;
using UAManagement;
using UAManagement.Capture;
using UAManagement.Context;
using UAManagement.Server;
using UAWebCommon.Helpers;

namespace UAWebCommon.DocAccess
{
    public partial class WebDocAccess
    {
        /// <summary>
        /// Result starts as true and each failed condition sets it to false. A plain refusal leaves
        /// Error null, while missing pages, a page of another document, approval server problems or
        /// exceptions fill Error. _DocUID and _Kuerzel must already be set by Authorize.
        /// </summary>
        public BoolResult CheckWfPageIsDeletableByUser(string sPageID)
        {
            var context = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            var result = new BoolResult();
                try
                {
                    result.Result = true;
                    result.Error = null;
                    using (OdbcConnection conn_ud = new OdbcConnection(context.ConContext.ConnStrUD))
                    {
                        conn_ud.Open();
                        // The document's page ids are read from the database so the requested page
                        // id can be matched against them. An id from another document falls into
                        // the error branch below.
                        var pageIDs = Document.GetPageIDs(_DocUID, conn_ud);

                        if (pageIDs != null && pageIDs.Length > 0)
                        {
                            var pageId = pageIDs.Where(sSingleID => sSingleID == sPageID).FirstOrDefault();
                            if (!string.IsNullOrWhiteSpace(pageId))
                            {
                                var page = CPage.GetFromId(context, pageId);
                                if(page != null)
                                {
                                    // Only the user recorded as ERSTELLER of the page file passes.
                                    // Any other user gets false with no error.
                                    if (page.DocFile.Data.ERSTELLER == _Kuerzel)
                                    {
                                        IApproveService wfService;
                                        String sError;
                                        var approveServers = Server.GetAllByType(WCFServerType.WCF_Approve_Server, conn_ud);
                                        if (approveServers.Count == 0)
                                        {
                                            result.Result = false;
                                            result.Error = new CManageError("Es ist kein Freigabe-Server eingerichtet!");
                                            return result;
                                        }
                                        // Only the first approval server in the list is used. A
                                        // non-empty error text from the connection ends the check
                                        // with that text as Error.
                                        wfService = WorkflowManager.GetApproveService(approveServers[0], out sError);
                                        if (!string.IsNullOrWhiteSpace(sError))
                                        {
                                            result.Result = false;
                                            result.Error = new CManageError(sError);
                                            return result;
                                        }

                                        // Only history entries of these process types count when
                                        // the last workflow step is looked up.
                                        var allowedProcessTypes = new List<WorkflowProcessType>();
                                        allowedProcessTypes.Add(WorkflowProcessType.WF_PROCESS_CREATE);
                                        allowedProcessTypes.Add(WorkflowProcessType.WF_PROCESS_UPDATE);
                                        allowedProcessTypes.Add(WorkflowProcessType.WF_PROCESS_PAGE_CREATE_NEW);
                                        allowedProcessTypes.Add(WorkflowProcessType.WF_PROCESS_REBOOT_WORK_IN_PROGRESS);
                                        allowedProcessTypes.Add(WorkflowProcessType.WF_PROCESS_PAGES_DELETE);



                                        try
                                        {
                                            CWFHistoryEntry lastHistoryEntry = wfService.GetLastWFHistoryEntryFromDocId(_DocUID, allowedProcessTypes.ToArray());
                                            // The GUID EMPTY_HISTORY_ENTRIES marks that no
                                            // matching history entry was found, and the result is
                                            // then false.
                                            if (lastHistoryEntry.GUID == "EMPTY_HISTORY_ENTRIES")
                                            {
                                                result.Result = false;
                                                result.Error = null;
                                            }

                                            // A page created at or before the last matching
                                            // workflow step is refused. For example, a page
                                            // created at 10:00 with the last step at 10:05 gives
                                            // false, while one created at 10:06 keeps true.
                                            if (page.DocFile.Data.ERSTELLT <= lastHistoryEntry.TIME_STAMP)
                                            {
                                                result.Result = false;
                                                result.Error = null;
                                            }
                                        }
                                        finally
                                        {
                                            // Disconnect runs in finally so the approval service
                                            // connection is released even when the history lookup
                                            // throws.
                                            WorkflowManager.Disconnect(wfService);
                                        }

                                    }
                                    else
                                    {
                                        result.Result = false;
                                        result.Error = null;
                                    }
                                }
                            }
                            else
                            {
                                result.Result = false;
                                result.Error = new CManageError("Die übergebene Seite ist nicht Teil des Dokuments!");
                            }
                        }
                        else
                        {
                            result.Result = false;
                            result.Error = new CManageError("Für das Dokument konnten datenbankseitig keine Seiten gefunden werden!");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The full exception text, stack trace included, is stored as the error
                    // message.
                    result.Result = false;
                    result.Error = new CManageError(ex.ToString());
                }
                return result;
        }
    }
}
