/*
 * Mirrors the native "go_router" library's data layout and entry points so that managed code can
 * pass meshes, instance edits, skinned records, alpha masks and materials across P/Invoke. The
 * constants are bit flags and enum values that fill fields of the sequential structs, and the size
 * constants let LayoutMatches confirm that each struct's managed size equals the size this code
 * expects before the structs are handed to the exports. Every struct except RtSubmeshDesc holds
 * pointers or nint fields, so their sizes assume 64-bit pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace GraphicsOverdrive.Native
{
    // The native mesh store's ABI, mirrored. LayoutMatches compares the struct sizes against the constants below.
    internal static class RtAbi
    {
        public const uint Abi = 6;

        /// <summary>
        /// Geometry kinds, opaque versus alpha-tested.
        /// </summary>
        public const uint GeomOpaque = 1, GeomAlpha = 2;
        /// <summary>
        /// Byte-typed, like the op, mask, flags and category fields of RtInstanceOp.
        /// </summary>
        public const byte OpSet = 1, OpRemove = 2;
        /// <summary>
        /// Each mask is a distinct power of two, so masks can be OR-ed into one byte.
        /// </summary>
        public const byte MaskTerrain = 1, MaskStatic = 2, MaskVegetation = 4, MaskDynamic = 8, MaskProxy = 16;
        /// <summary>
        /// 15 = Terrain 1 + Static 2 + Vegetation 4 + Dynamic 8; MaskProxy (16) is left out.
        /// </summary>
        public const uint MaskTraced = 15;

        /// <summary>
        /// Separate bits, so an instance can combine them (for example, 1 | 4 = 5 for back-face
        /// culled and skinned).
        /// </summary>
        public const byte InstCullBack = 1, InstFlip = 2, InstSkinned = 4;

        // FrameBlock.flags.
        public const uint FlagEnabled = 1, FlagReset = 2, FlagShadows = 4, FlagReversedZ = 8, FlagFlipY = 16;
        /// <summary>
        /// The flags keep doubling, so each one owns a single bit of the uint.
        /// </summary>
        public const uint FlagGi = 32, FlagReflect = 64;
        public const uint FlagLights = 128, FlagWater = 256, FlagSway = 512, FlagToon = 1024, FlagStamp = 2048;

        public const uint GiAo = 1, GiFull = 2;

        public const uint MatSrgb = 1;
        public const uint LightPoint = 0, LightSpot = 1;

        public const uint LightNew = 1;
        /// <summary>
        /// lights[512] in RtFrameBlock is 16 floats per slot when it holds this many lights.
        /// </summary>
        public const int MaxLights = 32;
        /// <summary>
        /// Expected byte sizes on a 64-bit process; each one is worked out above its struct.
        /// </summary>
        public const int SubmeshSize = 32, MeshSize = 56, InstanceSize = 72, FrameSize = 2616, SkinnedSize = 80, MaterialSize = 80;

        // ------------------------------------------------------------- exports

        [DllImport("go_router")] public static extern unsafe int go_rt_submit_mesh(RtMeshDesc* mesh, byte[] err, int errCap);
        /// <summary>
        /// Returns an int status that this code does not interpret; RtAlphaMasks treats 1 from
        /// go_rt_submit_alpha as success.
        /// </summary>
        [DllImport("go_router")] public static extern int go_rt_release_mesh(ulong key, ulong frameId);
        [DllImport("go_router")] public static extern unsafe int go_rt_submit_instances(RtInstanceOp* ops, uint n, ulong frameId);
        [DllImport("go_router")] public static extern unsafe int go_rt_submit_skinned(RtSkinned* recs, uint n, ulong frameId);
        [DllImport("go_router")] public static extern unsafe int go_rt_submit_alpha(uint id, uint width, uint height, uint* bits);
        [DllImport("go_router")] public static extern unsafe int go_rt_submit_material(RtMaterialDesc* material);
        [DllImport("go_router")] public static extern unsafe int go_rt_submit_material_set(uint id, uint* materials, uint count);
        [DllImport("go_router")] public static extern int go_rt_status(byte[] buf, int cap);

        /// <summary>
        /// Each struct uses LayoutKind.Sequential, so sizeof includes any padding; if a field is
        /// added or pointer width changes, the sum drifts and this returns false.
        /// </summary>
        public static unsafe bool LayoutMatches =>
            sizeof(RtSubmeshDesc) == SubmeshSize &&
            sizeof(RtMeshDesc) == MeshSize &&
            sizeof(RtInstanceOp) == InstanceSize &&
            sizeof(RtFrameBlock) == FrameSize &&
            sizeof(RtSkinned) == SkinnedSize &&
            sizeof(RtMaterialDesc) == MaterialSize;

        // 32

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct RtSubmeshDesc
        {
            /// <summary>
            /// 4 uints (16 bytes) plus st[4] (16 bytes) gives 32.
            /// </summary>
            public uint indexStart;
            public uint indexCount;
            public uint flags;
            public uint alphaMask;
            public fixed float st[4];
        }

        // 56

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct RtMeshDesc
        {
            /// <summary>
            /// 4 + 4 + 8 (key) + 8 + 8 + 4 + 4 + 8 + 8 = 56 with 8-byte pointers; with 4-byte
            /// pointers it would be 40, and LayoutMatches fails.
            /// </summary>
            public uint size;
            public uint vertexCount;
            public ulong key;
            public float* positions;
            public uint* indices;
            public uint indexCount;
            public uint submeshCount;
            public RtSubmeshDesc* submeshes;
            public float* uvs;
        }

        // 80

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct RtMaterialDesc
        {
            /// <summary>
            /// 4 uints (16) + 3 + 3 + 4 + 4 floats (56) = 72, then the 8-byte texels pointer gives
            /// 80.
            /// </summary>
            public uint id;
            public uint width, height;
            public uint flags;
            public fixed float albedo[3];
            public fixed float emission[3];
            public fixed float st[4];
            public fixed float sway[4];
            public uint* texels;
        }

        // 72

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct RtInstanceOp
        {
            /// <summary>
            /// 12 floats (48 bytes) put meshKey at an 8-aligned offset of 48, and the fields
            /// through reserved end at 72.
            /// </summary>
            public fixed float rows[12];
            public ulong meshKey;
            public uint slot;
            public byte op;
            public byte mask;
            public byte flags;
            public byte category;
            public uint materialSet;
            /// <summary>
            /// Rounds the struct out to 72 bytes, a multiple of 8, the alignment of meshKey.
            /// </summary>
            public uint reserved;
        }

        // 2616

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct RtFrameBlock
        {
            public uint size;
            public uint abi;
            public ulong frameId;
            public uint flags;
            public uint memoryCapMB;
            public float reserved0;
            public uint maxBuildTriangles;
            public fixed double anchor[3];
            public nint depthTexture;
            public nint visTexture;
            public uint texGeneration;
            public uint width, height;
            public uint cullMask;
            public fixed float clipToAnchored[16];
            public fixed float cameraPos[3];
            public float range;
            public fixed float toLight[3];
            public float rayLength;
            public float shadowValue;
            public float normalBias;
            public float normalBiasPerM;
            public float fadeStart;
            public uint proxyMask;

            public uint lightCount;
            public nint normalTexture, historyTexture, giTexture, reflTexture;
            public uint halfWidth, halfHeight;
            public uint frameIndex;
            public uint historyValid;
            public fixed float sunColor[3];
            public float giRayLength;
            public fixed float sh[28];

            public float reflMinSmoothness, reflRayLength;
            public float lightRadiusScale;
            public fixed float cameraForward[3];
            public uint lightMask;
            public uint lightScale;
            public uint giMode;

            public float swayTime;
            public fixed float wind1[4], wind2[4];
            public float windAlpha, waterLevel;
            public nint waterTexture;
            public float waterTime, waveFactorBig;
            public fixed float waveDirs[20];
            public nint lightVisTexture;
            /// <summary>
            /// 512 floats take up 2048 of the block's 2616 bytes.
            /// </summary>
            public fixed float lights[512];
        }

        // 80

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct RtSkinned
        {
            /// <summary>
            /// 48 bytes of floats, then vertexBuffer (8) and meshKey (8), then four uints (16),
            /// total 80.
            /// </summary>
            public fixed float rows[12];
            public nint vertexBuffer;
            public ulong meshKey;
            public uint slot;
            public uint vertexCount;
            public uint stride;
            public uint positionOffset;
        }
    }
}
