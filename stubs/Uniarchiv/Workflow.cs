// Plain stand-in for the workflow side of the Uniarchiv library and its approval server: the approval service
// answers from the workflow history table SYS_DMS_HISTORY. The archive research lists of the workflow server
// are not part of it, so it grants no research access.
using System;
using System.Data.Odbc;
using System.Linq;
using UAManagement.Context;
using UAManagement.Server;
using Uniarchiv.ApproveService;

namespace Uniarchiv
{
    public class WorkflowManagerBase
    {
        public WorkflowManagerBase(CBaseSystemContext ctx)
        {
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
            return new ApproveServiceClient(new CBaseSystemContext().ConContext.ConnStrUD);
        }

        public static void Disconnect(IApproveService service)
        {
        }
    }

    internal class ApproveServiceClient : IApproveService
    {
        private readonly string _sConn;

        public ApproveServiceClient(string sConn)
        {
            _sConn = sConn;
        }

        /// <summary>The latest history entry of the document of one of the types; GUID EMPTY_HISTORY_ENTRIES when there is none.</summary>
        public CWFHistoryEntry GetLastWFHistoryEntryFromDocId(string sDocUID, WorkflowProcessType[] types)
        {
            using (OdbcConnection con = new OdbcConnection(_sConn))
            using (OdbcCommand cmd = new OdbcCommand("select GUID, TIME_STEMP from SYS_DMS_HISTORY where DOC_ID = ? and WF_PROCESSTYPE in ("
                + string.Join(",", types.Select(t => "?")) + ") order by TIME_STEMP desc", con))
            {
                con.Open();
                cmd.Parameters.AddWithValue("@DOC_ID", sDocUID);
                foreach (WorkflowProcessType t in types)
                    cmd.Parameters.AddWithValue("@T", (int)t);
                using (OdbcDataReader reader = cmd.ExecuteReader())
                    return reader.Read()
                        ? new CWFHistoryEntry { GUID = reader["GUID"].ToString(), TIME_STAMP = (DateTime)reader["TIME_STEMP"] }
                        : new CWFHistoryEntry { GUID = "EMPTY_HISTORY_ENTRIES" };
            }
        }
    }
}

namespace Uniarchiv.ApproveService
{
    public interface IApproveService
    {
        CWFHistoryEntry GetLastWFHistoryEntryFromDocId(string sDocUID, WorkflowProcessType[] types);
    }
}

namespace Uniarchiv.UACommonDlg.WorkflowDlg
{
    /// <summary>Marks the namespace, which the code imports but takes no type from.</summary>
    internal static class NamespaceMarker
    {
    }
}
