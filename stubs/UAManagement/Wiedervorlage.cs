// Stand-in for the resubmission types of the UAManagement library (UAManagement.Wiedervorlage); the document index
// (Uniarchiv.UACommon.SysDocIndex) reads and writes them.
using System;

namespace UAManagement.Wiedervorlage
{
    public class SysWiedervorlageInfo
    {
        public string UID { get; set; }
        public DateTime WV_DATUM { get; set; }
    }

    public class SysWiedervorlageInfos
    {
        public SysWiedervorlageInfo[] Result { get; set; }
        public CManageError Error { get; set; }
    }
}
