using System.Data.Odbc;
using common_cs;
using UAManagement.Helpers;
using UAManagement.Context;
using Uniarchiv.Common;
using Uniarchiv.UACommonUD.UADocPrinter;

namespace UAWebCommon.DocAccess
{
    /// <summary>
    /// Zugriff auf die Seiten eines Dokuments (CAP, ARC, WF): Berechtigung, Seitenauswahl und die Seitendateien
    /// </summary>
    public interface DocPageUnionAccessor
    {
        bool AuthorizeDocAccess(string sKuerzel, string docUID);

        /// <summary>
        /// Copies the files of the selected page(s) into the folders given; pages is not null when the result is
        /// OK or PAGE_ITEM_NOT_EXIST.
        /// </summary>
        ReadDocPageResult GetPageUnions(out PAGE_UNION_EXT[] pages, string sTmp, string sDocDir = null, string sVTDir = null, string sThmbDir = null, string sAnnoDir = null, string sIdxDir = null);

        bool SetDocPageAccess(string pageUID);

        bool SetDocPageAccess(int pageNumber);

        int GetAllDocPageCount();

        Uniarchiv.UACommonUD.CPage GetPage();

        string GetSelectedDocPageUID();

        int GetSelectedDocPageIndex();

        CPdfPrinter GetPdfPrinter(string sPdfFileName);

        UADocIndex GetDocIndex();

        AnnoAccessRights GetAnnoAccessRights();
    }

    /// <summary>
    /// Zugriff auf die Dokumentenseiten eines Workflow-Dokuments; die Seiten liegen wie bei CAP in den Capture-Tabellen
    /// </summary>
    public class WFPageUnionAccessor : CapPageUnionAccessor
    {
        public WFPageUnionAccessor(CBaseSystemContext baseSystemContext)
            : base(baseSystemContext)
        {
        }

        /// <summary>
        /// Zugriff hat, wer einen Schritt im Workflow des Dokuments hat oder als Alias dazu eingeladen wurde
        /// </summary>
        public override bool AuthorizeDocAccess(string sKuerzel, string docUID)
        {
            using (OdbcConnection con = new OdbcConnection(_BaseSystemContext.ConContext.ConnStrUD))
            using (OdbcCommand cmd = new OdbcCommand("select count(*) from WFSTEPS S where S.DOC_ID = ? and (S.KUERZEL = ? or exists"
                + " (select 1 from WFINVITED_ALIASES A where A.WF_INSTANCEID = S.WF_ID and A.ALIAS_ID = ?))", con))
            {
                con.Open();
                cmd.Parameters.AddWithValue("", docUID ?? "");
                cmd.Parameters.AddWithValue("", sKuerzel ?? "");
                cmd.Parameters.AddWithValue("", sKuerzel ?? "");
                if (CDbFunctions.ConvertDBValueSafe<int>(cmd.ExecuteScalar(), 0) == 0)
                    return false;
            }
            _sDocUID = docUID;
            _sKuerzel = sKuerzel;
            return true;
        }
    }

    public enum ReadDocPageResult
    {
        OK,
        DB_ERROR,
        SEG_ACCESS_ERROR,
        PAGE_CREATION_ERROR_V1,
        PAGE_CREATION_ERROR_V2,
        DOC_NOT_EXIST,
        PAGE_NOT_EXIST,
        PAGE_ITEM_NOT_EXIST
    }

    public enum AccessMode
    {
        READONLY,
        UNRESTRICTED
    }

    /// <summary>
    /// A page's files with its position, UID and page type (DocPageConverter.PageType).
    /// </summary>
    public struct PAGE_UNION_EXT
    {
        public PAGE_UNION page;
        public int POS;
        public string UID;
        public int TYPE;
    }

    /// <summary>
    /// A file as a base64 data URL; TYPE 1 is PNG.
    /// </summary>
    public class FILE_ITEM_BASE64
    {
        public string DATA { get; set; }
        public string NAME { get; set; }
        public int TYPE { get; set; }
    }

    public class DOC_PAGE_BASE64
    {
        public FILE_ITEM_BASE64 DOC { get; set; }
        public FILE_ITEM_BASE64 THUMB { get; set; }
        public FILE_ITEM_BASE64 FULLTEXT { get; set; }
        public FILE_ITEM_BASE64 ANNOTATION { get; set; }
        public int SEITE { get; set; }
        public int TYPE { get; set; }
        public string UID { get; set; }
    }

    public class DOC_BASE64
    {
        public int PAGE_COUNT { get; set; }
        public string UID { get; set; }
        public DOC_PAGE_BASE64[] PAGES { get; set; }
    }

    /// <summary>
    /// A new annotation: kind and rectangle, in pixels or, with percentMetric, in per mille of the page image.
    /// </summary>
    public class AnnotationDescriptor
    {
        public double posX { get; set; }
        public double posY { get; set; }
        public double width { get; set; }
        public double height { get; set; }
        public string annoType { get; set; }
        public bool percentMetric { get; set; }
    }

    /// <summary>
    /// A rectangle of a page, in pixels of the page image.
    /// </summary>
    public class ImageZone
    {
        public string PageUID { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class OcrTextExtractionResult
    {
        public string PageUID { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// A photo (base64) in which the document is to be found; dewarpRect gives the corners as x,y pairs instead.
    /// </summary>
    public class ExtractDataImage
    {
        public string base64Image { get; set; }
        public float[] dewarpRect { get; set; }
        public bool ceateOverlayImage { get; set; }
        public bool dewarpImage { get; set; }
        public int imageColorMode { get; set; }
    }

    public class ExtractDataImageResult
    {
        public float[] originRect { get; set; }
        public float[] curRect { get; set; }
        public float[] curDewarpRect { get; set; }
        public float[] pos { get; set; }
        public string base64ResultImage { get; set; }
    }
}
