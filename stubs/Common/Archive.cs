// Stand-in for the Common library's archive functions: the DMS history of a document.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using Uniarchiv;

namespace Common
{
    public static class Archive
    {
        /// <summary>The history entries of the document by time, with the full names of their users (BENUTZER).</summary>
        public static CWFHistoryEntry[] GetDmsHistoryExt(string docUID, string connStr)
        {
            var entries = new List<CWFHistoryEntry>();
            using (var con = new OdbcConnection(connStr))
            using (var r = UAManagement.StubDb.Read(con, "select SYS_DMS_HISTORY.*, BENUTZER.NAME as FULLNAME from SYS_DMS_HISTORY "
                + "left join BENUTZER on BENUTZER.KUERZEL = SYS_DMS_HISTORY.KUERZEL where DOC_ID = ? order by TIME_STEMP", docUID))
                while (r.Read())
                    entries.Add(new CWFHistoryEntry
                    {
                        GUID = r["GUID"].ToString(), KUERZEL = r["KUERZEL"].ToString(), Fullname = r["FULLNAME"].ToString(),
                        DOC_ID = r["DOC_ID"].ToString(), TEXT = r["ANMERKUNG"].ToString(), UserInfo = r["USERINFO"].ToString(),
                        TIME_STAMP = r["TIME_STEMP"] is DateTime ? (DateTime)r["TIME_STEMP"] : new DateTime(1900, 1, 1),
                        EntryType = (WFHistoryEntryType)Convert.ToInt32(r["ENTRYTYPE"] is DBNull ? 0 : r["ENTRYTYPE"]),
                        WF_ProcessType = (WorkflowProcessType)Convert.ToInt32(r["WF_PROCESSTYPE"] is DBNull ? 0 : r["WF_PROCESSTYPE"])
                    });
            return entries.ToArray();
        }
    }
}
