/*
 * Decodes the GIF named on the command line and prints one line per frame with its size, delay and
 * top-left colour. Exit code 0 means every frame decoded, and 1 means there was no argument or the
 * data was bad.
 */
using System;
using System.IO;

namespace DVDLogoMod.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- file.gif");
                return 1;
            }

            try
            {
                var frames = GifDecoder.Decode(File.ReadAllBytes(args[0]));
                for (int i = 0; i < frames.Count; i++)
                {
                    var texture = frames[i].Texture;
                    // Texture rows run bottom-up, so the image's top-left pixel starts the last row.
                    var pixel = texture.GetPixels32()[(texture.height - 1) * texture.width];
                    Console.WriteLine(
                        $"Frame {i + 1}: {texture.width}x{texture.height}, {frames[i].DelaySeconds:0.00} s, top-left RGBA {pixel.r},{pixel.g},{pixel.b},{pixel.a}");
                }
                return 0;
            }
            catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException)
            {
                // Only malformed or truncated data is caught here; a missing file or any other
                // exception still ends the program unhandled.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
