using System.Linq;
using Autodesk.Sequences;

namespace Autodesk.Geometry3D
{
    /// <summary>
    /// The named data channels of a mesh, such as normals, held per vertex or per half-edge.
    /// </summary>
    public class MeshData
    {
        public enum ChannelType
        {
            DataPerVertex,
            DataPerHalfEdge,
        }

        public abstract class BaseChannel
        {
            protected BaseChannel(string name, ChannelType type)
            {
                Name = name;
                Type = type;
            }

            public string Name { get; }

            public ChannelType Type { get; }

            /// <summary>
            /// One channel with the data of each listed channel once, in list order. The receiver is
            /// not added again: list it where its data belongs.
            /// </summary>
            public abstract BaseChannel Concatenate(IArray<BaseChannel> channels);

            /// <summary>
            /// Moves the data: new Data[i] = old Data[indexRemap[i]].
            /// </summary>
            public abstract BaseChannel Remap(IArray<int> indexRemap);
        }

        /// <summary>
        /// A channel holding one value per element.
        /// </summary>
        public class Channel<T> : BaseChannel
        {
            public Channel(string name, ChannelType type, IArray<T> data)
                : base(name, type)
            {
                Data = data;
            }

            public IArray<T> Data { get; }

            public override BaseChannel Concatenate(IArray<BaseChannel> channels) =>
                new Channel<T>(Name, Type, channels.Select(c => ((Channel<T>)c).Data).Flatten());

            public override BaseChannel Remap(IArray<int> indexRemap) =>
                new Channel<T>(Name, Type, indexRemap.Select(i => Data[i]));
        }

        /// <summary>
        /// A channel holding an index per element into its data, so that elements can share values.
        /// </summary>
        public class IndirectChannel<T> : BaseChannel
        {
            public IndirectChannel(string name, ChannelType type, IArray<T> data, IArray<int> indices)
                : base(name, type)
            {
                Data = data;
                Indices = indices;
            }

            public IArray<T> Data { get; }

            public IArray<int> Indices { get; }

            /// <summary>
            /// Appends the data, and shifts each channel's indices by the data counts of the channels
            /// before it.
            /// </summary>
            public override BaseChannel Concatenate(IArray<BaseChannel> channels)
            {
                var indirect = channels.Select(c => (IndirectChannel<T>)c);
                return new IndirectChannel<T>(Name, Type,
                    indirect.Select(c => c.Data).Flatten(),
                    indirect.Select(c => c.Indices).JoinIndices(indirect.Select(c => c.Data.Count)));
            }

            public override BaseChannel Remap(IArray<int> indexRemap) =>
                new IndirectChannel<T>(Name, Type, indexRemap.Select(i => Data[i]), Indices);
        }

        public MeshData()
            : this(ImmutableArray.Create<BaseChannel>())
        {
        }

        public MeshData(IArray<BaseChannel> channels)
        {
            Channels = channels;
        }

        public IArray<BaseChannel> Channels { get; }

        public bool IsEmpty => Channels.Count == 0;

        public static Channel<T> CreateChannel<T>(string name, ChannelType type, IArray<T> data) =>
            new Channel<T>(name, type, data);

        public static IndirectChannel<T> CreateIndirectChannel<T>(string name, ChannelType type, IArray<T> data, IArray<int> indices) =>
            new IndirectChannel<T>(name, type, data, indices);

        /// <summary>
        /// The channels of all the given mesh data, those of the same name joined with Concatenate.
        /// </summary>
        internal static MeshData Combine(IArray<MeshData> meshData) =>
            new MeshData(meshData.ToEnumerable()
                .SelectMany(d => d.Channels.ToEnumerable())
                .GroupBy(c => c.Name)
                .Select(group => group.First().Concatenate(group.ToIArray()))
                .ToIArray());
    }
}
