using System;
using System.Runtime.InteropServices;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D
{
    /// <summary>
    /// An Embree scene, and whether it answers a ray with the closest hit or with any hit.
    /// </summary>
    public class RayTraceScene
    {
        internal RayTraceScene(IntPtr handle, bool findClosestHit)
        {
            Handle = handle;
            FindClosestHit = findClosestHit;
        }

        internal IntPtr Handle { get; }

        internal bool FindClosestHit { get; }
    }

    /// <summary>
    /// What a ray met: whether it hit, and the index in its mesh of the triangle it hit (-1 where
    /// that is not known).
    /// </summary>
    public struct FaceRayIntersection
    {
        public bool IsValidHit { get; set; }

        public int FaceId { get; set; }
    }

    /// <summary>
    /// The one shared way to Intel's Embree 3. Its users bracket their work with InitEmbreeUsage and
    /// EndEmbreeUsage: the Embree device is made at the first open use and released with the last.
    /// </summary>
    public class EmbreeApiWrapper
    {
        private readonly object gate = new object();
        private IntPtr device;
        private int usages;

        private EmbreeApiWrapper()
        {
        }

        public static EmbreeApiWrapper Instance { get; } = new EmbreeApiWrapper();

        public void InitEmbreeUsage()
        {
            lock (gate)
            {
                if (usages++ == 0)
                    device = EmbreeNative.rtcNewDevice(null);
            }
        }

        public void EndEmbreeUsage()
        {
            lock (gate)
            {
                if (--usages == 0)
                {
                    EmbreeNative.rtcReleaseDevice(device);
                    device = IntPtr.Zero;
                }
            }
        }

        public RayTraceScene CreateRayTraceScene(bool findClosestHit) =>
            new RayTraceScene(EmbreeNative.rtcNewScene(device), findClosestHit);

        /// <summary>
        /// Adds a mesh's triangles to the scene and commits it. Gives the scene and the geometry id
        /// that Embree returns, or -1 where the mesh has no triangles to add.
        /// </summary>
        public unsafe (RayTraceScene Scene, int GeometryId) AddGeometry(RayTraceScene scene, TriMesh mesh)
        {
            if (mesh.NumFaces == 0)
                return (scene, -1);
            IntPtr geometry = EmbreeNative.rtcNewGeometry(device, EmbreeNative.GeometryTypeTriangle);
            var vertices = (Vector3*)EmbreeNative.rtcSetNewGeometryBuffer(geometry, EmbreeNative.BufferTypeVertex, 0, EmbreeNative.FormatFloat3, (UIntPtr)sizeof(Vector3), (UIntPtr)mesh.NumVertices);
            for (int i = 0; i < mesh.NumVertices; i++)
                vertices[i] = mesh.Vertices[i];
            var indices = (uint*)EmbreeNative.rtcSetNewGeometryBuffer(geometry, EmbreeNative.BufferTypeIndex, 0, EmbreeNative.FormatUInt3, (UIntPtr)(3 * sizeof(uint)), (UIntPtr)mesh.NumFaces);
            for (int i = 0; i < mesh.NumFaceVertices; i++)
                indices[i] = (uint)mesh.Topology.Indices[i];
            EmbreeNative.rtcCommitGeometry(geometry);
            uint id = EmbreeNative.rtcAttachGeometry(scene.Handle, geometry);
            EmbreeNative.rtcReleaseGeometry(geometry);
            EmbreeNative.rtcCommitScene(scene.Handle);
            return (scene, (int)id);
        }

        public void DestroyScene(RayTraceScene scene) => EmbreeNative.rtcReleaseScene(scene.Handle);
    }

    public static class Utilities
    {
        /// <summary>
        /// Casts each ray into the scene: with the closest-hit query where the scene finds the closest
        /// hit, which names the triangle hit, else with the any-hit (occlusion) query, which does not.
        /// </summary>
        public static unsafe IArray<FaceRayIntersection> FaceRayIntersectionsHelper(RayTraceScene scene, IArray<Ray> rays)
        {
            var results = new FaceRayIntersection[rays.Count];
            // Embree wants the ray and hit 16-byte aligned, which a managed local is not sure to be.
            var rayHit = (EmbreeNative.RayHit*)NativeMemory.AlignedAlloc((UIntPtr)sizeof(EmbreeNative.RayHit), 16);
            try
            {
                for (int i = 0; i < rays.Count; i++)
                {
                    var context = new EmbreeNative.IntersectContext { InstanceId = EmbreeNative.InvalidGeometryId };
                    *rayHit = new EmbreeNative.RayHit
                    {
                        Origin = rays[i].Position,
                        Direction = rays[i].Direction,
                        Far = float.PositiveInfinity,
                        Mask = uint.MaxValue,
                        GeometryId = EmbreeNative.InvalidGeometryId,
                    };
                    if (scene.FindClosestHit)
                    {
                        EmbreeNative.rtcIntersect1(scene.Handle, &context, rayHit);
                        bool hit = rayHit->GeometryId != EmbreeNative.InvalidGeometryId;
                        results[i] = new FaceRayIntersection { IsValidHit = hit, FaceId = hit ? (int)rayHit->PrimitiveId : -1 };
                    }
                    else
                    {
                        // An occluded ray comes back with its far end set to minus infinity.
                        EmbreeNative.rtcOccluded1(scene.Handle, &context, rayHit);
                        results[i] = new FaceRayIntersection { IsValidHit = rayHit->Far == float.NegativeInfinity, FaceId = -1 };
                    }
                }
            }
            finally
            {
                NativeMemory.AlignedFree(rayHit);
            }
            return results.ToIArray();
        }
    }

    /// <summary>
    /// The calls and structures of Embree 3's C API (embree3/rtcore*.h) that this library uses.
    /// </summary>
    internal static unsafe class EmbreeNative
    {
        private const string Library = "embree3";

        public const int GeometryTypeTriangle = 0;
        public const int BufferTypeIndex = 0;
        public const int BufferTypeVertex = 1;
        public const int FormatUInt3 = 0x5003;
        public const int FormatFloat3 = 0x9003;
        public const uint InvalidGeometryId = uint.MaxValue;

        /// <summary>
        /// RTCIntersectContext, for a build with one instance level and no minimum width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IntersectContext
        {
            public int Flags;
            public IntPtr Filter;
            public uint InstanceId;
        }

        /// <summary>
        /// RTCRayHit: an RTCRay (48 bytes) followed by an RTCHit (32 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RayHit
        {
            public Vector3 Origin;
            public float Near;
            public Vector3 Direction;
            public float Time;
            public float Far;
            public uint Mask;
            public uint RayId;
            public uint RayFlags;
            public Vector3 GeometryNormal;
            public float U;
            public float V;
            public uint PrimitiveId;
            public uint GeometryId;
            public uint InstanceId;
        }

        [DllImport(Library)]
        public static extern IntPtr rtcNewDevice(string config);

        [DllImport(Library)]
        public static extern void rtcReleaseDevice(IntPtr device);

        [DllImport(Library)]
        public static extern IntPtr rtcNewScene(IntPtr device);

        [DllImport(Library)]
        public static extern void rtcReleaseScene(IntPtr scene);

        [DllImport(Library)]
        public static extern void rtcCommitScene(IntPtr scene);

        [DllImport(Library)]
        public static extern IntPtr rtcNewGeometry(IntPtr device, int type);

        [DllImport(Library)]
        public static extern void* rtcSetNewGeometryBuffer(IntPtr geometry, int type, uint slot, int format, UIntPtr byteStride, UIntPtr itemCount);

        [DllImport(Library)]
        public static extern void rtcCommitGeometry(IntPtr geometry);

        [DllImport(Library)]
        public static extern uint rtcAttachGeometry(IntPtr scene, IntPtr geometry);

        [DllImport(Library)]
        public static extern void rtcReleaseGeometry(IntPtr geometry);

        [DllImport(Library)]
        public static extern void rtcIntersect1(IntPtr scene, IntersectContext* context, RayHit* rayHit);

        /// <summary>
        /// Takes an RTCRay, which is the head of an RTCRayHit.
        /// </summary>
        [DllImport(Library)]
        public static extern void rtcOccluded1(IntPtr scene, IntersectContext* context, RayHit* ray);
    }
}
