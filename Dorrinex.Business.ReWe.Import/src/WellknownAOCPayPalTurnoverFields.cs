/*
 * Names the column positions 0 to 13 of a PayPal turnover row, in a fixed order starting with the
 * account name and ending with the balance.
 */
namespace Dorrinex.Business.ReWe.Import
{
    /// <summary>
    /// Zusammenfassende Beschreibung für WellknownAOCPayPalTurnoverFields.
    /// </summary>
    public class WellknownAOCPayPalTurnoverFields
    {
        public const int PAYPALACCOUNTNAME = 0;
        public const int BOOKINGDATEUTC = 1;
        public const int VALUEDATEUTC = 2;
        public const int FETCHNUMBER = 3;
        public const int NAME = 4;
        public const int AMOUNT = 5;
        public const int CURRENCY = 6;
        public const int PURPOSE = 7;
        public const int TURNOVERREFERENCEID = 8;
        public const int FETCHREFERENCEID = 9;
        public const int TRANSACTIONCODE = 10;
        public const int TRANSACTIONCODETEXT = 11;
        public const int OTHERPARTYACCOUNT = 12;
        /// <summary>
        /// BALANCE is the highest index, so a row containing every field has 14 columns.
        /// </summary>
        public const int BALANCE = 13;
    }
}
