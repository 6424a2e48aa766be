// Stand-in for BitmapConverter of the package OpenCvSharp4.Extensions, which is not served here.
// Only the two members that MainWindow calls: each copies the pixels row by row between an 8-bit
// Mat (1, 3 or 4 channels) and a Bitmap (Format8bppIndexed, Format24bppRgb, Format32bppArgb).
// GDI+ keeps 24- and 32-bit pixels as B, G, R (, A), the order of OpenCV's BGR(A), so the bytes
// are copied as they are.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(this Mat src)
        {
            MatType type = src.Type();
            PixelFormat format;
            if (type == MatType.CV_8UC1) format = PixelFormat.Format8bppIndexed;
            else if (type == MatType.CV_8UC3) format = PixelFormat.Format24bppRgb;
            else if (type == MatType.CV_8UC4) format = PixelFormat.Format32bppArgb;
            else throw new ArgumentException("Mat の型 " + type + " は Bitmap に変換できません。");

            int width = src.Width, height = src.Height;
            var bitmap = new Bitmap(width, height, format);
            if (format == PixelFormat.Format8bppIndexed)
            {
                // グレースケールのパレット: i 番目は (i, i, i)
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < 256; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
            }

            BitmapData data = bitmap.LockBits(
                new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
            try
            {
                var row = new byte[width * src.Channels()];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(src.Ptr(y), row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        public static Mat ToMat(this Bitmap src)
        {
            MatType type;
            if (src.PixelFormat == PixelFormat.Format8bppIndexed) type = MatType.CV_8UC1;
            else if (src.PixelFormat == PixelFormat.Format24bppRgb) type = MatType.CV_8UC3;
            else if (src.PixelFormat == PixelFormat.Format32bppArgb) type = MatType.CV_8UC4;
            else throw new ArgumentException("Bitmap の形式 " + src.PixelFormat + " は Mat に変換できません。");

            int width = src.Width, height = src.Height;
            var mat = new Mat(height, width, type);
            BitmapData data = src.LockBits(
                new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, src.PixelFormat);
            try
            {
                var row = new byte[width * mat.Channels()];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, mat.Ptr(y), row.Length);
                }
            }
            finally
            {
                src.UnlockBits(data);
            }
            return mat;
        }
    }
}
