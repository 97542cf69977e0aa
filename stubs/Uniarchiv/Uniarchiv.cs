// Stand-in for the Uniarchiv library's DMS/workflow history entry.
using System;

namespace Uniarchiv
{
    public enum WFHistoryEntryType
    {
        TextEntry = 0
    }

    public enum WorkflowProcessType
    {
        NotSet = 0
    }

    /// <summary>One entry of a document's DMS/workflow history (SYS_DMS_HISTORY).</summary>
    public class CWFHistoryEntry
    {
        public string GUID { get; set; }
        public string KUERZEL { get; set; }
        public string Fullname { get; set; }
        public string DOC_ID { get; set; }
        public string TEXT { get; set; }
        public string UserInfo { get; set; }
        public DateTime TIME_STAMP { get; set; }
        public WFHistoryEntryType EntryType { get; set; }
        public WorkflowProcessType WF_ProcessType { get; set; }
    }
}
