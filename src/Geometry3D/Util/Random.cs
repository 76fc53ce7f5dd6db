using System.Linq;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

namespace Autodesk.Geometry3D.Util
{
    /// <summary>
    /// Random numbers without state: each is fixed by a seed and an index.
    /// </summary>
    public static class Random
    {
        /// <summary>
        /// A float in [0, 1) made from the top 24 bits of a hash of seed and index.
        /// </summary>
        public static float GetFloat(int seed, int index)
        {
            // The SplitMix64 finaliser, which spreads every input bit over the whole result.
            ulong z = (((ulong)(uint)seed << 32) | (uint)index) + 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (z >> 40) / (float)(1 << 24);
        }
    }

    public static class RandomOperations
    {
        /// <summary>
        /// count vectors, each coordinate drawn with Random.GetFloat between min's and max's.
        /// </summary>
        public static IArray<Vector3> Array_of_Random_Vectors_in_Range(int seed, int count, Vector3 min, Vector3 max) =>
            Enumerable.Range(0, count).Select(i => min + (max - min) * new Vector3(
                Random.GetFloat(seed, i * 3), Random.GetFloat(seed, i * 3 + 1), Random.GetFloat(seed, i * 3 + 2))).ToIArray();
    }
}
