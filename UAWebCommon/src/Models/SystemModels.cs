using UAManagement;

namespace UAWebCommon.Models
{
    /// <summary>An error the web client reports to be logged on the server.</summary>
    public class ClientError
    {
        public string message { get; set; }
    }

    /// <summary>The settings the workflow screen needs.</summary>
    public class WebWorkflowSettingsData
    {
        public bool ScrollHistoryToEnd { get; set; }
        public bool WF_RejectWithNotice { get; set; }
        public CManageError Error { get; set; }
    }
}
