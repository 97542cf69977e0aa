// Stand-in for the capture documents of the UAManagement.Capture library: the pages of a document are its
// SYS_DMS_PAGES rows.
using System.Collections.Generic;
using System.Data.Odbc;

namespace UAManagement.Capture
{
    public static class Document
    {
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
