// Stand-in for the Unity engine: Unity.Collections (NativeArray on unmanaged memory, UnsafeUtility) and UnityEngine.Experimental.Rendering (GraphicsFormat).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }

    public unsafe struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;

        // A view onto memory owned elsewhere.
        internal NativeArray(void* buffer, int length, Allocator allocator)
        {
            m_Buffer = buffer;
            m_Length = length;
            m_AllocatorLabel = allocator;
        }

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return Unsafe.Read<T>((byte*)m_Buffer + (long)index * Unsafe.SizeOf<T>());
            }
            set
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                Unsafe.Write((byte*)m_Buffer + (long)index * Unsafe.SizeOf<T>(), value);
            }
        }

        /// <summary>
        /// An array labelled Allocator.Invalid is only cleared here with no exception, whereas
        /// Unity throws InvalidOperationException for it. As in Unity, memory is freed only for
        /// labels above None, so a view built with None leaves its memory to its owner.
        /// </summary>
        public void Dispose()
        {
            if (m_Buffer == null) return;
            if (m_AllocatorLabel > Allocator.None) NativeMemory.AlignedFree(m_Buffer);
            m_Buffer = null;
            m_Length = 0;
        }

        public T[] ToArray()
        {
            var a = new T[m_Length];
            CopyTo(a);
            return a;
        }

        public void CopyTo(T[] array)
        {
            // Copies only as many elements as the shorter of the two lengths and silently ignores
            // a length mismatch, whereas Unity throws ArgumentException when the array's length
            // differs from this NativeArray's. For example, a 3-element NativeArray copied into a
            // 5-element array fills indices 0 to 2 and leaves 3 and 4 unchanged.
            for (int i = 0; i < m_Length && i < array.Length; i++) array[i] = this[i];
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => m_Buffer == other.m_Buffer && m_Length == other.m_Length;
        public override bool Equals(object obj) => obj is NativeArray<T> o && Equals(o);
        public override int GetHashCode() => ((IntPtr)m_Buffer).GetHashCode() ^ m_Length;
        public static bool operator ==(NativeArray<T> a, NativeArray<T> b) => a.Equals(b);
        public static bool operator !=(NativeArray<T> a, NativeArray<T> b) => !a.Equals(b);

        // Used by the engine stand-in for pointers.
        internal void* GetUnsafeReadOnlyPtr() => m_Buffer;
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    using SysUnsafe = System.Runtime.CompilerServices.Unsafe;

    public static unsafe class UnsafeUtility
    {
        /// <summary>
        /// The allocator argument is ignored: every label, Temp included, takes memory from the
        /// process heap and keeps it until Free is called. Unity instead reclaims Temp allocations
        /// on its own at the end of the frame. A size or alignment below 1 is raised to 1 here.
        /// </summary>
        public static void* Malloc(long size, int alignment, Allocator allocator) =>
            NativeMemory.AlignedAlloc((nuint)Math.Max(1, size), (nuint)Math.Max(1, alignment));

        public static void Free(void* memory, Allocator allocator)
        {
            if (memory != null) NativeMemory.AlignedFree(memory);
        }

        public static void MemCpy(void* destination, void* source, long size) => Buffer.MemoryCopy(source, destination, size, size);
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.m_Buffer;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4,
        R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
        R8_SNorm = 9, R8G8_SNorm = 10, R8G8B8_SNorm = 11, R8G8B8A8_SNorm = 12,
        R16_UNorm = 21, R16G16_UNorm = 22, R16G16B16_UNorm = 23, R16G16B16A16_UNorm = 24,
        R32_UInt = 37, R32_SInt = 41,
        R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16_SFloat = 47, R16G16B16A16_SFloat = 48,
        R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32_SFloat = 51, R32G32B32A32_SFloat = 52,
        B8G8R8_SRGB = 56, B8G8R8A8_SRGB = 57, B8G8R8_UNorm = 58, B8G8R8A8_UNorm = 59,
        B5G6R5_UNormPack16 = 69, A2B10G10R10_UNormPack32 = 72, B10G11R11_UFloatPack32 = 74,
        A2R10G10B10_UNormPack32 = 75, D16_UNorm = 90, D24_UNorm = 91, D24_UNorm_S8_UInt = 92, D32_SFloat = 93, D32_SFloat_S8_UInt = 94,
        S8_UInt = 95,
        RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT3_SRGB = 98, RGBA_DXT3_UNorm = 99, RGBA_DXT5_SRGB = 100, RGBA_DXT5_UNorm = 101,
        R_BC4_UNorm = 102, R_BC4_SNorm = 103, RG_BC5_UNorm = 104, RG_BC5_SNorm = 105, RGB_BC6H_UFloat = 106, RGB_BC6H_SFloat = 107,
        RGBA_BC7_SRGB = 108, RGBA_BC7_UNorm = 109,
        A8_UNorm = 151
    }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) =>
            format == GraphicsFormat.R8_SRGB || format == GraphicsFormat.R8G8_SRGB || format == GraphicsFormat.R8G8B8_SRGB || format == GraphicsFormat.R8G8B8A8_SRGB ||
            format == GraphicsFormat.B8G8R8_SRGB || format == GraphicsFormat.B8G8R8A8_SRGB || format == GraphicsFormat.RGBA_DXT1_SRGB ||
            format == GraphicsFormat.RGBA_DXT3_SRGB || format == GraphicsFormat.RGBA_DXT5_SRGB || format == GraphicsFormat.RGBA_BC7_SRGB;

        public static bool IsCompressedFormat(GraphicsFormat format) => format >= GraphicsFormat.RGBA_DXT1_SRGB && format <= GraphicsFormat.RGBA_BC7_UNorm;

        public static uint GetBlockSize(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.RGBA_DXT1_SRGB: case GraphicsFormat.RGBA_DXT1_UNorm: case GraphicsFormat.R_BC4_UNorm: case GraphicsFormat.R_BC4_SNorm: return 8;
                case GraphicsFormat.RGBA_DXT3_SRGB: case GraphicsFormat.RGBA_DXT3_UNorm: case GraphicsFormat.RGBA_DXT5_SRGB: case GraphicsFormat.RGBA_DXT5_UNorm:
                case GraphicsFormat.RG_BC5_UNorm: case GraphicsFormat.RG_BC5_SNorm: case GraphicsFormat.RGB_BC6H_UFloat: case GraphicsFormat.RGB_BC6H_SFloat:
                case GraphicsFormat.RGBA_BC7_SRGB: case GraphicsFormat.RGBA_BC7_UNorm: return 16;
                case GraphicsFormat.R8_SRGB: case GraphicsFormat.R8_UNorm: case GraphicsFormat.R8_SNorm: case GraphicsFormat.A8_UNorm: case GraphicsFormat.S8_UInt: return 1;
                case GraphicsFormat.R8G8_SRGB: case GraphicsFormat.R8G8_UNorm: case GraphicsFormat.R8G8_SNorm: case GraphicsFormat.R16_UNorm: case GraphicsFormat.R16_SFloat:
                case GraphicsFormat.B5G6R5_UNormPack16: case GraphicsFormat.D16_UNorm: return 2;
                case GraphicsFormat.R8G8B8_SRGB: case GraphicsFormat.R8G8B8_UNorm: case GraphicsFormat.R8G8B8_SNorm: case GraphicsFormat.B8G8R8_SRGB: case GraphicsFormat.B8G8R8_UNorm: return 3;
                case GraphicsFormat.R16G16B16_UNorm: case GraphicsFormat.R16G16B16_SFloat: return 6;
                case GraphicsFormat.R16G16B16A16_UNorm: case GraphicsFormat.R16G16B16A16_SFloat: case GraphicsFormat.R32G32_SFloat: case GraphicsFormat.D32_SFloat_S8_UInt: return 8;
                case GraphicsFormat.R32G32B32_SFloat: return 12;
                case GraphicsFormat.R32G32B32A32_SFloat: return 16;
                default: return 4;
            }
        }

        public static uint GetBlockWidth(GraphicsFormat format) => IsCompressedFormat(format) ? 4u : 1u;
        public static uint GetBlockHeight(GraphicsFormat format) => IsCompressedFormat(format) ? 4u : 1u;

        public static uint ComputeMipmapSize(int width, int height, GraphicsFormat format)
        {
            uint bw = GetBlockWidth(format), bh = GetBlockHeight(format);
            return (uint)((width + bw - 1) / bw) * (uint)((height + bh - 1) / bh) * GetBlockSize(format);
        }

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            bool srgb = readWrite == RenderTextureReadWrite.sRGB || (readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear);
            switch (format)
            {
                case RenderTextureFormat.ARGB32: case RenderTextureFormat.Default: return srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                case RenderTextureFormat.BGRA32: return srgb ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case RenderTextureFormat.ARGBHalf: case RenderTextureFormat.DefaultHDR: return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.ARGBFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case RenderTextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case RenderTextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case RenderTextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case RenderTextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case RenderTextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case RenderTextureFormat.R16: return GraphicsFormat.R16_UNorm;
                case RenderTextureFormat.RG16: return GraphicsFormat.R8G8_UNorm;
                case RenderTextureFormat.ARGB2101010: return GraphicsFormat.A2R10G10B10_UNormPack32;
                case RenderTextureFormat.RGB111110Float: return GraphicsFormat.B10G11R11_UFloatPack32;
                case RenderTextureFormat.RGB565: return GraphicsFormat.B5G6R5_UNormPack16;
                case RenderTextureFormat.Depth: case RenderTextureFormat.Shadowmap: return GraphicsFormat.None;
                default: return srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }
    }
}
