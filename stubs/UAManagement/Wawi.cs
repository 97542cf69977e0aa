// Stand-in for the goods-receipt part of the UAManagement library (UAManagement.Wawi): the goods receipts of the
// capture documents (SYS_BUWK rows) and the goods-receipt index of a document. A connection handed over closed is
// opened.
using System.Data.Odbc;
using System;

namespace UAManagement.Wawi
{
    public class BuWkInfoBase
    {
        public string ID { get; set; }
        public string HEFT_ID { get; set; }
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int BETRIEBNR { get; set; }
        public int FIBU { get; set; }
        public int WK_TYPE { get; set; }
        public DateTime? DATUM { get; set; }
        public string KREDITOR { get; set; }
        public string BELEGNR { get; set; }
        public double BETRAG { get; set; }
    }

    /// <summary>A goods receipt as listed; SPLIT_MARK (its document has split bookings) is filled only on request.</summary>
    public class BuWkInfo : BuWkInfoBase
    {
        public bool? SPLIT_MARK { get; set; }
    }

    /// <summary>An entry of the goods-receipt index of a document; this stand-in keeps no such index.</summary>
    public class WareneingangInfo
    {
    }

    public static class BuWk
    {
        public static void DeleteByDocUID(string docId, OdbcConnection con)
        {
            StubDb.Execute(con, "delete from SYS_BUWK where HEFT_ID=?", docId ?? "");
        }
    }
}
