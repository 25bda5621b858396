/*
 * Decodes a GIF byte array into one Unity texture per image, each holding the full logical screen
 * with earlier frames composited underneath. Decode walks the blocks in file order. A Graphics
 * Control Extension stores transparency, delay and disposal for the next image only. Each image
 * descriptor is LZW-decoded, deinterlaced if flagged, drawn onto a canvas shared across frames,
 * and uploaded as a vertically flipped copy. Its disposal method then decides what the canvas
 * holds when the next image is drawn. If anything throws, the textures made so far are destroyed
 * and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DVDLogoMod
{
    /// <summary>
    /// One composited frame: the texture always has the logical screen size, and DelaySeconds is
    /// the display time taken from the preceding control extension.
    /// </summary>
    public struct GifFrame
    {
        public Texture2D Texture;
        public float DelaySeconds;
    }

    public static class GifDecoder
    {
        /// <summary>
        /// LZW codes never grow wider than 12 bits, so the dictionary holds at most 4096 entries.
        /// </summary>
        private const int MaxLzwBits = 12;
        private const int MaxLzwCodes = 1 << MaxLzwBits;

        /// <summary>
        /// Returns frames in file order, and the caller owns their textures. Throws
        /// InvalidDataException for a bad signature, oversize dimensions, a missing color table, an
        /// out-of-range minimum code size or zero frames. A truncated stream surfaces as
        /// BinaryReader's EndOfStreamException.
        /// </summary>
        public static List<GifFrame> Decode(byte[] bytes)
        {
            var frames = new List<GifFrame>();

            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var br = new BinaryReader(ms))
                {
                    var sig = br.ReadBytes(6);
                    var sigStr = System.Text.Encoding.ASCII.GetString(sig);
                    if (sigStr != "GIF87a" && sigStr != "GIF89a")
                        throw new InvalidDataException("Not a GIF file (no GIF87a/GIF89a signature).");

                    // BinaryReader reads little-endian, which is the byte order GIF uses for all
                    // 16-bit fields.
                    int lsdWidth = br.ReadUInt16();
                    int lsdHeight = br.ReadUInt16();
                    // Checking against the GPU limit up front keeps Texture2D creation from
                    // failing after earlier frames were already built.
                    int maxTextureSize = SystemInfo.maxTextureSize;
                    if (lsdWidth > maxTextureSize || lsdHeight > maxTextureSize)
                        throw new InvalidDataException(
                            $"GIF logical screen {lsdWidth}x{lsdHeight} exceeds the maximum texture size {maxTextureSize}.");
                    byte packed = br.ReadByte();
                    // The background color index and the pixel aspect ratio are read and ignored.
                    br.ReadByte();
                    br.ReadByte();

                    bool hasGct = (packed & 0x80) != 0;
                    // The low three bits give the table size as 2^(n+1), e.g. n=7 gives 2 << 7 =
                    // 256 entries and n=0 gives 2.
                    int gctSize = 2 << (packed & 0x07);

                    Color32[] gct = null;
                    if (hasGct)
                        gct = ReadColorTable(br, gctSize);

                    // Starts fully transparent black, since default Color32 is all zeros, and
                    // persists across frames so each image draws over the previous result.
                    Color32[] canvas = new Color32[lsdWidth * lsdHeight];

                    // When non-null, holds the canvas to restore before the next image draws; only
                    // disposal method 3 sets it.
                    Color32[] previousCanvas = null;
                    int pendingTransparentIndex = -1;
                    // Transparency and disposal are reset after each image, but the delay is not,
                    // so an image with no preceding control extension reuses the last delay.
                    float pendingDelay = 0.1f;
                    int pendingDisposal = 0;

                    bool done = false;
                    while (!done)
                    {
                        byte blockType = br.ReadByte();

                        switch (blockType)
                        {
                            case 0x21: // extension
                                byte extLabel = br.ReadByte();
                                if (extLabel == 0xF9) // Graphics Control Extension
                                {
                                    br.ReadByte(); // block size (4)
                                    byte gcePacked = br.ReadByte();
                                    ushort gceDelay = br.ReadUInt16();
                                    byte gceTransparentIdx = br.ReadByte();
                                    br.ReadByte(); // block terminator (0x00)

                                    // Disposal sits in bits 2–4 and transparency in bit 0, e.g.
                                    // packed 0x09 gives disposal (0x09 >> 2) & 7 = 2 with
                                    // transparency on.
                                    pendingDisposal = (gcePacked >> 2) & 0x07;
                                    bool hasTransparent = (gcePacked & 0x01) != 0;
                                    pendingTransparentIndex = hasTransparent ? gceTransparentIdx : -1;
                                    // The delay is in hundredths of a second, so 5 becomes 0.05 s;
                                    // a zero delay is replaced by 0.1 s.
                                    pendingDelay = gceDelay > 0 ? gceDelay / 100f : 0.1f;
                                }
                                else
                                {
                                    // Any other extension is skipped by walking its
                                    // length-prefixed sub-blocks to the zero terminator.
                                    SkipSubBlocks(br);
                                }
                                break;

                            case 0x2C: // image descriptor
                                ushort left = br.ReadUInt16();
                                ushort top = br.ReadUInt16();
                                ushort frameWidth = br.ReadUInt16();
                                ushort frameHeight = br.ReadUInt16();
                                if (frameWidth > maxTextureSize || frameHeight > maxTextureSize)
                                    throw new InvalidDataException(
                                        $"GIF frame {frameWidth}x{frameHeight} exceeds the maximum texture size {maxTextureSize}.");
                                byte framePacked = br.ReadByte();

                                bool hasLct = (framePacked & 0x80) != 0;
                                bool interlaced = (framePacked & 0x40) != 0;
                                int lctSize = 2 << (framePacked & 0x07);

                                // A local table replaces the global one for this image only; later
                                // images fall back to the global table again.
                                Color32[] colorTable = gct;
                                if (hasLct) colorTable = ReadColorTable(br, lctSize);
                                if (colorTable == null)
                                    throw new InvalidDataException("GIFs have neither a global nor a local color table.");

                                byte minCodeSize = br.ReadByte();
                                // At 12 the clear code would be 4096, leaving no room in a 12-bit
                                // dictionary, so sizes of 12 and above are rejected.
                                if (minCodeSize >= MaxLzwBits)
                                    throw new InvalidDataException($"Invalid LZW minimum code size {minCodeSize} in GIF.");
                                byte[] compressed = ReadSubBlocksData(br);

                                // Always yields exactly frameWidth * frameHeight indices,
                                // zero-padded if the code stream ends early.
                                int[] indices = LzwDecode(compressed, minCodeSize, frameWidth * frameHeight);
                                if (interlaced)
                                    indices = Deinterlace(indices, frameWidth, frameHeight);

                                if (previousCanvas != null)
                                {
                                    // Puts back the canvas saved before the previous image drew,
                                    // which is disposal method 3 of that image.
                                    Array.Copy(previousCanvas, canvas, canvas.Length);
                                }
                                // Taken after any restore but before this image draws, so disposal
                                // 3 of this image returns to this state.
                                Color32[] snapshotForDispose3 = (Color32[])canvas.Clone();

                                // Pixels equal to the transparent index are left untouched, so the
                                // canvas below shows through.
                                CompositeFrame(canvas, lsdWidth, lsdHeight, indices, colorTable,
                                               pendingTransparentIndex, left, top, frameWidth, frameHeight);

                                var texture = new Texture2D(lsdWidth, lsdHeight, TextureFormat.RGBA32, false);
                                texture.filterMode = FilterMode.Point;
                                texture.wrapMode = TextureWrapMode.Clamp;
                                // FlipVertical returns a new array, leaving the canvas top-down
                                // for compositing the next image.
                                texture.SetPixels32(FlipVertical(canvas, lsdWidth, lsdHeight));
                                // No mipmap update, and the CPU-side copy is released, so the
                                // texture is no longer readable from script.
                                texture.Apply(false, true);

                                frames.Add(new GifFrame { Texture = texture, DelaySeconds = pendingDelay });

                                // Disposal 2 clears this image's rectangle to transparent, and 3
                                // schedules a restore to the snapshot. Values 0, 1 and any others
                                // keep the canvas as drawn.
                                switch (pendingDisposal)
                                {
                                    case 2:
                                        ClearRegion(canvas, lsdWidth, lsdHeight, left, top, frameWidth, frameHeight);
                                        previousCanvas = null;
                                        break;
                                    case 3:
                                        previousCanvas = snapshotForDispose3;
                                        break;
                                    default:
                                        previousCanvas = null;
                                        break;
                                }

                                pendingTransparentIndex = -1;
                                pendingDisposal = 0;
                                break;

                            case 0x3B: // trailer
                                done = true;
                                break;

                            default:
                                // An unknown block ends parsing without an exception, so the
                                // frames decoded so far are returned.
                                UnityEngine.Debug.LogWarning(
                                    $"[GifDecoder] Unexpected byte in a block 0x{blockType:X2} — Parsing stopped; frames decoded: {frames.Count}.");
                                done = true;
                                break;
                        }

                        // A stream that ends without the 0x3B trailer still finishes normally
                        // here.
                        if (ms.Position >= ms.Length) done = true;
                    }
                }
            }
            catch
            {
                // The textures already made belong to no caller yet, so they are destroyed here.
                foreach (var frame in frames)
                    UnityEngine.Object.Destroy(frame.Texture);
                throw;
            }

            // This check runs outside the try, so there are no textures to destroy when it throws.
            if (frames.Count == 0)
                throw new InvalidDataException("No frames were found in the GIF.");

            return frames;
        }

        private static Color32[] ReadColorTable(BinaryReader br, int size)
        {
            // Each entry is three bytes in red, green, blue order; alpha is forced to opaque.
            var table = new Color32[size];
            for (int i = 0; i < size; i++)
            {
                byte r = br.ReadByte(), g = br.ReadByte(), b = br.ReadByte();
                table[i] = new Color32(r, g, b, 255);
            }
            return table;
        }

        private static void SkipSubBlocks(BinaryReader br)
        {
            byte len;
            // Each sub-block starts with a length byte, and a zero length ends the chain.
            while ((len = br.ReadByte()) != 0)
                br.ReadBytes(len);
        }

        private static byte[] ReadSubBlocksData(BinaryReader br)
        {
            // Concatenates the payloads of all sub-blocks into one contiguous LZW code stream.
            using (var ms = new MemoryStream())
            {
                byte len;
                while ((len = br.ReadByte()) != 0)
                {
                    var chunk = br.ReadBytes(len);
                    ms.Write(chunk, 0, chunk.Length);
                }
                return ms.ToArray();
            }
        }

        private static int[] LzwDecode(byte[] data, int minCodeSize, int expectedPixelCount)
        {
            // Example with minCodeSize 2: clear code 4, end code 5, first free code 6, and codes
            // start 3 bits wide.
            int clearCode = 1 << minCodeSize;
            int endCode = clearCode + 1;
            int codeSize = minCodeSize + 1;
            int nextCode = endCode + 1;

            var dictionary = new List<byte[]>(MaxLzwCodes);

            // Restores the initial state: one single-byte entry per literal, then null
            // placeholders for the clear and end codes, so the next added entry lands at nextCode.
            void resetDictionary()
            {
                dictionary.Clear();
                for (int i = 0; i < clearCode; i++) dictionary.Add(new byte[] { (byte)i });
                dictionary.Add(null);
                dictionary.Add(null);
                codeSize = minCodeSize + 1;
                nextCode = endCode + 1;
            }
            resetDictionary();

            var output = new List<byte>(expectedPixelCount);

            int bitPos = 0;
            int totalBits = data.Length * 8;

            // Reads codeSize bits least-significant bit first, crossing byte boundaries. Running
            // out of data mid-code returns endCode, which ends decoding.
            int readCode()
            {
                int code = 0;
                for (int i = 0; i < codeSize; i++)
                {
                    if (bitPos >= totalBits) return endCode;

                    int byteIdx = bitPos >> 3;
                    int bitIdx = bitPos & 7;
                    int bit = (data[byteIdx] >> bitIdx) & 1;
                    code |= bit << i;
                    bitPos++;
                }
                return code;
            }

            byte[] prev = null;

            // Stops once enough pixels exist, even if more codes follow before the end code.
            while (output.Count < expectedPixelCount)
            {
                int code = readCode();

                if (code == clearCode)
                {
                    resetDictionary();
                    prev = null;
                    continue;
                }

                if (code == endCode)
                    break;

                byte[] entry;
                if (code < dictionary.Count && dictionary[code] != null)
                {
                    entry = dictionary[code];
                }
                else if (code == nextCode && prev != null)
                {
                    // The code is the one about to be defined, so its string is prev plus prev's
                    // first byte, e.g. prev {3,1} gives {3,1,3}.
                    entry = new byte[prev.Length + 1];
                    Array.Copy(prev, entry, prev.Length);
                    entry[prev.Length] = prev[0];
                }
                else
                {
                    // Any other unknown code stops decoding, and the remaining pixels stay index
                    // 0.
                    break;
                }

                output.AddRange(entry);

                // Nothing is added for the first code after a clear, and once 4096 entries exist
                // the dictionary is frozen until the next clear code.
                if (prev != null && nextCode < MaxLzwCodes)
                {
                    var newEntry = new byte[prev.Length + 1];
                    Array.Copy(prev, newEntry, prev.Length);
                    newEntry[prev.Length] = entry[0];

                    if (nextCode == dictionary.Count)
                        dictionary.Add(newEntry);
                    else
                        dictionary[nextCode] = newEntry;

                    nextCode++;
                    // Width grows when the next free code no longer fits, e.g. at codeSize 3,
                    // reaching nextCode 8 switches to 4-bit codes.
                    if (nextCode == (1 << codeSize) && codeSize < MaxLzwBits)
                        codeSize++;
                }

                prev = entry;
            }

            // The last entry may overshoot the pixel count, so the output is trimmed to
            // expectedPixelCount here; a shortfall stays zero.
            var result = new int[expectedPixelCount];
            int count = Math.Min(output.Count, expectedPixelCount);
            for (int i = 0; i < count; i++) result[i] = output[i];
            return result;
        }

        /// <summary>
        /// Interlaced rows arrive in four passes: every 8th row from 0, every 8th from 4, every 4th
        /// from 2, then every 2nd from 1. For height 10 the source rows map to 0, 8, 4, 2, 6, 1, 3,
        /// 5, 7, 9.
        /// </summary>
        private static int[] Deinterlace(int[] indices, int width, int height)
        {
            var result = new int[indices.Length];
            // Shared by all passes, so each pass continues from where the previous one stopped
            // reading.
            int srcRow = 0;

            void copyPass(int start, int step)
            {
                for (int y = start; y < height; y += step)
                {
                    Array.Copy(indices, srcRow * width, result, y * width, width);
                    srcRow++;
                }
            }

            copyPass(0, 8);
            copyPass(4, 8);
            copyPass(2, 4);
            copyPass(1, 2);

            return result;
        }

        /// <summary>
        /// Draws the frame rectangle at (left, top), clipping any part outside the canvas.
        /// </summary>
        private static void CompositeFrame(Color32[] canvas, int canvasWidth, int canvasHeight,
            int[] indices, Color32[] colorTable, int transparentIndex,
            int left, int top, int frameWidth, int frameHeight)
        {
            for (int y = 0; y < frameHeight; y++)
            {
                int dstY = top + y;
                if (dstY < 0 || dstY >= canvasHeight) continue;

                for (int x = 0; x < frameWidth; x++)
                {
                    int dstX = left + x;
                    if (dstX < 0 || dstX >= canvasWidth) continue;

                    int idx = indices[y * frameWidth + x];
                    if (idx == transparentIndex) continue;
                    // Indices beyond the active color table are skipped instead of throwing.
                    if (idx < 0 || idx >= colorTable.Length) continue;

                    canvas[dstY * canvasWidth + dstX] = colorTable[idx];
                }
            }
        }

        private static void ClearRegion(Color32[] canvas, int canvasWidth, int canvasHeight,
            int left, int top, int regionWidth, int regionHeight)
        {
            // Disposal 2 restores to fully transparent black, matching the canvas's initial state.
            var clear = new Color32(0, 0, 0, 0);
            for (int y = 0; y < regionHeight; y++)
            {
                int dstY = top + y;
                if (dstY < 0 || dstY >= canvasHeight) continue;
                for (int x = 0; x < regionWidth; x++)
                {
                    int dstX = left + x;
                    if (dstX < 0 || dstX >= canvasWidth) continue;
                    canvas[dstY * canvasWidth + dstX] = clear;
                }
            }
        }

        // GIF rows are top-down while Unity Texture2D rows are bottom-up
        private static Color32[] FlipVertical(Color32[] pixels, int width, int height)
        {
            // Row y moves to row height−1−y, e.g. with height 3, row 0 becomes row 2.
            var flipped = new Color32[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                int srcRow = y * width;
                int dstRow = (height - 1 - y) * width;
                Array.Copy(pixels, srcRow, flipped, dstRow, width);
            }
            return flipped;
        }
    }
}
