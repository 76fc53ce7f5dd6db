/*
 * Tests that check mesh construction and channel handling against expected counts and values. They
 * cover empty and non-empty TriMesh instances, the rejection of an index array that cannot form a
 * valid triangle list, the concatenation and remapping of per-vertex and per-half-edge data
 * channels, and triangulated boxes merged by TriMesh.Combine. Each test builds its inputs from
 * scratch, so no state is shared between them.
 */
using NUnit.Framework;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D.Tests
{

    [TestFixture]
    public class GeometryTests
    {
        [Test]
        public void TestEmptyMesh()
        {
            Assert.IsNotNull(new MeshData());

            // A default-constructed TriMesh reports zero for every count and is empty; the asserts
            // below check each count separately.
            var empty = new TriMesh();
            Assert.IsNotNull(empty);
            Assert.AreEqual(0, empty.NumEdges);
            Assert.AreEqual(0, empty.NumFaces);
            Assert.AreEqual(0, empty.NumVertices);
            Assert.AreEqual(0, empty.NumFaceVertices);
            Assert.IsTrue(empty.IsEmpty);

            // Mesh that is not empty by virtue of vertices
            var nonEmptyWithVerts =  MeshBuilder.CreateBox(10, 10, 10).Triangulate();
            Assert.IsTrue(!nonEmptyWithVerts.IsEmpty);

            // Mesh that is not empty by virtue of normals
            var nonEmptyWithNormals = MeshBuilder.Icosahedron(10);
            Assert.IsTrue(!nonEmptyWithNormals.IsEmpty);

            Assert.IsTrue(TriMesh.EmptyMesh.IsEmpty);

            // A single vertex with no indices is enough to make the mesh non-empty, so emptiness
            // does not depend on having faces.
            Assert.IsTrue(!new TriMesh(ImmutableArray.Create(new Vector3(1, 2, 3)), ImmutableArray.Create<int>()).IsEmpty);
        }

        [Test]
        public void TestSmallMesh()
        {
            IArray<Vector3> verts = new Vector3[1].ToIArray();
            IArray<int> indices = new int[3].ToIArray();
            // Three zero indices into a single default (origin) vertex form a degenerate triangle,
            // yet it still counts as one face with three corners and three edges.
            var mesh = new TriMesh(verts, indices);
            Assert.AreEqual(3, mesh.NumEdges);
            Assert.AreEqual(1, mesh.NumFaces);
            Assert.AreEqual(1, mesh.NumVertices);
            Assert.AreEqual(3, mesh.NumFaceVertices);
        }

        [Test]
        public void TestMeshFailure2()
        {
            var points = new Vector3[] { };
            var indices = new int[2];
            // Two indices into an empty vertex array cannot form a complete triangle and point at
            // no existing vertex; Assert.Catch passes on any exception thrown by the constructor.
            Assert.Catch(() => new TriMesh(points.ToIArray(), indices.ToIArray()));
        }   

        [Test]
        public void TestDirectChannelMerging()
        {
            int[] data1 = { 0, 1 };
            int[] data2 = { 2, 3 };
            var c1 = MeshData.CreateChannel<int>("channel", MeshData.ChannelType.DataPerVertex, data1.ToIArray());
            var c2 = MeshData.CreateChannel<int>("channel", MeshData.ChannelType.DataPerVertex, data2.ToIArray());
            var list = new MeshData.BaseChannel[] { c1, c2 };
            // The receiver c1 is not added a second time: the result holds only the listed
            // channels in order, giving 2 + 2 = 4 values rather than 6.
            MeshData.Channel<int> cc = c1.Concatenate(list.ToIArray()) as MeshData.Channel<int>;
            Assert.IsNotNull(cc);
            Assert.AreEqual(4, cc.Data.Count);
            Assert.AreEqual(0, cc.Data[0]);
            Assert.AreEqual(1, cc.Data[1]);
            Assert.AreEqual(2, cc.Data[2]);
            Assert.AreEqual(3, cc.Data[3]);
        }

        [Test]
        public void TestIndirectChannelMerging()
        {
            int[] indices = { 0, 1 };
            float[] data1 = { 3, 4 };
            float[] data2 = { 5, 6 };
            var c1 = MeshData.CreateIndirectChannel<float>("channel", MeshData.ChannelType.DataPerVertex, data1.ToIArray(), indices.ToIArray());
            var c2 = MeshData.CreateIndirectChannel<float>("channel", MeshData.ChannelType.DataPerVertex, data2.ToIArray(), indices.ToIArray());
            MeshData.BaseChannel[] list = { c1, c2 };
            // The second channel's indices {0,1} are shifted by the first channel's data length
            // (2), so they become {2,3}. The data arrays are appended as-is, giving 3, 4, 5, 6.
            MeshData.IndirectChannel<float> cc = c1.Concatenate(list.ToIArray()) as MeshData.IndirectChannel<float>;
            Assert.IsNotNull(cc);
            Assert.AreEqual(4, cc.Indices.Count);
            Assert.AreEqual(0, cc.Indices[0]);
            Assert.AreEqual(1, cc.Indices[1]);
            Assert.AreEqual(2, cc.Indices[2]);
            Assert.AreEqual(3, cc.Indices[3]);
            Assert.AreEqual(4, cc.Data.Count);
            Assert.AreEqual(3.0, cc.Data[0]);
            Assert.AreEqual(4.0, cc.Data[1]);
            Assert.AreEqual(5.0, cc.Data[2]);
            Assert.AreEqual(6.0, cc.Data[3]);
        }

        [Test]
        public void TestIndirectChannelRemap()
        {
            IArray<float> data = ImmutableArray.Create<float>(1, 2, 3, 4, 5, 6);
            IArray<int> indices = ImmutableArray.Create<int>(0, 1, 2, 3, 4, 5);

            var c1 = new MeshData.IndirectChannel<float>("myChan",
                MeshData.ChannelType.DataPerHalfEdge,
                data, indices);

            IArray<int> indexRemap = ImmutableArray.Create<int>(3, 4, 5, 0, 1, 2);
            // With identity indices, output position i takes the old value at position
            // indexRemap[i]. For example, position 0 takes data[3] = 4 and position 3 takes
            // data[0] = 1. The resulting indices come out as identity again.
            var c2 = (MeshData.IndirectChannel<float>)c1.Remap(indexRemap);
            Assert.AreEqual(c2.Indices.Count, 6);
            Assert.AreEqual(c2.Indices[0], 0);
            Assert.AreEqual(c2.Indices[1], 1);
            Assert.AreEqual(c2.Indices[2], 2);
            Assert.AreEqual(c2.Indices[3], 3);
            Assert.AreEqual(c2.Indices[4], 4);
            Assert.AreEqual(c2.Indices[5], 5);
            Assert.AreEqual(c2.Data.Count, 6);
            Assert.AreEqual(c2.Data[0], 4, 0.001);
            Assert.AreEqual(c2.Data[1], 5, 0.001);
            Assert.AreEqual(c2.Data[2], 6, 0.001);
            Assert.AreEqual(c2.Data[3], 1, 0.001);
            Assert.AreEqual(c2.Data[4], 2, 0.001);
            Assert.AreEqual(c2.Data[5], 3, 0.001);
        }

        [Test]
        public void TestBoxes()
        {
            // A box triangulates into 8 shared corner vertices and 6 quads, which become 12
            // triangles with 3 corners each (36 face vertices). These counts do not depend on the
            // box size.
            var box1 = MeshBuilder.CreateBox(1, 1, 1).Triangulate();
            var box2 = MeshBuilder.CreateBox(2, 2, 2).Triangulate();

            Assert.IsNotNull(box1.Topology);
            Assert.IsNotNull(box1.MeshData);
            Assert.AreEqual(8, box1.NumVertices);
            Assert.AreEqual(12, box1.NumFaces);
            Assert.AreEqual(36, box1.NumFaceVertices);

            Assert.IsNotNull(box2.Topology);
            Assert.AreEqual(8, box2.NumVertices);
            Assert.AreEqual(12, box2.NumFaces);
            Assert.AreEqual(36, box2.NumFaceVertices);

            // Combine sums the counts without merging vertices: 8 + 8 = 16 vertices, 12 + 12 = 24
            // faces and 36 + 36 = 72 face vertices.
            var combined = TriMesh.Combine(new TriMesh[] { box1, box2 }.ToIArray());
            Assert.IsNotNull(combined.Topology);
            Assert.AreEqual(16, combined.NumVertices);
            Assert.AreEqual(24, combined.NumFaces);
            Assert.AreEqual(72, combined.NumFaceVertices);
        }
    }
}
