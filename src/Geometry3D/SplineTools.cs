using System;
using Autodesk.Geometry3D.Util;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D
{
    /// <summary>
    /// Operations on a spline. Those that sample work over its first element by normalised arc
    /// length, as Spline.InterpolationFunc does, and pass each sample through Loop_Float(loop) first.
    /// On an empty spline they give empty arrays.
    /// </summary>
    public static class SplineTools
    {
        /// <summary>
        /// The spline with its knots moved by offset; tangents, being directions, stay.
        /// </summary>
        public static Spline Offset_Spline(this Spline spline, Vector3 offset) =>
            spline.WithBuffers(spline.VerticesBuffer.Select(v => v + offset), spline.TangentsBuffer);

        /// <summary>
        /// The spline with its knots transformed by the whole matrix, and its tangents, being
        /// directions, by its rotation only.
        /// </summary>
        public static Spline Transform_Spline(this Spline spline, Matrix transform) =>
            spline.WithBuffers(spline.VerticesBuffer.Select(v => Vector3.Transform(v, transform)), spline.TangentsBuffer.Select(t => Vector3.TransformNormal(t, transform)));

        public static IArray<Vector3> Points_on_Spline(this Spline spline, IArray<float> samples, bool loop = false) =>
            spline.IsEmpty ? ImmutableArray.Create<Vector3>() : samples.Select(u => spline.PointAt(u.Loop_Float(loop)));

        /// <summary>
        /// The point at each sample, and the unit tangent from the point before * delta behind it to the
        /// point after * delta ahead, both wrapped or clamped as the sample is. Where those two points
        /// coincide, the tangent is the curve's own direction at the sample.
        /// </summary>
        public static IArray<Tuple<Vector3, Vector3>> Points_and_Tangents_on_Spline(this Spline spline, IArray<float> samples, bool loop, float delta, int before, int after) =>
            spline.IsEmpty ? ImmutableArray.Create<Tuple<Vector3, Vector3>>() : samples.Select(sample =>
            {
                float u = sample.Loop_Float(loop);
                var behind = spline.PointAt((u - before * delta).Loop_Float(loop));
                var ahead = spline.PointAt((u + after * delta).Loop_Float(loop));
                return Tuple.Create(spline.PointAt(u), behind == ahead ? spline.DirectionAt(u) : Vector3.Normalize(ahead - behind));
            });

        /// <summary>
        /// A world matrix at each sample: the point as translation, the tangent as forward and up as up.
        /// </summary>
        public static IArray<Matrix> Transforms_on_Spline(this Spline spline, IArray<float> samples, bool loop, float delta, int before, int after, Vector3 up) =>
            spline.Points_and_Tangents_on_Spline(samples, loop, delta, before, after).Select(pt => Matrix.CreateWorld(pt.Item1, pt.Item2, up));

        /// <summary>
        /// As Transforms_on_Spline, with the up vector at each sample running from the spline's point to
        /// the guide's point at the same position.
        /// </summary>
        public static IArray<Matrix> Transforms_on_Spline_with_Guide(this Spline spline, Spline guide, IArray<float> samples, bool loop, float delta, int before, int after) =>
            spline.Points_and_Tangents_on_Spline(samples, loop, delta, before, after)
                .Zip(samples, (pt, u) => Matrix.CreateWorld(pt.Item1, pt.Item2, guide.PointAt(u.Loop_Float(loop)) - pt.Item1));
    }
}
