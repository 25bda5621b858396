/*
 * Assembles GIF files in memory for the decoder tests. The constructor writes the signature,
 * screen descriptor and optional global colour table, and each chained call appends one block.
 * Bytes then copies the result, with or without the trailer. All calls share one growing byte
 * list, so block order is exactly call order. Nothing is validated, so tests can build malformed
 * files as easily as valid ones.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DVDLogoMod.Tests
{
    // Writes GIF89a bytes block by block. Colour tables hold a power of two entries, from 2 to 256.
    public class GifBuilder
    {
        private readonly List<byte> bytes = new List<byte>();

        public GifBuilder(int width, int height, Color32[] global)
        {
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            Short(width);
            Short(height);
            bytes.Add(TableFlags(global));
            // Background colour index and pixel aspect ratio follow, both zero.
            bytes.Add(0);
            bytes.Add(0);
            Table(global);
        }

        /// <summary>
        /// Appends bytes as given, for blocks the builder has no method for, such as a comment
        /// extension or a stray byte.
        /// </summary>
        public GifBuilder Raw(params byte[] data)
        {
            bytes.AddRange(data);
            return this;
        }

        public GifBuilder Gce(int delay, int disposal = 0, int transparent = -1)
        {
            // Packed byte: disposal goes in bits 2 to 4 and the transparency flag in bit 0, so
            // disposal 2 with transparent index 1 gives 2<<2|1 = 9. The delay follows in
            // hundredths of a second.
            bytes.AddRange(new byte[] { 0x21, 0xF9, 4, (byte)(disposal << 2 | (transparent >= 0 ? 1 : 0)) });
            Short(delay);
            bytes.Add((byte)(transparent >= 0 ? transparent : 0));
            bytes.Add(0);
            return this;
        }

        // Without explicit codes, each pixel is written as its own literal code between a clear
        // code and an end code.
        public GifBuilder Image(int left, int top, int width, int height, params int[] pixels)
        {
            return Image(left, top, width, height, null, false, 3, null, pixels);
        }

        public GifBuilder Image(int left, int top, int width, int height, Color32[] local = null,
            bool interlaced = false, int minCodeSize = 3, int[] codes = null, params int[] pixels)
        {
            // Clear is 2^minCodeSize and end is one more. For the default 3 that is 8 and 9, so
            // pixels 0,1 become codes 8,0,1,9.
            int clear = 1 << minCodeSize;
            codes = codes ?? new[] { clear }.Concat(pixels).Concat(new[] { clear + 1 }).ToArray();
            bytes.Add(0x2C);
            Short(left);
            Short(top);
            Short(width);
            Short(height);
            bytes.Add((byte)(TableFlags(local) | (interlaced ? 0x40 : 0)));
            Table(local);
            bytes.Add((byte)minCodeSize);

            // Codes are packed least-significant bit first, and widen as the decoder's dictionary grows.
            var data = new List<byte>();
            // Width starts one bit above the minimum, and the first free dictionary slot comes
            // right after clear and end.
            int bitPos = 0, codeSize = minCodeSize + 1, nextCode = clear + 2;
            bool afterClear = true;
            foreach (int code in codes)
            {
                for (int i = 0; i < codeSize; i++, bitPos++)
                {
                    if (bitPos % 8 == 0) data.Add(0);
                    data[data.Count - 1] |= (byte)(((code >> i) & 1) << (bitPos % 8));
                }
                // The first code after a clear adds no entry, and each later code adds one. The
                // width grows once the next slot reaches 2^width, up to 12 bits. With minimum 2,
                // codes 4,1,6,7 leave nextCode at 8 = 2^3, so the next code is 4 bits wide.
                if (code == clear)
                {
                    codeSize = minCodeSize + 1;
                    nextCode = clear + 2;
                    afterClear = true;
                }
                else if (afterClear)
                    afterClear = false;
                else if (nextCode < 4096 && ++nextCode == 1 << codeSize && codeSize < 12)
                    codeSize++;
            }

            // Test images are small, so their data fits in one sub-block.
            bytes.Add((byte)data.Count);
            bytes.AddRange(data);
            // A zero-length sub-block ends the image data.
            bytes.Add(0);
            return this;
        }

        /// <summary>
        /// Leaving out the 0x3B trailer builds a stream that simply stops after its last block.
        /// </summary>
        public byte[] Bytes(bool trailer = true)
        {
            return trailer ? bytes.Concat(new byte[] { 0x3B }).ToArray() : bytes.ToArray();
        }

        private void Short(int value)
        {
            bytes.Add((byte)value);
            bytes.Add((byte)(value >> 8));
        }

        private static byte TableFlags(Color32[] table)
        {
            if (table == null) return 0;
            // The size field N means 2^(N+1) entries, so this finds the smallest N that holds the
            // table: 8 entries give N = 2, and 2 entries give N = 0.
            int sizeBits = 0;
            while (2 << sizeBits < table.Length) sizeBits++;
            return (byte)(0x80 | sizeBits);
        }

        private void Table(Color32[] table)
        {
            // Entries are written as RGB triples. Alpha is not stored, and a null table writes
            // nothing.
            foreach (var c in table ?? new Color32[0])
                bytes.AddRange(new[] { c.r, c.g, c.b });
        }
    }
}
