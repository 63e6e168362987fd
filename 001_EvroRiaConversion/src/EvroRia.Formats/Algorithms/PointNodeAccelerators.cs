using System;
using System.Threading;

namespace Elrivia.PointCloud.VpcFormat
{
    internal sealed class PointNodeQuantizer : IDisposable
    {
        internal byte[] Raw, Bytes;
        internal static PointNodeQuantizer TryCreate() { return null; } // TODO(vpc)
        internal int EncodeNode(int count, int recordSize, double[] minimum, double[] maximum, ref double error, out int fallback, out int range) { throw new NotImplementedException(); } // TODO(vpc)
        public void Dispose() { }
    }

    internal class PointNodePartitioner : IDisposable
    {
        internal struct State { internal long Seen, Left, Right; internal int Chosen; }
        internal byte[] Source, Left, Right;
        internal long MemoryCapacity;
        internal static PointNodePartitioner TryCreate() { return null; } // TODO(vpc)
        internal void AllocateBlocks() { throw new NotImplementedException(); } // TODO(vpc)
        internal State Begin(long count, int chosen, int axis, double split, CancellationToken token) { throw new NotImplementedException(); } // TODO(vpc)
        internal void PartitionBlock(ref State state, int block, byte[] encoded, CancellationToken token) { throw new NotImplementedException(); } // TODO(vpc)
        internal State PartitionMemory(byte[] source, int sourceOffset, int count, int chosen, int axis, double split, byte[] encoded, byte[] target, int targetOffset, CancellationToken token) { throw new NotImplementedException(); } // TODO(vpc)
        public void Dispose() { }
    }

    internal struct VpcSamplePoint { internal readonly int LocalIndex; internal readonly VpcPoint Point; internal VpcSamplePoint(int localIndex, VpcPoint point) { LocalIndex = localIndex; Point = point; } }
    internal struct LodSampleReadWindow { internal int FirstLocalIndex, RecordCount, SampleCount; }
    internal sealed class LodSampleReadStatistics { internal long BytesRead, WindowReads; }
    internal static class LodSamplingPlan
    {
        internal static LodSampleReadWindow NextWindow(int valid, int samples, int next, int stride) { throw new NotImplementedException(); } // TODO(vpc)
        internal static int Rank(int valid, int samples, int next) { throw new NotImplementedException(); } // TODO(vpc)
        internal static void ReadWindow(System.IO.Stream stream, byte[] scratch, int bytes, int samples, LodSampleReadStatistics statistics, CancellationToken token) { throw new NotImplementedException(); } // TODO(vpc)
    }
}
