// Stand-in for the code reader: the synthetic camera image.
// A gray 1280x960 frame with a black 200x200 square in the decode rectangle.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ScannerStub
{
    public sealed partial class Device
    {
        private const int ImageWidth = 1280;
        private const int ImageHeight = 960;
        private const int SquareSize = 200;

        // Current image: encoded bytes plus what it shows.
        private byte[] image;
        private bool imageIsBmp;
        private int imageTable;
        private byte imageGray;
        private int imageCounter;

        /// <summary>Top-left corner of the square for table t (0-7), clamped into the frame.</summary>
        private void SquareFor(int table, out int left, out int top)
        {
            int a = 0x0400 + 8 * table;
            int x0 = Clamp(Word(a), 0, ImageWidth - 1);
            int y0 = Clamp(Word(a + 2), 0, ImageHeight - 1);
            int x1 = Clamp(Word(a + 4), 0, ImageWidth - 1);
            int y1 = Clamp(Word(a + 6), 0, ImageHeight - 1);
            int cx = (x0 + x1 + 1) / 2;
            int cy = (y0 + y1 + 1) / 2;
            left = Clamp(cx - SquareSize / 2, 0, ImageWidth - SquareSize);
            top = Clamp(cy - SquareSize / 2, 0, ImageHeight - SquareSize);
        }

        private int Word(int addr)
        {
            return mem[addr] | (mem[addr + 1] << 8);
        }

        private static int Clamp(int v, int lo, int hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>Renders a new current image for the table from the current settings.</summary>
        private void RenderCurrent(int table, bool bmp)
        {
            imageCounter++;
            imageTable = table;
            imageGray = mem[0x0B00];
            imageIsBmp = bmp;
            image = Encode(bmp);
            Log("image #" + imageCounter + " table " + table + " gray " + imageGray
                + (bmp ? " BMP " : " JPEG ") + image.Length + " bytes");
        }

        /// <summary>The current image in the wanted format; the same scene is re-encoded if needed.</summary>
        private byte[] CurrentImage(bool bmp)
        {
            if (image == null)
            {
                RenderCurrent(mem[0x0220] % 8, bmp);
            }
            else if (imageIsBmp != bmp)
            {
                imageIsBmp = bmp;
                image = Encode(bmp);
            }
            return image;
        }

        private byte[] Encode(bool bmp)
        {
            int left, top;
            SquareFor(imageTable, out left, out top);
            return bmp ? EncodeBmp(left, top) : EncodeJpeg(left, top);
        }

        // 8 bpp BMP with a gray palette, written by hand; rows bottom-up.
        private byte[] EncodeBmp(int left, int top)
        {
            int stride = (ImageWidth + 3) & ~3;
            int offset = 14 + 40 + 256 * 4;
            int size = offset + stride * ImageHeight;
            var b = new byte[size];
            var w = new BinaryWriter(new MemoryStream(b));
            w.Write((byte)'B');
            w.Write((byte)'M');
            w.Write(size);
            w.Write(0);
            w.Write(offset);
            w.Write(40);
            w.Write(ImageWidth);
            w.Write(ImageHeight);
            w.Write((short)1);
            w.Write((short)8);
            w.Write(0);
            w.Write(stride * ImageHeight);
            w.Write(2835);
            w.Write(2835);
            w.Write(256);
            w.Write(0);
            for (int i = 0; i < 256; i++)
            {
                w.Write((byte)i);
                w.Write((byte)i);
                w.Write((byte)i);
                w.Write((byte)0);
            }
            for (int y = 0; y < ImageHeight; y++)
            {
                int row = offset + (ImageHeight - 1 - y) * stride;
                bool inRows = y >= top && y < top + SquareSize;
                for (int x = 0; x < ImageWidth; x++)
                {
                    bool dark = inRows && x >= left && x < left + SquareSize;
                    b[row + x] = dark ? (byte)0 : imageGray;
                }
            }
            return b;
        }

        private byte[] EncodeJpeg(int left, int top)
        {
            using (var bmp = new Bitmap(ImageWidth, ImageHeight, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.FromArgb(imageGray, imageGray, imageGray));
                g.FillRectangle(Brushes.Black, left, top, SquareSize, SquareSize);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
