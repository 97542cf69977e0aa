using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Farbanpassung beim Zerlegen von Multi-TIFFs
    /// </summary>
    public enum AdjustColorType
    {
        None = 0,
        GreyStage = 1,
        Greyscale = GreyStage
    }

    /// <summary>
    /// Bildumwandlungen für den Import (System.Drawing)
    /// </summary>
    public static class ImageHelper
    {
        public static bool IsMultiTIFF(string sFile)
        {
            string ext = Path.GetExtension(sFile).ToUpper();
            if (ext != ".TIF" && ext != ".TIFF")
                return false;
            using (Image img = Image.FromFile(sFile))
                return img.GetFrameCount(FrameDimension.Page) > 1;
        }

        /// <summary>
        /// Schreibt jede Seite als eigenes TIFF "name_n.tif" in den Zielordner und gibt die Pfade zurück
        /// </summary>
        public static string[] ConvertMultiTiff(string sDestDir, string sFile, AdjustColorType colorType)
        {
            List<string> files = new List<string>();
            using (Image img = Image.FromFile(sFile))
            {
                int count = img.GetFrameCount(FrameDimension.Page);
                for (int i = 0; i < count; i++)
                {
                    img.SelectActiveFrame(FrameDimension.Page, i);
                    string dest = Path.Combine(sDestDir, Path.GetFileNameWithoutExtension(sFile) + "_" + (i + 1) + ".tif");
                    using (Bitmap page = Draw(img, colorType))
                        page.Save(dest, ImageFormat.Tiff);
                    files.Add(dest);
                }
            }
            return files.ToArray();
        }

        public static void Convert2TIFF(string sSource, string sDest, bool bGreyscale)
        {
            using (Image img = Image.FromFile(sSource))
            using (Bitmap page = Draw(img, bGreyscale ? AdjustColorType.GreyStage : AdjustColorType.None))
                page.Save(sDest, ImageFormat.Tiff);
        }

        private static Bitmap Draw(Image img, AdjustColorType colorType)
        {
            Bitmap page = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(page))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                if (colorType == AdjustColorType.GreyStage)
                {
                    float[] red = { 0.299f, 0.299f, 0.299f, 0, 0 }, green = { 0.587f, 0.587f, 0.587f, 0, 0 }, blue = { 0.114f, 0.114f, 0.114f, 0, 0 };
                    attributes.SetColorMatrix(new ColorMatrix(new[] { red, green, blue, new float[] { 0, 0, 0, 1, 0 }, new float[] { 0, 0, 0, 0, 1 } }));
                }
                g.Clear(Color.White);
                g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, attributes);
            }
            return page;
        }
    }
}
