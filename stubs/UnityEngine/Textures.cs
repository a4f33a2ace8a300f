// A stand-in of the Unity engine for running the game here (not Unity itself): textures, render
// textures, screen captures (a blank image of the screen's size) and PNG/JPEG encoding of a
// texture's pixels.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Keeps textures as plain pixel arrays in memory. Texture2D stores Color32 pixels bottom row
    /// first and encodes them through the internal ImageFiles PNG and JPEG writers. RenderTexture,
    /// Graphics and ScreenCapture hold only sizes and settings and draw nothing, so reading pixels
    /// from a render texture or from the screen gives opaque black. Screen captures are black
    /// images of Screen's size, with a superSize below 1 counted as 1. Apply, Release and Blit do
    /// nothing, because there is no GPU copy.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get { return w; } set { w = value; } }
        public virtual int height { get { return h; } set { h = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
    }

    /// <summary>A texture whose pixels are kept (RGBA, rows from the bottom).</summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;
        bool mips;
        public TextureFormat format { get; private set; }
        public override int mipmapCount => mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = Math.Max(1, width); h = Math.Max(1, height); format = textureFormat; mips = mipChain; name = "";
        }

        static Texture2D Solid(string name, Color32 c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }; t.Fill(c); return t; }
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= Solid("UnityWhite", new Color32(255, 255, 255, 255));

        Color32[] Pixels => pixels ??= new Color32[w * h];
        internal void Fill(Color32 c) { var p = Pixels; for (int i = 0; i < p.Length; i++) p[i] = c; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) Pixels[y * w + x] = color; }
        public Color32[] GetPixels32() { return (Color32[])Pixels.Clone(); }
        public void SetPixels(Color[] colors) { var p = Pixels; for (int i = 0; i < p.Length && i < colors.Length; i++) p[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { var p = Pixels; Array.Copy(colors, p, Math.Min(colors.Length, p.Length)); }
        /// <summary>
        /// Does nothing here, where Unity uploads the pixels to the GPU, so pixel edits count at
        /// once without calling it.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// makeNoLongerReadable is ignored: in Unity, true drops the readable copy so later pixel
        /// reads fail, but here the pixels stay readable and editable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the active render texture (or the screen, which is blank) into this
        /// texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        /// <summary>
        /// Every pixel written is opaque black, whether or not a render texture is active, where
        /// Unity copies what was rendered; recalculateMipMaps is ignored, and pixels that fall
        /// outside this texture are dropped by SetPixel.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from != null ? from.PixelAt((int)source.x + x, (int)source.y + y) : new Color32(0, 0, 0, 255));
        }

        internal static Texture2D FromImageFile(string file)
        {
            var t = new Texture2D(8, 8, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(file) };
            if (ImageFiles.Size(File.ReadAllBytes(file), out int iw, out int ih)) { t.w = iw; t.h = ih; }
            t.Fill(new Color32(255, 255, 255, 255));
            return t;
        }

        public byte[] EncodeToPNG() { return ImageFiles.Png(w, h, Pixels, format != TextureFormat.RGB24); }
        public byte[] EncodeToJPG(int quality) { return ImageFiles.Jpeg(w, h, Pixels, quality); }
        internal override Object StandInClone() { var c = (Texture2D)base.StandInClone(); c.pixels = pixels != null ? (Color32[])pixels.Clone() : null; return c; }
    }

    /// <summary>A render texture: its size and a clear colour (nothing is drawn into it).</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format; name = "";
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// Does nothing, where Unity frees the texture's GPU memory; its size and settings stay
        /// usable after the call.
        /// </summary>
        public void Release() { }
        internal Color32 PixelAt(int x, int y) { return new Color32(0, 0, 0, 255); }

        /// <summary>
        /// Always makes a new render texture, where Unity hands out pooled ones; ReleaseTemporary
        /// only calls Release, which does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return new RenderTexture(width, height, depthBuffer, format); }
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both overloads copy nothing, where Unity draws the source into dest, so a later
        /// ReadPixels from dest still gives black.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    /// <summary>Screen captures: nothing is drawn here, so a capture is a blank (black) image of the
    /// screen's size.</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() { return CaptureScreenshotAsTexture(1); }
        /// <summary>
        /// Returns an opaque black image of Screen's size times superSize instead of the rendered
        /// frame.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int s = Math.Max(1, superSize);
            var t = new Texture2D(Screen.width * s, Screen.height * s, TextureFormat.RGBA32, false) { name = "Screenshot" };
            t.Fill(new Color32(0, 0, 0, 255));
            return t;
        }
        public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }
        /// <summary>
        /// Writes the black PNG at once and creates missing folders, where Unity writes the file
        /// after the frame has rendered; a relative name is taken from the process's current
        /// directory.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var t = CaptureScreenshotAsTexture(superSize);
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(filename, t.EncodeToPNG());
        }
    }

    /// <summary>Image files: reading a PNG/JPEG size, and small PNG and baseline JPEG encoders.</summary>
    static class ImageFiles
    {
        internal static bool Size(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d == null || d.Length < 24) return false;
            if (d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                width = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                height = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return width > 0 && height > 0;
            }
            if (d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int len = d[i + 2] << 8 | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = d[i + 5] << 8 | d[i + 6];
                        width = d[i + 7] << 8 | d[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        static readonly uint[] crcTable = MakeCrc();
        static uint[] MakeCrc()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            void U32(uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
            U32((uint)data.Length);
            var head = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(head, 0, 4); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (var b in head) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            U32(crc ^ 0xFFFFFFFFu);
        }

        /// <summary>A PNG (8-bit RGB or RGBA, no filtering), top row first.</summary>
        internal static byte[] Png(int w, int h, Color32[] px, bool alpha)
        {
            int bpp = alpha ? 4 : 3;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + w * bpp];
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < w; x++)
                    {
                        var c = px[y * w + x];
                        int o = 1 + x * bpp;
                        row[o] = c.r; row[o + 1] = c.g; row[o + 2] = c.b; if (alpha) row[o + 3] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var s = new MemoryStream();
            s.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            ihdr[0] = (byte)(w >> 24); ihdr[1] = (byte)(w >> 16); ihdr[2] = (byte)(w >> 8); ihdr[3] = (byte)w;
            ihdr[4] = (byte)(h >> 24); ihdr[5] = (byte)(h >> 16); ihdr[6] = (byte)(h >> 8); ihdr[7] = (byte)h;
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(s, "IHDR", ihdr);
            Chunk(s, "IDAT", raw.ToArray());
            Chunk(s, "IEND", new byte[0]);
            return s.ToArray();
        }

        // Baseline JPEG: YCbCr 4:4:4, the standard quantisation and Huffman tables of the JPEG
        // specification (Annex K), scaled by quality.
        static readonly byte[] lumQ = { 16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62, 18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99 };
        static readonly byte[] chrQ = { 17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99 };
        static readonly byte[] zigzag = { 0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };
        static readonly byte[] dcLumBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] dcLumVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] dcChrBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] dcChrVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] acLumBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] acLumVals = {
            0x01,0x02,0x03,0x00,0x04,0x11,0x05,0x12,0x21,0x31,0x41,0x06,0x13,0x51,0x61,0x07,0x22,0x71,0x14,0x32,0x81,0x91,0xa1,0x08,
            0x23,0x42,0xb1,0xc1,0x15,0x52,0xd1,0xf0,0x24,0x33,0x62,0x72,0x82,0x09,0x0a,0x16,0x17,0x18,0x19,0x1a,0x25,0x26,0x27,0x28,
            0x29,0x2a,0x34,0x35,0x36,0x37,0x38,0x39,0x3a,0x43,0x44,0x45,0x46,0x47,0x48,0x49,0x4a,0x53,0x54,0x55,0x56,0x57,0x58,0x59,
            0x5a,0x63,0x64,0x65,0x66,0x67,0x68,0x69,0x6a,0x73,0x74,0x75,0x76,0x77,0x78,0x79,0x7a,0x83,0x84,0x85,0x86,0x87,0x88,0x89,
            0x8a,0x92,0x93,0x94,0x95,0x96,0x97,0x98,0x99,0x9a,0xa2,0xa3,0xa4,0xa5,0xa6,0xa7,0xa8,0xa9,0xaa,0xb2,0xb3,0xb4,0xb5,0xb6,
            0xb7,0xb8,0xb9,0xba,0xc2,0xc3,0xc4,0xc5,0xc6,0xc7,0xc8,0xc9,0xca,0xd2,0xd3,0xd4,0xd5,0xd6,0xd7,0xd8,0xd9,0xda,0xe1,0xe2,
            0xe3,0xe4,0xe5,0xe6,0xe7,0xe8,0xe9,0xea,0xf1,0xf2,0xf3,0xf4,0xf5,0xf6,0xf7,0xf8,0xf9,0xfa };
        static readonly byte[] acChrBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] acChrVals = {
            0x00,0x01,0x02,0x03,0x11,0x04,0x05,0x21,0x31,0x06,0x12,0x41,0x51,0x07,0x61,0x71,0x13,0x22,0x32,0x81,0x08,0x14,0x42,0x91,
            0xa1,0xb1,0xc1,0x09,0x23,0x33,0x52,0xf0,0x15,0x62,0x72,0xd1,0x0a,0x16,0x24,0x34,0xe1,0x25,0xf1,0x17,0x18,0x19,0x1a,0x26,
            0x27,0x28,0x29,0x2a,0x35,0x36,0x37,0x38,0x39,0x3a,0x43,0x44,0x45,0x46,0x47,0x48,0x49,0x4a,0x53,0x54,0x55,0x56,0x57,0x58,
            0x59,0x5a,0x63,0x64,0x65,0x66,0x67,0x68,0x69,0x6a,0x73,0x74,0x75,0x76,0x77,0x78,0x79,0x7a,0x82,0x83,0x84,0x85,0x86,0x87,
            0x88,0x89,0x8a,0x92,0x93,0x94,0x95,0x96,0x97,0x98,0x99,0x9a,0xa2,0xa3,0xa4,0xa5,0xa6,0xa7,0xa8,0xa9,0xaa,0xb2,0xb3,0xb4,
            0xb5,0xb6,0xb7,0xb8,0xb9,0xba,0xc2,0xc3,0xc4,0xc5,0xc6,0xc7,0xc8,0xc9,0xca,0xd2,0xd3,0xd4,0xd5,0xd6,0xd7,0xd8,0xd9,0xda,
            0xe2,0xe3,0xe4,0xe5,0xe6,0xe7,0xe8,0xe9,0xea,0xf2,0xf3,0xf4,0xf5,0xf6,0xf7,0xf8,0xf9,0xfa };

        static (int code, int length)[] Codes(byte[] bits, byte[] vals)
        {
            var table = new (int, int)[256];
            int code = 0, k = 0;
            for (int len = 1; len <= 16; len++)
            {
                for (int i = 0; i < bits[len - 1]; i++) table[vals[k++]] = (code++, len);
                code <<= 1;
            }
            return table;
        }

        sealed class BitWriter
        {
            readonly Stream s; int acc, n;
            public BitWriter(Stream s) { this.s = s; }
            public void Put(int code, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    acc = acc << 1 | (code >> i & 1); n++;
                    if (n == 8) { s.WriteByte((byte)acc); if (acc == 0xFF) s.WriteByte(0); acc = n = 0; }
                }
            }
            public void Flush() { while (n != 0) Put(1, 1); }
        }

        // A capture here is one colour all over: its JPEG is encoded once per size, colour and quality.
        static readonly Dictionary<(int, int, int, int), byte[]> uniformJpegs = new Dictionary<(int, int, int, int), byte[]>();

        internal static byte[] Jpeg(int w, int h, Color32[] px, int quality)
        {
            Color32 first = px.Length > 0 ? px[0] : default;
            if (!Array.TrueForAll(px, c => c.r == first.r && c.g == first.g && c.b == first.b && c.a == first.a)) return EncodeJpeg(w, h, px, quality);
            var key = (w, h, first.r | first.g << 8 | first.b << 16 | first.a << 24, quality);
            if (!uniformJpegs.TryGetValue(key, out byte[] bytes)) uniformJpegs[key] = bytes = EncodeJpeg(w, h, px, quality);
            return (byte[])bytes.Clone();
        }

        static byte[] EncodeJpeg(int w, int h, Color32[] px, int quality)
        {
            quality = Mathf.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var qt = new[] { new int[64], new int[64] };
            for (int i = 0; i < 64; i++)
            {
                qt[0][i] = Mathf.Clamp((lumQ[i] * scale + 50) / 100, 1, 255);
                qt[1][i] = Mathf.Clamp((chrQ[i] * scale + 50) / 100, 1, 255);
            }
            var s = new MemoryStream();
            void B(params int[] bytes) { foreach (var b in bytes) s.WriteByte((byte)b); }
            B(0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 'J', 'F', 'I', 'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);
            for (int t = 0; t < 2; t++) { B(0xFF, 0xDB, 0, 67, t); for (int i = 0; i < 64; i++) B(qt[t][zigzag[i]]); }
            B(0xFF, 0xC0, 0, 17, 8, h >> 8, h & 0xFF, w >> 8, w & 0xFF, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1);
            void Huff(int cls, byte[] bits, byte[] vals)
            {
                B(0xFF, 0xC4, (19 + vals.Length) >> 8, (19 + vals.Length) & 0xFF, cls);
                foreach (var b in bits) B(b);
                foreach (var v in vals) B(v);
            }
            Huff(0x00, dcLumBits, dcLumVals); Huff(0x10, acLumBits, acLumVals); Huff(0x01, dcChrBits, dcChrVals); Huff(0x11, acChrBits, acChrVals);
            B(0xFF, 0xDA, 0, 12, 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0);
            var dc = new[] { Codes(dcLumBits, dcLumVals), Codes(dcChrBits, dcChrVals) };
            var ac = new[] { Codes(acLumBits, acLumVals), Codes(acChrBits, acChrVals) };
            var bw = new BitWriter(s);
            var prev = new int[3];
            var block = new float[64]; var coef = new float[64];
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                    for (int comp = 0; comp < 3; comp++)
                    {
                        for (int y = 0; y < 8; y++)
                            for (int x = 0; x < 8; x++)
                            {
                                // JPEG rows go top down; the texture's rows go bottom up.
                                int sx = Math.Min(bx + x, w - 1), sy = h - 1 - Math.Min(by + y, h - 1);
                                var c = px[sy * w + sx];
                                float v = comp == 0 ? 0.299f * c.r + 0.587f * c.g + 0.114f * c.b
                                    : comp == 1 ? -0.168736f * c.r - 0.331264f * c.g + 0.5f * c.b + 128f
                                    : 0.5f * c.r - 0.418688f * c.g - 0.081312f * c.b + 128f;
                                block[y * 8 + x] = v - 128f;
                            }
                        Dct(block, coef);
                        int t = comp == 0 ? 0 : 1;
                        var q = new int[64];
                        for (int i = 0; i < 64; i++) q[i] = Mathf.RoundToInt(coef[zigzag[i]] / qt[t][zigzag[i]]);
                        int diff = q[0] - prev[comp]; prev[comp] = q[0];
                        Emit(bw, dc[t], 0, diff);
                        int run = 0;
                        for (int i = 1; i < 64; i++)
                        {
                            if (q[i] == 0) { run++; continue; }
                            while (run > 15) { bw.Put(ac[t][0xF0].code, ac[t][0xF0].length); run -= 16; }
                            Emit(bw, ac[t], run, q[i]);
                            run = 0;
                        }
                        if (run > 0) bw.Put(ac[t][0].code, ac[t][0].length);
                    }
            bw.Flush();
            B(0xFF, 0xD9);
            return s.ToArray();
        }

        static readonly float[] cosTable = MakeCos();
        static float[] MakeCos()
        {
            var t = new float[64];
            for (int u = 0; u < 8; u++) for (int x = 0; x < 8; x++) t[u * 8 + x] = (u == 0 ? 0.70710678f : 1f) * 0.5f * Mathf.Cos((2 * x + 1) * u * Mathf.PI / 16f);
            return t;
        }
        /// <summary>The 8x8 DCT, rows then columns; a flat block has only its first term.</summary>
        static void Dct(float[] block, float[] coef)
        {
            bool flat = true;
            for (int i = 1; i < 64 && flat; i++) flat = block[i] == block[0];
            if (flat) { Array.Clear(coef, 0, 64); coef[0] = block[0] * 8f; return; }
            var tmp = new float[64];
            for (int y = 0; y < 8; y++)
                for (int u = 0; u < 8; u++) { float sum = 0f; for (int x = 0; x < 8; x++) sum += block[y * 8 + x] * cosTable[u * 8 + x]; tmp[y * 8 + u] = sum; }
            for (int u = 0; u < 8; u++)
                for (int v = 0; v < 8; v++) { float sum = 0f; for (int y = 0; y < 8; y++) sum += tmp[y * 8 + u] * cosTable[v * 8 + y]; coef[v * 8 + u] = sum; }
        }

        static void Emit(BitWriter bw, (int code, int length)[] table, int run, int value)
        {
            int a = Math.Abs(value), size = 0;
            while (a > 0) { size++; a >>= 1; }
            var c = table[run << 4 | size];
            bw.Put(c.code, c.length);
            if (size > 0) bw.Put(value < 0 ? value + (1 << size) - 1 : value, size);
        }
    }
}
