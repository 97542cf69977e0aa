// Stand-in for the accounting part of the UAManagement library (UAManagement.Fibu): client companies (MANDANTEN).
// A connection handed over closed is opened.
using System.Data;
using System.Data.Odbc;

namespace UAManagement.Fibu
{
    public class MandantInfo
    {
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int FIBU { get; set; }
        public string BESCHR { get; set; }
        public CManageError Error { get; set; }
    }

    public static class Mandant
    {
        /// <summary>Never null: BESCHR stays null when the client company does not exist.</summary>
        public static MandantInfo GetById(int mandNr, int kanzlei, int fibu, OdbcConnection con)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            var info = new MandantInfo { MANDNR = mandNr, KANZLEI = kanzlei, FIBU = fibu };
            var cmd = new OdbcCommand("select BESCHR from MANDANTEN where MANDNR=? and KANZLEI=? and FIBU=?", con);
            cmd.Parameters.AddWithValue("@p0", mandNr);
            cmd.Parameters.AddWithValue("@p1", kanzlei);
            cmd.Parameters.AddWithValue("@p2", fibu);
            using (OdbcDataReader r = cmd.ExecuteReader())
            {
                if (r.Read())
                    info.BESCHR = r["BESCHR"] as string ?? "";
            }
            return info;
        }
    }
}
