namespace UAWebCommon.Models.RequestInfos
{
    /// <summary>
    /// Pages to download as a zip; EXPORT_TYPE as Uniarchiv's EXPORT_TYPE (0 = file as stored, 1 = PNG).
    /// </summary>
    public class DownloadPagesAsZipRequest
    {
        public bool HAS_ANNOBRANDING { get; set; }
        public bool HAS_HOLDSTRUCTURE { get; set; }
        public int EXPORT_TYPE { get; set; }
        public int MANDNR { get; set; }
        public string[] PAGE_IDS { get; set; }
    }

    /// <summary>
    /// The annotations (client JSON) of the page at a position of a document.
    /// </summary>
    public class PageAnnotationData
    {
        public string docUID { get; set; }
        public int selectedPageIndex { get; set; }
        public string jsonAnnotations { get; set; }
    }

    /// <summary>
    /// The annotations (client JSON) of a page.
    /// </summary>
    public class CPageAnnotationData
    {
        public string pageUid { get; set; }
        public string jsonAnnotations { get; set; }
    }
}
