namespace UAWebCommon.Models.RequestInfos
{
    /// <summary>A deputy entry as the web client sends it; the dates as text.</summary>
    public class StellvertreterRequestInfo
    {
        public string ID { get; set; }
        public string Description { get; set; }
        public string KUERZEL { get; set; }
        public string KuerzelFullname { get; set; }
        public string StellvertreterIdentifier { get; set; }
        public string StellvertreterFullname { get; set; }
        public int StellvertreterTyp { get; set; }
        public string BeginDateTime { get; set; }
        public string EndDateTime { get; set; }
    }
}
