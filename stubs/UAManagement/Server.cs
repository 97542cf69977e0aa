// Stand-in for the server registry of the UAManagement library (UAManagement.Server): the kinds of the library's
// servers and the description of one.
namespace UAManagement.Server
{
    public enum WCFServerType
    {
        JOB,
        Approve,
        WCF_Approve_Server,
        WORKFLOW_SERVER
    }

    public class ServerInfo
    {
        public WCFServerType Type { get; set; }
    }
}
