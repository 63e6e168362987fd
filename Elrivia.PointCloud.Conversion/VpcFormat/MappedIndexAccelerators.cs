using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace Elrivia.PointCloud.VpcFormat
{
    /// <summary>
    /// Partitions the writer's staged 29-byte records by index: the staged file is memory-mapped, and a node
    /// is either the whole file in order (mapped) or blocks of 8-byte record indices read into <see cref="Source"/>.
    /// Same record cadence and tie rule at the split plane as the writer's managed partition.
    /// </summary>
    internal sealed unsafe class MappedIndexPartitioner : IDisposable
    {
        const int BlockRecords = 16384, RecordBytes = 29;
        internal byte[] Source, Left, Right, GatherSource;
        readonly long total;
        MemoryMappedFile file;
        MemoryMappedViewAccessor view;
        byte* records;
        long count;
        int chosen, axis;
        double split;

        MappedIndexPartitioner(long total) { this.total = total; }

        internal static MappedIndexPartitioner TryCreateWithCancellation(string inputPath, long count, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (count < 1 || new FileInfo(inputPath).Length != checked(count * RecordBytes))
                throw new InvalidDataException("VPC raw staging count/length mismatch.");
            var result = new MappedIndexPartitioner(count);
            try
            {
                result.file = MemoryMappedFile.CreateFromFile(inputPath, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                result.view = result.file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                byte* start = null;
                result.view.SafeMemoryMappedViewHandle.AcquirePointer(ref start);
                result.records = start + result.view.PointerOffset;
            }
            catch { result.Dispose(); throw; }
            return result;
        }

        internal void AllocateBlocks()
        {
            if (Source != null) return;
            Source = new byte[BlockRecords * 8];
            Left = new byte[BlockRecords * 8];
            Right = new byte[BlockRecords * 8];
        }

        internal PointNodePartitioner.State Begin(long count, int chosen, int axis, double split, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            this.count = count;
            this.chosen = chosen;
            this.axis = axis;
            this.split = split;
            return new PointNodePartitioner.State();
        }

        /// <summary>
        /// Takes the node's next <paramref name="block"/> records: cadence records go to <paramref name="encoded"/>
        /// (29 bytes at <c>Chosen</c>), the others' indices to <see cref="Left"/> or <see cref="Right"/>.
        /// </summary>
        internal void PartitionBlock(ref PointNodePartitioner.State state, int block, bool mapped, byte[] encoded, CancellationToken token)
        {
            if (block < 1 || block > BlockRecords || block > count - state.Seen)
                throw new InvalidDataException("VPC mapped partition block exceeds its node.");
            long special = state.Chosen < chosen ? Vpc17StreamWriter.Split(count, chosen, state.Chosen) : -1L;
            int left = 0, right = 0;
            fixed (byte* source = Source) fixed (byte* target = encoded) fixed (byte* lower = Left) fixed (byte* upper = Right)
            {
                for (int i = 0; i < block; i++, state.Seen++)
                {
                    if ((i & 4095) == 0) token.ThrowIfCancellationRequested();
                    ulong index = mapped ? (ulong)state.Seen : ((ulong*)source)[i];
                    byte* record = At(index);
                    if (state.Seen == special)
                    {
                        Buffer.MemoryCopy(record, target + checked(state.Chosen * RecordBytes), encoded.Length - state.Chosen * RecordBytes, RecordBytes);
                        state.Chosen++;
                        special = state.Chosen < chosen ? Vpc17StreamWriter.Split(count, chosen, state.Chosen) : -1L;
                    }
                    else
                    {
                        double coordinate = *(double*)(record + axis * 8);
                        if (coordinate < split || coordinate == split && state.Left <= state.Right)
                        {
                            ((ulong*)lower)[left++] = index;
                            state.Left++;
                        }
                        else
                        {
                            ((ulong*)upper)[right++] = index;
                            state.Right++;
                        }
                    }
                }
            }
        }

        /// <summary>Copies the node's records (all staged records when mapped, else those <paramref name="source"/> indexes) to <paramref name="destination"/>.</summary>
        internal void GatherRaw(byte[] source, int count, bool mapped, byte[] destination, CancellationToken token)
        {
            if (count < 0 || (long)count * RecordBytes > destination.Length || (mapped && count != total))
                throw new InvalidDataException("VPC mapped gather count mismatch.");
            fixed (byte* indices = source) fixed (byte* target = destination)
            {
                if (mapped)
                {
                    Buffer.MemoryCopy(records, target, destination.Length, (long)count * RecordBytes);
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    if ((i & 65535) == 0) token.ThrowIfCancellationRequested();
                    Buffer.MemoryCopy(At(((ulong*)indices)[i]), target + (long)i * RecordBytes, RecordBytes, RecordBytes);
                }
            }
        }

        byte* At(ulong index)
        {
            if (index >= (ulong)total) throw new InvalidDataException("VPC index is outside the staged records.");
            return records + (long)index * RecordBytes;
        }

        public void Dispose()
        {
            if (records != null) view.SafeMemoryMappedViewHandle.ReleasePointer();
            records = null;
            if (view != null) view.Dispose();
            if (file != null) file.Dispose();
            view = null;
            file = null;
        }
    }

    /// <summary>
    /// Index list formats of the mapped partition (read by <see cref="IndexFileReader"/>); record indices are
    /// below 2^32. Without <see cref="Delta"/>: 4-byte little-endian values. With it: frames of up to 16384
    /// increasing indices: u16 count, byte 1, gap code, u32 first index, then the count-1 gaps less one:
    /// code 0 none (every gap 1), 8 one bit each (least significant first), 1, 2 or 4 little-endian bytes each.
    /// </summary>
    internal sealed class IndexFileCodec : IDisposable
    {
        internal sealed class DeltaCodec
        {
            internal readonly ulong RawCount;
            internal readonly byte[] WriteFrame = new byte[8 + 16383 * 4];

            internal DeltaCodec(ulong rawCount) { RawCount = rawCount; }

            internal int Pack(byte[] values, int count, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                ulong most = 0;
                for (int i = 1; i < count; i++)
                {
                    ulong gap = BitConverter.ToUInt64(values, i * 8) - BitConverter.ToUInt64(values, i * 8 - 8);
                    if (gap == 0 || gap > uint.MaxValue) throw new InvalidDataException("Delta index values are not increasing.");
                    most = Math.Max(most, gap - 1);
                }
                int code = most == 0 ? 0 : most == 1 ? 8 : most < 256 ? 1 : most < 65536 ? 2 : 4;
                int length = 8 + (code == 8 ? (count + 6) / 8 : (count - 1) * code);
                WriteFrame[0] = (byte)count;
                WriteFrame[1] = (byte)(count >> 8);
                WriteFrame[2] = 1;
                WriteFrame[3] = (byte)code;
                Buffer.BlockCopy(values, 0, WriteFrame, 4, 4);
                Array.Clear(WriteFrame, 8, length - 8);
                for (int i = 1; i < count; i++)
                {
                    ulong gap = BitConverter.ToUInt64(values, i * 8) - BitConverter.ToUInt64(values, i * 8 - 8) - 1;
                    if (code == 8) WriteFrame[8 + (i - 1) / 8] |= (byte)(gap << ((i - 1) % 8));
                    else for (int k = 0; k < code; k++) WriteFrame[8 + (i - 1) * code + k] = (byte)(gap >> (8 * k));
                }
                return length;
            }

            internal void Unpack(byte[] frame, int frameBytes, byte[] values, int count, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                int code = frame[3];
                if (count != (frame[0] | frame[1] << 8) || frameBytes != 8 + (code == 8 ? (count + 6) / 8 : (count - 1) * code))
                    throw new InvalidDataException("Invalid delta index frame length.");
                ulong value = BitConverter.ToUInt32(frame, 4);
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        ulong gap = 0;
                        if (code == 8) gap = (ulong)(frame[8 + (i - 1) / 8] >> ((i - 1) % 8) & 1);
                        else for (int k = 0; k < code; k++) gap |= (ulong)frame[8 + (i - 1) * code + k] << (8 * k);
                        value += gap + 1;
                    }
                    Buffer.BlockCopy(BitConverter.GetBytes(value), 0, values, i * 8, 8);
                }
            }
        }

        internal DeltaCodec Delta;
        readonly long limit;

        IndexFileCodec(long limit) { this.limit = limit; }

        /// <summary>A codec for <paramref name="count"/> staged records; null (8-byte indices) when they pass 2^32.</summary>
        internal static IndexFileCodec TryCreateForOutput(long count, bool directPayload)
        {
            if (count < 1 || count > 1L << 32) return null;
            return new IndexFileCodec(count) { Delta = directPayload ? new DeltaCodec((ulong)count) : null };
        }

        /// <summary>Packs 8-byte indices to 4 bytes in place.</summary>
        internal void Pack(byte[] values, int count, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            for (int i = 0; i < count; i++)
            {
                ulong value = BitConverter.ToUInt64(values, i * 8);
                if (value >= (ulong)limit) throw new InvalidDataException("VPC index is outside the staged records.");
                Buffer.BlockCopy(values, i * 8, values, i * 4, 4);
            }
        }

        /// <summary>Widens 4-byte indices to 8 bytes in place.</summary>
        internal void Unpack(byte[] values, int count, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            for (int i = count - 1; i >= 0; i--)
            {
                uint value = BitConverter.ToUInt32(values, i * 4);
                if (value >= limit) throw new InvalidDataException("VPC index is outside the staged records.");
                Buffer.BlockCopy(BitConverter.GetBytes((ulong)value), 0, values, i * 8, 8);
            }
        }

        public void Dispose() { }
    }
}
