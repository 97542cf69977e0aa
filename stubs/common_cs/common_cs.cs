// Stand-in for the common_cs library: the module names, the picture file kinds and the stamp store (image files
// under DEF_DATA\Stempel).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UAManagement.Context;

namespace common_cs
{
    public enum UniarchModul { ARC, CAP, CptManagement, WEBCAPTURE_SERVICE }

    /// <summary>The stamp images of the system: the files of DEF_DATA\Stempel.</summary>
    public class StampFileProvider
    {
        private readonly string _sDir;

        public StampFileProvider(string sDir)
        {
            _sDir = sDir;
        }

        public Task<IEnumerable<string>> GetUserStamps()
        {
            return Task.Run(() => Directory.Exists(_sDir)
                ? (IEnumerable<string>)Directory.GetFiles(_sDir).Where(f => CHelpers.IsPicture(Path.GetExtension(f))).OrderBy(f => f).ToArray()
                : new string[0]);
        }
    }

    public static class CHelpers
    {
        public static StampFileProvider CreateStampFileProvider(CBaseSystemContext ctx)
        {
            return new StampFileProvider(Path.Combine(ctx.Dirs.DEF_DATA ?? "", "Stempel"));
        }

        public static bool IsPicture(string sExt)
        {
            switch ((sExt ?? "").Replace(".", "").ToUpper())
            {
                case "PNG": case "JPG": case "JPEG": case "BMP": case "GIF": case "TIF": case "TIFF":
                    return true;
            }
            return false;
        }
    }
}
