/*
 * Checks GifDecoder.Decode against GIF bytes built with GifBuilder. The tests cover frame count,
 * screen-sized textures, pixel colours after compositing, disposal and interlacing, LZW decoding
 * and delays. They also cover which inputs must throw and which must still return the frames read
 * so far. Pixels are compared through Indices, which turns a texture back into palette indices in
 * top-down order, so expected arrays read like the image itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DVDLogoMod.Tests
{
    public class GifDecoderTests
    {
        /// <summary>
        /// Eight distinct opaque colours fill a table that matches the builder's default minimum
        /// code size of 3. Local's two colours differ from all of them, so Indices reports them as
        /// 8 and 9.
        /// </summary>
        private static readonly Color32[] Global = Enumerable.Range(0, 8)
            .Select(i => new Color32((byte)(i * 30), (byte)(i * 10), 7, 255)).ToArray();
        private static readonly Color32[] Local = { new Color32(200, 0, 1, 255), new Color32(210, 0, 2, 255) };

        // Maps a texture's pixels, top row first, to their index in Global followed by Local, with -1
        // for transparent black.
        private static int[] Indices(Texture2D texture)
        {
            var palette = Global.Concat(Local).ToList();
            var pixels = texture.GetPixels32();
            var result = new List<int>();
            // Rows are stored bottom-up, so walking y downward yields the top row first. A colour
            // found in neither table also gets -1, from FindIndex.
            for (int y = texture.height - 1; y >= 0; y--)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    var p = pixels[y * texture.width + x];
                    result.Add(p.a == 0 && p.r == 0 ? -1 : palette.FindIndex(c => c.Equals(p)));
                }
            }
            return result.ToArray();
        }

        [Fact]
        public void DecodesEachImageToAScreenSizedTextureWithItsDelay()
        {
            // The raw bytes form a comment extension with one sub-block, which the decoder is
            // expected to skip. The second image covers only the top-left pixel, yet its frame is
            // still 2x2.
            var gif = new GifBuilder(2, 2, Global)
                .Raw(0x21, 0xFE, 2, (byte)'h', (byte)'i', 0)
                .Gce(5).Image(0, 0, 2, 2, 0, 1, 2, 3)
                .Gce(20).Image(0, 0, 1, 1, 4)
                .Bytes();

            var frames = GifDecoder.Decode(gif);

            Assert.Equal(2, frames.Count);
            Assert.All(frames, f => Assert.Equal((2, 2), (f.Texture.width, f.Texture.height)));
            Assert.All(frames, f => Assert.Equal(FilterMode.Point, f.Texture.filterMode));
            Assert.All(frames, f => Assert.Equal(TextureWrapMode.Clamp, f.Texture.wrapMode));
            // GetPixels32 starts at the bottom row, so a top row of 0,1 over a bottom row of 2,3
            // reads 2,3,0,1. The second frame keeps that and replaces only the top-left pixel with
            // 4.
            Assert.Equal(new[] { Global[2], Global[3], Global[0], Global[1] }, frames[0].Texture.GetPixels32());
            Assert.Equal(new[] { Global[2], Global[3], Global[4], Global[1] }, frames[1].Texture.GetPixels32());
            // Gce delays are in hundredths: 5 and 20 become 0.05 and 0.2 seconds.
            Assert.Equal(0.05f, frames[0].DelaySeconds);
            Assert.Equal(0.2f, frames[1].DelaySeconds);
        }

        public static IEnumerable<object[]> Rejected()
        {
            var noSignature = new GifBuilder(1, 1, Global).Image(0, 0, 1, 1, 0).Bytes();
            noSignature[2] = (byte)'X';
            yield return new object[] { noSignature, typeof(InvalidDataException) };
            // The expected rejections, in order, are a broken signature, a 16385-pixel-wide
            // screen, a 16385-row image, no colour table at all, minimum code size 12 with no
            // codes, and a file with no image.
            yield return new object[] { new GifBuilder(16385, 1, Global).Bytes(), typeof(InvalidDataException) };
            yield return new object[] { new GifBuilder(1, 1, Global).Image(0, 0, 1, 16385).Bytes(), typeof(InvalidDataException) };
            yield return new object[] { new GifBuilder(1, 1, null).Image(0, 0, 1, 1, 0).Bytes(), typeof(InvalidDataException) };
            yield return new object[] { new GifBuilder(1, 1, Global).Image(0, 0, 1, 1, minCodeSize: 12, codes: new int[0]).Bytes(), typeof(InvalidDataException) };
            yield return new object[] { new GifBuilder(1, 1, Global).Bytes(), typeof(InvalidDataException) };
            var cut = new GifBuilder(1, 1, Global).Image(0, 0, 1, 1, 0).Bytes();
            // Dropping the last 8 bytes removes the trailer, terminator, two data bytes, count,
            // minimum code size, flags byte and the height's high byte. The stream therefore ends
            // inside the image descriptor.
            yield return new object[] { cut.Take(cut.Length - 8).ToArray(), typeof(EndOfStreamException) };
        }

        [Theory]
        [MemberData(nameof(Rejected))]
        public void RejectsInputThatIsNotAWholeGif(byte[] gif, Type exception)
        {
            Assert.Throws(exception, () => GifDecoder.Decode(gif));
        }

        [Fact]
        public void CompositesTransparencyOffsetsAndLocalTables()
        {
            var gif = new GifBuilder(2, 2, Global)
                .Image(0, 0, 2, 2, 0, 0, 0, 0)
                .Gce(1, transparent: 1).Image(1, 0, 1, 2, 1, 2)
                .Image(0, 1, 1, 1, local: Local, pixels: 1)
                .Bytes();

            var frames = GifDecoder.Decode(gif);

            // Index 1 is transparent for the second image only. Its top pixel leaves the 0
            // beneath, and its bottom pixel paints 2. The third image has no Gce, so its index 1
            // is drawn from Local and shows as 9 in the bottom-left.
            Assert.Equal(new[] { 0, 0, 0, 2 }, Indices(frames[1].Texture));
            Assert.Equal(new[] { 0, 0, 9, 2 }, Indices(frames[2].Texture));
        }

        [Fact]
        public void DisposalClearsOrRestoresBeforeTheNextImage()
        {
            var gif = new GifBuilder(2, 2, Global)
                .Image(0, 0, 2, 2, 0, 1, 2, 3)
                .Gce(1, disposal: 2).Image(1, 0, 1, 1, 4)
                .Gce(1, disposal: 3).Image(0, 1, 1, 1, 5)
                .Image(1, 1, 1, 1, 6)
                .Bytes();

            var frames = GifDecoder.Decode(gif);

            // Disposal 2 clears the 4 to transparent before the next frame. Disposal 3 restores
            // the bottom-left 2 before the image at (1,1) is drawn.
            Assert.Equal(new[] { 0, 4, 2, 3 }, Indices(frames[1].Texture));
            Assert.Equal(new[] { 0, -1, 5, 3 }, Indices(frames[2].Texture));
            Assert.Equal(new[] { 0, -1, 2, 6 }, Indices(frames[3].Texture));
        }

        [Fact]
        public void PlacesInterlacedRowsInDisplayOrder()
        {
            // Rows are stored in interlace pass order: every eighth row from 0, then every eighth
            // from 4, then every fourth from 2, then the odd rows. Each pixel's index equals its
            // display row, so the decoded column must read 0 to 7.
            var gif = new GifBuilder(1, 8, Global).Image(0, 0, 1, 8, interlaced: true, pixels: new[] { 0, 4, 2, 6, 1, 3, 5, 7 }).Bytes();

            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, Indices(GifDecoder.Decode(gif)[0].Texture));
        }

        // With a minimum code size of 2, code 4 clears and code 5 ends. The first run grows the code
        // width to 4 bits and names each entry while it is being built; the clear code restarts both.
        [Theory]
        [InlineData(new[] { 4, 1, 6, 7, 8, 5 }, new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 })]
        [InlineData(new[] { 4, 1, 6, 7, 4, 2, 6, 5 }, new[] { 1, 1, 1, 1, 1, 1, 2, 2, 2, 0 })]
        public void DecodesLzwRunsAndClearCodes(int[] codes, int[] expected)
        {
            // In the second case, codes 1, 6 and 7 give one, two and three 1s. After the clear, 2
            // and 6 give three 2s. That makes nine pixels, and the tenth is expected to read as
            // Global[0].
            var gif = new GifBuilder(10, 1, Global).Image(0, 0, 10, 1, minCodeSize: 2, codes: codes).Bytes();

            Assert.Equal(expected, Indices(GifDecoder.Decode(gif)[0].Texture));
        }

        [Fact]
        public void DelayFallsBackToATenthAndCarriesOver()
        {
            var gif = new GifBuilder(1, 1, Global)
                .Gce(0).Image(0, 0, 1, 1, 0)
                .Gce(7).Image(0, 0, 1, 1, 0)
                .Image(0, 0, 1, 1, 0)
                .Bytes();

            // A zero delay falls back to 0.1 seconds, and the third image, with no Gce, keeps the
            // previous 0.07.
            Assert.Equal(new[] { 0.1f, 0.07f, 0.07f }, GifDecoder.Decode(gif).Select(f => f.DelaySeconds));
        }

        [Fact]
        public void KeepsDecodedFramesWhenTheStreamEndsEarly()
        {
            // 0x99 is not a valid block introducer, and the second file lacks its trailer. Unlike
            // the cut file in Rejected, both stop between blocks, so the one decoded frame is
            // expected back rather than an exception.
            var unknownBlock = new GifBuilder(1, 1, Global).Image(0, 0, 1, 1, 0).Raw(0x99).Image(0, 0, 1, 1, 0).Bytes();
            var noTrailer = new GifBuilder(1, 1, Global).Image(0, 0, 1, 1, 0).Bytes(trailer: false);

            Assert.Single(GifDecoder.Decode(unknownBlock));
            Assert.Single(GifDecoder.Decode(noTrailer));
        }
    }
}
