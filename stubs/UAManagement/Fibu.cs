// Stand-in for UAManagement.Fibu: the accounting main index of an archived document (SYS_BUMAIN).
using System.Data.Odbc;

namespace UAManagement.Fibu
{
    public class SysBuMainInfoBase
    {
        public decimal BRUTTO { get; set; }
        public string BUTEXT { get; set; }
        public string GKONTO { get; set; }
    }

    public static class SysBuMain
    {
        /// <summary>The accounting main index of the archived document, or null when it has none.</summary>
        public static SysBuMainInfoBase GetFromArc(string docUID, OdbcConnection openCon)
        {
            using (var cmd = new OdbcCommand("select BRUTTO, BUTEXT, GKONTO from SYS_BUMAIN where DOC_ID = ?", openCon))
            {
                cmd.Parameters.AddWithValue("", docUID);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    return new SysBuMainInfoBase
                    {
                        BRUTTO = reader["BRUTTO"] is decimal ? (decimal)reader["BRUTTO"] : 0,
                        BUTEXT = reader["BUTEXT"].ToString(),
                        GKONTO = reader["GKONTO"].ToString()
                    };
                }
            }
        }
    }
}
