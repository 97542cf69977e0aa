// Stand-in for the goods receipt (WAWI) document interface of Uniarchiv.UACommonDlg.Wawi.BuWkMng: how the
// WAWI logic asks its host for the pages and full texts of a document, and the highlight areas it marks.
using System.Drawing;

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
