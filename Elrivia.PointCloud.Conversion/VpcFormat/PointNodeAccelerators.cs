using System;
using System.IO;
using System.Threading;

namespace Elrivia.PointCloud.VpcFormat
{
    /// <summary>Quantizes a node's staged 29-byte records at once, byte for byte as the writer's per-point path.</summary>
    internal sealed class PointNodeQuantizer : IDisposable
    {
        /// <summary>Off makes <see cref="TryCreate"/> return null, so the writer takes its managed path.</summary>
        internal static bool Off;
        internal byte[] Raw = new byte[32767 * 29], Bytes = new byte[32767 * 14];

        internal static PointNodeQuantizer TryCreate() { return Off ? null : new PointNodeQuantizer(); }

        /// <summary>
        /// Returns 0 (done; <paramref name="error"/> widened), 1 record width, 2 axis error, 3 outside the node cell
        /// (<paramref name="fallback"/> is the first failing record, <paramref name="failedAxis"/> its axis), 4 bad arguments.
        /// </summary>
        internal int EncodeNode(int count, int recordSize, double[] minimum, double[] maximum, ref double error, out int fallback, out int failedAxis)
        {
            fallback = failedAxis = -1;
            if (count < 1 || count > 32767 || recordSize != 11 && recordSize != 14) return 4;
            int limit = recordSize == 11 ? 65535 : 16777215, output = 0;
            double worst = error;
            for (int i = 0; i < count; i++) {
                int record = i * 29;
                for (int axis = 0; axis < 3; axis++) {
                    double exact = BitConverter.ToDouble(Raw, record + axis * 8);
                    double rounded = Math.Round((exact - minimum[axis]) / Vpc17StreamWriter.StepMetres, MidpointRounding.AwayFromZero);
                    int status = 0, q = 0;
                    double deviation = 0.0;
                    if (rounded < 0.0 || rounded > limit) {
                        status = 1;
                    } else {
                        q = (int)rounded;
                        double restored = minimum[axis] + (float)(q * Vpc17StreamWriter.StepMetres);
                        deviation = Math.Abs(exact - restored);
                        status = deviation > Vpc17StreamWriter.MaximumAxisErrorMetres || double.IsNaN(deviation) ? 2
                            : restored < minimum[axis] - 0.000051 || restored > maximum[axis] + 0.000051 ? 3 : 0;
                    }
                    if (status != 0) {
                        fallback = i;
                        failedAxis = axis;
                        return status;
                    }
                    worst = Math.Max(worst, deviation);
                    if (recordSize == 14) Bytes[output++] = (byte)(q >> 16);
                    Bytes[output++] = (byte)(q >> 8);
                    Bytes[output++] = (byte)q;
                }
                Buffer.BlockCopy(Raw, record + 24, Bytes, output, 5);
                output += 5;
            }
            error = worst;
            return 0;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Splits a node's 29-byte records as the writer's managed loops do: the records at the
    /// <see cref="Vpc17StreamWriter.Split"/> ranks stay in the node, the rest go left of the split plane, right of it,
    /// or on it to the side that holds no more records so far.
    /// </summary>
    internal sealed class PointNodePartitioner : IDisposable
    {
        internal struct State { internal long Seen, Left, Right; internal int Chosen; }

        /// <summary>Off makes <see cref="TryCreate"/> return null, so the writer takes its managed path.</summary>
        internal static bool Off;
        const int BlockRecords = 16384;
        internal byte[] Source, Left, Right;
        internal long MemoryCapacity = 8388608;
        long count;
        int chosen, axis;
        double split;

        internal static PointNodePartitioner TryCreate() { return Off ? null : new PointNodePartitioner(); }

        internal void AllocateBlocks()
        {
            if (Source != null) return;
            Source = new byte[BlockRecords * 29];
            Left = new byte[BlockRecords * 29];
            Right = new byte[BlockRecords * 29];
        }

        internal State Begin(long count, int chosen, int axis, double split, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (count < 0 || chosen < 0 || chosen > count || (uint)axis > 2u) throw new ArgumentOutOfRangeException("count");
            this.count = count;
            this.chosen = chosen;
            this.axis = axis;
            this.split = split;
            return new State();
        }

        /// <summary>Routes the next <paramref name="block"/> records of <see cref="Source"/>; <see cref="Left"/> and <see cref="Right"/> receive this block's records.</summary>
        internal void PartitionBlock(ref State state, int block, byte[] encoded, CancellationToken token)
        {
            if (block < 0 || block > BlockRecords || state.Seen + block > count) throw new InvalidDataException("VPC partition block exceeds its node.");
            Route(ref state, Source, 0, block, encoded, Left, -state.Left * 29, Right, -state.Right * 29, token);
        }

        /// <summary>Routes <paramref name="count"/> records at once: left records first, then right ones, into <paramref name="target"/>.</summary>
        internal State PartitionMemory(byte[] source, int sourceOffset, int count, int chosen, int axis, double split, byte[] encoded, byte[] target, int targetOffset, CancellationToken token)
        {
            State state = Begin(count, chosen, axis, split, token);
            Route(ref state, source, sourceOffset, count, encoded, null, 0, null, 0, token);
            State placed = new State();
            Route(ref placed, source, sourceOffset, count, null, target, targetOffset, target, targetOffset + state.Left * 29, token);
            return state;
        }

        /// <summary>Routes records; a record goes to <c>left</c> at <c>leftBase + 29 * state.Left</c> (likewise right), nowhere when the buffer is null.</summary>
        void Route(ref State state, byte[] source, int offset, int records, byte[] encoded, byte[] left, long leftBase, byte[] right, long rightBase, CancellationToken token)
        {
            long next = state.Chosen < chosen ? Vpc17StreamWriter.Split(count, chosen, state.Chosen) : -1L;
            for (int i = 0; i < records; i++, offset += 29, state.Seen++) {
                if ((i & 4095) == 0) token.ThrowIfCancellationRequested();
                if (state.Seen == next) {
                    if (encoded != null) Buffer.BlockCopy(source, offset, encoded, state.Chosen * 29, 29);
                    state.Chosen++;
                    next = state.Chosen < chosen ? Vpc17StreamWriter.Split(count, chosen, state.Chosen) : -1L;
                    continue;
                }
                double coordinate = BitConverter.ToDouble(source, offset + axis * 8);
                if (coordinate < split || coordinate == split && state.Left <= state.Right) {
                    if (left != null) Buffer.BlockCopy(source, offset, left, checked((int)(leftBase + state.Left * 29)), 29);
                    state.Left++;
                } else {
                    if (right != null) Buffer.BlockCopy(source, offset, right, checked((int)(rightBase + state.Right * 29)), 29);
                    state.Right++;
                }
            }
        }

        public void Dispose() { }
    }

    internal struct VpcSamplePoint { internal readonly int LocalIndex; internal readonly VpcPoint Point; internal VpcSamplePoint(int localIndex, VpcPoint point) { LocalIndex = localIndex; Point = point; } }
    internal struct LodSampleReadWindow { internal int FirstLocalIndex, RecordCount, SampleCount; }
    internal sealed class LodSampleReadStatistics { internal long BytesRead, WindowReads; }

    /// <summary>Level-of-detail samples of a node: the same evenly spread ranks as the writer's node cadence, read in windows of at most 4096 bytes.</summary>
    internal static class LodSamplingPlan
    {
        const int WindowBytes = 4096;

        internal static int Rank(int valid, int samples, int next) { return (int)Vpc17StreamWriter.Split(valid, samples, next); }

        internal static LodSampleReadWindow NextWindow(int valid, int samples, int next, int stride)
        {
            int first = Rank(valid, samples, next), last = next + 1;
            while (last < samples && (Rank(valid, samples, last) - first + 1) * stride <= WindowBytes) last++;
            return new LodSampleReadWindow { FirstLocalIndex = first, RecordCount = Rank(valid, samples, last - 1) - first + 1, SampleCount = last - next };
        }

        internal static void ReadWindow(Stream stream, byte[] scratch, int bytes, int samples, LodSampleReadStatistics statistics, CancellationToken token)
        {
            if (samples < 1 || bytes < 0 || bytes > scratch.Length) throw new ArgumentOutOfRangeException("bytes");
            for (int done = 0; done < bytes; ) {
                token.ThrowIfCancellationRequested();
                int read = stream.Read(scratch, done, bytes - done);
                if (read == 0) throw new EndOfStreamException("VPC sample window was truncated.");
                done += read;
                statistics.BytesRead += read;
            }
            statistics.WindowReads++;
        }
    }
}
