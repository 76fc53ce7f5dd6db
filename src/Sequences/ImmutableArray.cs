using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Autodesk.Sequences
{
    /// <summary>
    /// A read-only sequence with a count and an indexer. It is not an IEnumerable: ToEnumerable and
    /// ToList give one to loop over.
    /// </summary>
    public interface IArray<T>
    {
        int Count { get; }
        T this[int n] { get; }
    }

    /// <summary>
    /// An IArray over an array that nothing else holds, so it never changes.
    /// </summary>
    internal class ArrayAdapter<T> : IArray<T>
    {
        private readonly T[] items;

        public ArrayAdapter(T[] items)
        {
            this.items = items;
        }

        public int Count => items.Length;

        public T this[int n] => items[n];
    }

    /// <summary>
    /// Makes immutable arrays and operates on them. Every operation computes its whole result at once.
    /// </summary>
    public static class ImmutableArray
    {
        private static IArray<T> Generate<T>(int count, Func<int, T> f)
        {
            var items = new T[count];
            for (int i = 0; i < count; i++)
                items[i] = f(i);
            return new ArrayAdapter<T>(items);
        }

        public static IArray<T> Create<T>(params T[] items) => new ArrayAdapter<T>((T[])items.Clone());

        public static IArray<T> ToIArray<T>(this IEnumerable<T> items) => new ArrayAdapter<T>(items.ToArray());

        public static IEnumerable<T> ToEnumerable<T>(this IArray<T> a)
        {
            for (int i = 0; i < a.Count; i++)
                yield return a[i];
        }

        public static List<T> ToList<T>(this IArray<T> a) => new List<T>(a.ToEnumerable());

        public static IArray<U> Select<T, U>(this IArray<T> a, Func<T, U> f) => Generate(a.Count, i => f(a[i]));

        public static IArray<U> Select<T, U>(this IArray<T> a, Func<T, int, U> f) => Generate(a.Count, i => f(a[i], i));

        /// <summary>
        /// Select with the elements computed in parallel; f must not depend on the order of its calls.
        /// </summary>
        public static IArray<U> ParallelSelect<T, U>(this IArray<T> a, Func<T, U> f)
        {
            var items = new U[a.Count];
            Parallel.For(0, a.Count, i => items[i] = f(a[i]));
            return new ArrayAdapter<U>(items);
        }

        public static IArray<T> Where<T>(this IArray<T> a, Func<T, bool> predicate) => a.ToEnumerable().Where(predicate).ToIArray();

        /// <summary>
        /// Pairs the elements of two arrays up to the shorter one's count.
        /// </summary>
        public static IArray<V> Zip<T, U, V>(this IArray<T> a, IArray<U> b, Func<T, U, V> f) => Generate(Math.Min(a.Count, b.Count), i => f(a[i], b[i]));

        public static bool All<T>(this IArray<T> a, Func<T, bool> predicate)
        {
            for (int i = 0; i < a.Count; i++)
                if (!predicate(a[i]))
                    return false;
            return true;
        }

        public static bool All(this IArray<bool> a) => a.All(x => x);

        /// <summary>
        /// Adds the elements in order, in single precision.
        /// </summary>
        public static float Sum(this IArray<float> a)
        {
            float sum = 0;
            for (int i = 0; i < a.Count; i++)
                sum += a[i];
            return sum;
        }

        public static T First<T>(this IArray<T> a) => a[0];

        public static T Last<T>(this IArray<T> a) => a[a.Count - 1];

        public static IArray<T> Concat<T>(this IArray<T> a, IArray<T> b) => Generate(a.Count + b.Count, i => i < a.Count ? a[i] : b[i - a.Count]);

        public static IArray<T> Flatten<T>(this IArray<IArray<T>> a) => a.ToEnumerable().SelectMany(x => x.ToEnumerable()).ToIArray();

        /// <summary>
        /// Every run of n consecutive elements: [0, 1, 2] with 2 gives [0, 1], [1, 2].
        /// </summary>
        public static IArray<IArray<T>> Sliding_Window<T>(this IArray<T> a, int n) => Generate(Math.Max(0, a.Count - n + 1), i => Generate(n, j => a[i + j]));

        public static IArray<T> Reverse<T>(this IArray<T> a) => Generate(a.Count, i => a[a.Count - 1 - i]);

        /// <summary>
        /// Joins index arrays into one, each index shifted by the sizes of the buffers that come before its array.
        /// </summary>
        internal static IArray<int> JoinIndices(this IArray<IArray<int>> indices, IArray<int> bufferSizes)
        {
            var joined = new List<int>();
            int offset = 0;
            for (int i = 0; i < indices.Count; i++)
            {
                joined.AddRange(indices[i].ToEnumerable().Select(index => index + offset));
                offset += bufferSizes[i];
            }
            return joined.ToIArray();
        }

        /// <summary>
        /// count evenly spaced values, the first being from and the last to.
        /// </summary>
        public static IArray<float> RangeInclusiveFloat(int count, float from, float to) => Generate(count, i =>
        {
            float t = (float)i / (count - 1);
            return from * (1 - t) + to * t;
        });

        /// <summary>
        /// count evenly spaced values from from up to, but leaving out, to.
        /// </summary>
        public static IArray<float> RangeExclusiveFloat(int count, float from, float to) => Generate(count, i => from + (to - from) * i / count);
    }
}
