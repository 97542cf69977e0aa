using System;

namespace UAWebCaptureService.Models.Wareneingang
{
    /// <summary>
    /// Request for the goods receipts of a client company by type, date range (open ends without a date) and
    /// supplier (all suppliers when empty).
    /// </summary>
    public class BuWkGetAllRequestInfo
    {
        public int MANDNR { get; set; }
        public int KANZLEI { get; set; }
        public int BETRIEBNR { get; set; }
        public int WK_TYPE { get; set; }
        public DateTime? FROM { get; set; }
        public DateTime? TO { get; set; }
        public string KREDITOR { get; set; }
        public bool FILL_SPLIT_MARK_INFO { get; set; }
    }
}
