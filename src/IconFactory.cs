/*
 * Writes a list of bitmaps as one .ico file: the ICONDIR, one ICONDIRENTRY per image in list
 * order, then the images. Each image is stored either as its PNG bytes or as a 32-bit DIB (a
 * BITMAPINFOHEADER with the height doubled, BGRA rows bottom-up, then the 1-bit AND mask); the
 * AUTO format stores 256-pixel images as PNG and smaller ones as DIB. A side of 256 is written as
 * 0 in the directory entry, as the format requires.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ImageResizeTest
{
    public static class IconFactory
    {
        public static void SavePngsAsIcon(List<Bitmap> images, Stream stream)
        {
            SaveAsIcon(images, stream, image => true);
        }

        public static void SaveDibsAsIcon(List<Bitmap> images, Stream stream)
        {
            SaveAsIcon(images, stream, image => false);
        }

        public static void SaveAutoAsIcon(List<Bitmap> images, Stream stream)
        {
            SaveAsIcon(images, stream, image => image.Width >= 256 || image.Height >= 256);
        }

        private static void SaveAsIcon(List<Bitmap> images, Stream stream, Func<Bitmap, bool> asPng)
        {
            List<byte[]> data = new List<byte[]>();
            foreach (Bitmap image in images)
                data.Add(asPng(image) ? EncodePng(image) : EncodeDib(image));

            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // ICONDIR: reserved, type 1 (icon), image count.
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)images.Count);

                int offset = 6 + 16 * images.Count;
                for (int i = 0; i < images.Count; i++)
                {
                    writer.Write(EntrySide(images[i].Width));
                    writer.Write(EntrySide(images[i].Height));
                    writer.Write((byte)0);   // colour count: no palette
                    writer.Write((byte)0);   // reserved
                    writer.Write((ushort)1); // planes
                    writer.Write((ushort)32); // bits per pixel
                    writer.Write(data[i].Length);
                    writer.Write(offset);
                    offset += data[i].Length;
                }

                foreach (byte[] bytes in data)
                    writer.Write(bytes);
            }
        }

        private static byte EntrySide(int side)
        {
            return (byte)(side >= 256 ? 0 : side);
        }

        private static byte[] EncodePng(Bitmap image)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                image.Save(memory, ImageFormat.Png);
                return memory.ToArray();
            }
        }

        private static byte[] EncodeDib(Bitmap image)
        {
            int width = image.Width;
            int height = image.Height;
            int maskStride = (width + 31) / 32 * 4;

            byte[] pixels = new byte[width * height * 4];
            BitmapData locked = image.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(locked.Scan0 + y * locked.Stride, pixels, y * width * 4, width * 4);
            }
            finally
            {
                image.UnlockBits(locked);
            }

            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                // BITMAPINFOHEADER; the height counts the colour rows and the mask rows together.
                writer.Write(40);
                writer.Write(width);
                writer.Write(height * 2);
                writer.Write((ushort)1);
                writer.Write((ushort)32);
                writer.Write(0); // BI_RGB
                writer.Write(pixels.Length + maskStride * height);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);

                // Format32bppArgb already lies in memory as B, G, R, A; the DIB wants the rows
                // bottom-up.
                for (int y = height - 1; y >= 0; y--)
                    writer.Write(pixels, y * width * 4, width * 4);

                // AND mask: a set bit marks a fully transparent pixel.
                for (int y = height - 1; y >= 0; y--)
                {
                    byte[] row = new byte[maskStride];
                    for (int x = 0; x < width; x++)
                    {
                        if (pixels[(y * width + x) * 4 + 3] == 0)
                            row[x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                    writer.Write(row);
                }

                writer.Flush();
                return memory.ToArray();
            }
        }
    }
}
