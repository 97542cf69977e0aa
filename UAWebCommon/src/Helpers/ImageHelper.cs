/*
 * Provides GDI+ based image routines for the web services: format checks, a client-driven sequence
 * of edits, splitting multi-page TIFFs, and conversion to colour, greyscale or black-and-white
 * TIFF. Every file reader loads the bytes into memory first and decodes from a MemoryStream. The
 * converters share Draw, which repaints an image onto a white 24-bit canvas, optionally through a
 * greyscale colour matrix. The bitonal conversion thresholds that greyscale output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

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
    /// Bildfunktionen (System.Drawing)
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// True for "PNG" and ".png" in any case.
        /// </summary>
        public static bool IsPNG(string sExt)
        {
            // Null counts as an empty extension and yields false. Leading dots are stripped, so
            // both "png" and "..png" match.
            return string.Equals((sExt ?? "").TrimStart('.'), "PNG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the client's operations in order to the image and returns it as PNG or TIFF. Operations (case does
        /// not matter): rotate90, rotate180, rotate270 (clockwise), flipH, flipV, grayscale, invert,
        /// crop:x,y,width,height.
        /// </summary>
        public static byte[] RenderImageOperation(FileInfo fiSource, string[] operationStack, GdPicture.DocumentFormat outFormat)
        {
            // Copying into a new Bitmap lets the decoded Image and its stream be released right
            // away, so bmp does not depend on them.
            Bitmap bmp;
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(fiSource.FullName))))
                bmp = new Bitmap(img);
            try
            {
                foreach (string op in operationStack ?? new string[0])
                {
                    // Splitting at the first colon only keeps the argument list of "crop:x,y,w,h"
                    // together in parts[1].
                    string[] parts = op.Split(new[] { ':' }, 2);
                    switch (parts[0].Trim().ToLowerInvariant())
                    {
                        case "rotate90": bmp.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                        case "rotate180": bmp.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                        case "rotate270": bmp.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                        case "fliph": bmp.RotateFlip(RotateFlipType.RotateNoneFlipX); break;
                        case "flipv": bmp.RotateFlip(RotateFlipType.RotateNoneFlipY); break;
                        // This is integer luma: the weights 77+150+29 sum to 256, so >> 8 divides
                        // by 256, and white (255,255,255) stays 255. The three-argument FromArgb
                        // makes every pixel opaque.
                        case "grayscale": bmp = MapPixels(bmp, c => { int l = (c.R * 77 + c.G * 150 + c.B * 29) >> 8; return Color.FromArgb(l, l, l); }); break;
                        case "invert": bmp = MapPixels(bmp, c => Color.FromArgb(255 - c.R, 255 - c.G, 255 - c.B)); break;
                        case "crop":
                            int[] r = parts[1].Split(',').Select(s => int.Parse(s.Trim())).ToArray();
                            // The requested rectangle is clipped to the image. On a 100x100 image,
                            // crop:50,50,100,100 becomes 50,50,50,50.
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
                // Every replacing branch disposes the old bitmap itself, so bmp here is always the
                // latest one and is disposed once, even after an exception.
                bmp.Dispose();
            }
        }

        /// <summary>
        /// Disposes its input and returns a new 32-bit bitmap, so callers must replace their
        /// reference with the result. GetPixel and SetPixel make it one call per pixel.
        /// </summary>
        private static Bitmap MapPixels(Bitmap bmp, Func<Color, Color> map)
        {
            Bitmap result = new Bitmap(bmp.Width, bmp.Height);
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    result.SetPixel(x, y, map(bmp.GetPixel(x, y)));
            bmp.Dispose();
            return result;
        }

        public static bool IsMultiTIFF(string sFile)
        {
            string ext = Path.GetExtension(sFile).ToUpper();
            if (ext != ".TIF" && ext != ".TIFF")
                return false;
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sFile))))
                return img.GetFrameCount(FrameDimension.Page) > 1;
        }

        /// <summary>
        /// Schreibt jede Seite als eigenes TIFF "name_n.tif" in den Zielordner und gibt die Pfade zurück
        /// </summary>
        public static string[] ConvertMultiTiff(string sDestDir, string sFile, AdjustColorType colorType)
        {
            List<string> files = new List<string>();
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sFile))))
            {
                int count = img.GetFrameCount(FrameDimension.Page);
                for (int i = 0; i < count; i++)
                {
                    // The active frame must be selected before Draw, which renders whichever frame
                    // is active.
                    img.SelectActiveFrame(FrameDimension.Page, i);
                    // Page numbers in the names are 1-based: a three-page scan.tif gives
                    // scan_1.tif, scan_2.tif and scan_3.tif.
                    string dest = Path.Combine(sDestDir, Path.GetFileNameWithoutExtension(sFile) + "_" + (i + 1) + ".tif");
                    using (Bitmap page = Draw(img, colorType))
                        using (FileStream fs = File.Create(dest))
                            page.Save(fs, ImageFormat.Tiff);
                    files.Add(dest);
                }
            }
            return files.ToArray();
        }

        public static void Convert2TIFF(string sSource, string sDest, bool bGreyscale)
        {
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sSource))))
            using (Bitmap page = Draw(img, bGreyscale ? AdjustColorType.GreyStage : AdjustColorType.None))
                using (FileStream fs = File.Create(sDest))
                    page.Save(fs, ImageFormat.Tiff);
        }

        /// <summary>
        /// Schreibt das Bild schwarz-weiß als TIFF: Pixel mit einer Helligkeit unter der halben Skala werden schwarz, die übrigen weiß
        /// </summary>
        public static void Convert2BitonalHThreshTIFF(string sSource, string sDest)
        {
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sSource))))
            using (Bitmap page = Draw(img, AdjustColorType.GreyStage))
            {
                // At 24bpp each pixel takes 3 bytes. Rows are addressed by Stride, which may
                // include padding, but only Width*3 bytes per row are copied.
                BitmapData data = page.LockBits(new Rectangle(0, 0, page.Width, page.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                byte[] row = new byte[page.Width * 3];
                for (int y = 0; y < page.Height; y++)
                {
                    IntPtr line = data.Scan0 + y * data.Stride;
                    Marshal.Copy(line, row, 0, row.Length);
                    for (int i = 0; i < row.Length; i++)
                        row[i] = row[i] < 128 ? (byte)0 : (byte)255;
                    Marshal.Copy(row, 0, line, row.Length);
                }
                page.UnlockBits(data);
                using (FileStream fs = File.Create(sDest))
                    page.Save(fs, ImageFormat.Tiff);
            }
        }

        private static Bitmap Draw(Image img, AdjustColorType colorType)
        {
            // The 24-bit canvas has no alpha, so clearing it to white makes transparent areas of
            // the source white.
            Bitmap page = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(page))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                if (colorType == AdjustColorType.GreyStage)
                {
                    // Each input channel contributes its luma weight to all three outputs, so
                    // every output channel becomes 0.299R+0.587G+0.114B. The weights sum to 1,
                    // which keeps white white.
                    float[] red = { 0.299f, 0.299f, 0.299f, 0, 0 }, green = { 0.587f, 0.587f, 0.587f, 0, 0 }, blue = { 0.114f, 0.114f, 0.114f, 0, 0 };
                    attributes.SetColorMatrix(new ColorMatrix(new[] { red, green, blue, new float[] { 0, 0, 0, 1, 0 }, new float[] { 0, 0, 0, 0, 1 } }));
                }
                g.Clear(Color.White);
                // Giving source and destination rectangles in pixels draws the image at its pixel
                // size, regardless of its stored resolution.
                g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, attributes);
            }
            return page;
        }
    }
}
