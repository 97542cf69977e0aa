// Plain stand-in for the workflow side of the Uniarchiv library and its approval server: the approval service
// answers from the workflow history table SYS_DMS_HISTORY and the workflow steps (WFSTEPS, WFDataFields), and
// adds an uploaded file as a new last page of the document (SYS_DMS_PAGES, page store of Uniarchiv.UACommonUD).
// The archive research lists of the workflow server are not part of it, so it grants no research access.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using UAManagement;
using UAManagement.Context;
using UAManagement.Server;
using Uniarchiv.ApproveService;

namespace Uniarchiv
{
    public class WorkflowManagerBase
    {
        private readonly string _sConn;

        public WorkflowManagerBase(CBaseSystemContext ctx)
        {
            _sConn = ctx.ConContext.ConnStrUD;
        }

        /// <summary>The names of the archive index fields (FELDER), which workflow data fields may be mapped to.</summary>
        public string[] GetFields()
        {
            var fields = new List<string>();
            using (OdbcConnection con = new OdbcConnection(_sConn))
            using (OdbcDataReader reader = StubDb.Read(con, "select distinct NAME from FELDER order by NAME"))
                while (reader.Read())
                    fields.Add(reader["NAME"].ToString());
            return fields.ToArray();
        }

        /// <summary>The template of the document's workflow (its open steps first), or null when it has none.</summary>
        public string GetTemplateIdFromDocId(string sDocUID)
        {
            using (OdbcConnection con = new OdbcConnection(_sConn))
            {
                object value = StubDb.Scalar(con, "select TEMPLATE_ID from WFSTEPS where DOC_ID = ? order by ASK", sDocUID ?? "");
                return value == null || value is DBNull ? null : value.ToString();
            }
        }

        public bool HasWorkflowArchivRechercheAccess(string sKuerzel, string sDocUID, OdbcConnection con)
        {
            return false;
        }
    }

    public static class WorkflowManager
    {
        public static IApproveService GetApproveService(ServerInfo server, out string sError)
        {
            sError = "";
            return new ApproveServiceClient(new CBaseSystemContext());
        }

        public static void Disconnect(IApproveService service)
        {
        }
    }

    internal class ApproveServiceClient : IApproveService
    {
        private readonly CBaseSystemContext _ctx;
        private readonly string _sConn;

        public ApproveServiceClient(CBaseSystemContext ctx)
        {
            _ctx = ctx;
            _sConn = ctx.ConContext.ConnStrUD;
        }

        /// <summary>The latest history entry of the document of one of the types; GUID EMPTY_HISTORY_ENTRIES when there is none.</summary>
        public CWFHistoryEntry GetLastWFHistoryEntryFromDocId(string sDocUID, WorkflowProcessType[] types)
        {
            using (OdbcConnection con = new OdbcConnection(_sConn))
            using (OdbcDataReader reader = StubDb.Read(con, "select GUID, TIME_STEMP from SYS_DMS_HISTORY where DOC_ID = ? and WF_PROCESSTYPE in ("
                + string.Join(",", types.Select(t => "?")) + ") order by TIME_STEMP desc", new object[] { sDocUID }.Concat(types.Select(t => (object)(int)t)).ToArray()))
                return reader.Read()
                    ? new CWFHistoryEntry { GUID = reader["GUID"].ToString(), TIME_STAMP = (DateTime)reader["TIME_STEMP"] }
                    : new CWFHistoryEntry { GUID = "EMPTY_HISTORY_ENTRIES" };
        }

