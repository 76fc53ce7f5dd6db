using System;
using System.Linq;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D
{
    public enum CurveType
    {
        LINE = 0,
        BEZIER = 1,
    }

    /// <summary>
    /// An immutable set of LINE and BEZIER segments, in one or more elements: runs of segments that
    /// join end to start. Segment i runs between the vertices that SegmentVertexIndices holds at 2i
    /// and 2i + 1, with the tangents that SegmentTangentIndices holds there. Tangents are directions:
    /// a BEZIER segment from A to B with tangents S and T has the controls A + S and B - T.
    /// </summary>
    public class Spline
    {
        private const int SamplesPerSegment = 8;

        private readonly Lazy<Curve[]> curves;
        private readonly Lazy<double[]> starts;
        private readonly Lazy<IArray<Spline>> elements;
        private readonly Lazy<float> length;

        /// <summary>
        /// An empty spline.
        /// </summary>
        public Spline()
            : this(ImmutableArray.Create<Vector3>(), ImmutableArray.Create<int>(), ImmutableArray.Create<Vector3>(), ImmutableArray.Create<int>(), ImmutableArray.Create<int>())
        {
        }

        /// <summary>
        /// LINE segments from each knot to the next, and from the last back to the first when closed.
        /// </summary>
        public Spline(IArray<Vector3> knots, bool closed)
            : this(knots, KnotPairs(knots.Count, closed), knots.Select(k => Vector3.Zero), KnotPairs(knots.Count, closed), ImmutableArray.Create((int)CurveType.LINE))
        {
        }

        /// <summary>
        /// BEZIER segments over the same knot pairs. The tangent buffer holds inTangents, then
        /// outTangents; segment i takes knot i's outgoing tangent and the next knot's incoming one.
        /// </summary>
        public Spline(IArray<Vector3> knots, IArray<Vector3> inTangents, IArray<Vector3> outTangents, bool closed)
            : this(knots, KnotPairs(knots.Count, closed), inTangents.Concat(outTangents),
                  KnotPairs(knots.Count, closed).Select((k, i) => i % 2 == 0 ? k + inTangents.Count : k), ImmutableArray.Create((int)CurveType.BEZIER))
        {
        }

        /// <summary>
        /// Keeps every array as given. Where types is shorter than the segment count, the types repeat
        /// over the segments.
        /// </summary>
        public Spline(IArray<Vector3> vertices, IArray<int> vertexIndices, IArray<Vector3> tangents, IArray<int> tangentIndices, IArray<int> types)
            : this(vertices, vertexIndices, tangents, tangentIndices,
                  Enumerable.Range(0, vertexIndices.Count / 2).Select(i => types[i % types.Count]).ToIArray(),
                  Enumerable.Repeat(0, vertexIndices.Count / 2).ToIArray())
        {
        }

        private Spline(IArray<Vector3> vertices, IArray<int> vertexIndices, IArray<Vector3> tangents, IArray<int> tangentIndices, IArray<int> segmentTypes, IArray<int> materialIDs)
        {
            VerticesBuffer = vertices;
            SegmentVertexIndices = vertexIndices;
            TangentsBuffer = tangents;
            SegmentTangentIndices = tangentIndices;
            SegmentTypes = segmentTypes;
            MaterialIDs = materialIDs;
            curves = new Lazy<Curve[]>(() => Enumerable.Range(0, SegmentCount).Select(MakeCurve).ToArray());
            starts = new Lazy<double[]>(() =>
            {
                var s = new double[SegmentCount + 1];
                for (int i = 0; i < SegmentCount; i++)
                    s[i + 1] = s[i] + curves.Value[i].Length;
                return s;
            });
            elements = new Lazy<IArray<Spline>>(() => SplitIntoElements(ShapeOperations.SubObjectSegments(this)));
            length = new Lazy<float>(() => SplineElements().Select(e => e.curves.Value.ToIArray().Select(c => (float)c.Length).Sum()).Sum());
        }

        public IArray<Vector3> VerticesBuffer { get; }

        public IArray<int> SegmentVertexIndices { get; }

        public IArray<Vector3> TangentsBuffer { get; }

        public IArray<int> SegmentTangentIndices { get; }

        public IArray<int> SegmentTypes { get; }

        public IArray<int> MaterialIDs { get; }

        public int SegmentCount => SegmentVertexIndices.Count / 2;

        public bool IsEmpty => SegmentCount == 0;

        /// <summary>
        /// The sum of the elements' lengths, each the sum of its segments' arc lengths.
        /// </summary>
        public float Length => length.Value;

        /// <summary>
        /// The point of the first element at normalised arc length u: 0 is its first knot, 1 its
        /// last, and equal steps in u are equal distances along it. (0, 0, 0) on an empty spline.
        /// </summary>
        public Func<float, Vector3> InterpolationFunc => PointAt;

        /// <summary>
        /// The index pairs of the knots i and i + 1 for each segment, the last knot paired with the
        /// first when closed.
        /// </summary>
        private static IArray<int> KnotPairs(int count, bool closed) =>
            Enumerable.Range(0, closed ? count : count - 1).SelectMany(i => new[] { i, (i + 1) % count }).ToIArray();

        private Curve MakeCurve(int i)
        {
            Vector3 a = VerticesBuffer[SegmentVertexIndices[2 * i]], b = VerticesBuffer[SegmentVertexIndices[2 * i + 1]];
            // A LINE's inner controls at its thirds walk it at an even pace.
            if (SegmentTypes[i] == (int)CurveType.LINE)
                return new Curve(a, a + (b - a) / 3, b - (b - a) / 3, b);
            return new Curve(a, a + TangentsBuffer[SegmentTangentIndices[2 * i]], b - TangentsBuffer[SegmentTangentIndices[2 * i + 1]], b);
        }

        /// <summary>
        /// For each segment, its knots A and B for a LINE and A, its two controls and B otherwise.
        /// </summary>
        public IArray<IArray<Vector3>> KnotsAndControls() => curves.Value.ToIArray().Select((c, i) =>
            SegmentTypes[i] == (int)CurveType.LINE ? ImmutableArray.Create(c.Points[0], c.Points[3]) : ImmutableArray.Create(c.Points));

        /// <summary>
        /// Points along every segment in turn, each segment's from its start to its end.
        /// </summary>
        public IArray<Vector3> SampleSegments() => curves.Value
            .SelectMany(c => Enumerable.Range(0, SamplesPerSegment).Select(k => c.Point((double)k / (SamplesPerSegment - 1))))
            .ToIArray();

        public IArray<Spline> SplineElements() => elements.Value;

        /// <summary>
        /// A spline for each element id from 0 to the largest, holding the segments of that id in order
        /// with only the vertices and tangents that they use. An empty spline gives one empty spline.
        /// </summary>
        public IArray<Spline> SplitIntoElements(IArray<int> elementIds)
        {
            var segments = Enumerable.Range(0, SegmentCount).ToLookup(i => elementIds[i]);
            int count = Math.Max(1, elementIds.ToEnumerable().DefaultIfEmpty(-1).Max() + 1);
            return Enumerable.Range(0, count).Select(id =>
            {
                var kept = segments[id].ToIArray();
                var (vertices, vertexIndices) = Compact(VerticesBuffer, SegmentVertexIndices, kept);
                var (tangents, tangentIndices) = Compact(TangentsBuffer, SegmentTangentIndices, kept);
                return new Spline(vertices, vertexIndices, tangents, tangentIndices, kept.Select(i => SegmentTypes[i]), kept.Select(i => MaterialIDs[i]));
            }).ToIArray();
        }

        /// <summary>
        /// The buffer entries that the index pairs of the given segments use, in order of first use,
        /// and those index pairs renumbered to them.
        /// </summary>
        private static (IArray<T>, IArray<int>) Compact<T>(IArray<T> buffer, IArray<int> indices, IArray<int> segments)
        {
            var used = segments.Select(i => ImmutableArray.Create(indices[2 * i], indices[2 * i + 1])).Flatten();
            var kept = used.ToEnumerable().Distinct().ToIArray();
            var renumbered = kept.ToEnumerable().Select((index, n) => (index, n)).ToDictionary(p => p.index, p => p.n);
            return (kept.Select(i => buffer[i]), used.Select(i => renumbered[i]));
        }

        /// <summary>
        /// The given splines' buffers appended in order, with their indices offset to match.
        /// </summary>
        public static Spline CombineSplines(IArray<Spline> splines) => new Spline(
            splines.Select(s => s.VerticesBuffer).Flatten(),
            splines.Select(s => s.SegmentVertexIndices).JoinIndices(splines.Select(s => s.VerticesBuffer.Count)),
            splines.Select(s => s.TangentsBuffer).Flatten(),
            splines.Select(s => s.SegmentTangentIndices).JoinIndices(splines.Select(s => s.TangentsBuffer.Count)),
            splines.Select(s => s.SegmentTypes).Flatten(),
            splines.Select(s => s.MaterialIDs).Flatten());

        /// <summary>
        /// This spline's segments, types and material ids over new vertex and tangent buffers.
        /// </summary>
        internal Spline WithBuffers(IArray<Vector3> vertices, IArray<Vector3> tangents) =>
            new Spline(vertices, SegmentVertexIndices, tangents, SegmentTangentIndices, SegmentTypes, MaterialIDs);

        /// <summary>
        /// The segment of the first element at normalised arc length u, and the parameter on it.
        /// </summary>
        private (Curve, double) Locate(float u)
        {
            var element = SplineElements()[0];
            var elementCurves = element.curves.Value;
            var elementStarts = element.starts.Value;
            double s = Math.Clamp(u, 0, 1) * elementStarts[elementCurves.Length];
            int i = Array.BinarySearch(elementStarts, 0, elementCurves.Length, s);
            if (i < 0)
                i = ~i - 1;
            return (elementCurves[i], elementCurves[i].ParameterAt(s - elementStarts[i]));
        }

        internal Vector3 PointAt(float u)
        {
            if (IsEmpty)
                return Vector3.Zero;
            var (curve, t) = Locate(u);
            return curve.Point(t);
        }

        internal Vector3 DirectionAt(float u)
        {
            var (curve, t) = Locate(u);
            return curve.Direction(t);
        }

        /// <summary>
        /// A cubic Bezier segment, with a table of arc lengths for finding the parameter at a distance
        /// along it.
        /// </summary>
        private class Curve
        {
            private const int Steps = 16;

            // The five-point Gauss-Legendre rule on [-1, 1].
            private static readonly double[] Nodes = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
            private static readonly double[] Weights = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };

            // The arc length from the start to the parameter k / Steps, at k.
            private readonly double[] lengths = new double[Steps + 1];

            public Curve(params Vector3[] points)
            {
                Points = points;
                for (int k = 0; k < Steps; k++)
                    lengths[k + 1] = lengths[k] + ArcLength((double)k / Steps, (double)(k + 1) / Steps);
            }

            public Vector3[] Points { get; }

            public double Length => lengths[Steps];

            private Vector3 Weighted(double w0, double w1, double w2, double w3) => new Vector3(
                (float)(Points[0].X * w0 + Points[1].X * w1 + Points[2].X * w2 + Points[3].X * w3),
                (float)(Points[0].Y * w0 + Points[1].Y * w1 + Points[2].Y * w2 + Points[3].Y * w3),
                (float)(Points[0].Z * w0 + Points[1].Z * w1 + Points[2].Z * w2 + Points[3].Z * w3));

            public Vector3 Point(double t)
            {
                double s = 1 - t;
                return Weighted(s * s * s, 3 * s * s * t, 3 * s * t * t, t * t * t);
            }

            private Vector3 Derivative(double t)
            {
                double s = 1 - t;
                return Weighted(-3 * s * s, 3 * s * s - 6 * s * t, 6 * s * t - 3 * t * t, 3 * t * t);
            }

            /// <summary>
            /// The unit tangent at t. Where the derivative vanishes, as at a control lying on its knot,
            /// it is the direction of a short chord through t.
            /// </summary>
            public Vector3 Direction(double t)
            {
                var d = Derivative(t);
                if (d == Vector3.Zero)
                    d = Point(Math.Min(1, t + 1e-3)) - Point(Math.Max(0, t - 1e-3));
                return Vector3.Normalize(d);
            }

            private double ArcLength(double t0, double t1)
            {
                double half = (t1 - t0) / 2, middle = (t0 + t1) / 2, sum = 0;
                for (int i = 0; i < Nodes.Length; i++)
                    sum += Weights[i] * Derivative(middle + half * Nodes[i]).Length();
                return sum * half;
            }

            /// <summary>
            /// The parameter at arc length s from the start: Newton's method, kept inside the bracket
            /// that the table gives by falling back to bisection.
            /// </summary>
            public double ParameterAt(double s)
            {
                if (s <= 0)
                    return 0;
                if (s >= Length)
                    return 1;
                int k = Array.BinarySearch(lengths, s);
                if (k >= 0)
                    return (double)k / Steps;
                k = ~k - 1;
                double low = (double)k / Steps, high = (double)(k + 1) / Steps, start = low;
                double t = low + (high - low) * (s - lengths[k]) / (lengths[k + 1] - lengths[k]);
                for (int iteration = 0; iteration < 50; iteration++)
                {
                    double error = lengths[k] + ArcLength(start, t) - s;
                    if (Math.Abs(error) <= 1e-7 * Length)
                        break;
                    if (error > 0)
                        high = t;
                    else
                        low = t;
                    double next = t - error / Derivative(t).Length();
                    t = next > low && next < high ? next : (low + high) / 2;
                }
                return t;
            }
        }
    }
}
