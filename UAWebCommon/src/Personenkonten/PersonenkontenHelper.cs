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
            return new PersonenKontoInfos { Result = KontenHelper.GetKonten("LIEFERANTEN", "BEZEICHNUNG", mandNr, kanzlei, betriebNr, filter,
                (fibu, nr, con) => PersonenKonto.GetByPrimary(mandNr, kanzlei, fibu, betriebNr, nr, con)) };
        }
    }
}