        /// <summary>
        /// The workflow data fields of the document's steps for the user code(s) (comma list), in form order; an invited
        /// alias (WFINVITED_ALIASES) stands for its submitter. sVendorId is the step's user code.
        /// </summary>
        public WFIndexInfo[] GetIndexFieldDataByHeftId(string sDocUID, string sKennung)
        {
            string[] users = (sKennung ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new List<WFIndexInfo>();
            if (users.Length == 0)
                return result.ToArray();
            using (OdbcConnection con = new OdbcConnection(_sConn))
            using (OdbcDataReader reader = StubDb.Read(con, "select S.WF_ID, S.DF_ID, S.DF_VALUE, S.KUERZEL, S.EXECUTIONTYP, F.ART, F.NAME, F.FIELDTYPE, F.ARCFIELD"
                + " from WFSTEPS S join WFDataFields F on (F.SYS_ID = S.DF_ID) left join WFTemplateFields T on (T.TEMPLATE_ID = S.TEMPLATE_ID and T.FIELD_ID = S.DF_ID)"
                + " where S.DOC_ID = ? and S.KUERZEL in (" + string.Join(",", users.Select(u => "coalesce((select max(A.SUBMITTER_ID) from WFINVITED_ALIASES A where A.WF_INSTANCEID = S.WF_ID and A.ALIAS_ID = ?), ?)"))
                + ") order by T.POS", new object[] { sDocUID ?? "" }.Concat(users.SelectMany(u => new object[] { u, u })).ToArray()))
                while (reader.Read())
                    result.Add(new WFIndexInfo
                    {
                        ARCFIELD = reader["ARCFIELD"].ToString(),
                        DMSExecutionType = reader["EXECUTIONTYP"] is DBNull ? 0 : Convert.ToInt32(reader["EXECUTIONTYP"]),
                        DMSFIELDTYPE = reader["FIELDTYPE"] is DBNull ? 0 : Convert.ToInt32(reader["FIELDTYPE"]),
                        DocID = sDocUID,
                        EXT_ART = Convert.ToInt32(reader["ART"]),
                        FELDART = Convert.ToInt32(reader["ART"]),
                        FeldID = reader["DF_ID"].ToString(),
                        Name = reader["NAME"].ToString(),
                        VALUE = reader["DF_VALUE"].ToString(),
                        sWF_ID = reader["WF_ID"].ToString(),
                        sVendorId = reader["KUERZEL"].ToString()
                    });
            return result.ToArray();
        }

        /// <summary>
        /// Adds the file as a new last page of the document, when the document takes part in that workflow.
        /// </summary>
        public UploadResult AddFile2Workflow(UploadFileInfo info)
        {
            byte[] bytes;
            using (MemoryStream ms = new MemoryStream())
            {
                info.FileByteStream.CopyTo(ms);
                bytes = ms.ToArray();
            }
            string sPageId = Guid.NewGuid().ToString("N");
            using (OdbcConnection con = new OdbcConnection(_sConn))
            {
                if (!StubDb.Exists(con, "select WF_ID from WFSTEPS where WF_ID = ? and DOC_ID = ?", info.WorkflowId ?? "", info.DocId ?? ""))
                    return new UploadResult { Result = false };
                StubDb.Execute(con, "insert into SYS_DMS_PAGES (SYS_ID, HEFT_ID, POS) values (?, ?, ?)", sPageId, info.DocId,
                    UAManagement.Capture.CaptureDb.NextPos(con, "select max(POS) from SYS_DMS_PAGES where HEFT_ID = ?", info.DocId));
            }
            UACommonUD.CPage.GetFromId(_ctx, sPageId).AddFileItem(new UACommonUD.UA_BYTEFILE
            {
                FileBytes = bytes, Extension = Path.GetExtension(info.FileName).TrimStart('.'), Name = info.FileName
            }, UACommonUD.DOK_ART.DOK_FILE, info.Kuerzel);
            return new UploadResult { Result = true };
        }
    }
}

namespace Uniarchiv.ApproveService
{
    public interface IApproveService
    {
        CWFHistoryEntry GetLastWFHistoryEntryFromDocId(string sDocUID, WorkflowProcessType[] types);

        WFIndexInfo[] GetIndexFieldDataByHeftId(string sDocUID, string sKennung);

        UploadResult AddFile2Workflow(UploadFileInfo info);
    }

    /// <summary>The value of one workflow data field of a step.</summary>
    public class WFIndexInfo
    {
        public string ARCFIELD { get; set; }
        public int DMSExecutionType { get; set; }
        public int DMSFIELDTYPE { get; set; }
        public string DocID { get; set; }
        public int EXT_ART { get; set; }
        public int FELDART { get; set; }
        public string FeldID { get; set; }
        public string Name { get; set; }
        public string VALUE { get; set; }
        public string sWF_ID { get; set; }
        public string sVendorId { get; set; }
    }

    /// <summary>A file for a workflow document; the stream is read to its end by the call.</summary>
    public class UploadFileInfo
    {
        public string DocId { get; set; }
        public string WorkflowId { get; set; }
        public string Kuerzel { get; set; }
        public string FileName { get; set; }
        public Stream FileByteStream { get; set; }
    }

    public class UploadResult
    {
        public bool Result { get; set; }
    }
}

namespace Uniarchiv.UACommonDlg.WorkflowDlg
{
    /// <summary>Marks the namespace, which the code imports but takes no type from.</summary>
    internal static class NamespaceMarker
    {
    }
}
