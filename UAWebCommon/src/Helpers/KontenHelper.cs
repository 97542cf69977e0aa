using System;
using System.Collections.Generic;
using System.Data.Odbc;
using UAManagement.Context;

namespace UAWebCommon.Helpers
{
    public static class KontenHelper
    {
        /// <summary>
        /// The accounts of the table (LIEFERANTEN, KONTEN) of the Betrieb whose name column or number contains the
        /// filter (all for an empty filter), ordered by number; getKonto reads one account by Fibu and number.
        /// </summary>
        public static T[] GetKonten<T>(string table, string nameColumn, int mandNr, int kanzlei, int betriebNr, string filter, Func<int, long, OdbcConnection, T> getKonto)
        {
            CBaseSystemContext ctx = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            int fibu = (int)ctx.ConContext.Fibu;
            var nummern = new List<long>();
            var konten = new List<T>();

            using (OdbcConnection con = new OdbcConnection(ctx.ConContext.ConnStrUD))
            {
                con.Open();
                var cmd = new OdbcCommand("select NR from " + table + " where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and (" + nameColumn + " like ? or cast(NR as varchar(20)) like ?) order by NR", con);
                cmd.Parameters.AddWithValue("", mandNr);
                cmd.Parameters.AddWithValue("", kanzlei);
                cmd.Parameters.AddWithValue("", fibu);
                cmd.Parameters.AddWithValue("", betriebNr);
                cmd.Parameters.AddWithValue("", "%" + filter + "%");
                cmd.Parameters.AddWithValue("", "%" + filter + "%");
                using (OdbcDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        nummern.Add(System.Convert.ToInt64(r["NR"]));
                }

                foreach (long nr in nummern)
                    konten.Add(getKonto(fibu, nr, con));
            }

            return konten.ToArray();
        }
    }
}
