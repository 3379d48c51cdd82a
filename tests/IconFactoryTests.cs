/*
 * Builds three square bitmaps (16, 48 and 256 pixels), each half opaque red and half transparent,
 * saves them through each of IconFactory's three save methods into memory, and walks the resulting
 * .ico bytes. Kinds checks the header and every directory entry against Sides and labels each
 * stored image as PNG or DIB, so each format test reduces to comparing a label array. The DIB test
 * also loads the 48-pixel image back through System.Drawing.Icon to check its colors and
 * transparency, and the last test checks IMGResize.Resize output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageResizeTest;
using Xunit;

namespace WindowsPhotoGalery.Tests
{
    public class IconFactoryTests
    {
        /// <summary>
        /// Kinds expects the directory entries in this order, and a 256 side appears as 0 in an
        /// entry's size bytes.
        /// </summary>
        static readonly int[] Sides = { 16, 48, 256 };

        // Each image: the top half opaque red, the bottom half fully transparent.
        static List<Bitmap> Images()
        {
            List<Bitmap> images = new List<Bitmap>();
            foreach (int side in Sides)
            {
                Bitmap image = new Bitmap(side, side, PixelFormat.Format32bppArgb);
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.FillRectangle(Brushes.Red, 0, 0, side, side / 2);
                }
                images.Add(image);
            }
            return images;
        }

        /// <summary>
        /// Every call builds fresh images through Images(), so each save method gets its own set.
        /// </summary>
        static byte[] Save(Action<List<Bitmap>, Stream> save)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                save(Images(), stream);
                return stream.ToArray();
            }
        }

        // Checks the directory against Sides and tells what lies at each entry's offset.
        static string[] Kinds(byte[] file)
        {
            Assert.Equal(0, BitConverter.ToUInt16(file, 0));
            Assert.Equal(1, BitConverter.ToUInt16(file, 2));
            Assert.Equal(Sides.Length, BitConverter.ToUInt16(file, 4));

            string[] kinds = new string[Sides.Length];
            // Image data must start right after the 6-byte header and the 16-byte entries: for
            // three sides, at byte 54.
            int expectedOffset = 6 + 16 * Sides.Length;
            for (int i = 0; i < Sides.Length; i++)
            {
                int entry = 6 + 16 * i;
                int side = Sides[i] == 256 ? 0 : Sides[i];
                Assert.Equal(side, file[entry]);
                Assert.Equal(side, file[entry + 1]);

                int length = BitConverter.ToInt32(file, entry + 8);
                int offset = BitConverter.ToInt32(file, entry + 12);
                Assert.Equal(expectedOffset, offset);
                // Each block must start where the one before it ended, so blocks lie back to back
                // in directory order.
                expectedOffset += length;

                // A PNG block starts with the PNG signature. A DIB block starts with a 40-byte
                // BITMAPINFOHEADER whose height is twice the side, covering the color rows and the
                // AND mask, so 96 for the 48 image. Neither match leaves null, which fails the
                // comparison.
                if (file[offset] == 0x89 && file[offset + 1] == 'P' && file[offset + 2] == 'N' && file[offset + 3] == 'G')
                    kinds[i] = "png";
                else if (BitConverter.ToInt32(file, offset) == 40 && BitConverter.ToInt32(file, offset + 8) == 2 * Sides[i])
                    kinds[i] = "dib";
            }
            // The last block must end exactly at the end of the file, so no trailing bytes are
            // allowed.
            Assert.Equal(file.Length, expectedOffset);
            return kinds;
        }

        [Fact]
        public void PngFormatStoresEveryImageAsPng()
        {
            Assert.Equal(new[] { "png", "png", "png" }, Kinds(Save(IconFactory.SavePngsAsIcon)));
        }

        [Fact]
        public void DibFormatStoresEveryImageAsDibThatReadsBack()
        {
            byte[] file = Save(IconFactory.SaveDibsAsIcon);
            Assert.Equal(new[] { "dib", "dib", "dib" }, Kinds(file));

            // Asking for 48 by 48 selects the middle entry. Row 2 lies in the red top half and row
            // 45 in the transparent bottom half (rows 24 to 47).
            using (Icon icon = new Icon(new MemoryStream(file), 48, 48))
            using (Bitmap bitmap = icon.ToBitmap())
            {
                Assert.Equal(48, bitmap.Width);
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(5, 2).ToArgb());
                Assert.Equal(0, bitmap.GetPixel(5, 45).A);
            }
        }

        [Fact]
        public void AutoFormatStoresOnly256PixelImagesAsPng()
        {
            // Expected labels: 16 and 48 stay DIB, while 256 is PNG.
            Assert.Equal(new[] { "dib", "dib", "png" }, Kinds(Save(IconFactory.SaveAutoAsIcon)));
        }

        [Fact]
        public void ResizeGivesTheSizeAsked()
        {
            // Images()[1] is the 48-pixel square, resized to 24 by 10, so the proportions are not
            // kept.
            using (Bitmap resized = IMGResize.Resize(Images()[1], 24, 10))
            {
                Assert.Equal(new Size(24, 10), resized.Size);
                Assert.Equal(PixelFormat.Format32bppArgb, resized.PixelFormat);
            }
        }
    }
}
