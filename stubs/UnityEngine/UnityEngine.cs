// A plain stand-in for Unity's engine, not Unity itself. It holds only the members that the decoder,
// its example and its tests call, so that they build and run without the native engine.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Point
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Object
    {
        // There is no native engine here, so there is nothing to release.
        public static void Destroy(Object obj)
        {
        }
    }

    public class Texture2D : Object
    {
        // The pixels stay here in place of the GPU's copy, so they can always be read back.
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels32(Color32[] colors)
        {
            pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        // There is no GPU here, so the upload does nothing.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public static class SystemInfo
    {
        // This is a common GPU limit.
        public static int maxTextureSize => 16384;
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
