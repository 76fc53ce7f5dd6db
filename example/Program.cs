/*
 * Prints the length of a two-segment open spline and points along it, then loads a triangulated
 * box into an Embree scene and casts one ray at it. Embree calls sit between InitEmbreeUsage and
 * EndEmbreeUsage, with the scene released first.
 */
using System;
using Autodesk.Geometry3D;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

// A spline measured and walked along, then a box triangulated and a ray cast at it through Embree.
var spline = new Spline(ImmutableArray.Create(new Vector3(0, 0, 0), new Vector3(3, 0, 0), new Vector3(3, 4, 0)), false);
// Both segments are straight, so the length is 3 + 4 = 7.
Console.WriteLine($"Spline of {spline.SegmentCount} segments, length {spline.Length}");
var positions = ImmutableArray.RangeInclusiveFloat(5, 0, 1);
var points = spline.Points_on_Spline(positions);
for (int i = 0; i < points.Count; i++)
    Console.WriteLine($"  at {positions[i]}: {points[i]}");

var box = MeshBuilder.CreateBox(2, 2, 2).Triangulate();
Console.WriteLine($"Box of {box.NumVertices} vertices and {box.NumFaces} triangles");

var embree = EmbreeApiWrapper.Instance;
embree.InitEmbreeUsage();
// With the any-hit query, FaceId would be -1, which GetFace cannot index.
var scene = embree.CreateRayTraceScene(findClosestHit: true);
embree.AddGeometry(scene, box);
// The ray meets the +z face at (0.5, 0.25, 1), where y < x, so it hits triangle 2, corners 4, 5,
// 6, with normal (0, 0, 1).
var ray = new Ray(new Vector3(0.5f, 0.25f, 5), new Vector3(0, 0, -1));
var hit = Utilities.FaceRayIntersectionsHelper(scene, ImmutableArray.Create(ray))[0];
if (hit.IsValidHit)
{
    var face = box.GetFace(hit.FaceId);
    Console.WriteLine($"Ray from {ray.Position} along {ray.Direction} hits face {hit.FaceId}: {face.A}, {face.B}, {face.C}, normal {face.Normal}");
}
else
    Console.WriteLine($"Ray from {ray.Position} along {ray.Direction} misses the box");
embree.DestroyScene(scene);
embree.EndEmbreeUsage();
