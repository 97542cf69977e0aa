// Stand-in for the server registry of the UAManagement.Server library: every server kind runs on this
// machine, as the plain stand-ins in Uniarchiv/Workflow.cs. The approval (workflow) server is named three ways
// in the code: one server, one value.
using System.Collections.Generic;
using System.Data.Odbc;

namespace UAManagement.Server
{
    public enum WCFServerType { WCF_Approve_Server, Approve = WCF_Approve_Server, WORKFLOW_SERVER = WCF_Approve_Server }

    public class ServerInfo
    {
        public WCFServerType Type { get; set; }
        public string Host { get; set; }
    }

    public static class Server
    {
        public static List<ServerInfo> GetAllByType(WCFServerType type, OdbcConnection con)
        {
            return new List<ServerInfo> { GetByType(type, con) };
        }

        public static ServerInfo GetByType(WCFServerType type, OdbcConnection con)
        {
            return new ServerInfo { Type = type, Host = "127.0.0.1" };
        }
    }
}
