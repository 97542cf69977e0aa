// Stand-in for the goods receipt (WAWI) document interface of Uniarchiv.UACommonDlg.Wawi.BuWkMng: how the
// WAWI logic asks its host for the pages and full texts of a document, and the highlight areas it marks.
// Stand-in for the goods-receipt (WAWI) dialogs of the Uniarchiv library: the goods receipts of capture documents
// (SYS_BUWK rows, see UAManagement.Wawi) and the processing context the WAWI requests carry.
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System;
using UAManagement;
using UAManagement.Wawi;

namespace Uniarchiv.UACommonDlg.Wawi.BuWkMng
{
    public class PageFulltextInfo
    {
        public string UID { get; set; }
        public string Path { get; set; }
    }

    public interface IBuWkDocManager
    {
        string[] GetAllPages(string docUID);
        PageFulltextInfo[] GetAllFulltextPages(string docUID, string sTmpDir);
        PageFulltextInfo GetFulltextPage(string pageUID);
        void ShowPage(string docUID, string pageUID);
        void FireIndexChenged(string docUID, bool bUpdateInputMask);
    }

    public class HighlightColor
    {
        public byte A { get; set; } = 255;
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public Color ToColor()
        {
            return Color.FromArgb(A, R, G, B);
        }
    }

    /// <summary>An area to highlight, in per mille of the page.</summary>
    public class HighlightItem
    {
        public RectangleF Area { get; set; }
        public HighlightColor Color { get; set; }
    }
}

namespace Uniarchiv.UACommonDlg.Wawi.BuWkMng
{
    /// <summary>The processing state of a WAWI dialog, handed back and forth by the client as it is.</summary>
    public class BuWkStateContext
    {
    }
}

namespace Uniarchiv.UAComClientWAWI
{
    /// <summary>Details of a goods receipt of the WAWI system.</summary>
    public class WebExtWeInfo
    {
    }
}

namespace Uniarchiv.UACommonDlg.WaWiOrders
{
    public class BuWkMng
    {
        /// <summary>The kind of goods receipt (SYS_BUWK.WK_TYPE).</summary>
        public enum WK_TYPE
        {
        }
    }
}

namespace Uniarchiv.UACommonDlg.Wawi
{
    public class BuWkModel
    {
        public BuWkInfo BuWkData { get; private set; }

        /// <summary>
        /// The goods receipts of the client company and type in the date range (open ends when null) of the supplier
        /// (all when empty), by date; null when there are none. fillSplitMarkInfo fills SPLIT_MARK.
        /// </summary>
        public static BuWkModel[] GetAll(OdbcConnection con, int kanzlei, int mandNr, int betriebNr, int fibu, WaWiOrders.BuWkMng.WK_TYPE type,
            DateTime? from, DateTime? to, string kreditor, bool fillSplitMarkInfo)
        {
            string sql = "select * from SYS_BUWK where KANZLEI=? and MANDNR=? and BETRIEBNR=? and FIBU=? and WK_TYPE=?";
            var values = new List<object> { kanzlei, mandNr, betriebNr, fibu, (int)type };
            if (from.HasValue)
            {
                sql += " and DATUM >= ?";
                values.Add(from.Value.Date);
            }
            if (to.HasValue)
            {
                sql += " and DATUM <= ?";
                values.Add(to.Value.Date);
            }
            if (!string.IsNullOrEmpty(kreditor))
            {
                sql += " and KREDITOR = ?";
                values.Add(kreditor);
            }
            return Read(con, sql + " order by DATUM, ID", fillSplitMarkInfo, values.ToArray());
        }

        /// <summary>The goods receipts linked to the document; null when there are none.</summary>
        public static BuWkModel[] GetByHeftID(OdbcConnection con, string heftId)
        {
            return Read(con, "select * from SYS_BUWK where HEFT_ID=? order by DATUM, ID", false, heftId ?? "");
        }

        private static BuWkModel[] Read(OdbcConnection con, string sql, bool fillSplitMarkInfo, params object[] values)
        {
            var list = new List<BuWkModel>();
            using (var r = StubDb.Read(con, sql, values))
            {
                while (r.Read())
                    list.Add(new BuWkModel
                    {
                        BuWkData = new BuWkInfo
                        {
                            ID = r["ID"].ToString(), HEFT_ID = r["HEFT_ID"].ToString(), MANDNR = Convert.ToInt32(r["MANDNR"]),
                            KANZLEI = Convert.ToInt32(r["KANZLEI"]), BETRIEBNR = Convert.ToInt32(r["BETRIEBNR"]), FIBU = Convert.ToInt32(r["FIBU"]),
                            WK_TYPE = Convert.ToInt32(r["WK_TYPE"]), DATUM = r["DATUM"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["DATUM"]),
                            KREDITOR = r["KREDITOR"] as string ?? "", BELEGNR = r["BELEGNR"] as string ?? "",
                            BETRAG = r["BETRAG"] is DBNull ? 0 : Convert.ToDouble(r["BETRAG"])
                        }
                    });
            }
            if (fillSplitMarkInfo)
            {
                foreach (BuWkModel model in list)
                    model.BuWkData.SPLIT_MARK = StubDb.Exists(con, "select HEFT_ID from SYS_BU_SPLIT where HEFT_ID=?", model.BuWkData.HEFT_ID);
            }
            return list.Count == 0 ? null : list.ToArray();
        }
    }
}
