using System.Collections.Generic;
using System.Data.Odbc;
using UAManagement.Context;
using UAManagement.Fibu;
using UAWebCommon.Helpers;

namespace UAWebCommon.Sachkonten
{
    public static class SachkontenHelper
    {
        /// <summary>
        /// The ledger accounts of the Betrieb whose description or number contains the filter (all for an empty
        /// filter), ordered by number, each with its sub-accounts.
        /// </summary>
        public static SachKontoInfos GetSachkonten(int mandNr, int kanzlei, int betriebNr, string filter)
        {
            CBaseSystemContext ctx = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            int fibu = (int)ctx.ConContext.Fibu;
            var nummern = new List<long>();
            var konten = new List<SachKontoInfo>();

            using (OdbcConnection con = new OdbcConnection(ctx.ConContext.ConnStrUD))
            {
                con.Open();
                var cmd = new OdbcCommand("select NR from KONTEN where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and (BESCHREIBUNG like ? or cast(NR as varchar(20)) like ?) order by NR", con);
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
                    konten.Add(SachKonto.GetById(mandNr, kanzlei, fibu, betriebNr, nr, con));
            }

            return new SachKontoInfos { Result = konten.ToArray() };
        }
    }
}
