namespace UAWebCommon.Models.RequestInfos
{
    /// <summary>
    /// A case (Vorgang) to be made from capture documents: into a new folder, or (IS_FOLDER) from an existing one.
    /// FIX "1" locks the documents. The dates as text.
    /// </summary>
    public class CreateVorgangRequestInfo
    {
        public bool IS_FOLDER { get; set; }
        public string FOLDER_ID { get; set; }
        public string[] DOC_UIDS { get; set; }
        public string FIX { get; set; }
        public string BETREFF { get; set; }
        public string AN { get; set; }
        public int EMPFAENGERART { get; set; }
        public string ERSTELLER { get; set; }
        public string ERSTELLT { get; set; }
        public string FAELLIG { get; set; }
    }
}
