// Stand-in for Uniarchiv.UACommon.ExtendedDocIndex: the capture index of a document. Here only what the archive
// index view calls: it builds and loads one and uses nothing of it.
using UAManagement.Context;

namespace Uniarchiv.UACommon.ExtendedDocIndex
{
    public interface IExtendedDocIndex
    {
        void Load();
    }

    public class CapIndexCollection : IExtendedDocIndex
    {
        public CapIndexCollection(CBaseSystemContext ctx, string docUID, bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, bool b7, bool b8)
        {
        }

        public bool IsLoaded { get; private set; }

        void IExtendedDocIndex.Load()
        {
            IsLoaded = true;
        }
    }
}
