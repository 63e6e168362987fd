using System;
using System.Threading;

namespace Elrivia.PointCloud.VpcFormat
{
    internal sealed class MappedIndexPartitioner : PointNodePartitioner
    {
        internal byte[] GatherSource;
        internal static MappedIndexPartitioner TryCreateWithCancellation(string inputPath, long count, CancellationToken token) { return null; } // TODO(az)
        internal void PartitionBlock(ref State state, int block, bool mapped, byte[] encoded, CancellationToken token) { throw new NotImplementedException(); } // TODO(az)
        internal void GatherRaw(byte[] source, int count, bool mapped, byte[] destination, CancellationToken token) { throw new NotImplementedException(); } // TODO(az)
    }

    internal sealed class IndexFileCodec : IDisposable
    {
        internal sealed class DeltaCodec { internal ulong RawCount; internal byte[] WriteFrame; internal int Pack(byte[] values, int count, CancellationToken token) { throw new NotImplementedException(); } internal void Unpack(byte[] frame, int frameBytes, byte[] values, int count, CancellationToken token) { throw new NotImplementedException(); } } // TODO(az)
        internal DeltaCodec Delta;
        internal static IndexFileCodec TryCreateForOutput(long count, bool directPayload) { return null; } // TODO(az)
        internal void Pack(byte[] values, int count, CancellationToken token) { throw new NotImplementedException(); } // TODO(az)
        internal void Unpack(byte[] values, int count, CancellationToken token) { throw new NotImplementedException(); } // TODO(az)
        public void Dispose() { }
    }
}
