// Stand-in for the job server client of the Uniarchiv library (Uniarchiv.JobManager, Uniarchiv.UAServiceLib): a
// plain stand-in, there is no job server; asking it fails.
using System;
using UAManagement.Server;

namespace Uniarchiv.UAServiceLib
{
    public enum JobStatus { WAITING, RUNNING, FINISHED, ERROR }

    public class JobInstanceInfo
    {
        public JobStatus Status { get; set; }
        public string FolderID { get; set; }
    }
}

namespace Uniarchiv
{
    public class JobManager
    {
        public JobManager(ServerInfo serverInfo)
        {
        }

        public UAServiceLib.JobInstanceInfo GetJobInstanceInfo(string jobId)
        {
            throw new InvalidOperationException("Es ist kein Jobserver vorhanden.");
        }

        public void JobDelete(string jobId)
        {
            throw new InvalidOperationException("Es ist kein Jobserver vorhanden.");
        }
    }
}
