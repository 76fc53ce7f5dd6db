using Autodesk.Sequences;

namespace Autodesk.Geometry3D
{
    public static class ShapeOperations
    {
        /// <summary>
        /// An element id for each segment of a spline. A new element starts where a segment does not
        /// start at the previous segment's end vertex, or where the previous segment closed its
        /// element's loop by ending at the element's first vertex.
        /// </summary>
        public static IArray<int> SubObjectSegments(Spline spline)
        {
            var v = spline.SegmentVertexIndices;
            var ids = new int[spline.SegmentCount];
            int elementStart = ids.Length > 0 ? v[0] : 0;
            for (int i = 1; i < ids.Length; i++)
            {
                int previousEnd = v[2 * i - 1];
                ids[i] = ids[i - 1];
                if (v[2 * i] != previousEnd || previousEnd == elementStart)
                {
                    ids[i]++;
                    elementStart = v[2 * i];
                }
            }
            return ids.ToIArray();
        }
    }
}
