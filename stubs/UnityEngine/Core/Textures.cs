// Stand-in for the Unity engine: textures (Texture, Texture2D, RenderTexture, Texture2DArray, Sprite), their formats and ImageConversion.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        YUY2 = 21, RGB9e5Float = 22, BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29,
        ETC_RGB4 = 34, EAC_R = 41, ETC2_RGBA8 = 47, ASTC_4x4 = 48, RG16 = 62, R8 = 63, RG32 = 72, RGB48 = 73, RGBA64 = 74
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24,
        RG16 = 25, BGRA10101010_XR = 26, BGR101010_XR = 27, R16 = 28
    }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum RenderTextureSubElement { Color, Depth, Stencil, Default }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    // Sizes and pixel coding of the texture formats.
    internal static class TextureFormatInfo
    {
        internal static bool IsBlock(TextureFormat f) =>
            f == TextureFormat.DXT1 || f == TextureFormat.DXT5 || f == TextureFormat.BC4 || f == TextureFormat.BC5 ||
            f == TextureFormat.BC6H || f == TextureFormat.BC7 || f == TextureFormat.DXT1Crunched || f == TextureFormat.DXT5Crunched;

        internal static int BlockBytes(TextureFormat f) =>
            f == TextureFormat.DXT1 || f == TextureFormat.BC4 || f == TextureFormat.DXT1Crunched ? 8 : 16;

        internal static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: case TextureFormat.RGB565: case TextureFormat.R16:
                case TextureFormat.RHalf: case TextureFormat.RG16: case TextureFormat.YUY2: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGHalf: case TextureFormat.RFloat: case TextureFormat.RG32: case TextureFormat.RGB9e5Float: return 4;
                case TextureFormat.RGB48: return 6;
                case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: case TextureFormat.RGBA64: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return 4;
            }
        }

        internal static long MipBytes(TextureFormat f, int w, int h)
        {
            if (IsBlock(f)) return (long)((w + 3) / 4) * ((h + 3) / 4) * BlockBytes(f);
            return (long)w * h * BytesPerPixel(f);
        }

        internal static long ChainBytes(TextureFormat f, int w, int h, int mips)
        {
            long total = 0;
            for (int m = 0; m < mips; m++) total += MipBytes(f, Math.Max(1, w >> m), Math.Max(1, h >> m));
            return total;
        }

        internal static int MipCountFor(int w, int h)
        {
            int n = 1, s = Math.Max(w, h);
            while (s > 1) { s >>= 1; n++; }
            return n;
        }

        internal static TextureFormat FromRenderTextureFormat(RenderTextureFormat f)
        {
            switch (f)
            {
                case RenderTextureFormat.ARGBHalf: case RenderTextureFormat.DefaultHDR: return TextureFormat.RGBAHalf;
                case RenderTextureFormat.ARGBFloat: return TextureFormat.RGBAFloat;
                case RenderTextureFormat.RGFloat: return TextureFormat.RGFloat;
                case RenderTextureFormat.RGHalf: return TextureFormat.RGHalf;
                case RenderTextureFormat.RFloat: case RenderTextureFormat.Depth: case RenderTextureFormat.Shadowmap: return TextureFormat.RFloat;
                case RenderTextureFormat.RHalf: return TextureFormat.RHalf;
                case RenderTextureFormat.R8: return TextureFormat.R8;
                case RenderTextureFormat.BGRA32: return TextureFormat.BGRA32;
                case RenderTextureFormat.R16: return TextureFormat.R16;
                case RenderTextureFormat.RG16: return TextureFormat.RG16;
                default: return TextureFormat.RGBA32;
            }
        }

        internal static int RenderBytesPerPixel(RenderTextureFormat f)
        {
            switch (f)
            {
                case RenderTextureFormat.R8: return 1;
                case RenderTextureFormat.RHalf: case RenderTextureFormat.R16: case RenderTextureFormat.RG16: case RenderTextureFormat.RGB565:
                case RenderTextureFormat.ARGB4444: case RenderTextureFormat.ARGB1555: return 2;
                case RenderTextureFormat.ARGBHalf: case RenderTextureFormat.DefaultHDR: case RenderTextureFormat.RGFloat: case RenderTextureFormat.ARGB64:
                case RenderTextureFormat.RGBAUShort: case RenderTextureFormat.RGInt: case RenderTextureFormat.BGRA10101010_XR: return 8;
                case RenderTextureFormat.ARGBFloat: case RenderTextureFormat.ARGBInt: return 16;
                default: return 4;
            }
        }

        internal static GraphicsFormat ToGraphicsFormat(TextureFormat f, bool linear)
        {
            switch (f)
            {
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: return linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
                case TextureFormat.BGRA32: return linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB;
                case TextureFormat.RGB24: return linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                case TextureFormat.DXT1: return linear ? GraphicsFormat.RGBA_DXT1_UNorm : GraphicsFormat.RGBA_DXT1_SRGB;
                case TextureFormat.DXT5: return linear ? GraphicsFormat.RGBA_DXT5_UNorm : GraphicsFormat.RGBA_DXT5_SRGB;
                case TextureFormat.BC7: return linear ? GraphicsFormat.RGBA_BC7_UNorm : GraphicsFormat.RGBA_BC7_SRGB;
                case TextureFormat.BC4: return GraphicsFormat.R_BC4_UNorm;
                case TextureFormat.BC5: return GraphicsFormat.RG_BC5_UNorm;
                case TextureFormat.BC6H: return GraphicsFormat.RGB_BC6H_UFloat;
                case TextureFormat.Alpha8: return GraphicsFormat.A8_UNorm;
                case TextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case TextureFormat.RG16: return GraphicsFormat.R8G8_UNorm;
                case TextureFormat.R16: return GraphicsFormat.R16_UNorm;
                case TextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case TextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case TextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case TextureFormat.RGB565: return GraphicsFormat.B5G6R5_UNormPack16;
                default: return linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            }
        }

        // Encodes pixels (bottom row first) in an uncompressed format; block formats get a simple block coding.
        internal static void Encode(Color32[] px, TextureFormat f, byte[] dst, int offset = 0, int w = 0, int h = 0)
        {
            if (IsBlock(f))
            {
                EncodeBlocks(px, w, h, f, dst, offset);
                return;
            }
            int bpp = BytesPerPixel(f);
            for (int i = 0; i < px.Length && offset + (i + 1) * bpp <= dst.Length; i++)
            {
                Color32 c = px[i];
                int o = offset + i * bpp;
                switch (f)
                {
                    case TextureFormat.RGBA32: dst[o] = c.r; dst[o + 1] = c.g; dst[o + 2] = c.b; dst[o + 3] = c.a; break;
                    case TextureFormat.ARGB32: dst[o] = c.a; dst[o + 1] = c.r; dst[o + 2] = c.g; dst[o + 3] = c.b; break;
                    case TextureFormat.BGRA32: dst[o] = c.b; dst[o + 1] = c.g; dst[o + 2] = c.r; dst[o + 3] = c.a; break;
                    case TextureFormat.RGB24: dst[o] = c.r; dst[o + 1] = c.g; dst[o + 2] = c.b; break;
                    case TextureFormat.Alpha8: dst[o] = c.a; break;
                    case TextureFormat.R8: dst[o] = c.r; break;
                    case TextureFormat.RG16: dst[o] = c.r; dst[o + 1] = c.g; break;
                    case TextureFormat.RFloat: BitConverter.TryWriteBytes(new Span<byte>(dst, o, 4), c.r / 255f); break;
                    case TextureFormat.RHalf: BitConverter.TryWriteBytes(new Span<byte>(dst, o, 2), (Half)(c.r / 255f)); break;
                    case TextureFormat.RGBAHalf:
                        for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(new Span<byte>(dst, o + k * 2, 2), (Half)(Channel(c, k) / 255f));
                        break;
                    case TextureFormat.RGBAFloat:
                        for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(new Span<byte>(dst, o + k * 4, 4), Channel(c, k) / 255f);
                        break;
                    default:
                        for (int k = 0; k < bpp && k < 4; k++) dst[o + k] = Channel(c, k);
                        break;
                }
            }
        }

        private static byte Channel(Color32 c, int k) => k == 0 ? c.r : k == 1 ? c.g : k == 2 ? c.b : c.a;

        internal static Color32[] Decode(byte[] src, int offset, TextureFormat f, int w, int h)
        {
            var px = new Color32[w * h];
            if (IsBlock(f))
            {
                DecodeBlocks(src, offset, f, w, h, px);
                return px;
            }
            int bpp = BytesPerPixel(f);
            for (int i = 0; i < px.Length; i++)
            {
                int o = offset + i * bpp;
                if (o + bpp > src.Length) break;
                switch (f)
                {
                    case TextureFormat.RGBA32: px[i] = new Color32(src[o], src[o + 1], src[o + 2], src[o + 3]); break;
                    case TextureFormat.ARGB32: px[i] = new Color32(src[o + 1], src[o + 2], src[o + 3], src[o]); break;
                    case TextureFormat.BGRA32: px[i] = new Color32(src[o + 2], src[o + 1], src[o], src[o + 3]); break;
                    case TextureFormat.RGB24: px[i] = new Color32(src[o], src[o + 1], src[o + 2], 255); break;
                    case TextureFormat.Alpha8: px[i] = new Color32(255, 255, 255, src[o]); break;
                    case TextureFormat.R8: px[i] = new Color32(src[o], 0, 0, 255); break;
                    case TextureFormat.RG16: px[i] = new Color32(src[o], src[o + 1], 0, 255); break;
                    case TextureFormat.RFloat: px[i] = new Color(BitConverter.ToSingle(src, o), 0f, 0f, 1f); break;
                    case TextureFormat.RHalf: px[i] = new Color((float)BitConverter.ToHalf(src, o), 0f, 0f, 1f); break;
                    case TextureFormat.RGBAHalf:
                        px[i] = new Color((float)BitConverter.ToHalf(src, o), (float)BitConverter.ToHalf(src, o + 2), (float)BitConverter.ToHalf(src, o + 4), (float)BitConverter.ToHalf(src, o + 6));
                        break;
                    case TextureFormat.RGBAFloat:
                        px[i] = new Color(BitConverter.ToSingle(src, o), BitConverter.ToSingle(src, o + 4), BitConverter.ToSingle(src, o + 8), BitConverter.ToSingle(src, o + 12));
                        break;
                    default:
                        px[i] = new Color32(src[o], bpp > 1 ? src[o + 1] : (byte)0, bpp > 2 ? src[o + 2] : (byte)0, bpp > 3 ? src[o + 3] : (byte)255);
                        break;
                }
            }
            return px;
        }

        private static ushort To565(Color32 c) => (ushort)(((c.r >> 3) << 11) | ((c.g >> 2) << 5) | (c.b >> 3));

        private static Color32 From565(ushort v) =>
            new Color32((byte)(((v >> 11) & 31) * 255 / 31), (byte)(((v >> 5) & 63) * 255 / 63), (byte)((v & 31) * 255 / 31), 255);

        // Block coding: colour end points are the darkest and brightest pixel of the 4x4 block, alpha (DXT5) likewise.
        private static void EncodeBlocks(Color32[] px, int w, int h, TextureFormat f, byte[] dst, int offset)
        {
            // Every block format is written with only two layouts: 8-byte formats such as BC4 take
            // the DXT1 layout, and 16-byte formats take the DXT5 one. So BC5, BC6H, BC7 and the
            // Crunched formats do not get their real bit layouts, and raw data in those formats
            // from a real source decodes to wrong colours here.
            int bw = (w + 3) / 4, bh = (h + 3) / 4, bytes = BlockBytes(f);
            bool alpha = bytes == 16;
            var block = new Color32[16];
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        int x = Math.Min(w - 1, bx * 4 + (i & 3)), y = Math.Min(h - 1, by * 4 + (i >> 2));
                        block[i] = px[y * w + x];
                    }
                    int o = offset + (by * bw + bx) * bytes;
                    if (o + bytes > dst.Length) return;
                    if (alpha)
                    {
                        byte a0 = 0, a1 = 255;
                        foreach (Color32 c in block) { if (c.a > a0) a0 = c.a; if (c.a < a1) a1 = c.a; }
                        dst[o] = a0; dst[o + 1] = a1;
                        ulong bits = 0;
                        for (int i = 0; i < 16; i++)
                        {
                            int idx = a0 == a1 ? 0 : (int)Math.Round((a0 - block[i].a) * 7.0 / (a0 - a1));
                            int code = idx == 0 ? 0 : idx == 7 ? 1 : idx + 1;
                            bits |= (ulong)code << (3 * i);
                        }
                        for (int k = 0; k < 6; k++) dst[o + 2 + k] = (byte)(bits >> (8 * k));
                        o += 8;
                    }
                    Color32 lo = block[0], hi = block[0];
                    int loL = int.MaxValue, hiL = -1;
                    foreach (Color32 c in block)
                    {
                        int l = c.r * 3 + c.g * 6 + c.b;
                        if (l < loL) { loL = l; lo = c; }
                        if (l > hiL) { hiL = l; hi = c; }
                    }
                    ushort c0 = To565(hi), c1 = To565(lo);
                    if (c0 < c1) { ushort t = c0; c0 = c1; c1 = t; }
                    dst[o] = (byte)c0; dst[o + 1] = (byte)(c0 >> 8); dst[o + 2] = (byte)c1; dst[o + 3] = (byte)(c1 >> 8);
                    Color32 e0 = From565(c0), e1 = From565(c1);
                    uint idxBits = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        float t = 0f;
                        int d = (e0.r - e1.r) * (e0.r - e1.r) + (e0.g - e1.g) * (e0.g - e1.g) + (e0.b - e1.b) * (e0.b - e1.b);
                        if (d > 0) t = ((block[i].r - e1.r) * (e0.r - e1.r) + (block[i].g - e1.g) * (e0.g - e1.g) + (block[i].b - e1.b) * (e0.b - e1.b)) / (float)d;
                        int step = (int)Math.Round(Math.Clamp(1f - t, 0f, 1f) * 3f);
                        int code = c0 == c1 ? 0 : step == 0 ? 0 : step == 3 ? 1 : step == 1 ? 2 : 3;
                        idxBits |= (uint)code << (2 * i);
                    }
                    for (int k = 0; k < 4; k++) dst[o + 4 + k] = (byte)(idxBits >> (8 * k));
                }
        }

        private static void DecodeBlocks(byte[] src, int offset, TextureFormat f, int w, int h, Color32[] px)
        {
            int bw = (w + 3) / 4, bh = (h + 3) / 4, bytes = BlockBytes(f);
            bool alpha = bytes == 16 && (f == TextureFormat.DXT5 || f == TextureFormat.DXT5Crunched);
            var alphas = new byte[8];
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int o = offset + (by * bw + bx) * bytes;
                    if (o + bytes > src.Length) return;
                    ulong abits = 0;
                    if (alpha)
                    {
                        alphas[0] = src[o]; alphas[1] = src[o + 1];
                        for (int k = 2; k < 8; k++)
                            alphas[k] = alphas[0] > alphas[1] ? (byte)(((8 - k) * alphas[0] + (k - 1) * alphas[1]) / 7) : k < 6 ? (byte)(((6 - k) * alphas[0] + (k - 1) * alphas[1]) / 5) : k == 6 ? (byte)0 : (byte)255;
                        for (int k = 0; k < 6; k++) abits |= (ulong)src[o + 2 + k] << (8 * k);
                    }
                    int co = bytes == 16 ? o + 8 : o;
                    ushort c0 = (ushort)(src[co] | src[co + 1] << 8), c1 = (ushort)(src[co + 2] | src[co + 3] << 8);
                    Color32 e0 = From565(c0), e1 = From565(c1);
                    var pal = new Color32[4];
                    pal[0] = e0; pal[1] = e1;
                    if (c0 > c1 || bytes == 16)
                    {
                        pal[2] = new Color32((byte)((2 * e0.r + e1.r) / 3), (byte)((2 * e0.g + e1.g) / 3), (byte)((2 * e0.b + e1.b) / 3), 255);
                        pal[3] = new Color32((byte)((e0.r + 2 * e1.r) / 3), (byte)((e0.g + 2 * e1.g) / 3), (byte)((e0.b + 2 * e1.b) / 3), 255);
                    }
                    else
                    {
                        pal[2] = new Color32((byte)((e0.r + e1.r) / 2), (byte)((e0.g + e1.g) / 2), (byte)((e0.b + e1.b) / 2), 255);
                        pal[3] = new Color32(0, 0, 0, 0);
                    }
                    uint bits = (uint)(src[co + 4] | src[co + 5] << 8 | src[co + 6] << 16 | src[co + 7] << 24);
                    for (int i = 0; i < 16; i++)
                    {
                        int x = bx * 4 + (i & 3), y = by * 4 + (i >> 2);
                        if (x >= w || y >= h) continue;
                        Color32 c = pal[(bits >> (2 * i)) & 3];
                        if (alpha) c.a = alphas[(abits >> (3 * i)) & 7];
                        px[y * w + x] = c;
                    }
                }
        }

        // Halves an image (box filter), for the next mip.
        internal static Color32[] Downsample(Color32[] src, int w, int h, out int nw, out int nh)
        {
            nw = Math.Max(1, w >> 1);
            nh = Math.Max(1, h >> 1);
            var dst = new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int sx = Math.Min(w - 1, x * 2 + dx), sy = Math.Min(h - 1, y * 2 + dy);
                            Color32 c = src[sy * w + sx];
                            r += c.r; g += c.g; b += c.b; a += c.a; n++;
                        }
                    dst[y * nw + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
                }
            return dst;
        }

        // Nearest-pixel resampling, for copies between textures of different sizes.
        internal static Color32[] Resample(Color32[] src, int w, int h, int nw, int nh)
        {
            if (w == nw && h == nh) return (Color32[])src.Clone();
            var dst = new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                    dst[y * nw + x] = src[Math.Min(h - 1, y * h / nh) * w + Math.Min(w - 1, x * w / nw)];
            return dst;
        }
    }

    public class Texture : Object
    {
        internal static readonly List<Texture> s_textures = new List<Texture>();
        internal int m_width, m_height;
        private int m_updateCount;

        public Texture()
        {
            s_textures.Add(this);
        }

        internal static void ResetStatics()
        {
            s_textures.Clear();
            Texture2D.ResetBuiltins();
            masterTextureLimit = 0;
            anisotropicFiltering = AnisotropicFiltering.Enable;
            streamingTextureForceLoadAll = false;
            streamingTextureDiscardUnusedMips = false;
        }

        public virtual int width { get => m_width; set => throw new NotSupportedException("Texture.width can't be set"); }
        public virtual int height { get => m_height; set => throw new NotSupportedException("Texture.height can't be set"); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public virtual TextureDimension dimension => TextureDimension.Tex2D;
        public uint updateCount => (uint)m_updateCount;

        internal void Touch() => m_updateCount++;

        // A stable handle per texture, standing in for the native texture pointer.
        public IntPtr GetNativeTexturePtr() => m_destroyed ? IntPtr.Zero : (IntPtr)(0x10000 + GetInstanceID() * 16L);

        // The video memory this texture takes.
        internal virtual long GpuBytes() => 0;

        // Mip pixels (bottom row first) when known.
        internal virtual Color32[] ReadPixels32(int mip) => null;

        internal override void DestroyNow()
        {
            s_textures.Remove(this);
            base.DestroyNow();
        }

        internal override Object CloneObject()
        {
            Texture t = (Texture)base.CloneObject();
            s_textures.Add(t);
            return t;
        }

        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int masterTextureLimit { get; set; }
        // Unity's counter leaves texture arrays out; the driver's figure holds them too.
        public static ulong currentTextureMemory => Resident(false);
        internal static ulong Resident(bool arrays) { ulong s = 0; foreach (Texture t in s_textures) if (!t.m_destroyed && (arrays || !(t is Texture2DArray))) s += (ulong)t.GpuBytes(); return s; }
        public static ulong nonStreamingTextureCount { get { ulong n = 0; foreach (Texture t in s_textures) if (!t.m_destroyed) n++; return n; } }
        public static bool streamingTextureForceLoadAll { get; set; }
        public static bool streamingTextureDiscardUnusedMips { get; set; }
    }

    public class Texture2D : Texture
    {
        private TextureFormat m_format;
        private int m_mipCount;
        private bool m_linear;
        private bool m_readable = true;
        // The whole mip chain as the GPU would hold it.
        internal byte[] m_data;
        // Mip 0 as set by SetPixels and not yet applied.
        private Color32[] m_pending;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height, textureFormat, mipChain ? -1 : 1, linear);
        }

        private void Init(int width, int height, TextureFormat format, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0) throw new UnityException("Failed to create texture because of invalid parameters.");
            m_width = width;
            m_height = height;
            m_format = format;
            m_linear = linear;
            m_mipCount = mipCount < 0 ? TextureFormatInfo.MipCountFor(width, height) : Math.Max(1, Math.Min(mipCount, TextureFormatInfo.MipCountFor(width, height)));
            m_data = new byte[TextureFormatInfo.ChainBytes(format, width, height, m_mipCount)];
            m_pending = null;
            m_readable = true;
            SetNameCore("");
        }

        public TextureFormat format => m_format;
        public override int mipmapCount => m_mipCount;
        public override bool isReadable => m_readable;
        public override GraphicsFormat graphicsFormat => TextureFormatInfo.ToGraphicsFormat(m_format, m_linear);

        internal override long GpuBytes() => TextureFormatInfo.ChainBytes(m_format, m_width, m_height, m_mipCount);

        private static Texture2D s_white, s_black, s_gray, s_normal, s_red;

        internal static void ResetBuiltins() { s_white = s_black = s_gray = s_normal = s_red = null; }

        private static Texture2D Solid(ref Texture2D cache, string name, Color32 c)
        {
            if (cache != null) return cache;
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = c;
            t.SetPixels32(px);
            t.Apply(false, true);
            cache = t;
            return t;
        }

        public static Texture2D whiteTexture => Solid(ref s_white, "UnityWhite", new Color32(255, 255, 255, 255));

        private void CheckReadable()
        {
            if (!m_readable) throw new UnityException("Texture '" + NameCore() + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        private Color32[] CurrentPixels()
        {
            if (m_pending != null) return m_pending;
            return TextureFormatInfo.Decode(m_data, 0, m_format, m_width, m_height);
        }

        internal override Color32[] ReadPixels32(int mip)
        {
            long off = TextureFormatInfo.ChainBytes(m_format, m_width, m_height, Math.Min(mip, m_mipCount - 1));
            int w = Math.Max(1, m_width >> mip), h = Math.Max(1, m_height >> mip);
            return TextureFormatInfo.Decode(m_data, (int)off, m_format, w, h);
        }

        private Color32[] Editable()
        {
            CheckReadable();
            if (TextureFormatInfo.IsBlock(m_format)) throw new UnityException("Unsupported texture format - needs to be ARGB32, RGBA32, RGB24, Alpha8 or one of float formats");
            return m_pending ??= CurrentPixels();
        }

        public void SetPixel(int x, int y, Color color)
        {
            Color32[] px = Editable();
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            px[y * m_width + x] = color;
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        /// <summary>
        /// The miplevel argument is ignored here and the colours always go into the pending mip 0
        /// image; Unity writes them into the mip level given.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel)
        {
            Color32[] px = Editable();
            if (colors.Length < px.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            for (int i = 0; i < px.Length; i++) px[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        /// <summary>
        /// As with SetPixels, miplevel is ignored and only mip 0 is written, whereas Unity fills
        /// the requested mip level.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            Color32[] px = Editable();
            if (colors.Length < px.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            Array.Copy(colors, px, px.Length);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!m_readable && m_pending == null)
            {
                if (makeNoLongerReadable) return;
                throw new UnityException("Texture '" + NameCore() + "' is not readable, the texture memory can not be accessed from scripts.");
            }
            if (m_pending != null)
            {
                WriteChain(m_pending, updateMipmaps);
                m_pending = null;
            }
            if (makeNoLongerReadable) m_readable = false;
            Touch();
        }

        // Writes mip 0 (and, when asked, the mips made from it) into the chain.
        private void WriteChain(Color32[] mip0, bool updateMipmaps)
        {
            int w = m_width, h = m_height;
            long offset = 0;
            Color32[] level = mip0;
            for (int m = 0; m < m_mipCount; m++)
            {
                if (m > 0 && !updateMipmaps) break;
                TextureFormatInfo.Encode(level, m_format, m_data, (int)offset, w, h);
                offset += TextureFormatInfo.MipBytes(m_format, w, h);
                if (m + 1 < m_mipCount) level = TextureFormatInfo.Downsample(level, w, h, out w, out h);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length < m_data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(data, 0, m_data, 0, m_data.Length);
            m_pending = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadRawTextureData(IntPtr data, int size)
        {
            if (data == IntPtr.Zero) throw new ArgumentNullException(nameof(data));
            if (size < m_data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Marshal.Copy(data, m_data, 0, m_data.Length);
            m_pending = null;
        }

        public unsafe void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
            LoadRawTextureData((IntPtr)data.GetUnsafeReadOnlyPtr(), data.Length * Marshal.SizeOf<T>());
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (!m_readable) throw new UnityException("Texture '" + NameCore() + "' is not readable; it can't be reinitialized.");
            string keep = NameCore();
            Init(width, height, format, hasMipMap ? -1 : 1, m_linear);
            SetNameCore(keep);
            return true;
        }

        // DXT1 for opaque formats, DXT5 for formats with alpha; the pixels stay as they were.
        public void Compress(bool highQuality)
        {
            // The highQuality argument is ignored in this stub. Unity dithers the source during
            // compression when it is true.
            if (TextureFormatInfo.IsBlock(m_format)) return;
            Color32[] px = CurrentPixels();
            bool hasAlpha = m_format != TextureFormat.RGB24 && m_format != TextureFormat.R8 && m_format != TextureFormat.RGB565;
            m_format = hasAlpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
            m_data = new byte[TextureFormatInfo.ChainBytes(m_format, m_width, m_height, m_mipCount)];
            m_pending = null;
            WriteChain(px, true);
            Touch();
        }

        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);

        // ImageConversion's way in: the decoded image replaces size, format and pixels.
        internal void SetDecoded(int w, int h, Color32[] px, bool hasAlpha, bool markNonReadable)
        {
            string keep = NameCore();
            // The loaded image becomes RGBA32, or stays RGB24 when it has no alpha and the texture
            // was already RGB24. By Unity's documentation, PNG loads as ARGB32, and a DXT1 or DXT5
            // texture stays compressed after loading.
            TextureFormat f = m_format == TextureFormat.RGB24 && !hasAlpha ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            Init(w, h, f, m_mipCount > 1 ? -1 : 1, m_linear);
            SetNameCore(keep);
            WriteChain(px, true);
            if (markNonReadable) m_readable = false;
            Touch();
        }
    }

    public class Texture2DArray : Texture
    {
        private readonly TextureFormat m_format;
        private readonly int m_mipCount;
        private readonly bool m_linear;
        private readonly Color32[][] m_slices;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // No size or depth checks are made here. Unity throws a UnityException for a texture
            // array with invalid parameters, such as a zero size or depth.
            m_width = width; m_height = height; this.depth = depth;
            m_format = textureFormat;
            m_linear = linear;
            m_mipCount = mipChain ? TextureFormatInfo.MipCountFor(width, height) : 1;
            m_slices = new Color32[depth][];
        }

        public int depth { get; }
        public override int mipmapCount => m_mipCount;
        public override bool isReadable => true;
        public override TextureDimension dimension => TextureDimension.Tex2DArray;
        public override GraphicsFormat graphicsFormat => TextureFormatInfo.ToGraphicsFormat(m_format, m_linear);

        internal override long GpuBytes() => TextureFormatInfo.ChainBytes(m_format, m_width, m_height, m_mipCount) * depth;
    }

    public class RenderTexture : Texture
    {
        private bool m_created;
        private RenderTextureFormat m_format;
        private Color32[] m_pixels;
        private static readonly List<RenderTexture> s_temporary = new List<RenderTexture>();
        private bool m_inTemporaryPool;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            m_format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format == RenderTextureFormat.DefaultHDR ? RenderTextureFormat.ARGBHalf : format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB || (readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear);
            antiAliasing = 1;
            volumeDepth = 1;
            dimension2 = TextureDimension.Tex2D;
        }

        private GraphicsFormat? m_graphicsFormat;
        private TextureDimension dimension2;

        public override int width { get => m_width; set { CheckNotCreated(); m_width = value; } }
        public override int height { get => m_height; set { CheckNotCreated(); m_height = value; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get => m_format; set { CheckNotCreated(); m_format = value; } }
        public override GraphicsFormat graphicsFormat => m_graphicsFormat ?? GraphicsFormatUtility.GetGraphicsFormat(m_format, sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        public int antiAliasing { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool sRGB { get; private set; }
        public int volumeDepth { get; set; }
        public override int mipmapCount => useMipMap ? TextureFormatInfo.MipCountFor(m_width, m_height) : 1;

        private void CheckNotCreated()
        {
            if (m_created) throw new UnityException("Setting properties of a RenderTexture that is already created is not supported.");
        }

        public bool Create()
        {
            if (m_destroyed || m_width <= 0 || m_height <= 0) return false;
            m_created = true;
            return true;
        }

        public void Release()
        {
            m_created = false;
            m_pixels = null;
        }

        public bool IsCreated() => m_created;

        internal override long GpuBytes() =>
            m_created ? (long)m_width * m_height * TextureFormatInfo.RenderBytesPerPixel(m_format) * Math.Max(1, antiAliasing) + (depth > 0 ? (long)m_width * m_height * 4 : 0) : 0;

        internal override Color32[] ReadPixels32(int mip)
        {
            if (m_pixels == null) return null;
            if (mip == 0) return m_pixels;
            Color32[] level = m_pixels;
            int w = m_width, h = m_height;
            for (int m = 0; m < mip; m++) level = TextureFormatInfo.Downsample(level, w, h, out w, out h);
            return level;
        }

        internal void WritePixels(Color32[] px)
        {
            if (!m_created) Create();
            m_pixels = px;
            Touch();
        }

        internal override void DestroyNow()
        {
            Release();
            base.DestroyNow();
        }

        private static RenderTexture s_active;

        internal static void ResetStatics()
        {
            s_active = null;
            s_temporary.Clear();
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            RenderTextureFormat f = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            foreach (RenderTexture t in s_temporary)
            {
                // A pooled texture is reused when its size, depth and format match. Anti-aliasing
                // and read/write mode are ignored, while Unity matches on the whole description.
                if (t.m_inTemporaryPool && t.m_width == width && t.m_height == height && t.depth == depthBuffer && t.m_format == f && !t.m_destroyed)
                {
                    t.m_inTemporaryPool = false;
                    return t;
                }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer " + (s_temporary.Count + 1) };
            rt.Create();
            s_temporary.Add(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            // The texture only goes back to the pool. It is never released or destroyed, so the
            // pool only grows, whereas Unity frees temporary textures that have gone unused for a
            // few frames.
            temp.m_inTemporaryPool = true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    /// <summary>PNG coding of textures (8-bit grey, grey+alpha, RGB and RGBA; no interlace).</summary>
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            // The pixels come from the applied chain, so changes made by SetPixels but not yet
            // applied are left out. isReadable is never checked, block-compressed textures are
            // decoded and written anyway, and the output is always 8-bit RGBA. Unity refuses
            // compressed formats and unreadable textures.
            Color32[] px = tex.ReadPixels32(0);
            int w = tex.width, h = tex.height;
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w);
            WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr);
            using (var raw = new MemoryStream())
            {
                using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                {
                    var row = new byte[1 + w * 4];
                    // PNG rows run top to bottom; texture rows bottom to top.
                    for (int y = h - 1; y >= 0; y--)
                    {
                        row[0] = 0;
                        for (int x = 0; x < w; x++)
                        {
                            Color32 c = px[y * w + x];
                            row[1 + x * 4] = c.r; row[2 + x * 4] = c.g; row[3 + x * 4] = c.b; row[4 + x * 4] = c.a;
                        }
                        z.Write(row, 0, row.Length);
                    }
                }
                Chunk(ms, "IDAT", raw.ToArray());
            }
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG is decoded. Any other data, JPG included, returns false, and so do PNGs
            // that are not 8-bit, are interlaced or are palette-based. Unity's LoadImage also
            // reads JPG files and those PNG variants.
            if (tex == null || data == null) return false;
            if (!DecodePng(data, out int w, out int h, out Color32[] px, out bool alpha)) return false;
            tex.SetDecoded(w, h, px, alpha, markNonReadable);
            return true;
        }

        private static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static uint ReadBE(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBE(len, 0, (uint)data.Length);
            s.Write(len);
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(t);
            s.Write(data);
            uint crc = Crc(t, 0xFFFFFFFFu);
            crc = Crc(data, crc) ^ 0xFFFFFFFFu;
            var c = new byte[4];
            WriteBE(c, 0, crc);
            s.Write(c);
        }

        private static uint[] s_crcTable;

        private static uint Crc(byte[] data, uint crc)
        {
            if (s_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_crcTable = t;
            }
            foreach (byte b in data) crc = s_crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static bool DecodePng(byte[] data, out int w, out int h, out Color32[] px, out bool alpha)
        {
            w = h = 0; px = null; alpha = false;
            if (data.Length < 33 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int pos = 8, depth = 0, colorType = 0, interlace = 0;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (body + len > data.Length) return false;
                if (type == "IHDR")
                {
                    w = (int)ReadBE(data, body); h = (int)ReadBE(data, body + 4);
                    depth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                }
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                pos = body + len + 4;
            }
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            alpha = channels == 2 || channels == 4;
            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int off = 0;
                while (off < raw.Length)
                {
                    int n = z.Read(raw, off, raw.Length - off);
                    if (n <= 0) return false;
                    off += n;
                }
            }
            var cur = new byte[stride];
            var prev = new byte[stride];
            px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Buffer.BlockCopy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int v = cur[i];
                    switch (filter)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) >> 1; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    cur[i] = (byte)v;
                }
                int ty = h - 1 - y;
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    px[ty * w + x] = channels switch
                    {
                        1 => new Color32(cur[o], cur[o], cur[o], 255),
                        2 => new Color32(cur[o], cur[o], cur[o], cur[o + 1]),
                        3 => new Color32(cur[o], cur[o + 1], cur[o + 2], 255),
                        _ => new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3])
                    };
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }
    }
}
