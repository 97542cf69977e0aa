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
            return new SachKontoInfos { Result = KontenHelper.GetKonten("KONTEN", "BESCHREIBUNG", mandNr, kanzlei, betriebNr, filter,
                (fibu, nr, con) => SachKonto.GetById(mandNr, kanzlei, fibu, betriebNr, nr, con)) };
        }
    }
}
