/*
 * Converts page files for web delivery. GetPageType classifies a page by extension and decoded
 * image format. ConvertDocToPNGBasedPageItems first settles the thumbnail through SaveAsPng, then
 * splits a decodable page image into one PNG per frame. Each result item is a copy of the input
 * page with only its document file replaced. ConvertAnnoToJSONBasedPageItems writes a .json beside
 * each readable .ann file. Output files land in the source file's folder and overwrite same-named
 * files, and both converters return null on any exception, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using common_cs;
using UAManagement.Context;
using UAWebCommon.DocAccess;
using Uniarchiv.UAAnnotations;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Wandelt die Seitendateien in webtaugliche Dateien: Seitenbilder und Vorschauen als PNG, Annotationen als
    /// Client-JSON. Gewandelt wird mit System.Drawing; der externe Konverter wird nicht gebraucht.
    /// </summary>
    public static class DocPageConverter
    {
        /// <summary>
        /// PAGE_UNION_EXT.TYPE and similar int fields hold these values, so the numbers must not
        /// change.
        /// </summary>
        public enum PageType
        {
            UNKNOWN = 0,
            PNG = 1,
            TIFF_LZW = 2,
            TIFF = 3,
            JPEG = 4,
            BMP = 5,
            PDF = 6
        }

        /// <summary>
        /// Bound in pixels for both sides of a generated thumbnail.
        /// </summary>
        private const int THUMB_SIZE = 200;

        public static PageType GetPageType(PAGE_UNION page)
        {
            string sFile = page.fDocFile.strPath;
            // A missing path or file gives UNKNOWN before any decoding is tried.
            if (string.IsNullOrEmpty(sFile) || !File.Exists(sFile))
                return PageType.UNKNOWN;
            // PDF is recognised by extension alone, since System.Drawing cannot decode it.
            if (Path.GetExtension(sFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                return PageType.PDF;
            try
            {
                // Reading the bytes first closes the file handle before decoding, so the file
                // stays free to be replaced or deleted.
                using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sFile))))
                {
                    if (img.RawFormat.Equals(ImageFormat.Png)) return PageType.PNG;
                    if (img.RawFormat.Equals(ImageFormat.Jpeg)) return PageType.JPEG;
                    if (img.RawFormat.Equals(ImageFormat.Bmp)) return PageType.BMP;
                    // Any other decodable format, such as GIF, gives UNKNOWN.
                    if (!img.RawFormat.Equals(ImageFormat.Tiff)) return PageType.UNKNOWN;
                    // TIFF-Tag 259 (Compression): 5 = LZW
                    PropertyItem compression = img.PropertyIdList.Contains(0x0103) ? img.GetPropertyItem(0x0103) : null;
                    // A TIFF without the compression tag counts as plain TIFF; the tag value is
                    // read as a 16-bit number from the start of its bytes.
                    return compression != null && BitConverter.ToUInt16(compression.Value, 0) == 5 ? PageType.TIFF_LZW : PageType.TIFF;
                }
            }
            catch
            {
                // An undecodable file gives UNKNOWN instead of throwing.
                return PageType.UNKNOWN;
            }
        }

        /// <summary>
        /// Replaces the page image by PNG files, one item per frame of the image (PDF and PNG stay as they are), and
        /// the thumbnail by a PNG; with bAutoCheckAndRepair a missing thumbnail is made from the page image.
        /// Null when the files cannot be converted.
        /// </summary>
        public static IEnumerable<PAGE_UNION_EXT> ConvertDocToPNGBasedPageItems(PAGE_UNION_EXT page, string sConverterExe, int nTimeout, bool bAutoCheckAndRepair)
        {
            try
            {
                PAGE_FILE doc = page.page.fDocFile;
                bool bHasDoc = !string.IsNullOrEmpty(doc.strPath);
                // A thumbnail is only generated when the page has a document file but no
                // thumbnail, e.g. scan.tif gives scan_thmb.png. Otherwise an existing non-PNG
                // thumbnail is converted at its own size (nMaxSize 0).
                if (bAutoCheckAndRepair && bHasDoc && string.IsNullOrEmpty(page.page.fThumbFile.strPath))
                    page.page.fThumbFile = SaveAsPng(doc.strPath, Path.GetFileNameWithoutExtension(doc.strPath) + "_thmb.png", THUMB_SIZE);
                else if (!string.IsNullOrEmpty(page.page.fThumbFile.strPath) && !ImageHelper.IsPNG(Path.GetExtension(page.page.fThumbFile.strPath)))
                    page.page.fThumbFile = SaveAsPng(page.page.fThumbFile.strPath, Path.GetFileNameWithoutExtension(page.page.fThumbFile.strPath) + ".png", 0);

                // The type is read after the thumbnail step, so PNG and PDF pages still get their
                // thumbnail handled.
                PageType type = GetPageType(page.page);
                // An UNKNOWN page with a file goes on to decoding; if that fails, the catch
                // returns null.
                if (!bHasDoc || type == PageType.PNG || type == PageType.PDF)
                    return new[] { page };

                List<PAGE_UNION_EXT> result = new List<PAGE_UNION_EXT>();
                using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(doc.strPath))))
                {
                    // A 3-page TIFF gives 3 frames; formats without a page dimension count as 1.
                    int nFrames = img.FrameDimensionsList.Contains(FrameDimension.Page.Guid) ? img.GetFrameCount(FrameDimension.Page) : 1;
                    for (int i = 0; i < nFrames; i++)
                    {
                        if (nFrames > 1)
                            img.SelectActiveFrame(FrameDimension.Page, i);
                        // scan.tif with 3 frames becomes scan_1.png, scan_2.png and scan_3.png,
                        // while a single frame becomes scan.png.
                        string sPng = Path.Combine(Path.GetDirectoryName(doc.strPath), Path.GetFileNameWithoutExtension(doc.strPath) + (nFrames > 1 ? "_" + (i + 1) : "") + ".png");
                        using (Bitmap bmp = new Bitmap(img))
                            using (FileStream fs = File.Create(sPng))
                                bmp.Save(fs, ImageFormat.Png);
                        // The struct copy keeps POS, UID, TYPE and the thumbnail, so all frames
                        // share them. The new file also keeps the source's hash.
                        PAGE_UNION_EXT item = page;
                        item.page.fDocFile = new PAGE_FILE { strHash = doc.strHash, strName = Path.GetFileName(sPng), strPath = sPng };
                        result.Add(item);
                    }
                }
                return result;
            }
            catch
            {
                // PNG files written before the failure remain on disk.
                return null;
            }
        }

        /// <summary>
        /// Saves the first frame of the image as PNG beside it; nMaxSize &gt; 0 scales it to fit that size.
        /// </summary>
        private static PAGE_FILE SaveAsPng(string sSource, string sName, int nMaxSize)
        {
            string sPng = Path.Combine(Path.GetDirectoryName(sSource), sName);
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sSource))))
            {
                // For 400x800 and a size of 200, the scale is min(0.5, 0.25) = 0.25, giving
                // 100x200. A smaller image is scaled up the same way. Math.Max keeps very thin
                // images at least 1 pixel wide.
                double scale = nMaxSize > 0 ? Math.Min((double)nMaxSize / img.Width, (double)nMaxSize / img.Height) : 1;
                using (Bitmap bmp = new Bitmap(img, Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale))))
                    using (FileStream fs = File.Create(sPng))
                        bmp.Save(fs, ImageFormat.Png);
            }
            // The returned file carries no hash.
            return new PAGE_FILE { strName = sName, strPath = sPng };
        }

        /// <summary>
        /// Replaces each page's annotation file (.ann) by a file with its client JSON (see
        /// UAAnnoJSONConverter.ConvertToClientLayers for the access rights). An annotation file that cannot be read
        /// is left out. Null when a file cannot be written.
        /// </summary>
        public static IEnumerable<PAGE_UNION_EXT> ConvertAnnoToJSONBasedPageItems(IEnumerable<PAGE_UNION_EXT> pages, CBaseSystemContext ctx, AnnoAccessRights accessRights)
        {
            try
            {
                List<PAGE_UNION_EXT> result = new List<PAGE_UNION_EXT>();
                foreach (PAGE_UNION_EXT page in pages)
                {
                    PAGE_UNION_EXT item = page;
                    string sAnn = page.page.fAnnoFile.strPath;
                    if (!string.IsNullOrEmpty(sAnn))
                    {
                        UAAnnoManagement annoManagement = new UAAnnoManagement("", false, CHelpers.CreateStampFileProvider(ctx));
                        // Cleared before loading, so an unreadable annotation file leaves the page
                        // with an empty annotation entry.
                        item.page.fAnnoFile = new PAGE_FILE();
                        if (annoManagement.Load(sAnn))
                        {
                            // p1.ann becomes p1.json in the same folder.
                            string sJson = Path.ChangeExtension(sAnn, ".json");
                            ClientLayer[] layers = UAAnnoJSONConverter.ConvertToClientLayers(annoManagement.Manager.Notes.ToArray(), accessRights, null, null);
                            File.WriteAllText(sJson, UAAnnoJSONConverter.ConvertToJSON(layers));
                            // The hash of the original .ann file is kept on the JSON entry.
                            item.page.fAnnoFile = new PAGE_FILE { strHash = page.page.fAnnoFile.strHash, strName = Path.GetFileName(sJson), strPath = sJson };
                        }
                    }
                    result.Add(item);
                }
                return result;
            }
            catch
            {
                // JSON files already written for earlier pages remain on disk.
                return null;
            }
        }
    }
}
