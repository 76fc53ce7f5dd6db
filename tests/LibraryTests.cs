using System;
using System.Linq;
using NUnit.Framework;
using Autodesk.Geometry3D.Util;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D.Tests
{
    /// <summary>
    /// The rules that the other tests rest on without checking them: array operations, face winding,
    /// channel combining, the any-hit query, Bezier controls and walking a curve by arc length.
    /// </summary>
    [TestFixture]
    public class LibraryTests
    {
        [Test]
        public void TestArrayOperations()
        {
            var a = ImmutableArray.Create(0, 1, 2, 3);
            CollectionAssert.AreEqual(new[] { 0, 1, 1, 2, 2, 3 }, a.Sliding_Window(2).Flatten().ToList());
            CollectionAssert.AreEqual(new[] { 3, 2, 1, 0, 2, 3 }, a.Reverse().Concat(a.Where(x => x > 1)).ToList());
            CollectionAssert.AreEqual(new[] { 0, 2, 4 }, a.Zip(ImmutableArray.Create(0, 1, 2), (x, y) => x + y).ToList());
            CollectionAssert.AreEqual(new[] { 1f, 2f, 3f }, ImmutableArray.RangeInclusiveFloat(3, 1, 3).ToList());
            CollectionAssert.AreEqual(new[] { 0f, 1f, 2f, 3f }, ImmutableArray.RangeExclusiveFloat(4, 0, 4).ToList());
        }

        [Test]
        public void TestMeshBuilders()
        {
            // Every face of the built meshes points away from their centre.
            foreach (var mesh in new[] { MeshBuilder.CreateBox(1, 2, 3).Triangulate(), MeshBuilder.Icosahedron(2) })
                for (int i = 0; i < mesh.NumFaces; i++)
                {
                    var face = mesh.GetFace(i);
                    Assert.Greater(Vector3.Dot(face.Normal, face.A + face.B + face.C), 0);
                }

            // A 3 by 4 grid has 2 by 3 quads; each wrap flag adds the quads of one seam.
            var grid = Enumerable.Range(0, 12).Select(i => new Vector3(i % 4, i / 4, 0)).ToIArray();
            Assert.AreEqual(6, MeshBuilder.CreateMesh(grid, 3, 4).Topology.NumFaces);
            Assert.AreEqual(9, MeshBuilder.CreateMesh(grid, 3, 4, wrapRows: true).Topology.NumFaces);
            Assert.AreEqual(8, MeshBuilder.CreateMesh(grid, 3, 4, wrapColumns: true).Topology.NumFaces);
            Assert.AreEqual(12, MeshBuilder.CreateMesh(grid, 3, 4, true, true).Topology.NumFaces);
        }

        [Test]
        public void TestCombineJoinsChannels()
        {
            var ico = MeshBuilder.Icosahedron(1);
            var combined = TriMesh.Combine(ImmutableArray.Create(ico, ico));
            Assert.AreEqual(1, combined.MeshData.Channels.Count);
            Assert.AreEqual(24, ((MeshData.Channel<Vector3>)combined.MeshData.Channels[0]).Data.Count);
            // The second mesh's faces point at its own vertices, after the first mesh's 12.
            Assert.AreEqual(ico.Topology.Indices[0] + 12, combined.Topology.Indices[60]);
        }

        [Test]
        public void TestClosestAndAnyHit()
        {
            var box = MeshBuilder.CreateBox(2, 2, 2).Triangulate();
            var down = new Ray(new Vector3(0.5f, 0.25f, 5), new Vector3(0, 0, -1));
            var away = new Ray(new Vector3(0.5f, 0.25f, 5), new Vector3(0, 0, 1));
            var embree = EmbreeApiWrapper.Instance;
            embree.InitEmbreeUsage();
            foreach (bool closest in new[] { true, false })
            {
                var scene = embree.CreateRayTraceScene(findClosestHit: closest);
                Assert.GreaterOrEqual(embree.AddGeometry(scene, box).Item2, 0);
                var hits = Utilities.FaceRayIntersectionsHelper(scene, ImmutableArray.Create(down, away));
                Assert.IsTrue(hits[0].IsValidHit);
                Assert.IsFalse(hits[1].IsValidHit);
                // Only the closest hit names its face: the top one, not the bottom one behind it.
                if (closest)
                    Assert.AreEqual(Vector3.UnitZ, box.GetFace(hits[0].FaceId).Normal);
                embree.DestroyScene(scene);
            }
            embree.EndEmbreeUsage();
        }

        [Test]
        public void TestLoopFloat()
        {
            Assert.AreEqual(0.25f, 1.25f.Loop_Float());
            Assert.AreEqual(0.75f, (-0.25f).Loop_Float());
            Assert.AreEqual(1f, 1f.Loop_Float());
            Assert.AreEqual(1f, 1.5f.Loop_Float(false));
            Assert.AreEqual(0f, (-0.5f).Loop_Float(false));
        }

        [Test]
        public void TestBezierControls()
        {
            var knots = ImmutableArray.Create(Vector3.Zero, new Vector3(10, 0, 0));
            var inTangents = ImmutableArray.Create(new Vector3(1, 0, 0), new Vector3(0, -5, 0));
            var outTangents = ImmutableArray.Create(new Vector3(0, 5, 0), new Vector3(2, 0, 0));
            // Segment 0 leaves knot 0 along its outgoing tangent and reaches knot 1 along its incoming one.
            CollectionAssert.AreEqual(new[] { Vector3.Zero, new Vector3(0, 5, 0), new Vector3(10, 5, 0), new Vector3(10, 0, 0) },
                new Spline(knots, inTangents, outTangents, false).KnotsAndControls()[0].ToList());
        }

        [Test]
        public void TestWalkingByArcLength()
        {
            // Two lines of lengths 3 and 4: positions along them are fractions of the total length, 7.
            var lines = new Spline(ImmutableArray.Create(Vector3.Zero, new Vector3(3, 0, 0), new Vector3(3, 4, 0)), false);
            Assert.AreEqual(7, lines.Length, 1e-4);
            var points = lines.Points_on_Spline(ImmutableArray.Create(0.25f, 0.5f));
            Assert.LessOrEqual(Vector3.Distance(new Vector3(1.75f, 0, 0), points[0]), 1e-4);
            Assert.LessOrEqual(Vector3.Distance(new Vector3(3, 0.5f, 0), points[1]), 1e-4);

            // A straight Bezier whose controls crowd its ends runs slowly there in its own parameter,
            // but evenly by arc length.
            var knots = ImmutableArray.Create(Vector3.Zero, new Vector3(10, 0, 0));
            var tangents = ImmutableArray.Create(new Vector3(0.5f, 0, 0), new Vector3(0.5f, 0, 0));
            var straight = new Spline(knots, tangents, tangents, false);
            Assert.AreEqual(10, straight.Length, 1e-3);
            foreach (float u in new[] { 0.1f, 0.25f, 0.5f, 0.9f })
                Assert.LessOrEqual(Vector3.Distance(new Vector3(10 * u, 0, 0), straight.InterpolationFunc(u)), 1e-3);

            // An arch symmetric about x = 5: its middle is the curve's middle, and points at u and 1 - u
            // mirror each other. With delta 0 the tangent at the start is the curve's own direction.
            var arch = new Spline(knots, ImmutableArray.Create(Vector3.Zero, new Vector3(0, -5, 0)), ImmutableArray.Create(new Vector3(0, 5, 0), Vector3.Zero), false);
            var samples = arch.Points_and_Tangents_on_Spline(ImmutableArray.Create(0f, 0.2f, 0.5f, 0.8f), false, 0, 0, 0);
            Assert.LessOrEqual(Vector3.Distance(new Vector3(5, 3.75f, 0), samples[2].Item1), 1e-3);
            Assert.LessOrEqual(Vector3.Distance(new Vector3(10 - samples[1].Item1.X, samples[1].Item1.Y, 0), samples[3].Item1), 1e-3);
            Assert.LessOrEqual(Vector3.Distance(Vector3.UnitY, samples[0].Item2), 1e-6);
        }
    }
}
