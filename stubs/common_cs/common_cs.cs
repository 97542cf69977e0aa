// Stand-in for the common_cs library: the native page descriptor (PAGE_UNION), the module names, the stamp
// store (image files under DEF_DATA\Stempel) and the OCR lookup of the words inside a rectangle. The full-text
// (VT) file is the page text, then the line ":::::~~~~~S2D~~~~~:::::", then one word a line as
// "x;y;width;height;word" in pixels of the page image; GetTextFromRectangle reads those word positions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UAManagement.Context;

namespace common_cs
{
    public enum UniarchModul { ARC, CAP, CptManagement, WEBCAPTURE_SERVICE }

    /// <summary>One file of a page: an empty strPath means "not present".</summary>
    public struct PAGE_FILE
    {
        public string strHash;
        public string strName;
        public string strPath;
    }

    /// <summary>The files of one page: image, full text, raw data, thumbnail and annotation.</summary>
    public struct PAGE_UNION
    {
        public PAGE_FILE fDocFile;
        public PAGE_FILE fFullTextFile;
        public PAGE_FILE fRDataFile;
        public PAGE_FILE fThumbFile;
        public PAGE_FILE fAnnoFile;
    }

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

        /// <summary>The stamp file whose name without extension is sName, or null.</summary>
        public string GetStampFile(string sName)
        {
            return GetUserStamps().Result.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), sName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static partial class CHelpers
    {
        public const string S2D_MARKER = ":::::~~~~~S2D~~~~~:::::";

        /// <summary>"4400" gives account 4400 and sub-account -1; "4400-2" (also "4400/2", "4400.2") gives 4400 and 2.</summary>
        public static void SplitGKonto(string gkonto, out long konto, out int uknr)
        {
            string[] parts = (gkonto ?? "").Trim().Split(new[] { '-', '/', '.' }, 2);
            long.TryParse(parts[0].Trim(), out konto);
            if (parts.Length < 2 || !int.TryParse(parts[1].Trim(), out uknr))
                uknr = -1;
        }

        /// <summary>
        /// The amount without sign in the display form of the current culture, e.g. "-1234,5" gives "1.234,50".
        /// </summary>
        public static string NormUmsatz(string value)
        {
            return Math.Abs(decimal.Parse(value, CultureInfo.CurrentCulture)).ToString("N2", CultureInfo.CurrentCulture);
        }

        public static StampFileProvider CreateStampFileProvider(CBaseSystemContext ctx)
        {
            return new StampFileProvider(Path.Combine(ctx.Dirs.DEF_DATA ?? "", "Stempel"));
        }

        /// <summary>The text with only its ASCII letters, digits and underscores, e.g. for a table name.</summary>
        public static string OnlyASCII(string s)
        {
            return new string((s ?? "").Where(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_')).ToArray());
        }

        /// <summary>True for the extension of an image file, with or without the dot; also as "ext".IsPicture().</summary>
        public static bool IsPicture(this string sExt)
        {
            switch ((sExt ?? "").Replace(".", "").ToUpper())
            {
                case "PNG": case "JPG": case "JPEG": case "BMP": case "GIF": case "TIF": case "TIFF":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Appends to sb, separated by blanks, the words of the OCR file whose centre lies in the rectangle, in
        /// the file's order, at most nMaxLen characters. Returns the number of words taken.
        /// </summary>
        public static int GetTextFromRectangle(string sOcrFile, object oOptions, int x, int y, int width, int height, StringBuilder sb, int nMaxLen)
        {
            string[] lines = File.ReadAllLines(sOcrFile, Encoding.Default);
            int nStart = Array.FindIndex(lines, l => l.Trim() == S2D_MARKER);
            int nWords = 0;
            for (int i = nStart + 1; nStart >= 0 && i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(new[] { ';' }, 5);
                int wx, wy, ww, wh;
                if (parts.Length < 5 || !int.TryParse(parts[0], out wx) || !int.TryParse(parts[1], out wy)
                    || !int.TryParse(parts[2], out ww) || !int.TryParse(parts[3], out wh))
                    continue;
                int cx = wx + ww / 2, cy = wy + wh / 2;
                if (cx < x || cy < y || cx > x + width || cy > y + height)
                    continue;
                string word = (sb.Length > 0 ? " " : "") + parts[4];
                if (sb.Length + word.Length > nMaxLen)
                    break;
                sb.Append(word);
                nWords++;
            }
            return nWords;
        }
    }
}
