using System.Collections.Generic;
using System.Data.Odbc;
using UAManagement.Context;
using UAManagement.Fibu;
using UAWebCommon.Helpers;

namespace UAWebCommon.Personenkonten
{
    public static class PersonenkontenHelper
    {
        /// <summary>
        /// The personal accounts of the Betrieb whose name or number contains the filter (all for an empty filter),
        /// ordered by number.
        /// </summary>
        public static PersonenKontoInfos GetPersonenkonten(int mandNr, int kanzlei, int betriebNr, string filter)
        {
            CBaseSystemContext ctx = GlobalSettings.GetGlobalSettings().BaseSystemContext;
            int fibu = (int)ctx.ConContext.Fibu;
            var nummern = new List<long>();
            var konten = new List<PersonenKontoInfo>();

            using (OdbcConnection con = new OdbcConnection(ctx.ConContext.ConnStrUD))
            {
                con.Open();
                var cmd = new OdbcCommand("select NR from LIEFERANTEN where MANDNR=? and KANZLEI=? and FIBU=? and BETRIEBNR=? and (BEZEICHNUNG like ? or cast(NR as varchar(20)) like ?) order by NR", con);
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
                    konten.Add(PersonenKonto.GetByPrimary(mandNr, kanzlei, fibu, betriebNr, nr, con));
            }

            return new PersonenKontoInfos { Result = konten.ToArray() };
        }
    }
}
