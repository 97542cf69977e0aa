// Stand-in for the capture documents of the UAManagement.Capture library: a document is a SYS_DMS_HEFT row,
// its pages are its SYS_DMS_PAGES rows.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace UAManagement.Capture
{
    public class CDocumentData
    {
        public string ID { get; set; }
        public string MAPPEN_ID { get; set; }
        public string NAME { get; set; }
        public int POS { get; set; }
        /// <summary>The archive folder the document goes to.</summary>
        public string ZIELARO { get; set; }
        public CManageError Error { get; set; }
    }

    public static class Document
    {
        /// <summary>The document, or null. A connection handed over closed is opened.</summary>
        public static CDocumentData GetById(string docId, OdbcConnection con)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            using (var cmd = new OdbcCommand("select ID, MAPPEN_ID, NAME, POS, ZIELARO from SYS_DMS_HEFT where ID=?", con))
            {
                cmd.Parameters.AddWithValue("@ID", docId ?? "");
                using (OdbcDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return null;
                    return new CDocumentData
                    {
                        ID = r["ID"].ToString(), MAPPEN_ID = r["MAPPEN_ID"].ToString(), NAME = r["NAME"].ToString(),
                        POS = r["POS"] is DBNull ? 0 : Convert.ToInt32(r["POS"]), ZIELARO = r["ZIELARO"].ToString()
                    };
                }
            }
        }

        /// <summary>The SYS_IDs of the document's pages in page order.</summary>
        public static string[] GetPageIDs(string sDocUID, OdbcConnection con)
        {
            var ids = new List<string>();
            using (OdbcCommand cmd = new OdbcCommand("select SYS_ID from SYS_DMS_PAGES where HEFT_ID = ? order by POS", con))
            {
                cmd.Parameters.AddWithValue("@HEFT_ID", sDocUID ?? "");
                using (OdbcDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        ids.Add(reader["SYS_ID"].ToString());
            }
            return ids.ToArray();
        }
    }
}
