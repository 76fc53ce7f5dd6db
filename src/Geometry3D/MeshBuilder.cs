using System;
using System.Linq;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D
{
    /// <summary>
    /// Makes meshes. Every face is wound counter-clockwise seen from outside, so its normal points outward.
    /// </summary>
    public static class MeshBuilder
    {
        /// <summary>
        /// A box centred on the origin: 8 corners shared by its 6 quads.
        /// </summary>
        public static QuadMesh CreateBox(float width, float height, float depth)
        {
            float x = width / 2, y = height / 2, z = depth / 2;
            var vertices = ImmutableArray.Create(
                new Vector3(-x, -y, -z), new Vector3(x, -y, -z), new Vector3(x, y, -z), new Vector3(-x, y, -z),
                new Vector3(-x, -y, z), new Vector3(x, -y, z), new Vector3(x, y, z), new Vector3(-x, y, z));
            var indices = ImmutableArray.Create(
                0, 3, 2, 1, // -z
                4, 5, 6, 7, // +z
                0, 1, 5, 4, // -y
                1, 2, 6, 5, // +x
                2, 3, 7, 6, // +y
                3, 0, 4, 7); // -x
            return new QuadMesh(vertices, indices);
        }

        /// <summary>
        /// A regular icosahedron of the given circumradius, with its vertex normals in a per-vertex
        /// "normals" channel.
        /// </summary>
        public static TriMesh Icosahedron(float radius)
        {
            float t = (1 + MathF.Sqrt(5)) / 2;
            var normals = ImmutableArray.Create(
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1))
                .Select(Vector3.Normalize);
            var indices = ImmutableArray.Create(
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1);
            var meshData = new MeshData(ImmutableArray.Create<MeshData.BaseChannel>(
                MeshData.CreateChannel("normals", MeshData.ChannelType.DataPerVertex, normals)));
            return new TriMesh(normals.Select(n => n * radius), indices, meshData);
        }

        /// <summary>
        /// Quads over a grid of nrows by ncols points given row by row. The quad at row r and column c
        /// joins the points (r, c), (r + 1, c), (r + 1, c + 1), (r, c + 1). wrapRows adds the quads
        /// between the last row and row 0, wrapColumns those between the last column and column 0.
        /// </summary>
        public static QuadMesh CreateMesh(IArray<Vector3> points, int nrows, int ncols, bool wrapRows = false, bool wrapColumns = false)
        {
            int quadRows = wrapRows ? nrows : nrows - 1;
            int quadColumns = wrapColumns ? ncols : ncols - 1;
            var indices = Enumerable.Range(0, quadRows).SelectMany(r => Enumerable.Range(0, quadColumns).SelectMany(c =>
            {
                int nextRow = (r + 1) % nrows, nextColumn = (c + 1) % ncols;
                return new[] { r * ncols + c, nextRow * ncols + c, nextRow * ncols + nextColumn, r * ncols + nextColumn };
            }));
            return new QuadMesh(points, indices.ToIArray());
        }
    }
}
