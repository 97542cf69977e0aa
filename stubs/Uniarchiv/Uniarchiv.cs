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
        NotSet = 0,
        WF_PROCESS_CREATE = 1,
        WF_PROCESS_UPDATE = 2,
        WF_PROCESS_PAGE_CREATE_NEW = 3,
        WF_PROCESS_REBOOT_WORK_IN_PROGRESS = 4,
        WF_PROCESS_PAGES_DELETE = 5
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
