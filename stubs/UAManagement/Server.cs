// Stand-in for the server registry of the UAManagement.Server library: every server kind runs on this
// machine, as the plain stand-ins in Uniarchiv/Workflow.cs.
// Stand-in for the server settings of the UAManagement library (UAManagement.Server): the SMTP settings (SYS_SMTP,
// one row). Mail itself is not sent here.
using System.Collections.Generic;
using System.Data.Odbc;
using System;

namespace UAManagement.Server
{
    /// <summary>The kinds of servers; the approval (workflow) server is named three ways.</summary>
    public enum WCFServerType
    {
        JOB,
        Approve,
        WCF_Approve_Server = Approve,
        WORKFLOW_SERVER = Approve
    }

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

    public class SMTPSettingsInfo
    {
        public string SMTPHOST { get; set; }
        public int SMTPPORT { get; set; }
        public string SMTPUSERNAME { get; set; }
        public string SMTPPASSWD { get; set; }
        public int AuthType { get; set; }
        public bool SSLEnabled { get; set; }
        public CManageError Error { get; set; }
    }

    public static class SMTPSettings
    {
        /// <summary>Stores the settings and returns them as read back.</summary>
        public static SMTPSettingsInfo Update(string host, int port, string user, string passwd, int authType, bool sslEnabled, OdbcConnection con)
        {
            StubDb.Execute(con, "delete from SYS_SMTP where ID=1");
            StubDb.Execute(con, "insert into SYS_SMTP (ID, SMTPHOST, SMTPPORT, SMTPUSERNAME, SMTPPASSWD, AUTHTYPE, SSLENABLED) values (1,?,?,?,?,?,?)",
                host ?? "", port, user ?? "", passwd ?? "", authType, sslEnabled ? 1 : 0);
            return GetInfo(con);
        }

        /// <summary>Null while no settings are stored.</summary>
        public static SMTPSettingsInfo GetInfo(OdbcConnection con)
        {
            using (var r = StubDb.Read(con, "select * from SYS_SMTP where ID=1"))
            {
                if (!r.Read())
                    return null;
                return new SMTPSettingsInfo
                {
                    SMTPHOST = r["SMTPHOST"] as string ?? "",
                    SMTPPORT = Convert.ToInt32(r["SMTPPORT"]),
                    SMTPUSERNAME = r["SMTPUSERNAME"] as string ?? "",
                    SMTPPASSWD = r["SMTPPASSWD"] as string ?? "",
                    AuthType = Convert.ToInt32(r["AUTHTYPE"]),
                    SSLEnabled = Convert.ToInt32(r["SSLENABLED"]) != 0
                };
            }
        }
    }
}
