using System;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D.Util
{
    public static class Math3D
    {
        /// <summary>
        /// The 16 entries of a matrix, M11 to M44, row by row.
        /// </summary>
        public static IArray<float> Array_from_Matrix(Matrix m) => ImmutableArray.Create(
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44);

        /// <summary>
        /// A position along a curve brought into [0, 1]: wrapped around when loop is set, else clamped.
        /// A value already in [0, 1] stays as it is, so applying this twice changes nothing.
        /// </summary>
        public static float Loop_Float(this float u, bool loop = true)
        {
            if (!loop)
                return Math.Clamp(u, 0, 1);
            return u >= 0 && u <= 1 ? u : u - MathF.Floor(u);
        }
    }
}
