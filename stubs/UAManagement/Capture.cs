// Stand-in for the capture documents of the UAManagement.Capture library: a document is a SYS_DMS_HEFT row.
using System;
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
    }
}
