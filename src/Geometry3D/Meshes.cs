using System;
using System.Linq;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D
{
    /// <summary>
    /// The face-vertex connectivity of a mesh whose faces all have FaceSize corners: the vertex
    /// indices of face i are Indices[i * FaceSize] onwards.
    /// </summary>
    public class Topology
    {
        public Topology(IArray<int> indices, int faceSize)
        {
            Indices = indices;
            FaceSize = faceSize;
        }

        public IArray<int> Indices { get; }

        public int FaceSize { get; }

        public int NumFaces => Indices.Count / FaceSize;
    }

    /// <summary>
    /// Three corners of a face, in winding order.
    /// </summary>
    public struct Triangle
    {
        public Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            A = a;
            B = b;
            C = c;
        }

        public Vector3 A { get; }

        public Vector3 B { get; }

        public Vector3 C { get; }

        /// <summary>
        /// The unit normal, on the side from which A, B, C run counter-clockwise.
        /// </summary>
        public Vector3 Normal => Vector3.Normalize(Vector3.Cross(B - A, C - A));
    }

    /// <summary>
    /// An immutable triangle mesh: vertices, three vertex indices a face, and data channels.
    /// </summary>
    public class TriMesh
    {
        public static readonly TriMesh EmptyMesh = new TriMesh();

        public TriMesh()
            : this(ImmutableArray.Create<Vector3>(), ImmutableArray.Create<int>())
        {
        }

        public TriMesh(IArray<Vector3> vertices, IArray<int> indices)
            : this(vertices, indices, new MeshData())
        {
        }

        public TriMesh(IArray<Vector3> vertices, IArray<int> indices, MeshData meshData)
        {
            if (indices.Count % 3 != 0)
                throw new ArgumentException("The index count is not a whole number of triangles.", nameof(indices));
            Vertices = vertices;
            Topology = new Topology(indices, 3);
            MeshData = meshData;
        }

        public IArray<Vector3> Vertices { get; }

        public Topology Topology { get; }

        public MeshData MeshData { get; }

        public int NumVertices => Vertices.Count;

        public int NumFaces => Topology.NumFaces;

        public int NumFaceVertices => Topology.Indices.Count;

        /// <summary>
        /// One half-edge for each corner of a face.
        /// </summary>
        public int NumEdges => NumFaceVertices;

        public bool IsEmpty => NumVertices == 0 && NumFaces == 0 && MeshData.IsEmpty;

        public Triangle GetFace(int i) => new Triangle(
            Vertices[Topology.Indices[i * 3]],
            Vertices[Topology.Indices[i * 3 + 1]],
            Vertices[Topology.Indices[i * 3 + 2]]);

        /// <summary>
        /// One mesh holding all the given ones: vertices appended, indices offset to them, and
        /// channels of the same name joined. Nothing is welded.
        /// </summary>
        public static TriMesh Combine(IArray<TriMesh> meshes) => new TriMesh(
            meshes.Select(m => m.Vertices).Flatten(),
            meshes.Select(m => m.Topology.Indices).JoinIndices(meshes.Select(m => m.NumVertices)),
            MeshData.Combine(meshes.Select(m => m.MeshData)));
    }

    /// <summary>
    /// An immutable quad mesh: vertices and four vertex indices a face.
    /// </summary>
    public class QuadMesh
    {
        public QuadMesh(IArray<Vector3> vertices, IArray<int> indices)
        {
            Vertices = vertices;
            Topology = new Topology(indices, 4);
        }

        public IArray<Vector3> Vertices { get; }

        public Topology Topology { get; }

        /// <summary>
        /// Splits each quad a, b, c, d into the triangles a, b, c and a, c, d, which keep its winding.
        /// </summary>
        public TriMesh Triangulate()
        {
            var corners = new[] { 0, 1, 2, 0, 2, 3 };
            var indices = Enumerable.Range(0, Topology.NumFaces)
                .SelectMany(face => corners.Select(corner => Topology.Indices[face * 4 + corner]));
            return new TriMesh(Vertices, indices.ToIArray());
        }
    }
}
