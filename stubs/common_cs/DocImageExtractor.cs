// Stand-in for the document extraction engine of common_cs: finds a sheet of paper in a photo (the bright
// region against a darker background, corners from the extreme points of that region), straightens it with a
// perspective transform and recolours it; it can draw the found outline onto the photo instead.
// Corner arrays are x,y pairs in the order top left, top right, bottom right, bottom left.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace common_cs
{
    public enum IMAGE_COLOR_MODE { ORIGINAL = 0, COLOR = 1, GRAYSCALE = 2, BITONAL = 3 }

    public class ExtractData
    {
        /// <summary>Corners of the whole photo.</summary>
        public float[] originRect;
        /// <summary>Corners of the sheet found in the photo.</summary>
        public float[] curRect;
        /// <summary>Corners the image was straightened with (given or found).</summary>
        public float[] curDewarpRect;
        /// <summary>Bounding box of the sheet in the photo: x, y, width, height.</summary>
        public float[] pos;
        /// <summary>The straightened sheet, or the photo with the outline, or null.</summary>
        public Bitmap ResultImage;
    }

    public class DocImageExtractor
    {
        public ExtractData ExtractDocumentFromImage(Bitmap src, bool bDewarp, IMAGE_COLOR_MODE mode, bool bOverlay, PointF[] corners)
        {
            int w = src.Width, h = src.Height;
            byte[] rgb = ReadRgb(src);
            PointF[] found = FindSheet(rgb, w, h);
            PointF[] use = corners != null && corners.Length == 4 ? corners : found;
            float minX = Math.Min(found[0].X, found[3].X), minY = Math.Min(found[0].Y, found[1].Y);
            var result = new ExtractData
            {
                originRect = new float[] { 0, 0, w, 0, w, h, 0, h },
                curRect = Flatten(found),
                curDewarpRect = Flatten(use),
                pos = new[] { minX, minY, Math.Max(found[1].X, found[2].X) - minX, Math.Max(found[2].Y, found[3].Y) - minY }
            };
            if (bDewarp)
                result.ResultImage = Dewarp(rgb, w, h, use, mode);
            else if (bOverlay)
            {
                result.ResultImage = new Bitmap(src);
                using (Graphics g = Graphics.FromImage(result.ResultImage))
                using (Pen pen = new Pen(Color.Lime, Math.Max(2, w / 200)))
                    g.DrawPolygon(pen, use);
            }
            return result;
        }

        private static float[] Flatten(PointF[] p)
        {
            return new[] { p[0].X, p[0].Y, p[1].X, p[1].Y, p[2].X, p[2].Y, p[3].X, p[3].Y };
        }

        private static byte[] ReadRgb(Bitmap src)
        {
            using (Bitmap bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.DrawImage(src, 0, 0, src.Width, src.Height);
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                byte[] rgb = new byte[src.Width * src.Height * 3];
                for (int y = 0; y < src.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, rgb, y * src.Width * 3, src.Width * 3);
                bmp.UnlockBits(data);
                return rgb;
            }
        }

        /// <summary>Otsu threshold of the brightness; the corners are the bright pixels with the extreme x+y and x-y.</summary>
        private static PointF[] FindSheet(byte[] rgb, int w, int h)
        {
            int[] hist = new int[256];
            byte[] lum = new byte[w * h];
            for (int i = 0; i < lum.Length; i++)
            {
                lum[i] = (byte)((rgb[i * 3] * 29 + rgb[i * 3 + 1] * 150 + rgb[i * 3 + 2] * 77) >> 8);
                hist[lum[i]]++;
            }
            double sum = 0, sumB = 0, best = -1;
            int wB = 0, threshold = 128;
            for (int t = 0; t < 256; t++) sum += t * hist[t];
            for (int t = 0; t < 256; t++)
            {
                wB += hist[t];
                if (wB == 0 || wB == lum.Length) continue;
                sumB += t * hist[t];
                double mB = sumB / wB, mF = (sum - sumB) / (lum.Length - wB);
                double between = (double)wB * (lum.Length - wB) * (mB - mF) * (mB - mF);
                if (between > best) { best = between; threshold = t; }
            }
            int[] ext = { int.MaxValue, int.MinValue, int.MinValue, int.MaxValue }; // min x+y, max x-y, max x+y, min x-y
            PointF[] p = { new PointF(0, 0), new PointF(w, 0), new PointF(w, h), new PointF(0, h) };
            bool any = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (lum[y * w + x] <= threshold) continue;
                    any = true;
                    if (x + y < ext[0]) { ext[0] = x + y; p[0] = new PointF(x, y); }
                    if (x - y > ext[1]) { ext[1] = x - y; p[1] = new PointF(x + 1, y); }
                    if (x + y > ext[2]) { ext[2] = x + y; p[2] = new PointF(x + 1, y + 1); }
                    if (x - y < ext[3]) { ext[3] = x - y; p[3] = new PointF(x, y + 1); }
                }
            return any ? p : new[] { new PointF(0, 0), new PointF(w, 0), new PointF(w, h), new PointF(0, h) };
        }

        private static double Dist(PointF a, PointF b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>Maps the quadrilateral onto an upright rectangle (homography, nearest pixel).</summary>
        private static Bitmap Dewarp(byte[] rgb, int w, int h, PointF[] q, IMAGE_COLOR_MODE mode)
        {
            int ow = Math.Max(1, (int)Math.Round(Math.Max(Dist(q[0], q[1]), Dist(q[3], q[2]))));
            int oh = Math.Max(1, (int)Math.Round(Math.Max(Dist(q[0], q[3]), Dist(q[1], q[2]))));
            double[] H = Homography(new[] { new PointF(0, 0), new PointF(ow, 0), new PointF(ow, oh), new PointF(0, oh) }, q);
            Bitmap result = new Bitmap(ow, oh, PixelFormat.Format24bppRgb);
            BitmapData data = result.LockBits(new Rectangle(0, 0, ow, oh), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] line = new byte[data.Stride];
            for (int v = 0; v < oh; v++)
            {
                for (int u = 0; u < ow; u++)
                {
                    double d = H[6] * (u + 0.5) + H[7] * (v + 0.5) + 1;
                    int x = (int)((H[0] * (u + 0.5) + H[1] * (v + 0.5) + H[2]) / d);
                    int y = (int)((H[3] * (u + 0.5) + H[4] * (v + 0.5) + H[5]) / d);
                    x = Math.Min(w - 1, Math.Max(0, x));
                    y = Math.Min(h - 1, Math.Max(0, y));
                    int s = (y * w + x) * 3;
                    byte b = rgb[s], g = rgb[s + 1], r = rgb[s + 2];
                    if (mode == IMAGE_COLOR_MODE.GRAYSCALE || mode == IMAGE_COLOR_MODE.BITONAL)
                    {
                        byte l = (byte)((b * 29 + g * 150 + r * 77) >> 8);
                        if (mode == IMAGE_COLOR_MODE.BITONAL)
                            l = l > 127 ? (byte)255 : (byte)0;
                        b = g = r = l;
                    }
                    line[u * 3] = b; line[u * 3 + 1] = g; line[u * 3 + 2] = r;
                }
                Marshal.Copy(line, 0, data.Scan0 + v * data.Stride, data.Stride);
            }
            result.UnlockBits(data);
            return result;
        }

        /// <summary>The 8 coefficients of the projective map from the points src onto dst (Gauss elimination).</summary>
        private static double[] Homography(PointF[] src, PointF[] dst)
        {
            double[,] a = new double[8, 9];
            for (int i = 0; i < 4; i++)
            {
                double x = src[i].X, y = src[i].Y, X = dst[i].X, Y = dst[i].Y;
                double[] r1 = { x, y, 1, 0, 0, 0, -x * X, -y * X, X };
                double[] r2 = { 0, 0, 0, x, y, 1, -x * Y, -y * Y, Y };
                for (int j = 0; j < 9; j++) { a[2 * i, j] = r1[j]; a[2 * i + 1, j] = r2[j]; }
            }
            for (int c = 0; c < 8; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 8; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
                for (int j = 0; j < 9; j++) { double t = a[c, j]; a[c, j] = a[pivot, j]; a[pivot, j] = t; }
                for (int r = 0; r < 8; r++)
                {
                    if (r == c || a[c, c] == 0) continue;
                    double f = a[r, c] / a[c, c];
                    for (int j = c; j < 9; j++) a[r, j] -= f * a[c, j];
                }
            }
            double[] hcoef = new double[8];
            for (int i = 0; i < 8; i++) hcoef[i] = a[i, 8] / a[i, i];
            return hcoef;
        }
    }
}
