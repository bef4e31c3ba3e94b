// Stand-in for the Unity engine: Unity.Collections (NativeArray on unmanaged memory, UnsafeUtility) and UnityEngine.Experimental.Rendering (GraphicsFormat).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    public unsafe struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            long bytes = (long)length * Unsafe.SizeOf<T>();
            m_Buffer = NativeMemory.AlignedAlloc((nuint)Math.Max(1, bytes), 16);
            if (options == NativeArrayOptions.ClearMemory) NativeMemory.Clear(m_Buffer, (nuint)bytes);
            m_Length = length;
            m_AllocatorLabel = allocator;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
        {
            CopyFrom(array);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
        {
            Buffer.MemoryCopy(array.m_Buffer, m_Buffer, (long)m_Length * Unsafe.SizeOf<T>(), (long)m_Length * Unsafe.SizeOf<T>());
        }

        // A view onto memory owned elsewhere.
        internal NativeArray(void* buffer, int length, Allocator allocator)
        {
            m_Buffer = buffer;
            m_Length = length;
            m_AllocatorLabel = allocator;
        }

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != null;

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
            for (int i = 0; i < m_Length && i < array.Length; i++) array[i] = this[i];
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            for (int i = 0; i < m_Length; i++) this[i] = array[i];
        }

        public void CopyFrom(NativeArray<T> array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            Buffer.MemoryCopy(array.m_Buffer, m_Buffer, (long)m_Length * Unsafe.SizeOf<T>(), (long)m_Length * Unsafe.SizeOf<T>());
        }

        public NativeArray<T> GetSubArray(int start, int length) =>
            new NativeArray<T>((byte*)m_Buffer + (long)start * Unsafe.SizeOf<T>(), length, Allocator.None);

        public NativeArray<U> Reinterpret<U>() where U : struct =>
            new NativeArray<U>(m_Buffer, (int)((long)m_Length * Unsafe.SizeOf<T>() / Unsafe.SizeOf<U>()), Allocator.None);

        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct => Reinterpret<U>();

        public ReadOnly AsReadOnly() => new ReadOnly(this);

        public readonly struct ReadOnly
        {
            private readonly NativeArray<T> m_array;
            internal ReadOnly(NativeArray<T> array) { m_array = array; }
            public int Length => m_array.Length;
            public T this[int index] => m_array[index];
            public T[] ToArray() => m_array.ToArray();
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
        internal void* GetUnsafePtr() => m_Buffer;
        internal void* GetUnsafeReadOnlyPtr() => m_Buffer;
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    using SysUnsafe = System.Runtime.CompilerServices.Unsafe;

    public static unsafe class UnsafeUtility
    {
        public static void* Malloc(long size, int alignment, Allocator allocator) =>
            NativeMemory.AlignedAlloc((nuint)Math.Max(1, size), (nuint)Math.Max(1, alignment));

        public static void Free(void* memory, Allocator allocator)
        {
            if (memory != null) NativeMemory.AlignedFree(memory);
        }

        public static void MemCpy(void* destination, void* source, long size) => Buffer.MemoryCopy(source, destination, size, size);

        public static void MemSet(void* destination, byte value, long size) => NativeMemory.Fill(destination, (nuint)size, value);

        public static void MemClear(void* destination, long size) => NativeMemory.Clear(destination, (nuint)size);

        public static int SizeOf<T>() where T : struct => SysUnsafe.SizeOf<T>();

        public static int AlignOf<T>() where T : struct => Math.Min(16, SysUnsafe.SizeOf<T>());

        public static void* AddressOf<T>(ref T output) where T : struct => SysUnsafe.AsPointer(ref output);

        public static T ReadArrayElement<T>(void* source, int index) => SysUnsafe.Read<T>((byte*)source + (long)index * SysUnsafe.SizeOf<T>());

        public static void WriteArrayElement<T>(void* destination, int index, T value) => SysUnsafe.Write((byte*)destination + (long)index * SysUnsafe.SizeOf<T>(), value);

        public static void* PinGCArrayAndGetDataAddress(Array target, out ulong gcHandle)
        {
            GCHandle h = GCHandle.Alloc(target, GCHandleType.Pinned);
            gcHandle = (ulong)(long)GCHandle.ToIntPtr(h);
            return (void*)h.AddrOfPinnedObject();
        }

        public static void ReleaseGCObject(ulong gcHandle) => GCHandle.FromIntPtr((IntPtr)(long)gcHandle).Free();
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.m_Buffer;

        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.m_Buffer;

        public static void* GetUnsafeBufferPointerWithoutChecks<T>(NativeArray<T> nativeArray) where T : struct => nativeArray.m_Buffer;

        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct =>
            new NativeArray<T>(dataPointer, length, allocator);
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

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, Crunch = 64, DontUploadUponCreate = 1024, IgnoreMipmapLimit = 2048 }

    [Flags]
    public enum FormatUsage { Sample = 0, Linear = 1, Sparse = 2, Render = 4, Blend = 8, GetPixels = 16, SetPixels = 32, SetPixels32 = 64, ReadPixels = 128, LoadStore = 256, MSAA2x = 512, MSAA4x = 1024, MSAA8x = 2048, StencilSampling = 65536 }

    public enum DefaultFormat { LDR, HDR, DepthStencil, Shadow, Video }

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

        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB) => UnityEngine.TextureFormatInfo.ToGraphicsFormat(format, !isSRGB);

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, bool isSRGB) => GetGraphicsFormat(format, isSRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);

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

        public static TextureFormat GetTextureFormat(GraphicsFormat format) => UnityEngine.TextureFormatInfo.FromGraphicsFormat(format);
    }
}
