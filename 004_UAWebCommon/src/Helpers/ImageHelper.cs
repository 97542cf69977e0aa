using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Bildfunktionen (System.Drawing)
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// True for "PNG" and ".png" in any case.
        /// </summary>
        public static bool IsPNG(string sExt)
        {
            return string.Equals((sExt ?? "").TrimStart('.'), "PNG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the client's operations in order to the image and returns it as PNG or TIFF. Operations (case does
        /// not matter): rotate90, rotate180, rotate270 (clockwise), flipH, flipV, grayscale, invert,
        /// crop:x,y,width,height.
        /// </summary>
        public static byte[] RenderImageOperation(FileInfo fiSource, string[] operationStack, GdPicture.DocumentFormat outFormat)
        {
            Bitmap bmp;
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(fiSource.FullName))))
                bmp = new Bitmap(img);
            try
            {
                foreach (string op in operationStack ?? new string[0])
                {
                    string[] parts = op.Split(new[] { ':' }, 2);
                    switch (parts[0].Trim().ToLowerInvariant())
                    {
                        case "rotate90": bmp.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                        case "rotate180": bmp.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                        case "rotate270": bmp.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                        case "fliph": bmp.RotateFlip(RotateFlipType.RotateNoneFlipX); break;
                        case "flipv": bmp.RotateFlip(RotateFlipType.RotateNoneFlipY); break;
                        case "grayscale": bmp = MapPixels(bmp, c => { int l = (c.R * 77 + c.G * 150 + c.B * 29) >> 8; return Color.FromArgb(l, l, l); }); break;
                        case "invert": bmp = MapPixels(bmp, c => Color.FromArgb(255 - c.R, 255 - c.G, 255 - c.B)); break;
                        case "crop":
                            int[] r = parts[1].Split(',').Select(s => int.Parse(s.Trim())).ToArray();
                            Bitmap cropped = bmp.Clone(Rectangle.Intersect(new Rectangle(r[0], r[1], r[2], r[3]), new Rectangle(Point.Empty, bmp.Size)), bmp.PixelFormat);
                            bmp.Dispose();
                            bmp = cropped;
                            break;
                        default:
                            throw new ArgumentException("Unbekannte Bildoperation: " + op);
                    }
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, outFormat == GdPicture.DocumentFormat.DocumentTIFF ? ImageFormat.Tiff : ImageFormat.Png);
                    return ms.ToArray();
                }
            }
            finally
            {
                bmp.Dispose();
            }
        }

        private static Bitmap MapPixels(Bitmap bmp, Func<Color, Color> map)
        {
            Bitmap result = new Bitmap(bmp.Width, bmp.Height);
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    result.SetPixel(x, y, map(bmp.GetPixel(x, y)));
            bmp.Dispose();
            return result;
        }
    }
}
