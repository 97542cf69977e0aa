using UAManagement;

namespace UAWebCommon.Plugins
{
    /// <summary>
    /// Which workflow the personal account of a document starts: KONTO is -1 while the document has no account.
    /// </summary>
    public class CheckKontoWorkflowResult
    {
        public string DOCID { get; set; }
        public long KONTO { get; set; }
        public bool HAS_WF { get; set; }
        public string WF_ID { get; set; }
        public bool HAS_ENABLE_WF_NOTES { get; set; }
        public CManageError Error { get; set; }
    }
}
