using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using Autodesk.Geometry3D;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D.Tests
{

    /// <summary>
    /// Ray casts against quad-grid cylinders. They check that the wrap flags close the seam between
    /// the last and first row or column.
    /// </summary>
    [TestFixture]
    public class QuadMeshTests
    {
        /// <summary>
        /// Builds a four-corner square ring at each height, from top to bottom, flattened row by
        /// row.
        /// </summary>
        private IArray<Vector3> CreateVerticalBox(int nrows, float width, float height)
        {
            var s = ImmutableArray.RangeInclusiveFloat(nrows, 0, height);
            var rows = new List<IArray<Vector3>>();

            // Reversing puts the highest z first, so row 0 is the top ring.
            foreach(var zCoord in s.ToEnumerable().Reverse())
            {
                var row = new List<Vector3>
                {
                    new Vector3(width / 2, width / 2, zCoord),
                    new Vector3(-width / 2, width / 2, zCoord),
                    new Vector3(-width / 2, -width / 2, zCoord),
                    new Vector3(width / 2, -width / 2, zCoord)
                };
                rows.Add(row.ToIArray());
            }

            return ImmutableArray.Flatten(rows.ToIArray());
        }

        private IArray<Vector3> CreateVerticalCylinder(int nrows, int ncols, float length, float radius)
        {
            var s = ImmutableArray.Reverse(ImmutableArray.RangeInclusiveFloat(nrows, 0, length));
            // An exclusive range keeps 2π out of t, so the last column does not duplicate the
            // column at angle 0.
            var t = ImmutableArray.RangeExclusiveFloat(ncols, 0, (float)(2 * Math.PI));
            var rows = new List<IArray<Vector3>>();

            foreach(var zCoord in s.ToEnumerable())
            {
                var row = new List<Vector3>();
                foreach (var theta in t.ToEnumerable())
                {
                    row.Add(new Vector3(radius * (float)Math.Cos(theta), radius * (float)Math.Sin(theta), zCoord));
                }
                rows.Add(row.ToIArray());
            }

            return ImmutableArray.Flatten(rows.ToIArray());
        }

        private IArray<Vector3> CreateHorizontalCylinder(int nrows, int ncols, float length, float radius)
        {
            // The axis runs along x. Each of the nrows angles gives one row of ncols points along
            // the axis, so rows go around the cylinder and columns go along it.
            var s = ImmutableArray.RangeInclusiveFloat(ncols, 0, length);
            var t = ImmutableArray.RangeExclusiveFloat(nrows, 0, (float)(2 * Math.PI));
            var rows = new List<IArray<Vector3>>();

            foreach (var angle in t.ToEnumerable())
            {
                var row = s.ToEnumerable().Select(x =>  new Vector3(x, radius * (float)Math.Cos(angle), radius * (float)Math.Sin(angle)))
                                                .ToList();
                rows.Add(row.ToIArray());
            }

            return ImmutableArray.Flatten(rows.ToIArray());
        }

        [Test]
        public void TestQuadMeshWrapRowsOn()
        {
            // The target angle 2π − π/12 lies after the last generated angle. The ray aims through
            // the seam that only wrapRows closes.
            var mesh = MeshBuilder.CreateMesh(CreateHorizontalCylinder(12, 20, 60, 5), 12, 20, wrapRows: true).Triangulate();

            /// Set start.  Direction will be set based off this.
            var origin = new Vector3(2.5f, 0, 0);
            // The target and origin share x = 2.5, so after subtracting the origin the ray is
            // perpendicular to the axis.
            var direction = new Vector3(2.5f, 
                5 * (float)Math.Cos(2 * Math.PI - Math.PI / 12), 
                5 * (float)Math.Sin(2 * Math.PI - Math.PI / 12));

            /// Find the direction pointing to intersection.
            direction = Vector3.Normalize(direction - origin);

            /// Generate the ray.
            var wrapRowRay = new Ray(origin, direction);

            // Each test brackets its work with InitEmbreeUsage and EndEmbreeUsage on the shared
            // instance.
            EmbreeApiWrapper embree = EmbreeApiWrapper.Instance;
            embree.InitEmbreeUsage();
            RayTraceScene scene = embree.CreateRayTraceScene(findClosestHit: true);
            /// Add the mesh into the scene.  We can do this
            /// because the mesh is a valid mesh.  
            var result = embree.AddGeometry(scene, mesh);
            // If AddGeometry returns a negative id, every assertion is skipped and the test passes
            // without casting a ray.
            if (result.Item2 >= 0)
            {
                /// Use ray.
                var intersection = Utilities.FaceRayIntersectionsHelper(scene, ImmutableArray.Create(wrapRowRay))[0];

                /// Check to make sure we have a valid end point.
                Assert.IsTrue(intersection.IsValidHit);

                // The test requires a non-negative dot product between the ray and the normal of
                // the hit face, so the face normal must point along the ray.
                var faceNormal = mesh.GetFace(intersection.FaceId).Normal;

                //Asserts that the ray is coming from outside the mesh.
                Assert.IsTrue(Vector3.Dot(wrapRowRay.Direction, faceNormal) >= 0);
            }

            // The scene is destroyed before EndEmbreeUsage. Ending usage first would leave the
            // scene outliving its session.
            embree.DestroyScene(scene);

            embree.EndEmbreeUsage();
        }

        [Test]
        public void TestQuadMeshWrapRowsOff()
        {
            // Same mesh and ray as the wrapped case, but without wrapRows the seam stays open.
            var mesh = MeshBuilder.CreateMesh(CreateHorizontalCylinder(12, 20, 60, 5), 12, 20, wrapRows: false).Triangulate();

            /// Set start.  Direction will be set based off this.
            var origin = new Vector3(2.5f, 0, 0);
            var direction = new Vector3(2.5f,
                5 * (float)Math.Cos(2 * Math.PI - Math.PI / 12),
                5 * (float)Math.Sin(2 * Math.PI - Math.PI / 12));

            /// Find the direction pointing to intersection.
            direction = Vector3.Normalize(direction - origin);

            /// Generate the ray.
            var wrapRowRay = new Ray(origin, direction);

            EmbreeApiWrapper embree = EmbreeApiWrapper.Instance;
            embree.InitEmbreeUsage();
            RayTraceScene scene = embree.CreateRayTraceScene(findClosestHit: true);
            /// Add the mesh into the scene.  We can do this
            /// because the mesh is a valid mesh.  
            var result = embree.AddGeometry(scene, mesh);
            // The ray passes through the open seam, so a miss is expected. The reversed ray then
            // hits the opposite wall, away from the seam.
            if (result.Item2 >= 0)
            {
                /// Use ray.
                var intersection = Utilities.FaceRayIntersectionsHelper(scene, ImmutableArray.Create(wrapRowRay))[0];

                /// Check to make sure we do not have a valid end point.
                Assert.IsFalse(intersection.IsValidHit);

                /// Reverse direction and try again.
                wrapRowRay = new Ray(origin, Vector3.Negate(direction));

                // The reversed ray's hit is not checked for validity before FaceId is used.
                intersection = Utilities.FaceRayIntersectionsHelper(scene, ImmutableArray.Create(wrapRowRay))[0];

                var faceNormal = mesh.GetFace(intersection.FaceId).Normal;

                //Asserts that the ray is coming from outside the mesh.
                Assert.IsTrue(Vector3.Dot(wrapRowRay.Direction, faceNormal) >= 0);
            }

            embree.DestroyScene(scene);

            embree.EndEmbreeUsage();
        }

        [Test]
        public void TestQuadMeshWrapColumnsOn()
        {
            // Here the angle varies along columns, so wrapColumns is the flag that closes the seam
            // at 2π − π/12.
            var mesh = MeshBuilder.CreateMesh(CreateVerticalCylinder(20, 12, 60, 5), 20, 12, wrapColumns: true).Triangulate();

            /// Set start.  Direction will be set based off this.
            var origin = new Vector3(0, 0, 2.5f);
            // The target and origin share z = 2.5, so the ray lies in a plane perpendicular to the
            // z axis.
            var direction = new Vector3( 
                5 * (float)Math.Cos(2 * Math.PI - Math.PI / 12),
                5 * (float)Math.Sin(2 * Math.PI - Math.PI / 12),
                2.5f);

            /// Find the direction pointing to intersection.
            direction = Vector3.Normalize(direction - origin);

            /// Generate the ray.
            var wrapColumnRay = new Ray(origin, direction);

            EmbreeApiWrapper embree = EmbreeApiWrapper.Instance;
            embree.InitEmbreeUsage();
            RayTraceScene scene = embree.CreateRayTraceScene(findClosestHit: true);
            /// Add the mesh into the scene.  We can do this
            /// because the mesh is a valid mesh.  
            var result = embree.AddGeometry(scene, mesh);
            if (result.Item2 >= 0)
            {
                /// Use ray.
                var intersection = Utilities.FaceRayIntersectionsHelper(scene, ImmutableArray.Create(wrapColumnRay))[0];

                /// Check to make sure we have a valid end point.
                Assert.IsTrue(intersection.IsValidHit);

                var faceNormal = mesh.GetFace(intersection.FaceId).Normal;

                //Asserts that the ray is coming from outside the mesh.
                Assert.IsTrue(Vector3.Dot(wrapColumnRay.Direction, faceNormal) >= 0);
            }

            embree.DestroyScene(scene);

            embree.EndEmbreeUsage();

        }

        [Test]
        public void TestQuadMeshWrapColumnsOff()
        {
            // Without wrapColumns the gap between the last column and column 0 stays open.
            var mesh = MeshBuilder.CreateMesh(CreateVerticalCylinder(20, 12, 60, 5), 20, 12, wrapColumns: false).Triangulate();

            /// Set origin.  Direction will be set based off this.
            var origin = new Vector3(0, 0, 2.5f);
            var direction = new Vector3(

                5 * (float)Math.Cos(2 * Math.PI - Math.PI / 12),
                5 * (float)Math.Sin(2 * Math.PI - Math.PI / 12),
                2.5f);

            /// Find the direction pointing to intersection.
            direction = Vector3.Normalize(direction - origin);

            /// Generate the ray.
            var wrapColumnRay = new Ray(origin, direction);

            EmbreeApiWrapper embree = EmbreeApiWrapper.Instance;
            embree.InitEmbreeUsage();
            RayTraceScene scene = embree.CreateRayTraceScene(findClosestHit: true);
            /// Add the mesh into the scene.  We can do this
            /// because the mesh is a valid mesh.  
            var result = embree.AddGeometry(scene, mesh);
            // The forward ray must leave through the gap. The reversed ray must hit a real face
            // whose normal points along it.
            if (result.Item2 >= 0)
            {
                /// Use ray.
                var intersection = Utilities.FaceRayIntersectionsHelper(scene, ImmutableArray.Create(wrapColumnRay))[0];

                /// Check to make sure we do not have a valid end point.
                Assert.IsFalse(intersection.IsValidHit);

                /// Reverse direction and try again to make sure that the 
                /// intersection point we can hit is the one we expect.
                wrapColumnRay = new Ray(origin, Vector3.Negate(direction));

                intersection = Utilities.FaceRayIntersectionsHelper(scene, ImmutableArray.Create(wrapColumnRay))[0];

                var faceNormal = mesh.GetFace(intersection.FaceId).Normal;

                //Asserts that the ray is coming from outside the mesh.
                Assert.IsTrue(Vector3.Dot(wrapColumnRay.Direction, faceNormal) >= 0);
            }

            embree.DestroyScene(scene);

            embree.EndEmbreeUsage();
        }
    }
}
