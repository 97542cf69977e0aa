/*
 * Records a Vorgang entry for a capture stack. It first groups the request's documents in a
 * folder, then writes one SysDmsInfo2 row describing the folder, the stack's client data and a
 * summary of each document's booking index. IS_FOLDER decides whether a new folder is created or
 * an existing one is reused, and FIX equal to "1" selects the VBO folder type and locks the
 * documents. All database steps share one ODBC connection, and both a failed write and any
 * exception end in HTTP 500.
 */
using System;
using System.Web.Http;
using System.Data.Odbc;
using System.Web;
using UAWebCommon;
using UAManagement;
using UAManagement.Capture;
using UAManagement.Vorgang;
using UAWebCommon.Models.RequestInfos;
using UAWebCommon.Models;
using UAWebCommon.Helpers;
using System.Runtime.InteropServices;
using System.Security.Claims;
using UAManagement.Context;

namespace UAWebManagementService.Controller
{
    [RoutePrefix("api/man/vorgang")]
    [Authorize(Roles = "members")]
    public class VorgangsController : ApiController
    {
        #region public API
        [HttpPost]
        [Route("writevorgangentry")]
        public IHttpActionResult WriteVorgangEntry(string sStackID, CreateVorgangRequestInfo vorgangRequestInfo)
        {

            ObservableResult<bool> retVal = new ObservableResult<bool>(true);
            try
            {
                CBaseSystemContext cbsc = GlobalSettings.GetGlobalSettings().BaseSystemContext;
                using (OdbcConnection odbcCon = new OdbcConnection(cbsc.ConContext.ConnStrUD))
                {
                    odbcCon.Open();

                    #region Daten füllen
                    UAManagement.Vorgang.SysDmsInfo2Info newEntryData = new UAManagement.Vorgang.SysDmsInfo2Info();
                    FolderInfo vorgangFolder;
                    // There are four cases: a new folder (IS_FOLDER false) or the existing
                    // FOLDER_ID folder (true), each with FIX "1" or any other value.
                    if (!vorgangRequestInfo.IS_FOLDER)
                    {
                        if (vorgangRequestInfo.FIX == "1")
                        {
                            // The new folder is named after BETREFF and owned by the signed-in
                            // user. With FIX "1", every listed document is marked read-only with
                            // STAT_GESP 1, and the object returned by Document.Modify is the one
                            // moved into the folder.
                            vorgangFolder = Folder.Create(vorgangRequestInfo.BETREFF, this.User.Identity.Name, FolderTypes.CAPTURE_ORDNER_SAMMLUNGVBO, "", "", "", "", odbcCon);
                            foreach (string doc_id in vorgangRequestInfo.DOC_UIDS)
                            {
                                CDocumentData currDoc = Document.GetById(doc_id, odbcCon);
                                currDoc.READ_ONLY = true;
                                currDoc.STAT_GESP = 1;
                                Document.Move(Document.Modify(currDoc, odbcCon), vorgangFolder.ID, odbcCon);
                            }
                        }
                        else
                        {
                            // Without FIX, the documents are moved unchanged into the new
                            // collection folder.
                            vorgangFolder = Folder.Create(vorgangRequestInfo.BETREFF, this.User.Identity.Name, FolderTypes.CAPTURE_ORDNER_SAMMLUNG, "", "", "", "", odbcCon);

                            foreach (string doc_id in vorgangRequestInfo.DOC_UIDS)
                            {
                                Document.Move(Document.GetById(doc_id, odbcCon), vorgangFolder.ID, odbcCon);
                            }

                        }

                    }
                    else
                    {
                        if (vorgangRequestInfo.FIX == "1")
                        {
                            // The existing folder is renamed to BETREFF and retyped before its
                            // documents are locked. The documents are only modified in place here,
                            // not moved.
                            vorgangFolder = Folder.GetById(vorgangRequestInfo.FOLDER_ID, odbcCon);
                            vorgangFolder.NAME = vorgangRequestInfo.BETREFF;
                            vorgangFolder.FolderType = (int)FolderTypes.CAPTURE_ORDNER_SAMMLUNGVBO;
                            Folder.Modify(vorgangFolder, odbcCon);
                            foreach (string doc_id in vorgangRequestInfo.DOC_UIDS)
                            {
                                CDocumentData currDoc = Document.GetById(doc_id, odbcCon);
                                currDoc.READ_ONLY = true;
                                currDoc.STAT_GESP = 1;
                                Document.Modify(currDoc, odbcCon);
                            }

                            // Both existing-folder cases finish by moving the folder with an empty
                            // target argument, after its new name and type have been saved.
                            Folder.Move(vorgangFolder, "", odbcCon);
                        }
                        else
                        {
                            vorgangFolder = Folder.GetById(vorgangRequestInfo.FOLDER_ID, odbcCon);
                            vorgangFolder.NAME = vorgangRequestInfo.BETREFF;
                            vorgangFolder.FolderType = (int)FolderTypes.CAPTURE_ORDNER_SAMMLUNG;
                            Folder.Modify(vorgangFolder, odbcCon);
                            Folder.Move(vorgangFolder, "", odbcCon);
                        }


                    }
                    // The stack supplies ARO and the company, office and client numbers. The
                    // client name is then looked up using the Fibu setting from the connection
                    // context.
                    StapelInfo stapelInfo = Stapel.GetById(sStackID, odbcCon);


                    // U_ID is a new GUID in "N" format, which gives 32 hex digits without hyphens,
                    // uppercased.
                    newEntryData.U_ID = Guid.NewGuid().ToString("N").ToUpper();
                    newEntryData.ARO = stapelInfo.ARO;
                    newEntryData.FOLDER_ID = vorgangFolder.ID;
                    newEntryData.AN = vorgangRequestInfo.AN;
                    newEntryData.ART = 0;
                    newEntryData.BETREFF = vorgangRequestInfo.BETREFF;
                    newEntryData.EMPFAENGER_ART = vorgangRequestInfo.EMPFAENGERART;
                    newEntryData.ERSTELLER = vorgangRequestInfo.ERSTELLER;
                    DateTime erstellt = DateTime.MinValue;
                    // TryParse sets DateTime.MinValue when a date string cannot be parsed, so such
                    // ERSTELLT and FAELLIG values are stored as MinValue.
                    DateTime.TryParse(vorgangRequestInfo.ERSTELLT, out erstellt);
                    newEntryData.ERSTELLT = erstellt;
                    DateTime faellig = DateTime.MinValue;
                    DateTime.TryParse(vorgangRequestInfo.FAELLIG, out faellig);
                    newEntryData.FAELLIG = faellig;
                    newEntryData.LETZTE_AENDERUNG = DateTime.Now;
                    newEntryData.FIX = vorgangRequestInfo.FIX;
                    newEntryData.VERLAUF = "";
                    newEntryData.VERSION = 0;
                    newEntryData.WICHTIGKEIT = 0;
                    newEntryData.ANSICHT = "0";
                    newEntryData.NEU = 0;
                    newEntryData.BETRIEBNR = stapelInfo.BETRIEBNR;
                    newEntryData.KANZLEI = stapelInfo.KANZLEI;
                    newEntryData.MANDANTENNR = stapelInfo.MANDNR;
                    UAManagement.Fibu.MandantInfo mandant = UAManagement.Fibu.Mandant.GetById(stapelInfo.MANDNR, stapelInfo.KANZLEI, (int)cbsc.ConContext.Fibu, odbcCon);
                    newEntryData.MANDANTNAME = mandant.BESCHR;
                    newEntryData.MODUL = 0;
                    newEntryData.INFO = "";
                    // INFO gets one line per document whose booking index loads with data: six
                    // trimmed fields separated by tabs and ended by a newline. For example, three
                    // document IDs of which two have index data give two lines, and a document
                    // without data adds nothing.
                    foreach (string doc_id in vorgangRequestInfo.DOC_UIDS)
                    {
                        var buMainIndex = new Uniarchiv.UACommon.SysBuMainIndex(cbsc, doc_id);
                        buMainIndex.Load();
                        if (buMainIndex.Data != null)
                        {
                            newEntryData.INFO += buMainIndex.Data.KONTO.ToString().Trim() + '\t' + buMainIndex.Data.KONTO_BEZ_.ToString().Trim() + '\t' + buMainIndex.Data.BELEGDATUM.ToString().Trim() + '\t' + buMainIndex.Data.BUTEXT.ToString().Trim() + '\t' + buMainIndex.Data.BELEGFELD1.ToString().Trim() + '\t' + buMainIndex.Data.BRUTTO.ToString().Trim() + '\n';
                        }

                    }




                    // The folder and document changes above have already run by this point. A
                    // false write result is returned as HTTP 500 with its error message.
                    BoolResult writeEntryOperation = UAManagement.Vorgang.SysDmsInfo2.WriteEntry(newEntryData, odbcCon);
                    if (!writeEntryOperation.Result)
                    {
                        return InternalServerError(new Exception(writeEntryOperation.Error.ErrorMsg));
                    }
                    retVal.ResultObject = writeEntryOperation.Result;
                    retVal.Error = writeEntryOperation.Error;
                    #endregion

                }

            }
            catch (Exception ex)
            {
                // Any exception thrown during the steps above returns HTTP 500 with that
                // exception.
                return InternalServerError(ex);
            }

            return Ok(retVal);
        }

        #endregion
    }
}
