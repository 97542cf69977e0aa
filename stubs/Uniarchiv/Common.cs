// Stand-in for the document index of the Uniarchiv.Common library, which goes with a printed document. It
// names the document only: the index fields belong to the capture index (CapIndexCollection) and the archive.
using System.Data.Odbc;
using UAManagement.Context;

namespace Uniarchiv.Common
{
    public class UADocIndex
    {
        public string HeftId { get; set; }

        public static void SetUADocIndexByCapIndexCollection(CBaseSystemContext ctx, string sDocUID, UADocIndex idx)
        {
            idx.HeftId = sDocUID;
        }
    }

    public static class Archive
    {
        public static UADocIndex GetIdx(string sHeftUID, string sKuerzel, OdbcConnection con)
        {
            return new UADocIndex { HeftId = sHeftUID };
        }
    }
}
