/*
 * Stand-in for the IconLib library (System.Drawing.IconLib), which NuGet does not serve. It holds
 * only what the icon editor calls: MultiIcon.Load reads an .ico file's directory and each of its
 * images, the indexer gives the loaded icon as a sequence of IconImage, and each IconImage offers
 * its pixel size and a System.Drawing.Icon made of that one image.
 */
using System.Collections.Generic;
using System.IO;

namespace System.Drawing.IconLib
{
    public class MultiIcon
    {
        private readonly List<List<IconImage>> icons = new List<List<IconImage>>();

        public IEnumerable<IconImage> this[int index]
        {
            get { return icons[index]; }
        }

        public void Load(string fileName)
        {
            byte[] file = File.ReadAllBytes(fileName);
            List<IconImage> images = new List<IconImage>();

            using (BinaryReader reader = new BinaryReader(new MemoryStream(file)))
            {
                reader.ReadUInt16(); // reserved
                if (reader.ReadUInt16() != 1)
                    throw new InvalidDataException("Not an icon file: " + fileName);

                int count = reader.ReadUInt16();
                for (int i = 0; i < count; i++)
                {
                    // ICONDIRENTRY: the first 8 bytes are copied as they stand, then the size and
                    // the offset of the image data.
                    byte[] entry = reader.ReadBytes(8);
                    int length = reader.ReadInt32();
                    int offset = reader.ReadInt32();

                    byte[] data = new byte[length];
                    Buffer.BlockCopy(file, offset, data, 0, length);
                    images.Add(new IconImage(entry, data));
                }
            }

            icons.Clear();
            icons.Add(images);
        }
    }

    public class IconImage
    {
        private readonly Icon icon;
        private readonly Size size;

        internal IconImage(byte[] entry, byte[] data)
        {
            // A 0 in the directory stands for 256 pixels.
            size = new Size(entry[0] == 0 ? 256 : entry[0], entry[1] == 0 ? 256 : entry[1]);

            MemoryStream single = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(single);
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)1);
            writer.Write(entry);
            writer.Write(data.Length);
            writer.Write(6 + 16);
            writer.Write(data);
            writer.Flush();
            single.Position = 0;
            icon = new Icon(single);
        }

        public Icon Icon
        {
            get { return icon; }
        }

        public Size Size
        {
            get { return size; }
        }
    }
}
