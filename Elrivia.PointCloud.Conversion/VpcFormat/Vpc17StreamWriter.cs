/*
 * Converts a sequence of points, or a raw spool that is already filled, into one VPC version-17
 * file. Points are staged as 29-byte records and split into a binary tree of axis-aligned nodes.
 * Each node's kept records are quantized to 11- or 14-byte records, and a header describing every
 * node is placed in front of the payload. The private Write picks one of three tree builders:
 * spatial thinning (WriteSpatialNode, PartitionSpatialNode, SelectIndex), the mapped index path
 * (WriteDepthFirstNode, GatherMappedNode), or its own in-memory and spill-file loop with
 * WriteMemoryNode. It drives them from a pending stack, so nodes are emitted depth-first with each
 * left child before its right sibling. All builders append to one plans list and write through one
 * PayloadWriter, and every temporary file is recorded in a generated list that the finally block
 * of Write deletes, reporting cleanup errors behind the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Elrivia.PointCloud.Core;
using FileStreamMode = System.IO.FileMode;
using FileStreamAccess = System.IO.FileAccess;
using FileStreamShare = System.IO.FileShare;

namespace Elrivia.PointCloud.VpcFormat
{
    /// <summary>Writes one source-preserving VPC version-17 payload.</summary>
    public static class Vpc17StreamWriter
    {
        /// <summary>Largest node read into memory in one piece.</summary>
        const int MemoryNodeLimit = 8388608;

        /// <summary>Bytes per staged raw record.</summary>
        const int RecordBytes = 29;

        /// <summary>Published 0.0001 m (0.1 mm) VPC spacing.</summary>
        public const double StepMetres = 0.0001;

        /// <summary>Maximum accepted quantization error per axis.</summary>
        public const double MaximumAxisErrorMetres = 0.000112;

        /// <summary>Published maximum records per partition.</summary>
        const int MaximumNodeRecords = 32767;

        /// <summary>Published maximum point-space nodes.</summary>
        const int MaximumNodes = 1000000;

        /// <summary>Published maximum tree depth.</summary>
        const int MaximumNodeDepth = 512;

        /// <summary>Largest quantized value of a wide (24-bit) coordinate.</summary>
        const int MaximumWideQuantum = 16777215;

        /// <summary>Maximum raw contiguous partition.</summary>
        const int MemoryPartition = 8388608;

        /// <summary>Bytes per stored raw record.</summary>
        const int StorageRecordBytes = 29;

        /// <summary>
        /// Registers a node, chooses its split axis and record layout and returns the number of
        /// records kept in the node itself.
        /// </summary>
        private static int BeginPartition(NodePlan node, List<NodePlan> plans, PayloadWriter output)
        {
            // The check runs before Add, so plans can reach but never exceed MaximumNodes. Nodes
            // deeper than the maximum depth are refused here too.
            if (plans.Count == MaximumNodes || node.Depth > MaximumNodeDepth) {
                throw new NotSupportedException("VPC spatial tree exceeds the verified bounded node/depth profile.");
            }
            plans.Add(node);
            // The split axis rotates with depth: depth 0 splits X, 1 splits Y, 2 splits Z, and 3
            // splits X again.
            node.Axis = node.Depth % 3;
            bool fitsHighPrecision = true;
            bool fitsLowPrecision = true;
            for (int axis = 0; axis < 3; axis++) {
                // Extents include the 0.01 m padding Write adds to the root and the halving at
                // each split. Example: a 10 m extent fails the 6.5535 m limit but passes 1677.7215
                // m, which gives 14-byte records.
                double extent = node.Maximum[axis] - node.Minimum[axis];
                fitsHighPrecision &= extent <= 1677.7215;
                fitsLowPrecision &= extent <= 6.5535000000000005;
            }
            // 11 bytes are three 2-byte quanta plus five attribute bytes; 14 bytes are three
            // 3-byte quanta plus the same five bytes.
            node.RecordSize = fitsLowPrecision ? 11 : 14;
            // A node too wide for 24-bit quanta keeps no records and only routes them to its
            // children. Otherwise it keeps up to 32767. Example: a node of 100000 records keeps
            // 32767 and passes 67233 down.
            int chosen = fitsHighPrecision ? (int)Math.Min(MaximumNodeRecords, node.Count) : 0;
            node.HasChildren = node.Count > chosen;
            // Records left over here would need a child below the depth limit, which the header
            // cannot describe.
            if (node.HasChildren && node.Depth == MaximumNodeDepth) {
                throw new NotSupportedException(
                    "VPC spatial partition cannot represent all points within the verified tree depth.");
            }

            // The offset is relative to the payload start; BuildHeader adds the header length to
            // it. -1 marks a node without records.
            node.PayloadOffset = chosen == 0 ? -1L : output.Position;
            return chosen;
        }

        /// <summary>Reads exactly <paramref name="count"/> bytes from an index stream.</summary>
        private static void ReadMappedFile(Stream stream, byte[] buffer, int count, CancellationToken token)
        {
            // The loop is needed because Stream.Read may return fewer bytes than asked for. A zero
            // read before count bytes have arrived means the stream ended early. A count of zero
            // returns without reading.
            int total = 0;
            while (total < count) {
                token.ThrowIfCancellationRequested();
                int read = stream.Read(buffer, total, count - total);
                if (read == 0) {
                    throw new EndOfStreamException("VPC index stream was truncated.");
                }
                total += read;
            }
        }

        /// <summary>Reads one mapped index chunk into the pipeline buffer.</summary>
        private static void ReadMappedFile(IndexFileReader source, byte[] destination, int count, IndexFileCodec mapped, CancellationToken token)
        {
            source.Read(destination, count, token);
        }

        /// <summary>Writes one block of index values, delta-packed when the codec supports it.</summary>
        private static void WriteMappedDestination(RecordWriter partition, byte[] values, int count, IndexFileCodec mapped, CancellationToken token)
        {
            // An empty side writes nothing. A block routed entirely to one child therefore leaves
            // the other file and its delta state untouched.
            if (count == 0) {
                return;
            }
            // Delta path: values holds 8-byte record indices, and these must rise strictly across
            // calls for one partition file. The writer's PreviousIndex tracks this.
            if (mapped != null && mapped.Delta != null) {
                // A block never holds more than 16384 entries, the same block size
                // WriteDepthFirstNode reads.
                if (count < 0 || count > 16384 || values == null || values.LongLength < count * 8L) {
                    throw new InvalidDataException("Invalid delta index write count/buffer.");
                }

                // Only the ends are checked: the first entry must exceed the last index already
                // written to this file, and the last entry must stay below the codec's raw record
                // count.
                ulong first = BitConverter.ToUInt64(values, 0);
                ulong last = BitConverter.ToUInt64(values, (count - 1) * 8);
                if ((partition.HasPrevious && first <= partition.PreviousIndex) ||
                    last >= mapped.Delta.RawCount) {
                    throw new InvalidDataException("Delta index write sequence/range mismatch.");
                }

                // Pack returns the byte length of the frame it encoded into WriteFrame; only that
                // many bytes are written.
                int encodedLength = mapped.Delta.Pack(values, count, token);
                partition.Write(mapped.Delta.WriteFrame, 0, encodedLength);
                // The sequence state is updated only after the write returns, so a write that
                // throws leaves the previous index in place.
                partition.PreviousIndex = last;
                partition.HasPrevious = true;
            } else {
                // Without delta support, Pack runs on values first and four bytes per entry are
                // then written from the same buffer. With no codec at all, the 8-byte entries are
                // written unchanged.
                if (mapped != null) {
                    mapped.Pack(values, count, token);
                }

                partition.Write(values, 0, checked(count * (mapped == null ? 8 : 4)));
            }
        }

        /// <summary>
        /// Writes one node of the mapped index tree. Nodes within the memory limit are gathered and
        /// partitioned in memory; larger nodes are split block-wise into two index spill files.
        /// </summary>
        private static void WriteDepthFirstNode(NodePlan node, List<NodePlan> plans, Stack<NodePlan> pending, PayloadWriter output, ref byte[][] memory, MappedIndexPartitioner mapped, IndexFileCodec mappedCodec, byte[] encoded, PointNodeQuantizer quantizer, PointNodePartitioner partitioner, string workDirectory, List<string> generated, ref int fileNumber, ref long encodedCount, ref double observedError, long expectedCount, CancellationToken token, Action<string, long, long> work)
        {
            // Nodes within the limit leave the index path here. Their records are gathered into
            // memory and their whole subtree is finished there, so nothing is pushed onto pending
            // for them.
            if (node.Count <= MemoryNodeLimit) {
                if (memory == null) {
                    // The buffers are created once per run, sized by the smaller of the total
                    // point count and the limit, and reused by later nodes through the ref
                    // parameter. Example: 1000000 points give two buffers of 29000000 bytes.
                    int size = checked((int)Math.Min(expectedCount, MemoryNodeLimit) * RecordBytes);
                    memory = new[] { new byte[size], new byte[size] };
                }
                GatherMappedNode(node, plans, output, memory, mapped, mappedCodec, encoded, quantizer, partitioner, ref encodedCount, ref observedError, expectedCount, token, work);
                return;
            }

            // Only reached with more than 8388608 records, so Count always exceeds chosen and this
            // node always gets children.
            int chosen = BeginPartition(node, plans, output);
            // Midpoint of the node on its split axis. Adding two halves keeps the sum from
            // overflowing even for very large bounds.
            double split = node.Minimum[node.Axis] * 0.5 + node.Maximum[node.Axis] * 0.5;
            // Each split takes two new file numbers, left first, so index file names never repeat
            // within the work directory.
            string leftPath = Path.Combine(workDirectory, "index-" + (++fileNumber) + ".idx");
            string rightPath = Path.Combine(workDirectory, "index-" + (++fileNumber) + ".idx");
            RecordWriter leftFile = null;
            RecordWriter rightFile = null;
            Exception failure = null;
            // The state tracks records seen, kept in this node, and sent left and right. It is
            // advanced block by block below.
            PointNodePartitioner.State state = mapped.Begin(node.Count, chosen, node.Axis, split, token);
            try {
                // CreateFile records each path for Write's final cleanup, so the files are removed
                // even if this node fails later.
                leftFile = new RecordWriter(CreateFile(leftPath, generated));
                rightFile = new RecordWriter(CreateFile(rightPath, generated));
                mapped.AllocateBlocks();
                // The mapped root has no index file and is passed as a null reader. Each
                // descendant reads its own index file block by block.
                using (IndexFileReader index = node.Mapped ? null : new IndexFileReader(node.DataPath, node.Count, mappedCodec)) {
                    while (state.Seen < node.Count) {
                        token.ThrowIfCancellationRequested();
                        // Each block holds at most 16384 index entries, also the limit
                        // WriteMappedDestination enforces for delta frames.
                        int block = (int)Math.Min(16384L, node.Count - state.Seen);
                        if (index != null) {
                            ReadMappedFile(index, mapped.Source, block, mappedCodec, token);
                        }
                        // The state before the block is kept so the left and right counts and the
                        // newly kept range can be taken from the difference.
                        PointNodePartitioner.State before = state;
                        mapped.PartitionBlock(ref state, block, node.Mapped, encoded, token);
                        int leftCount = checked((int)(state.Left - before.Left));
                        int rightCount = checked((int)(state.Right - before.Right));
                        WriteMappedDestination(leftFile, mapped.Left, leftCount, mappedCodec, token);
                        WriteMappedDestination(rightFile, mapped.Right, rightCount, mappedCodec, token);
                        // Without the native quantizer, the records kept in this block are
                        // scalar-quantized straight into the pending payload. With it, they stay
                        // in the encoded buffer for WriteLeafNode.
                        if (quantizer == null) {
                            WriteLeaf(output, node, encoded, before.Chosen, state.Chosen, ref encodedCount, ref observedError, expectedCount, token, work);
                        }
                    }
                    if (index != null) {
                        index.Complete(token);
                    }
                }
                // The leaf is finished only after every block, because the native quantizer
                // encodes all of a node's kept records in one call.
                node.Chosen = state.Chosen;
                WriteLeafNode(output, node, quantizer, ref encodedCount, ref observedError, expectedCount, token, work);
            }
            catch (Exception exception) {
                failure = exception;
                throw;
            }
            finally {
                // Both writers are disposed even if the first one fails. Dispose errors are
                // combined with any earlier failure, listing that failure first.
                List<Exception> disposeFailures = null;
                try {
                    if (leftFile != null) {
                        leftFile.Dispose();
                    }
                }
                catch (Exception exception) {
                    disposeFailures = new List<Exception>();
                    disposeFailures.Add(exception);
                }
                try {
                    if (rightFile != null) {
                        rightFile.Dispose();
                    }
                }
                catch (Exception exception) {
                    if (disposeFailures == null) {
                        disposeFailures = new List<Exception>();
                    }
                    disposeFailures.Add(exception);
                }

                if (disposeFailures != null) {
                    if (failure != null) {
                        disposeFailures.Insert(0, failure);
                    }
                    throw new AggregateException("VPC index writer cleanup failed.", disposeFailures);
                }
            }

            // Only descendants' index files are deleted here. The root's input.raw stays until
            // Write's final cleanup.
            if (!node.Mapped) {
                File.Delete(node.DataPath);
            }
            // Only the changed bound is cloned. The left child shares the parent's Minimum array
            // and the right child its Maximum array, and neither array is modified afterwards.
            double[] rightMinimum = (double[])node.Minimum.Clone();
            double[] leftMaximum = (double[])node.Maximum.Clone();
            rightMinimum[node.Axis] = split;
            leftMaximum[node.Axis] = split;
            // Right is pushed first so the left child is popped next, which keeps plans in
            // depth-first, left-before-right order. Children carry no Mapped flag, so they are
            // read from their index files.
            pending.Push(new NodePlan { DataPath = rightPath, Count = state.Right, Minimum = rightMinimum, Maximum = node.Maximum, Depth = node.Depth + 1 });
            pending.Push(new NodePlan { DataPath = leftPath, Count = state.Left, Minimum = node.Minimum, Maximum = leftMaximum, Depth = node.Depth + 1 });
        }

        /// <summary>Gathers the raw records of a mapped node into memory and writes it there.</summary>
        private static void GatherMappedNode(NodePlan node, List<NodePlan> plans, PayloadWriter output, byte[][] memory, MappedIndexPartitioner mapped, IndexFileCodec codec, byte[] encoded, PointNodeQuantizer quantizer, PointNodePartitioner partitioner, ref long encodedCount, ref double observedError, long expectedCount, CancellationToken token, Action<string, long, long> work)
        {
            if (!node.Mapped) {
                // The node's index file is read once into the gather buffer, then released.
                if (mapped.GatherSource == null) {
                    // Allocated once, sized for the largest node the gather buffer can hold: one
                    // 8-byte index for each 29-byte record slot in memory[0].
                    mapped.GatherSource = new byte[checked((memory[0].Length / RecordBytes) * 8)];
                }
                using (IndexFileReader index = new IndexFileReader(node.DataPath, node.Count, codec)) {
                    ReadMappedFile(index, mapped.GatherSource, checked((int)node.Count), codec, token);
                    index.Complete(token);
                }
            }
            // GatherRaw fills memory[0] with the node's raw records, so WriteMemoryNode runs with
            // sourceInMemory set and skips its own file read.
            mapped.GatherRaw(mapped.GatherSource, checked((int)node.Count), node.Mapped, memory[0], token);
            // The index file is deleted right after gathering; the mapped root has no index file
            // of its own.
            if (!node.Mapped) {
                File.Delete(node.DataPath);
            }
            WriteMemoryNode(node, plans, output, memory, quantizer, partitioner, encoded, ref encodedCount, ref observedError, expectedCount, token, work, true);
        }

        /// <summary>
        /// Writes one VPC 17 payload from canonical 29-byte points.
        /// RGB, intensity and classification are preserved exactly without metadata loss.
        /// </summary>
        public static Vpc17WriteResult Write(string stagePath, string workDirectory, IEnumerable<PointRecord> points, double inputToMetres, long expectedCount, CancellationToken token, Action<long> progress = null)
        {
            // Forwards with no stage-progress callback.
            return Write(stagePath, workDirectory, points, inputToMetres, expectedCount, token, progress, null);
        }

        /// <summary>Public VPC17 writer implementation.</summary>
        public static Vpc17WriteResult Write(string stagePath, string workDirectory, IEnumerable<PointRecord> points, double inputToMetres, long expectedCount, CancellationToken token, Action<long> progress, Action<string, long, long> workProgress)
        {
            // Public calls check the given expected count and use neither direct payload nor
            // spatial memory. Because directPayload is false, the spatially thinned builder is
            // chosen.
            return Write(stagePath, workDirectory, points, inputToMetres, expectedCount, false, token, progress, workProgress,
                false, false, null);
        }

        /// <summary>Internal VPC17 write overload.</summary>
        internal static Vpc17WriteResult Write(string stagePath, string workDirectory, IEnumerable<PointRecord> points,
            double inputToMetres, CancellationToken token, Action<string, long, long> workProgress)
        {
            // The expected count is taken from the staged points instead of being checked against
            // a given value. The payload is staged and then copied behind the header.
            return Write(stagePath, workDirectory, points, inputToMetres, -1L, true, token, null, workProgress,
                false, false, null);
        }

        /// <summary>Internal VPC write overload.</summary>
        internal static Vpc17WriteResult Write(string stagePath, string workDirectory, IEnumerable<PointRecord> points,
            double inputToMetres, long expectedCount, CancellationToken token, Action<string, long, long> workProgress,
            bool spatialMemory)
        {
            // Direct payload mode. spatialMemory true keeps the spatially thinned builder; false
            // lets the mapped index builder run when it can be created.
            return Write(stagePath, workDirectory, points, inputToMetres, expectedCount, false, token, null,
                workProgress, true, spatialMemory, null);
        }

        /// <summary>Internal VPC write overload.</summary>
        internal static Vpc17WriteResult Write(string stagePath, string workDirectory, IEnumerable<PointRecord> points,
            double inputToMetres, CancellationToken token, Action<string, long, long> workProgress, bool spatialMemory)
        {
            // Same as the previous overload, but the count is taken from the staged input.
            return Write(stagePath, workDirectory, points, inputToMetres, -1L, true, token, null, workProgress,
                true, spatialMemory, null);
        }

        /// <summary>Write from a bounded spool.</summary>
        internal static Vpc17WriteResult Write(string stagePath, string workDirectory, RawPointSpool spool,
            CancellationToken token, Action<string, long, long> workProgress, bool directPayload)
        {
            if (spool == null) {
                throw new ArgumentNullException("spool");
            }
            // Spool records are taken as already in metres, so the scale factor is 1.0.
            // spatialMemory is true, so the spatially thinned builder is always used.
            return Write(stagePath, workDirectory, null, 1.0, -1L, true, token, null, workProgress, directPayload, true, spool);
        }

        /// <summary>
        /// Writes one VPC 17 payload from conventional points or the already-prepared raw spool.
        /// </summary>
        private static Vpc17WriteResult Write(string stagePath, string workDirectory, IEnumerable<PointRecord> points,
            double inputToMetres, long expectedCount, bool deriveExpected, CancellationToken token, Action<long> progress,
            Action<string, long, long> workProgress, bool directPayload = false, bool spatialMemory = false, RawPointSpool rawPoints = null)
        {
            // Either a point sequence or a raw spool must be given. When both are given, the spool
            // is used.
            if (points == null && rawPoints == null) {
                throw new ArgumentNullException("points");
            }
            // Records are read and written as raw doubles through pointers, so the byte layout
            // depends on a 64-bit little-endian host.
            if (IntPtr.Size != 8 || !BitConverter.IsLittleEndian) {
                throw new PlatformNotSupportedException("VPC buffers require a little-endian x64 host.");
            }
            Geometry.RequireFinite(inputToMetres, "inputToMetres");
            // A given count must be at least 1. A derived count is checked after staging instead.
            if (inputToMetres <= 0 || (!deriveExpected && expectedCount < 1L)) {
                throw new ArgumentOutOfRangeException("expectedCount");
            }

            string destination = Path.GetFullPath(stagePath);
            string directory = Path.GetFullPath(workDirectory);
            // Neither the stage file nor the work directory may exist yet. The finally block
            // deletes the directory and, on failure, the stage, so it must not touch anything that
            // existed before.
            if (File.Exists(destination) || Directory.Exists(destination) || File.Exists(directory) || Directory.Exists(directory)) {
                throw new IOException("VPC staging paths must be new.");
            }
            // Compared case-insensitively, so paths that differ only in letter case are refused as
            // well.
            if (string.Equals(destination, directory, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("Distinct VPC staging paths required.");
            }

            // Every temporary file path goes into generated, which the finally block walks to
            // delete them.
            List<string> generated = new List<string>();
            bool destinationCreated = false;
            bool directoryCreated = false;
            Exception primaryFailure = null;
            PointNodeQuantizer quantizer = null;
            PointNodePartitioner partitioner = null;
            MappedIndexPartitioner mappedPartitioner = null;
            IndexFileCodec mappedCodec = null;
            byte[] encodedNode = null;
            try {
                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(directory);
                directoryCreated = true;
                // Either helper may be null, and each null one selects a managed fallback:
                // QuantizePoint instead of EncodeNode, and managed partition loops instead of the
                // native partitioner.
                quantizer = PointNodeQuantizer.TryCreate();
                partitioner = PointNodePartitioner.TryCreate();
                if (partitioner != null) {
                    // Staging buffer for a node's kept 29-byte records. It is the quantizer's own
                    // buffer when one exists, otherwise 950243 bytes, which is 32767 × 29, the
                    // largest node.
                    encodedNode = quantizer == null ? new byte[950243] : quantizer.Raw;
                }

                string inputPath = Path.Combine(directory, "input.raw");
                // The bounds start at ±infinity so the first point sets each of them.
                double[] minimum = { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
                double[] maximum = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
                long count = 0L;
                using (FileStream input = CreateFile(inputPath, generated)) {
                    if (rawPoints != null) {
                        // The spool writes the raw records itself and fills the bounds. Its byte
                        // length must equal count × 29.
                        count = rawPoints(input, minimum, maximum, token);
                        if (count < 0L || input.Position != checked(count * StorageRecordBytes)) {
                            throw new InvalidDataException("VPC raw block spool count/length mismatch.");
                        }
                    } else using (RecordWriter writer = new RecordWriter(input)) {
                    foreach (PointRecord point in points) {
                        token.ThrowIfCancellationRequested();
                        count = checked(count + 1L);
                        // Fails as soon as the sequence exceeds the declared count, before the
                        // extra point is written.
                        if (!deriveExpected && count > expectedCount) {
                            throw new InvalidDataException("Selected point count changed.");
                        }

                        PointValue value = ToVpcPoint(point, inputToMetres);
                        writer.Write(value);
                        for (int axis = 0; axis < 3; axis++) {
                            double coordinate = value.Coordinate(axis);
                            minimum[axis] = Math.Min(minimum[axis], coordinate);
                            maximum[axis] = Math.Max(maximum[axis], coordinate);
                        }
                        // Point-count progress is reported every 4096 points.
                        if ((count & 4095L) == 0L && progress != null) {
                            progress(count);
                        }
                    }
                }
                }
                token.ThrowIfCancellationRequested();
                // Empty input never passes: a given count is at least 1, and a derived count of
                // zero is refused here.
                if (deriveExpected) {
                    if (count == 0L) {
                        throw new InvalidDataException("源文件中没有可转换的有效点。");
                    }
                    expectedCount = count;
                } else if (count != expectedCount) {
                    throw new InvalidDataException("Selected point count changed.");
                }

                // Bounds are padded by 0.01 m on each side, so every point lies strictly inside
                // and a flat cloud still has positive extent. Example: if every X equals 5, the X
                // range becomes 4.99 to 5.01.
                for (int axis = 0; axis < 3; axis++) {
                    minimum[axis] -= 0.01;
                    maximum[axis] += 0.01;
                    Geometry.RequireFinite(minimum[axis], "minimum");
                    Geometry.RequireFinite(maximum[axis], "maximum");
                    // The negated comparison also catches NaN. At very large magnitudes the 0.01 m
                    // padding can vanish in rounding, leaving minimum equal to maximum.
                    if (!(minimum[axis] < maximum[axis])) {
                        throw new NotSupportedException("Positive finite VPC bounds cannot be represented.");
                    }
                }

                // Spatial thinning is used unless directPayload is set without spatialMemory. Only
                // in that case is the mapped index partitioner tried.
                bool spatialPath = !directPayload || spatialMemory;
                mappedPartitioner = spatialPath ? null :
                    MappedIndexPartitioner.TryCreateWithCancellation(inputPath, expectedCount, token);
                if (spatialPath && encodedNode == null) {
                    encodedNode = quantizer == null ? new byte[950243] : quantizer.Raw;
                }
                if (mappedPartitioner != null) {
                    // The codec is needed only to store the index files of the mapped path.
                    mappedCodec = IndexFileCodec.TryCreateForOutput(expectedCount, directPayload);
                }
                if (mappedPartitioner != null && encodedNode == null) {
                    encodedNode = quantizer == null ? new byte[950243] : quantizer.Raw;
                }

                string payloadPath = Path.Combine(directory, "payload.bin");
                List<NodePlan> plans = new List<NodePlan>();
                Stack<NodePlan> pending = new Stack<NodePlan>();
                // The root covers all staged points at depth 0. Mapped marks that it is read
                // through the mapped partitioner rather than from an index file.
                pending.Push(new NodePlan {
                    DataPath = inputPath,
                    Count = expectedCount,
                    Minimum = minimum,
                    Maximum = maximum,
                    Mapped = mappedPartitioner != null
                });
                double observedError = 0.0;
                long encodedCount = 0L;
                int fileNumber = 0;
                // Ping-pong buffers for the mapped and fallback branches, allocated by the first
                // node that needs them.
                byte[][] memory = null;
                SpatialScratch scratch = spatialPath ? new SpatialScratch() : null;
                if (workProgress != null) {
                    workProgress("构建空间索引", 0L, expectedCount);
                }
                // In direct mode the native writer creates payload.bin, so the path is recorded
                // here for cleanup. In staged mode CreateFile records it.
                if (directPayload) {
                    generated.Add(payloadPath);
                }
                long headerSpacing = 0L;
                byte[] header = null;
                // Direct output writes the payload straight to the final stage; otherwise the payload
                // is spooled to a temporary file and copied behind the header afterwards.
                using (QuavotiaBodyWriter nativePayload = directPayload ? new QuavotiaBodyWriter(payloadPath, 1, null) : null)
                using (FileStream payload = directPayload ?
                    null : CreateFile(payloadPath, generated))
                using (PayloadWriter output = new PayloadWriter(payload, nativePayload)) {
                    // Nodes are popped until none remain. Each builder may push children back onto
                    // the stack, so the tree unfolds depth-first.
                    while (pending.Count > 0) {
                        token.ThrowIfCancellationRequested();
                        NodePlan node = pending.Pop();
                        if (spatialPath) {
                            WriteSpatialNode(node, plans, pending, output, quantizer, partitioner, encodedNode, scratch,
                                directory, generated, ref fileNumber, ref encodedCount, ref observedError, expectedCount, token, workProgress);
                        }
                        else if (mappedPartitioner != null) {
                            WriteDepthFirstNode(node, plans, pending, output, ref memory, mappedPartitioner,
                                mappedCodec, encodedNode, quantizer, partitioner, directory, generated, ref fileNumber,
                                ref encodedCount, ref observedError, expectedCount, token, workProgress);
                        }
                        else if (node.Count <= MemoryPartition) {
                            // Fallback when neither the spatial nor the mapped builder applies:
                            // nodes within 8388608 records are loaded and finished entirely in
                            // memory. Example: 2000000 points give buffers of 58000000 bytes each.
                            int size = checked((int)Math.Min(expectedCount, MemoryPartition) * RecordBytes);
                            if (memory == null) {
                                memory = new[] { new byte[size], new byte[size] };
                            }
                            WriteMemoryNode(node, plans, output, memory, quantizer, partitioner, encodedNode,
                                ref encodedCount, ref observedError, expectedCount, token, workProgress);
                        }
                        else {
                            // Larger nodes are split through two spill files. The planning below
                            // applies the same limits and record-size rules as BeginPartition.
                            if (plans.Count == MaximumNodes || node.Depth > MaximumNodeDepth) {
                                throw new NotSupportedException(
                                    "VPC spatial tree exceeds the verified bounded node/depth profile.");
                            }

                            plans.Add(node);
                            node.Axis = node.Depth % 3;
                            bool fitsHighPrecision = true;
                            bool fitsLowPrecision = true;
                            for (int axis = 0; axis < 3; axis++) {
                                double extent = node.Maximum[axis] - node.Minimum[axis];
                                fitsHighPrecision &= extent <= 1677.7215;
                                fitsLowPrecision &= extent <= 6.5535000000000005;
                            }
                            node.RecordSize = fitsLowPrecision ? 11 : 14;
                            int chosen = fitsHighPrecision ? (int)Math.Min(MaximumNodeRecords, node.Count) : 0;
                            node.HasChildren = node.Count > chosen;
                            if (node.HasChildren && node.Depth == MaximumNodeDepth) {
                                throw new NotSupportedException(
                                    "VPC spatial partition cannot represent all points within the verified tree depth.");
                            }

                            string left = null;
                            string right = null;
                            RecordWriter leftFile = null;
                            RecordWriter rightFile = null;
                            long leftCount = 0L;
                            long rightCount = 0L;
                            node.PayloadOffset = chosen == 0 ? -1L : output.Position;

                            // Split at the midpoint of the axis chosen by depth.
                            double split = node.Minimum[node.Axis] * 0.5 + node.Maximum[node.Axis] * 0.5;
                            Exception failure = null;
                            try {
                                // Child files are created only when records will be routed down. A
                                // node that keeps all its records needs none.
                                if (node.HasChildren) {
                                    left = Path.Combine(directory, "node-" + (++fileNumber) + ".raw");
                                    right = Path.Combine(directory, "node-" + (++fileNumber) + ".raw");
                                    leftFile = new RecordWriter(CreateFile(left, generated));
                                    rightFile = new RecordWriter(CreateFile(right, generated));
                                }

                                // The native partitioner works through the file block by block.
                                // Otherwise a managed loop streams the records one at a time.
                                if (partitioner != null) {
                                    PartitionSpilledNode(node, chosen, split, leftFile, rightFile,
                                        output, quantizer, partitioner, encodedNode, ref leftCount, ref rightCount,
                                        ref encodedCount, ref observedError, expectedCount, token, workProgress);
                                }
                                else {
                                    RawFileReader nodePoints = new RawFileReader(node.DataPath);
                                    try {
                                        // Split gives the position of the next kept record, so
                                        // kept records are spread evenly over the file rather than
                                        // being the first ones. Example: 100000 records keeping
                                        // 32767 take positions 1, 4, 7 and so on.
                                        long specialIndex = chosen == 0 ? -1L : Split(node.Count, chosen, 0);
                                        long local = 0L;
                                        while (local < node.Count) {
                                            token.ThrowIfCancellationRequested();
                                            if (!nodePoints.TryAdvance()) {
                                                throw new EndOfStreamException("VPC raw point stream was truncated.");
                                            }

                                            // When Count equals chosen, Split returns every index
                                            // in turn. All records are then kept, and the null
                                            // child writers are never used.
                                            if (local == specialIndex) {
                                                if (quantizer == null) {
                                                    // Without a native quantizer the record is quantized
                                                    // into the payload at once. Otherwise it is copied
                                                    // into the quantizer's staging buffer at slot
                                                    // Chosen.
                                                    QuantizePoint(output, node, nodePoints.Current(), ref observedError);
                                                } else {
                                                    nodePoints.CopyTo(quantizer.Raw, checked(node.Chosen * RecordBytes));
                                                }
                                                node.Chosen++;
                                                if (quantizer == null) {
                                                    encodedCount++;
                                                    if ((encodedCount & 4095L) == 0L && workProgress != null) {
                                                        workProgress("构建空间索引", encodedCount, expectedCount);
                                                    }
                                                }
                                                // After the last kept record the position becomes
                                                // -1, so no later record matches.
                                                specialIndex = node.Chosen == chosen ? -1L : Split(node.Count, chosen, node.Chosen);
                                            } else {
                                                double coordinate = nodePoints.Axis(node.Axis);
                                                // Ties on the split plane go to the side with fewer
                                                // records so far, left when the counts are equal.
                                                // Points exactly on the plane therefore alternate
                                                // between the children.
                                                bool toLeft = coordinate < split || coordinate == split && leftCount <= rightCount;
                                                // The reader joins consecutive records bound for the
                                                // same side into one run and writes them together.
                                                nodePoints.AppendTo(toLeft ? leftFile : rightFile);
                                                if (toLeft) {
                                                    leftCount++;
                                                } else {
                                                    rightCount++;
                                                }
                                            }
                                            local++;
                                        }

                                        // Writes the last joined run before the checks below.
                                        nodePoints.Complete();
                                        // Any further record means the file was longer than Count.
                                        // The counts must also account for every record exactly
                                        // once.
                                        if (nodePoints.TryAdvance() || node.Chosen != chosen || leftCount + rightCount + chosen != local) {
                                            throw new InvalidDataException("VPC partition count/length mismatch.");
                                        }
                                    }
                                    finally {
                                        nodePoints.Dispose();
                                    }
                                }
                                // Writes or commits this node's payload; in scalar mode its bytes
                                // are already pending.
                                WriteLeafNode(output, node, quantizer, ref encodedCount, ref observedError, expectedCount, token, workProgress);
                            }
                            catch (Exception exception) {
                                failure = exception;
                                throw;
                            }
                            finally {
                                // Both writers are closed even if one fails, and errors are
                                // reported with the primary failure first.
                                List<Exception> disposeFailures = null;
                                try {
                                    if (leftFile != null) {
                                        leftFile.Dispose();
                                    }
                                }
                                catch (Exception exception) {
                                    disposeFailures = new List<Exception>();
                                    disposeFailures.Add(exception);
                                }
                                try {
                                    if (rightFile != null) {
                                        rightFile.Dispose();
                                    }
                                }
                                catch (Exception exception) {
                                    if (disposeFailures == null) {
                                        disposeFailures = new List<Exception>();
                                    }
                                    disposeFailures.Add(exception);
                                }

                                if (disposeFailures != null) {
                                    if (failure != null) {
                                        disposeFailures.Insert(0, failure);
                                    }
                                    throw new AggregateException(
                                        "VPC partition writer cleanup failed.", disposeFailures);
                                }
                            }

                            // Every point has either reached this node's leaf or moved to a child file.
                            File.Delete(node.DataPath);

                            // Each child gets one half of the split axis. Right is pushed first,
                            // so the left child is handled next.
                            if (node.HasChildren) {
                                double[] rightMinimum = (double[])node.Minimum.Clone();
                                double[] leftMaximum = (double[])node.Maximum.Clone();
                                rightMinimum[node.Axis] = split;
                                leftMaximum[node.Axis] = split;
                                pending.Push(new NodePlan { DataPath = right, Count = rightCount, Minimum = rightMinimum, Maximum = node.Maximum, Depth = node.Depth + 1 });
                                pending.Push(new NodePlan { DataPath = left, Count = leftCount, Minimum = node.Minimum, Maximum = leftMaximum, Depth = node.Depth + 1 });
                            }
                        }
                    }

                    // Every builder adds to encodedCount once per encoded point, so equality shows
                    // that no point was lost or counted twice.
                    if (encodedCount != expectedCount) {
                        throw new InvalidDataException("VPC output did not retain all selected points.");
                    }
                    // Reports the final count unless the last report already fell on a multiple of
                    // 4096.
                    if ((encodedCount & 4095L) != 0L && workProgress != null) {
                        workProgress("构建空间索引", encodedCount, expectedCount);
                    }

                    // Spacing and header both use the padded root bounds.
                    headerSpacing = BuildSpacing(minimum, maximum);
                    header = BuildHeader(plans, encodedCount, minimum, maximum, headerSpacing);
                    if (directPayload) {
                        token.ThrowIfCancellationRequested();
                        if (workProgress != null) {
                            workProgress("组装输出文件", 0L, 1L);
                        }
                        // The length passed is the header plus every payload byte written.
                        nativePayload.WriteArchive(destination, header, checked(header.Length + output.Position), token, null);
                        destinationCreated = true;
                        if (workProgress != null) {
                            workProgress("组装输出文件", 1L, 1L);
                        }
                    }
                }

                token.ThrowIfCancellationRequested();
                // Staged mode: the using block above has already closed payload.bin, flushing it,
                // before the file is reopened here for copying.
                if (!directPayload) {
                    using (FileStream stage = new FileStream(
                        destination, FileStreamMode.CreateNew, FileStreamAccess.Write, FileStreamShare.None, 65536)) {
                    // Set right after creation, so a failed copy deletes the partial stage in the
                    // finally block.
                    destinationCreated = true;
                    using (BinaryWriter writer = new BinaryWriter(stage)) {
                        writer.Write(header);
                        using (FileStream source = new FileStream(payloadPath, FileStreamMode.Open,
                            FileStreamAccess.Read, FileStreamShare.Read, 65536)) {
                            long copied = 0L;
                            long payloadLength = source.Length;
                            if (workProgress != null) {
                                workProgress("组装输出文件", 0L, payloadLength);
                            }
                            // 1 MiB copy buffer. Byte progress is reported after each chunk.
                            byte[] copyBuffer = new byte[1048576];
                            int bytesRead;
                            while ((bytesRead = source.Read(copyBuffer, 0, copyBuffer.Length)) != 0) {
                                token.ThrowIfCancellationRequested();
                                writer.Write(copyBuffer, 0, bytesRead);
                                copied += bytesRead;
                                if (workProgress != null) {
                                    workProgress("组装输出文件", copied, payloadLength);
                                }
                            }
                        }
                        writer.Flush();
                        // Flush(true) also asks the operating system to write its file buffers to
                        // disk before the stage counts as finished.
                        stage.Flush(true);
                    }
                    }
                }

                token.ThrowIfCancellationRequested();
                if (progress != null) {
                    progress(encodedCount);
                }

                // NodeCount counts every planned node, including empty children.
                // MaximumAxisErrorMetres is the largest per-axis error seen.
                return new Vpc17WriteResult {
                    PointCount = encodedCount,
                    NodeCount = plans.Count,
                    MaximumAxisErrorMetres = observedError,
                    HeaderSpacing = headerSpacing
                };
            }
            catch (Exception exception) {
                // Kept so that cleanup errors can be reported together with it.
                primaryFailure = exception;
                throw;
            }
            finally {
                // Each release and each delete is tried on its own, so one failure does not skip
                // the rest.
                List<Exception> cleanupFailures = new List<Exception>();
                try {
                    if (mappedCodec != null) {
                        mappedCodec.Dispose();
                    }
                }
                catch (Exception exception) { cleanupFailures.Add(exception); }
                try {
                    if (mappedPartitioner != null) {
                        mappedPartitioner.Dispose();
                    }
                }
                catch (Exception exception) { cleanupFailures.Add(exception); }
                try {
                    if (quantizer != null) {
                        quantizer.Dispose();
                    }
                }
                catch (Exception exception) { cleanupFailures.Add(exception); }
                try {
                    if (partitioner != null) {
                        partitioner.Dispose();
                    }
                }
                catch (Exception exception) { cleanupFailures.Add(exception); }

                // The existence check skips files already deleted during the run.
                foreach (string path in generated) {
                    try {
                        if (File.Exists(path)) {
                            File.Delete(path);
                        }
                    }
                    catch (Exception exception) {
                        cleanupFailures.Add(new IOException("VPC temporary file retained: " + path, exception));
                    }
                }
                if (directoryCreated) {
                    // The delete is not recursive. A file that remains makes it fail, and that
                    // failure is reported rather than forced.
                    try { Directory.Delete(directory, false); }
                    catch (Exception exception) { cleanupFailures.Add(new IOException("VPC temporary directory retained: " + directory, exception)); }
                }
                // The stage is removed on any failure, including a cleanup failure after a
                // successful write. A stage is kept only when the whole operation, cleanup
                // included, succeeded.
                if ((primaryFailure != null || cleanupFailures.Count > 0) && destinationCreated) {
                    try {
                        File.Delete(destination);
                    }
                    catch (Exception exception) {
                        cleanupFailures.Add(new IOException("VPC stage retained: " + destination, exception));
                    }
                }

                // Preserve the original failure first.
                if (cleanupFailures.Count > 0) {
                    // Throwing here replaces the original exception, or the return value after a
                    // success.
                    if (primaryFailure != null) {
                        cleanupFailures.Insert(0, primaryFailure);
                    }
                    throw new AggregateException("VPC operation temporary cleanup diagnostics.", cleanupFailures);
                }
            }
        }

        /// <summary>Writes a node and all its descendants from ping-pong memory buffers.</summary>
        private static void WriteMemoryNode(NodePlan node, List<NodePlan> plans, PayloadWriter output, byte[][] memory, PointNodeQuantizer quantizer, PointNodePartitioner partitioner, byte[] encoded, ref long encodedCount, ref double observedError, long expectedCount, CancellationToken token, Action<string, long, long> work, bool sourceInMemory = false)
        {
            // Byte size of the node's records; the checked cast fails for counts beyond the int
            // range.
            int bytes = checked((int)node.Count * RecordBytes);
            int offset = 0;
            // Loads the node file into memory[0] at offset 0 and checks that it holds exactly
            // Count records.
            if (!sourceInMemory) {
                using (FileStream source = new FileStream(node.DataPath, FileStreamMode.Open, FileStreamAccess.Read, FileStreamShare.Read, 65536)) {
                    while (offset < bytes) {
                        token.ThrowIfCancellationRequested();
                        int read = source.Read(memory[0], offset, bytes - offset);
                        if (read == 0) {
                            throw new EndOfStreamException("VPC raw point stream was truncated.");
                        }
                        offset += read;
                    }
                    if (source.ReadByte() != -1) {
                        throw new InvalidDataException("VPC partition count/length mismatch.");
                    }
                }
                // The file is deleted once its records are in memory.
                File.Delete(node.DataPath);
            }

            // The subtree now starts at offset 0 in buffer 0. A local stack finishes every
            // descendant here without touching the outer pending stack.
            node.Offset = 0;
            node.BufferIndex = 0;
            Stack<NodePlan> pending = new Stack<NodePlan>();
            pending.Push(node);
            while (pending.Count > 0) {
                token.ThrowIfCancellationRequested();
                NodePlan current = pending.Pop();
                // Each in-memory node gets the same node and depth limits and record-size rules as
                // BeginPartition.
                if (plans.Count == MaximumNodes || current.Depth > MaximumNodeDepth) {
                    throw new NotSupportedException("VPC spatial tree exceeds the verified bounded node/depth profile.");
                }
                plans.Add(current);
                current.Axis = current.Depth % 3;
                bool high = true;
                bool low = true;
                for (int axis = 0; axis < 3; axis++) {
                    double extent = current.Maximum[axis] - current.Minimum[axis];
                    high &= extent <= 1677.7215;
                    low &= extent <= 6.5535000000000005;
                }
                current.RecordSize = low ? 11 : 14;
                int chosen = high ? (int)Math.Min(MaximumNodeRecords, current.Count) : 0;
                current.HasChildren = current.Count > chosen;
                if (current.HasChildren && current.Depth == MaximumNodeDepth) {
                    throw new NotSupportedException("VPC spatial partition cannot represent all points within the verified tree depth.");
                }
                current.PayloadOffset = chosen == 0 ? -1L : output.Position;

                // Each node reads from one buffer and writes its children into the other at the
                // same byte range. A node and its descendants therefore stay inside the parent's
                // range and never overwrite a sibling's records.
                byte[] sourceRecords = memory[current.BufferIndex];
                byte[] targetRecords = memory[1 - current.BufferIndex];
                double split = current.Minimum[current.Axis] * 0.5 + current.Maximum[current.Axis] * 0.5;
                int left = 0;
                int right = 0;
                // The native path needs the node to fit the partitioner's memory capacity.
                if (partitioner != null && current.Count <= partitioner.MemoryCapacity) {
                    // One native call selects the leaf records and partitions the rest into the target buffer.
                    PointNodePartitioner.State state = partitioner.PartitionMemory(
                        sourceRecords, current.Offset, checked((int)current.Count), chosen, current.Axis,
                        split, encoded, targetRecords, current.Offset, token);
                    current.Chosen = state.Chosen;
                    left = checked((int)state.Left);
                    right = checked((int)state.Right);
                    if (quantizer == null) {
                        // Scalar mode encodes the kept records from encoded now; native mode
                        // leaves them there for WriteLeafNode.
                        WriteLeaf(output, current, encoded, 0, current.Chosen, ref encodedCount, ref observedError, expectedCount, token, work);
                    }
                    WriteLeafNode(output, current, quantizer, ref encodedCount, ref observedError, expectedCount, token, work);
                    if (!current.HasChildren) {
                        continue;
                    }
                } else {
                    // Managed path, first pass: keeps evenly spaced records through Split and
                    // counts how many of the others go left and right, without moving any record.
                    long specialIndex = chosen == 0 ? -1L : Split(current.Count, chosen, 0);
                    int scan = 0;
                    int readOffset = current.Offset;
                    while (scan < current.Count) {
                        // Cancellation is checked once every 4096 records to keep the loop cheap.
                        if ((scan & 4095) == 0) {
                            token.ThrowIfCancellationRequested();
                        }
                        if (scan == specialIndex) {
                            if (quantizer == null) {
                                QuantizePoint(output, current, ReadScalar29Record(sourceRecords, readOffset), ref observedError);
                            } else {
                                CopyScalar29(sourceRecords, readOffset, quantizer.Raw, checked(current.Chosen * RecordBytes));
                            }
                            current.Chosen++;
                            if (quantizer == null) {
                                encodedCount++;
                                if ((encodedCount & 4095L) == 0L && work != null) {
                                    work("构建空间索引", encodedCount, expectedCount);
                                }
                            }
                            specialIndex = current.Chosen == chosen ? -1L : Split(current.Count, chosen, current.Chosen);
                        }
                        else {
                            double coordinate = ReadScalar29Axis(sourceRecords, readOffset, current.Axis);
                            if (coordinate < split || coordinate == split && left <= right) {
                                left++;
                            }
                            else {
                                right++;
                            }
                        }
                        scan++;
                        readOffset += RecordBytes;
                    }

                    // Every record must be kept once or counted on exactly one side.
                    if (current.Chosen != chosen || left + right + chosen != current.Count) {
                        throw new InvalidDataException("VPC partition count/length mismatch.");
                    }

                    WriteLeafNode(output, current, quantizer, ref encodedCount, ref observedError, expectedCount, token, work);
                    if (!current.HasChildren) {
                        continue;
                    }

                    // Second pass copies the records that were not kept into the other buffer:
                    // left records from the node's offset, right records after them. Example:
                    // offset 0 with 40 left records puts the first right record at byte 1160.
                    int leftOffset = current.Offset;
                    int rightOffset = checked(leftOffset + left * RecordBytes);
                    int leftWrote = 0;
                    int rightWrote = 0;
                    int special = 0;
                    // The kept positions are recomputed with Split, so this pass skips the same
                    // records as the first.
                    specialIndex = chosen == 0 ? -1L : Split(current.Count, chosen, 0);
                    int compact = 0;
                    readOffset = current.Offset;
                    while (compact < current.Count) {
                        if ((compact & 4095) == 0) {
                            token.ThrowIfCancellationRequested();
                        }
                        if (compact == specialIndex) {
                            special++;
                            specialIndex = special == chosen ? -1L : Split(current.Count, chosen, special);
                        }
                        else {
                            double coordinate = ReadScalar29Axis(sourceRecords, readOffset, current.Axis);
                            // The tie rule uses this pass's running counts, which rise exactly as
                            // in the first pass, so each record lands on the side it was counted
                            // for.
                            bool toLeft = coordinate < split || coordinate == split && leftWrote <= rightWrote;
                            CopyScalar29(sourceRecords, readOffset, targetRecords, toLeft ? leftOffset : rightOffset);
                            if (toLeft) {
                                leftOffset += RecordBytes;
                                leftWrote++;
                            } else {
                                rightOffset += RecordBytes;
                                rightWrote++;
                            }
                        }
                        compact++;
                        readOffset += RecordBytes;
                    }
                }

                double[] rightMinimum = (double[])current.Minimum.Clone();
                double[] leftMaximum = (double[])current.Maximum.Clone();
                rightMinimum[current.Axis] = split;
                leftMaximum[current.Axis] = split;
                // Children switch buffers, and the right child starts after the left child's
                // records. A child with zero records is still planned and appears as an empty
                // node.
                pending.Push(new NodePlan { Count = right, Minimum = rightMinimum, Maximum = current.Maximum, Depth = current.Depth + 1, BufferIndex = 1 - current.BufferIndex, Offset = current.Offset + left * RecordBytes });
                pending.Push(new NodePlan { Count = left, Minimum = current.Minimum, Maximum = leftMaximum, Depth = current.Depth + 1, BufferIndex = 1 - current.BufferIndex, Offset = current.Offset });
            }
        }

        /// <summary>Quantizes and writes a range of 29-byte records as one leaf run.</summary>
        private static void WriteLeaf(PayloadWriter destination, NodePlan node, byte[] source, int first, int limit, ref long encodedCount,
                                      ref double observedError, long expectedCount, CancellationToken token, Action<string, long, long> work)
        {
            // Records are read from source at i × 29 bytes, so first and limit are record slots in
            // the staging buffer. Progress is reported each time the total reaches a multiple of
            // 4096.
            for (int i = first; i < limit; i++) {
                token.ThrowIfCancellationRequested();
                QuantizePoint(destination, node, ReadScalar29Record(source, checked(i * RecordBytes)), ref observedError);
                encodedCount++;
                if ((encodedCount & 4095L) == 0L && work != null) {
                    work("构建空间索引", encodedCount, expectedCount);
                }
            }
        }

        /// <summary>Partitions a spilled node block-wise with the native partitioner.</summary>
        private static void PartitionSpilledNode(NodePlan node, int chosen, double split, RecordWriter leftFile, RecordWriter rightFile,
            PayloadWriter output, PointNodeQuantizer quantizer, PointNodePartitioner partitioner, byte[] encoded,
            ref long leftCount, ref long rightCount, ref long encodedCount, ref double observedError, long expectedCount, CancellationToken token,
            Action<string, long, long> work)
        {
            // The block buffers are prepared before Begin starts a new pass for this node.
            partitioner.AllocateBlocks();
            PointNodePartitioner.State state = partitioner.Begin(node.Count, chosen, node.Axis, split, token);
            using (FileStream source = new FileStream(node.DataPath, FileStreamMode.Open, FileStreamAccess.Read, FileStreamShare.Read, 65536)) {
                while (state.Seen < node.Count) {
                    token.ThrowIfCancellationRequested();
                    // Up to 16384 records, or 475136 bytes, per block.
                    int block = (int)Math.Min(16384L, node.Count - state.Seen);
                    int bytes = checked(block * RecordBytes);
                    int filled = 0;
                    // Fills the block completely, since a short read would cut a record in two.
                    while (filled < bytes) {
                        token.ThrowIfCancellationRequested();
                        int read = source.Read(partitioner.Source, filled, bytes - filled);
                        if (read == 0) {
                            throw new EndOfStreamException("VPC raw point stream was truncated.");
                        }
                        filled += read;
                    }
                    // The difference between the two states gives this block's left and right
                    // counts and its newly kept range.
                    PointNodePartitioner.State before = state;
                    partitioner.PartitionBlock(ref state, block, encoded, token);
                    int leftBytes = checked((int)(state.Left - before.Left) * RecordBytes);
                    int rightBytes = checked((int)(state.Right - before.Right) * RecordBytes);
                    // Only sides that received records in this block are written.
                    if (leftBytes != 0) {
                        leftFile.Write(partitioner.Left, 0, leftBytes);
                    }
                    if (rightBytes != 0) {
                        rightFile.Write(partitioner.Right, 0, rightBytes);
                    }
                    if (quantizer == null) {
                        WriteLeaf(output, node, encoded, before.Chosen, state.Chosen, ref encodedCount, ref observedError, expectedCount, token, work);
                    }
                }
                // Checks that the file held exactly Count records and that every record was kept
                // or routed exactly once.
                if (source.ReadByte() != -1 || state.Chosen != chosen || state.Left + state.Right + chosen != node.Count) {
                    throw new InvalidDataException("VPC partition count/length mismatch.");
                }
            }
            // The results go back to the caller, which uses the counts for the child plans.
            node.Chosen = state.Chosen;
            leftCount = state.Left;
            rightCount = state.Right;
        }

        /// <summary>
        /// Completes a leaf: commits scalar-encoded bytes or encodes the staged records natively.
        /// </summary>
        private static void WriteLeafNode(PayloadWriter destination, NodePlan node, PointNodeQuantizer quantizer,
                                          ref long encodedCount, ref double observedError, long expectedCount, CancellationToken token, Action<string, long, long> work)
        {
            // Scalar mode: QuantizePoint has already placed Chosen × RecordSize bytes in the
            // pending buffer. Committing hands them to the native payload writer, or leaves them
            // pending for the file stream.
            if (quantizer == null) {
                destination.CommitScalarNode(checked(node.Chosen * node.RecordSize), node.RecordSize, token);
                return;
            }

            token.ThrowIfCancellationRequested();
            int fallback = -1;
            int failedAxis = -1;
            // An empty node skips the native call and counts as success.
            int status = node.Chosen == 0 ? 0 : quantizer.EncodeNode(node.Chosen, node.RecordSize, node.Minimum, node.Maximum, ref observedError, out fallback, out failedAxis);
            token.ThrowIfCancellationRequested();
            // Statuses 1 to 3 report the failing record and axis. Both must be in range, or the
            // result itself is treated as invalid.
            if (status >= 1 && status <= 3 && (fallback < 0 || fallback >= node.Chosen || failedAxis < 0 || failedAxis > 2)) {
                throw new InvalidDataException("VPC native quantizer returned an invalid failure position.");
            }
            // Success must report no failure position and an error between 0 and
            // MaximumAxisErrorMetres.
            if (status == 0 && (fallback != -1 || failedAxis != -1 || double.IsNaN(observedError) || double.IsInfinity(observedError) || observedError < 0.0 || observedError > MaximumAxisErrorMetres)) {
                throw new InvalidDataException("VPC native quantizer returned an invalid result.");
            }
            // Records counted: all on success, those before the failing one for statuses 1 to 3,
            // and none otherwise.
            int encoded = status == 0 ? node.Chosen : status >= 1 && status <= 3 ? fallback : 0;
            long after = checked(encodedCount + encoded);
            if (work != null) {
                // Reports progress at each multiple of 4096 crossed by this node. Example: 4000
                // before and 10000 encoded reports 4096, 8192 and 12288, then sets the total to
                // 14000.
                for (long next = checked((encodedCount / 4096L + 1L) * 4096L); next <= after; next = checked(next + 4096L)) {
                    encodedCount = next;
                    token.ThrowIfCancellationRequested();
                    work("构建空间索引", encodedCount, expectedCount);
                }
            }
            encodedCount = after;
            token.ThrowIfCancellationRequested();
            // These messages match QuantizePoint's scalar checks for the same three failures.
            if (status == 1) {
                throw new NotSupportedException("VPC quantized coordinate exceeds its record width.");
            }
            if (status == 2) {
                throw new NotSupportedException("VPC coordinate error exceeds 0.112 mm per axis.");
            }
            if (status == 3) {
                throw new NotSupportedException("VPC coordinate leaves its node cell.");
            }
            if (status == 5) {
                throw new EndOfStreamException("VPC native quantizer input was truncated.");
            }
            if (status != 0) {
                throw new InvalidDataException("VPC native quantizer rejected node buffers (status " + status + ").");
            }

            // Native encoding produced Chosen × RecordSize bytes in the quantizer's output buffer.
            destination.WriteNativeNode(quantizer.Bytes, checked(node.Chosen * node.RecordSize), node.RecordSize, token);
        }

        /// <summary>
        /// Reads one coordinate of a 29-byte record.
        /// </summary>
        private static unsafe double ReadScalar29Axis(byte[] records, int offset, int axis)
        {
            // There is no bounds check, so callers must pass the offset of a complete record. Axis
            // 0, 1 or 2 reads the double at byte 0, 8 or 16.
            fixed (byte* cursor = records) {
                return *(double*)(cursor + offset + axis * 8);
            }
        }

        /// <summary>Reads a full 29-byte record.</summary>
        private static unsafe PointValue ReadScalar29Record(byte[] records, int offset)
        {
            // The coordinates are read through the pointer without bounds checks; the attribute
            // bytes at 24 to 28 use normal array indexing.
            fixed (byte* cursor = records) {
                return new PointValue {
                    X = *(double*)(cursor + offset),
                    Y = *(double*)(cursor + offset + 8),
                    Z = *(double*)(cursor + offset + 16),
                    R = records[offset + 24],
                    G = records[offset + 25],
                    B = records[offset + 26],
                    Intensity = records[offset + 27],
                    Classification = records[offset + 28]
                };
            }
        }

        /// <summary>Copies one 29-byte record.</summary>
        private static unsafe void CopyScalar29(byte[] source, int sourceOffset, byte[] destination, int destinationOffset)
        {
            // Copies 8 + 8 + 8 + 4 + 1 = 29 bytes with wide moves. Neither range is
            // bounds-checked, so both offsets must point at complete records.
            fixed (byte* sourcePointer = source) fixed (byte* destinationPointer = destination) {
                byte* input = sourcePointer + sourceOffset;
                byte* output = destinationPointer + destinationOffset;
                *(long*)(output + 0) = *(long*)(input + 0);
                *(long*)(output + 8) = *(long*)(input + 8);
                *(long*)(output + 16) = *(long*)(input + 16);
                *(int*)(output + 24) = *(int*)(input + 24);
                output[28] = input[28];
            }
        }

        /// <summary>
        /// Creates a file.
        /// </summary>
        private static FileStream CreateFile(string path, ICollection<string> generated)
        {
            // CreateNew fails if the file already exists, so a name clash never overwrites data.
            // The path is recorded only after creation succeeds, so cleanup deletes only files
            // this run created.
            FileStream stream = new FileStream(path, FileStreamMode.CreateNew, FileStreamAccess.Write, FileStreamShare.None, 65536);
            generated.Add(path);
            return stream;
        }

        /// <summary>
        /// Builds spacing.
        /// </summary>
        internal static long BuildSpacing(double[] minimum, double[] maximum)
        {
            // The mean of the three extents, divided by 75 and expressed in 0.0001 m units.
            // Example: extents of 10, 20 and 30 m average 20 m; 20 / 75 = 0.2667 m, which becomes
            // 2666 after multiplying by 10000 and truncating.
            double average = (maximum[0] - minimum[0] + (maximum[1] - minimum[1]) + (maximum[2] - minimum[2])) / 3.0 / 75.0 * 10000.0;
            // Refuses values that cannot be cast to long. A negative result only arises when a
            // maximum lies below its minimum.
            if (double.IsInfinity(average) || double.IsNaN(average) || average < 0.0 || average >= 9.223372036854776E+18) {
                throw new NotSupportedException("VPC spacing cannot be represented.");
            }
            return (long)average;
        }

        /// <summary>
        /// Return an exact cadence split without replication.
        /// </summary>
        internal static long Split(long count, int chosen, int index)
        {
            // When every record is kept, each kept position is simply its index.
            if (count == chosen) {
                return index;
            }
            // Picks the record at floor(count × (2·index + 1) / (2·chosen)), the middle of the
            // index-th of chosen equal slices. Splitting count into quotient and remainder keeps
            // the product from overflowing. Example: count 10 with chosen 3 gives positions 1, 5
            // and 8.
            long divisor = 2L * chosen;
            long remainder = 2L * index + 1L;
            return count / divisor * remainder + count % divisor * remainder / divisor;
        }

        /// <summary>
        /// Builds a point.
        /// </summary>
        private static PointValue ToVpcPoint(PointRecord value, double factor)
        {
            // RGB must be present on every point; no colour is invented.
            if ((value.Attributes & PointAttributes.Color) == 0) {
                throw new NotSupportedException("VPC copy requires original RGB on every point.");
            }
            byte intensity;
            byte classification;
            // When raw attribute bytes exist they are used as stored, and any explicit intensity
            // or classification must agree with them.
            if ((value.Attributes & PointAttributes.RawAttributes) != 0) {
                intensity = value.RawAttribute3;
                classification = value.RawAttribute4;
                if ((value.Attributes & PointAttributes.Intensity) != 0 && value.Intensity != intensity || (value.Attributes & PointAttributes.Classification) != 0 && value.Classification != classification) {
                    throw new NotSupportedException("Explicit intensity/classification conflicts with VPC raw bytes; no value was discarded.");
                }
            }
            else {
                // Otherwise both explicit values must exist, and intensity must be a whole number
                // from 0 to 255. Example: 12.5 and 300 are both refused.
                if ((value.Attributes & (PointAttributes.Intensity | PointAttributes.Classification)) != (PointAttributes.Intensity | PointAttributes.Classification)
                    || value.Intensity < 0.0 || value.Intensity > 255.0 || value.Intensity != Math.Truncate(value.Intensity)) {
                    throw new NotSupportedException("VPC requires actual byte intensity/classification; values cannot be silently lost or invented.");
                }
                intensity = (byte)value.Intensity;
                classification = value.Classification;
            }
            // Scales to metres. Example: millimetre input with factor 0.001 turns an X of 1234.5
            // into 1.2345.
            double x = value.X * factor;
            double y = value.Y * factor;
            double z = value.Z * factor;
            Geometry.RequireFinite(x, "xMetres");
            Geometry.RequireFinite(y, "yMetres");
            Geometry.RequireFinite(z, "zMetres");
            // A nonzero input that scales to exactly zero has lost its value, so it is refused
            // instead of being moved onto the origin.
            if (value.X != 0.0 && x == 0.0 || value.Y != 0.0 && y == 0.0 || value.Z != 0.0 && z == 0.0) {
                throw new NotSupportedException("VPC unit conversion underflows.");
            }
            return new PointValue { X = x, Y = y, Z = z, R = value.R, G = value.G, B = value.B, Intensity = intensity, Classification = classification };
        }

        /// <summary>
        /// Builds the header.
        /// </summary>
        private static byte[] BuildHeader(List<NodePlan> plans, long count, double[] minimum, double[] maximum, long spacing10000)
        {
            // The fixed part is 124 bytes: two ints, the node-count int, the point-count long, six
            // bound doubles, three zero longs, the spacing long and three doubles. Each node adds
            // 14 bytes.
            using (MemoryStream result = new MemoryStream(checked(124 + 14 * plans.Count))) {
                using (BinaryWriter output = new BinaryWriter(result)) {
                // BinaryWriter writes little-endian, and the second int carries the format
                // version.
                output.Write(1);
                output.Write(17);
                output.Write(plans.Count);
                output.Write(count);
                foreach (double value in minimum) {
                    output.Write(value);
                }
                foreach (double value in maximum) {
                    output.Write(value);
                }
                output.Write(0L);
                output.Write(0L);
                output.Write(0L);
                output.Write(spacing10000);
                output.Write(1.0);
                output.Write(0.0);
                output.Write(0.0);

                // Node offsets are relative to the payload start, so the header length is added to
                // make them absolute file positions.
                long payloadBase = 124L + 14L * plans.Count;
                foreach (NodePlan plan in plans) {
                    // Flag byte: 4, 8 or 16 for a split on X, Y or Z, plus 3 when the node has
                    // children. Example: a Y split with children gives 11.
                    output.Write((byte)((4 << plan.Axis) | (plan.HasChildren ? 3 : 0)));
                    // Empty nodes report record size 11 whatever size was planned for them.
                    output.Write((byte)(plan.Chosen == 0 ? 11 : plan.RecordSize));
                    // Chosen is written twice as a ushort; no builder keeps more than 32767
                    // records in a node.
                    output.Write((ushort)plan.Chosen);
                    output.Write((ushort)plan.Chosen);
                    // -1 for an empty node; the checked addition guards against overflow.
                    output.Write(plan.Chosen == 0 ? -1L : checked(payloadBase + plan.PayloadOffset));
                }
                output.Flush();
                return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Quantizes one point into the pending node buffer.
        /// </summary>
        private static void QuantizePoint(PayloadWriter destination, NodePlan node, PointValue value, ref double observedError)
        {
            // In file mode a full pending buffer is flushed first. In native mode the whole node
            // must fit, and Reserve throws otherwise.
            destination.Reserve(node.RecordSize);
            int start = destination.PendingLength;
            byte[] pending = destination.Pending;
            for (int axis = 0; axis < 3; axis++) {
                double exact = value.Coordinate(axis);
                // The quantum is the distance from the node minimum in 0.0001 m steps, rounded
                // half away from zero. Example: 0.25 m above the minimum gives 2500.
                double rounded = Math.Round((exact - node.Minimum[axis]) / StepMetres, MidpointRounding.AwayFromZero);
                // 11-byte records hold 2-byte quanta up to 65535; 14-byte records hold 3-byte
                // quanta up to 16777215.
                int limit = node.RecordSize == 11 ? 65535 : MaximumWideQuantum;
                if (rounded < 0.0 || rounded > limit) {
                    throw new NotSupportedException("VPC quantized coordinate exceeds its record width.");
                }
                int q = (int)rounded;
                // The restored value adds the offset after converting it to float, so the error
                // check includes the single-precision rounding of that offset.
                double restored = node.Minimum[axis] + (float)(q * StepMetres);
                double error = Math.Abs(exact - restored);
                if (error > MaximumAxisErrorMetres || double.IsNaN(error)) {
                    throw new NotSupportedException("VPC coordinate error exceeds 0.112 mm per axis.");
                }
                // A restored coordinate may stand outside its node by at most 0.000051 m on either
                // side.
                if (restored < node.Minimum[axis] - 0.000051 || restored > node.Maximum[axis] + 0.000051) {
                    throw new NotSupportedException("VPC coordinate leaves its node cell.");
                }
                observedError = Math.Max(observedError, error);
                // Quanta are written most significant byte first. Example: 2500 is 0x09C4, written
                // as 09 C4, or as 00 09 C4 in a 14-byte record.
                if (node.RecordSize == 14) {
                    pending[start++] = (byte)(q >> 16);
                }
                pending[start++] = (byte)(q >> 8);
                pending[start++] = (byte)q;
            }
            pending[start++] = value.R;
            pending[start++] = value.G;
            pending[start++] = value.B;
            pending[start++] = value.Intensity;
            pending[start] = value.Classification;
            // The pending length grows only after every check has passed, so a refused point
            // leaves no committed bytes.
            destination.PendingLength += node.RecordSize;
        }

        /// <summary>Cell count grid for the scan, or null when the grid would be too large.</summary>
        private static int[] CellCount(NodePlan node, double cell, SpatialScratch scratch, out int width,
                                       out int depth, out int height)
        {
            width = 0;
            depth = 0;
            height = 0;
            // Cells per axis equal floor(extent / cell) + 1. Example: extents of 10 × 10 × 2 m
            // with a 0.2666 m cell give 38 × 38 × 8 = 11552 cells.
            double x = Math.Floor((node.Maximum[0] - node.Minimum[0]) / cell);
            double y = Math.Floor((node.Maximum[1] - node.Minimum[1]) / cell);
            double z = Math.Floor((node.Maximum[2] - node.Minimum[2]) / cell);
            // The negated test also returns null for NaN. Callers then track every cell in a hash
            // set instead.
            if (!(x >= 0.0 && x < 1024.0 && y >= 0.0 && y < 1024.0 && z >= 0.0 && z < 1024.0)) {
                return null;
            }
            width = (int)x + 1;
            depth = (int)y + 1;
            height = (int)z + 1;
            long cellCount = (long)width * depth * height;
            // The dense grid is also skipped when it would exceed 2097152 cells.
            if (cellCount > 2097152L) {
                return null;
            }
            // The array is reused across scans and grown only when needed; only the prefix in use
            // is cleared.
            if (scratch.CellCounts == null || scratch.CellCounts.Length < cellCount) {
                scratch.CellCounts = new int[(int)cellCount];
            } else {
                Array.Clear(scratch.CellCounts, 0, (int)cellCount);
            }
            return scratch.CellCounts;
        }

        /// <summary>Returns a record-aligned memory/raw cursor.</summary>
        private static RawFileReader CurrentStream(NodePlan node, SpatialScratch scratch)
        {
            // In-memory nodes have no DataPath and are read from their buffer range; all others
            // are read from their spill file.
            if (node.DataPath == null) {
                return new RawFileReader(scratch.Buffers[node.BufferIndex], node.Offset, checked((int)node.Count));
            }

            return new RawFileReader(node.DataPath);
        }

        /// <summary>Scans a block of complete records and collects one candidate per grid cell.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static unsafe long CollectCandidates(byte[] records, int offset,
            int count, NodePlan node, double cell, int[] cellCount, int width, int depth, int height,
            HashSet<Grid> wide, List<long> index, List<PointValue> point, long current, CancellationToken token,
            out bool full)
        {
            // count is in records and must fit between offset and the end of the array.
            if (records == null || offset < 0 || count < 0 || offset > records.Length || count > (records.Length - offset) / RecordBytes) {
                throw new InvalidDataException("Spatial fixed scan record bounds mismatch.");
            }
            full = false;
            double minx = node.Minimum[0];
            double miny = node.Minimum[1];
            double minz = node.Minimum[2];
            // The array is pinned for the raw pointer walk and released in finally.
            GCHandle pin = GCHandle.Alloc(records, GCHandleType.Pinned);
            try {
                byte* p = (byte*)pin.AddrOfPinnedObject().ToPointer() + offset;
                for (int serial = 0; serial < count; serial++) {
                    if ((current & 4095L) == 0L) {
                        token.ThrowIfCancellationRequested();
                    }
                    double x = *(double*)p;
                    double y = *(double*)(p + 8);
                    double z = *(double*)(p + 16);
                    // Cell coordinates are counted from the node minimum. Example: an X 0.5 m
                    // above the minimum with a 0.2666 m cell falls in cell 1.
                    long gx = (long)Math.Floor((x - minx) / cell);
                    long gy = (long)Math.Floor((y - miny) / cell);
                    long gz = (long)Math.Floor((z - minz) / cell);
                    int cellIndex = -1;
                    // Unsigned compares reject negative cells and cells past the grid with one
                    // test per axis. Such cells go to the hash set.
                    if (cellCount != null && (ulong)gx < (ulong)width && (ulong)gy < (ulong)depth && (ulong)gz < (ulong)height) {
                        cellIndex = ((int)gx * depth + (int)gy) * height + (int)gz;
                    }
                    // Only the first record seen in a cell becomes a candidate; later records in
                    // the same cell are skipped.
                    bool emit = cellIndex < 0
                        ? wide.Add(new Grid { X = gx, Y = gy, Z = gz })
                        : cellCount[cellIndex] == 0;
                    if (cellIndex >= 0) {
                        cellCount[cellIndex] = 1;
                    }
                    if (emit) {
                        // If 32767 candidates already exist, one more occupied cell means this
                        // cell size is too fine. full is set and the scan stops so the caller can
                        // double the cell.
                        if (index.Count == MaximumNodeRecords) {
                            full = true;
                            return current;
                        }
                        index.Add(current);
                        point.Add(new PointValue { X = x, Y = y, Z = z, R = p[24], G = p[25], B = p[26], Intensity = p[27], Classification = p[28] });
                    }
                    // current is the node-local record index and carries on across blocks.
                    current++;
                    p += RecordBytes;
                }
                return current;
            }
            finally { pin.Free(); }
        }

        /// <summary>
        /// Selects the records kept in a node: a grid-thinned set with a minimum separation of one cell,
        /// widening the cell until the selection fits into one node.
        /// </summary>
        private static long[] SelectIndex(NodePlan node, bool high, SpatialScratch scratch, CancellationToken token)
        {
            // A node that cannot use 24-bit quanta, or an empty node, keeps nothing.
            if (!high || node.Count == 0L) {
                return new long[0];
            }
            // Nodes of up to 16000 records keep them all. For in-memory nodes null signals this
            // and the caller copies the whole range; file nodes get the explicit indices 0 to
            // Count − 1.
            if (node.Count <= 16000L) {
                if (node.DataPath == null && node.Count > 0L) {
                    return null;
                }
                long[] all = new long[(int)node.Count];
                for (int i = 0; i < all.Length; i++) {
                    all[i] = i;
                }
                return all;
            }

            // The first cell size is the node's BuildSpacing value in metres, and at least one
            // quantum. Example: spacing 2666 gives 0.2666 m.
            double cell = Math.Max(StepMetres, BuildSpacing(node.Minimum, node.Maximum) * StepMetres);
            // Each round scans every record. If too many cells are occupied, the cell size doubles
            // and the scan starts over.
            while (true) {
                token.ThrowIfCancellationRequested();
                int width;
                int depth;
                int height;
                int[] cellCount = CellCount(node, cell, scratch, out width, out depth, out height);
                HashSet<Grid> wide = new HashSet<Grid>();
                List<long> filter = scratch.Candidates;
                List<PointValue> filterPoint = scratch.CandidatePoints;
                filter.Clear();
                filterPoint.Clear();
                bool tooWide = false;
                // The node's records are replayed from its file or buffer in each round.
                using (RawFileReader replay = CurrentStream(node, scratch)) {
                    long index = 0L;
                    byte[] rawBuffer;
                    int rawOffset;
                    int rawCount;
                    while (replay.TryTakeBlock(out rawBuffer, out rawOffset, out rawCount)) {
                        index = CollectCandidates(rawBuffer, rawOffset, rawCount, node, cell, cellCount, width, depth, height,
                            wide, filter, filterPoint, index, token, out tooWide);
                        if (tooWide) {
                            break;
                        }
                    }

                    // A completed scan must have visited exactly Count records.
                    if (!tooWide && index != node.Count) {
                        throw new InvalidDataException("Spatial scan count mismatch.");
                    }
                }

                if (!tooWide) {
                    // If all records share one cell, only a single point would survive. Instead,
                    // 32767 evenly spaced records (or Count, if smaller) are kept through Split.
                    if (filter.Count == 1 && node.Count > 16000L) {
                        int syntheticCount = (int)Math.Min(MaximumNodeRecords, node.Count);
                        long[] synthetic = new long[syntheticCount];
                        for (int i = 0; i < synthetic.Length; i++) {
                            synthetic[i] = Split(node.Count, syntheticCount, i);
                        }
                        return synthetic;
                    }

                    // The grid array is reused to hold, per cell, the 1-based rank of the
                    // candidate accepted there, with 0 meaning none.
                    if (cellCount != null) {
                        Array.Clear(cellCount, 0, checked(width * depth * height));
                    }

                    Dictionary<Grid, PointValue> emitted = new Dictionary<Grid, PointValue>();
                    List<long> chosen = scratch.Selected;
                    chosen.Clear();
                    // Candidates are accepted greedily in scan order, so the result is
                    // deterministic. Comparing squared distances avoids square roots.
                    double minimumSeparation = cell * cell;
                    // Check a 27-cell neighborhood, so every emitted point has no
                    // emitted sample within one grid cell.
                    for (int i = 0; i < filter.Count; i++) {
                        if ((i & 255) == 0) {
                            token.ThrowIfCancellationRequested();
                        }
                        PointValue candidate = filterPoint[i];
                        Grid gridPoint = new Grid {
                            X = (long)Math.Floor((candidate.X - node.Minimum[0]) / cell),
                            Y = (long)Math.Floor((candidate.Y - node.Minimum[1]) / cell),
                            Z = (long)Math.Floor((candidate.Z - node.Minimum[2]) / cell)
                        };
                        bool accepted = true;
                        for (int x = -1; x <= 1 && accepted; x++) {
                            for (int y = -1; y <= 1 && accepted; y++) {
                                for (int z = -1; z <= 1; z++) {
                                    Grid neighbor = new Grid {
                                        X = gridPoint.X + x, Y = gridPoint.Y + y, Z = gridPoint.Z + z
                                    };
                                    int cellIndex = cellCount != null && (ulong)neighbor.X < (ulong)width &&
                                        (ulong)neighbor.Y < (ulong)depth && (ulong)neighbor.Z < (ulong)height
                                        ? ((int)neighbor.X * depth + (int)neighbor.Y) * height + (int)neighbor.Z
                                        : -1;
                                    PointValue keptPoint;
                                    if (cellIndex >= 0) {
                                        // A cell has at most one candidate, so there is at most
                                        // one accepted point to compare against.
                                        int selectedRank = cellCount[cellIndex];
                                        if (selectedRank == 0) {
                                            continue;
                                        }
                                        keptPoint = filterPoint[selectedRank - 1];
                                    }
                                    else if (!emitted.TryGetValue(neighbor, out keptPoint)) {
                                        continue;
                                    }
                                    double dx = candidate.X - keptPoint.X;
                                    double dy = candidate.Y - keptPoint.Y;
                                    double dz = candidate.Z - keptPoint.Z;
                                    if (dx * dx + dy * dy + dz * dz < minimumSeparation) {
                                        accepted = false;
                                        break;
                                    }
                                }
                            }
                        }

                        if (accepted) {
                            int cellIndex = cellCount != null && (ulong)gridPoint.X < (ulong)width &&
                                (ulong)gridPoint.Y < (ulong)depth && (ulong)gridPoint.Z < (ulong)height
                                ? ((int)gridPoint.X * depth + (int)gridPoint.Y) * height + (int)gridPoint.Z
                                : -1;
                            if (cellIndex >= 0) {
                                cellCount[cellIndex] = i + 1;
                            }
                            else {
                                emitted.Add(gridPoint, candidate);
                            }
                            // Indices are added in scan order, so the returned array is strictly
                            // ascending, which PackChosenScalar and PartitionSpatialNode rely on.
                            chosen.Add(filter[i]);
                        }
                    }
                    return chosen.ToArray();
                }
                // Only reached when the scan stopped as full.
                cell *= 2.0;
            }
        }

        /// <summary>
        /// Writes one node of the spatially thinned tree. Nodes above the memory limit are split
        /// through spill files; smaller ones are loaded once and processed entirely in memory.
        /// </summary>
        private static void WriteSpatialNode(NodePlan node, List<NodePlan> plans, Stack<NodePlan> pending, PayloadWriter output, PointNodeQuantizer quantizer, PointNodePartitioner partitioner, byte[] encoded, SpatialScratch scratch, string workDirectory, List<string> generated, ref int fileNumber, ref long encodedCount, ref double observedError, long expectedCount, CancellationToken token, Action<string, long, long> work)
        {
            // Nodes above 8388608 records are split straight from their file, and their children
            // go onto the outer stack.
            if (node.Count > MemoryNodeLimit) {
                PartitionSpatialNode(node, plans, pending, output, quantizer, partitioner, encoded, scratch, workDirectory, generated, ref fileNumber, ref encodedCount, ref observedError, expectedCount, token, work);
                return;
            }

            if (scratch.Buffers == null) {
                // Two buffers, each sized by the smaller of the total count and the limit, are
                // created once and reused by later nodes.
                int size = checked((int)Math.Min(expectedCount, MemoryNodeLimit) * RecordBytes);
                scratch.Buffers = new[] { new byte[size], new byte[size] };
            }
            int bytes = checked((int)node.Count * RecordBytes);
            using (FileStream source = new FileStream(node.DataPath, FileStreamMode.Open, FileStreamAccess.Read, FileStreamShare.Read, 65536)) {
                // The file must hold exactly Count records before it is read.
                if (source.Length != bytes) {
                    throw new InvalidDataException("Spatial memory input length mismatch.");
                }
                int offset = 0;
                while (offset < bytes) {
                    token.ThrowIfCancellationRequested();
                    // Reads in chunks of at most 1 MiB, checking cancellation between them.
                    int chunk = source.Read(scratch.Buffers[0], offset, Math.Min(1048576, bytes - offset));
                    if (chunk == 0) {
                        throw new EndOfStreamException("Spatial memory input was truncated.");
                    }
                    offset += chunk;
                }
            }

            // With DataPath cleared, this node and every descendant are handled in the buffers.
            // The local stack finishes the whole subtree before the outer loop continues.
            File.Delete(node.DataPath);
            node.DataPath = null;
            node.BufferIndex = 0;
            node.Offset = 0;
            Stack<NodePlan> stack = new Stack<NodePlan>();
            stack.Push(node);
            while (stack.Count != 0) {
                token.ThrowIfCancellationRequested();
                PartitionSpatialNode(stack.Pop(), plans, stack, output, quantizer, partitioner, encoded, scratch, workDirectory, generated, ref fileNumber, ref encodedCount, ref observedError, expectedCount, token, work);
            }
        }

        /// <summary>Copies a byte range in bounded chunks.</summary>
        private static void CopyScalarRecords(byte[] source, int sourceOffset, byte[] destination, int destinationOffset, int length, CancellationToken token)
        {
            // 1 MiB chunks keep cancellation responsive on large copies; a length of zero copies
            // nothing.
            while (length > 0) {
                token.ThrowIfCancellationRequested();
                int step = Math.Min(length, 1048576);
                Buffer.BlockCopy(source, sourceOffset, destination, destinationOffset, step);
                sourceOffset += step;
                destinationOffset += step;
                length -= step;
            }
        }

        /// <summary>
        /// Copies the selected records of an in-memory node to <paramref name="copy"/> and packs the
        /// remaining records, in order, into <paramref name="owned"/>.
        /// </summary>
        private static void PackChosenScalar(NodePlan node, long[] index, byte[] storage, byte[] copy, byte[] owned, CancellationToken token)
        {
            int count = checked((int)node.Count);
            int length = checked(count * RecordBytes);
            // The node's range must fit in both storage and owned at the same offset, and copy
            // must hold every selected record.
            if (node.Offset < 0 || node.Offset > storage.Length - length || copy.Length < index.Length * RecordBytes || node.Offset > owned.Length - length) {
                throw new InvalidDataException("Spatial compact memory bounds mismatch.");
            }
            int read = 0;
            int write = node.Offset;
            for (int selected = 0; selected < index.Length; selected++) {
                if ((selected & 255) == 0) {
                    token.ThrowIfCancellationRequested();
                }
                int position = checked((int)index[selected]);
                // Indices must be strictly ascending and below Count.
                if (position < read || position >= count) {
                    throw new InvalidDataException("Spatial compact rank order mismatch.");
                }
                // The records between the previous selected one and this one go to owned as one
                // block. Example: Count 5 with index {1, 3} copies records 0, 2 and 4 to owned and
                // records 1 and 3 to copy.
                int gap = checked((position - read) * RecordBytes);
                CopyScalarRecords(storage, node.Offset + read * RecordBytes, owned, write, gap, token);
                write += gap;
                CopyScalar29(storage, node.Offset + position * RecordBytes, copy, selected * RecordBytes);
                read = position + 1;
            }
            // Copies the tail that follows the last selected record.
            CopyScalarRecords(storage, node.Offset + read * RecordBytes, owned, write, checked((count - read) * RecordBytes), token);
        }

        /// <summary>Partitions one spatially thinned node, in memory or with secondary spill files.</summary>
        private static void PartitionSpatialNode(NodePlan node, List<NodePlan> plans, Stack<NodePlan> pending, PayloadWriter output, PointNodeQuantizer quantizer, PointNodePartitioner partitioner, byte[] encoded, SpatialScratch scratch, string workDirectory, List<string> generated, ref int fileNumber, ref long encodedCount, ref double observedError, long expectedCount, CancellationToken token, Action<string, long, long> work)
        {
            if (plans.Count == MaximumNodes || node.Depth > MaximumNodeDepth) {
                throw new NotSupportedException("Spatial tree node/depth limit.");
            }
            plans.Add(node);
            // Here the split axis is the longest extent, with the earliest axis winning ties,
            // instead of cycling by depth.
            node.Axis = 0;
            bool high = true;
            bool low = true;
            for (int axis = 0; axis < 3; axis++) {
                double extent = node.Maximum[axis] - node.Minimum[axis];
                if (extent > node.Maximum[node.Axis] - node.Minimum[node.Axis]) {
                    node.Axis = axis;
                }
                high &= extent <= 1677.7215;
                low &= extent <= 6.5535000000000005;
            }
            node.RecordSize = low ? 11 : 14;
            // selected is null only for in-memory nodes of 16000 records or fewer, which keep all
            // of their records.
            long[] selected = SelectIndex(node, high, scratch, token);
            node.Chosen = selected == null ? checked((int)node.Count) : selected.Length;
            node.HasChildren = node.Count > node.Chosen;
            if (node.HasChildren && node.Depth == MaximumNodeDepth) {
                throw new NotSupportedException("Spatial tree depth limit.");
            }
            node.PayloadOffset = node.Chosen == 0 ? -1L : output.Position;
            double split = node.Minimum[node.Axis] * 0.5 + node.Maximum[node.Axis] * 0.5;
            // A split that does not lie strictly inside the bounds is refused. This can happen
            // when the extent is too small for the midpoint to differ from a bound.
            if (node.HasChildren && !(split > node.Minimum[node.Axis] && split < node.Maximum[node.Axis])) {
                throw new NotSupportedException("Spatial split degenerates.");
            }

            string leftPath = null;
            string rightPath = null;
            long left = 0L;
            long right = 0L;
            int selectedIndex = 0;
            // Spill files are needed only when a file-backed node has children.
            if (node.HasChildren && node.DataPath != null) {
                leftPath = Path.Combine(workDirectory, "spatial-" + (++fileNumber) + ".raw");
                rightPath = Path.Combine(workDirectory, "spatial-" + (++fileNumber) + ".raw");
            }
            // Children normally land in the other buffer; the native branch below changes this.
            int previousGeneration = 1 - node.BufferIndex;

            // The native path covers in-memory nodes with children whose routed records fit the
            // partitioner's capacity.
            bool memoryNative = node.DataPath == null && node.HasChildren && partitioner != null &&
                node.Count - node.Chosen <= partitioner.MemoryCapacity;
            // An in-memory leaf keeps every record, so any selected indices are exactly 0 to Count
            // − 1 and the whole range can be copied at once.
            if (node.DataPath == null && !node.HasChildren) {
                // Already contiguous in memory: copy it directly into the leaf block.
                CopyScalarRecords(scratch.Buffers[node.BufferIndex], node.Offset, encoded, 0, checked(node.Chosen * RecordBytes), token);
                selectedIndex = node.Chosen;
            } else if (memoryNative) {
                byte[] sourceMemory = scratch.Buffers[node.BufferIndex];
                byte[] leafMemory = scratch.Buffers[1 - node.BufferIndex];
                // Kept records go to encoded and the rest are packed into the other buffer. The
                // native call then partitions them back into the node's own buffer with nothing
                // kept, so the children live in this node's buffer.
                PackChosenScalar(node, selected, sourceMemory, encoded, leafMemory, token);
                PointNodePartitioner.State nativePlacement = partitioner.PartitionMemory(
                    leafMemory, node.Offset, checked((int)(node.Count - node.Chosen)), 0,
                    node.Axis, split, encoded, sourceMemory, node.Offset, token);
                selectedIndex = selected.Length;
                left = nativePlacement.Left;
                right = nativePlacement.Right;
                previousGeneration = node.BufferIndex;
                // Every record must be kept once or routed once.
                if (selectedIndex + left + right != node.Count) {
                    throw new InvalidDataException("Spatial native partition conservation mismatch.");
                }
            } else {
                // General path: file nodes stream their records into child files, while in-memory
                // nodes are only counted here and moved by the pass below.
                using (RecordWriter leftFile = node.HasChildren && node.DataPath != null ? new RecordWriter(CreateFile(leftPath, generated)) : null)
                using (RecordWriter rightFile = node.HasChildren && node.DataPath != null ? new RecordWriter(CreateFile(rightPath, generated)) : null)
                using (RawFileReader cursor = CurrentStream(node, scratch)) {
                    long local = 0L;
                    while (cursor.TryAdvance()) {
                        if ((local & 4095L) == 0L) {
                            token.ThrowIfCancellationRequested();
                        }
                        // selected is ascending, so a single pointer into it finds every kept
                        // record in one scan.
                        if (selectedIndex < selected.Length && local == selected[selectedIndex]) {
                            cursor.CopyTo(encoded, selectedIndex * RecordBytes);
                            selectedIndex++;
                        } else {
                            double coordinate = cursor.Axis(node.Axis);
                            bool toLeft = coordinate < split || coordinate == split && left <= right;
                            if (node.DataPath != null) {
                                cursor.AppendTo(toLeft ? leftFile : rightFile);
                            }
                            if (toLeft) {
                                left++;
                            } else {
                                right++;
                            }
                        }
                        local++;
                    }
                    // Writes the last joined run to its child file.
                    cursor.Complete();
                    if (local != node.Count || selectedIndex != selected.Length || selectedIndex + left + right != local) {
                        throw new InvalidDataException("Spatial partition conservation mismatch.");
                    }
                }
            }

            // Second pass over in-memory records: skips the kept ones and copies the rest into the
            // other buffer. Left records start at the node's offset and right records follow them,
            // and the same tie rule keeps the counts equal to the first pass.
            if (node.DataPath == null && node.HasChildren && !memoryNative) {
                byte[] source = scratch.Buffers[node.BufferIndex];
                byte[] target = scratch.Buffers[1 - node.BufferIndex];
                int leftTarget = node.Offset;
                int rightTarget = checked(node.Offset + (int)left * RecordBytes);
                long moveLeft = 0L;
                long moveRight = 0L;
                selectedIndex = 0;
                int readOffset = node.Offset;
                for (int readAll = 0; readAll < node.Count; readAll++) {
                    if ((readAll & 4095) == 0) {
                        token.ThrowIfCancellationRequested();
                    }
                    if (selectedIndex < selected.Length && readAll == selected[selectedIndex]) {
                        selectedIndex++;
                    } else {
                        double coordinate = ReadScalar29Axis(source, readOffset, node.Axis);
                        bool toLeft = coordinate < split || coordinate == split && moveLeft <= moveRight;
                        CopyScalar29(source, readOffset, target, toLeft ? leftTarget : rightTarget);
                        if (toLeft) {
                            leftTarget += RecordBytes;
                            moveLeft++;
                        } else {
                            rightTarget += RecordBytes;
                            moveRight++;
                        }
                    }
                    readOffset += RecordBytes;
                }
                if (moveLeft != left || moveRight != right || selectedIndex != selected.Length) {
                    throw new InvalidDataException("Spatial memory partition conservation mismatch.");
                }
            }
            // Deterministic xorshift shuffle of the selected records.
            uint state = unchecked((uint)plans.Count * 2654435761u + 20261103u);
            // Fisher–Yates shuffle over the kept 29-byte records. The seed depends only on the
            // node's position in plans, so the same input always yields the same order.
            for (int i = node.Chosen - 1; i > 0; i--) {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                // j ranges from 0 to i, and records i and j are swapped byte by byte.
                int j = (int)(state % (uint)(i + 1));
                for (int b = 0; b < RecordBytes; b++) {
                    byte v = encoded[i * RecordBytes + b];
                    encoded[i * RecordBytes + b] = encoded[j * RecordBytes + b];
                    encoded[j * RecordBytes + b] = v;
                }
            }

            // Scalar mode quantizes the shuffled records into the pending payload. Native mode
            // encodes them from the same buffer in WriteLeafNode.
            if (quantizer == null) {
                WriteLeaf(output, node, encoded, 0, node.Chosen, ref encodedCount, ref observedError, expectedCount, token, work);
            }
            WriteLeafNode(output, node, quantizer, ref encodedCount, ref observedError, expectedCount, token, work);
            // A file node's spill input is deleted once all of its records have been kept or
            // routed.
            if (node.DataPath != null) {
                File.Delete(node.DataPath);
            }

            if (node.HasChildren) {
                double[] rightMinimum = (double[])node.Minimum.Clone();
                double[] leftMaximum = (double[])node.Maximum.Clone();
                rightMinimum[node.Axis] = split;
                leftMaximum[node.Axis] = split;
                // Children of a file node read their spill files from offset 0. Children of an
                // in-memory node share one buffer generation, the right child after the left
                // child's records.
                pending.Push(new NodePlan { DataPath = rightPath, Count = right, Minimum = rightMinimum, Maximum = node.Maximum, Depth = node.Depth + 1, BufferIndex = previousGeneration, Offset = node.DataPath != null ? 0 : checked(node.Offset + (int)left * RecordBytes) });
                pending.Push(new NodePlan { DataPath = leftPath, Count = left, Minimum = node.Minimum, Maximum = leftMaximum, Depth = node.Depth + 1, BufferIndex = previousGeneration, Offset = node.Offset });
            }
        }

        /// <summary>One node of the spatial tree.</summary>
        private sealed class NodePlan
        {
            /// <summary>
            /// 0 for the root; each child is one level deeper.
            /// </summary>
            internal int Depth;
            /// <summary>
            /// Records stored in this node itself, at most 32767.
            /// </summary>
            internal int Chosen;
            /// <summary>
            /// 0, 1 or 2 for X, Y or Z.
            /// </summary>
            internal int Axis;
            /// <summary>
            /// 11 or 14 bytes per encoded record.
            /// </summary>
            internal int RecordSize;
            /// <summary>
            /// Records in this node's whole subtree before selection.
            /// </summary>
            internal long Count;
            internal bool HasChildren;
            /// <summary>
            /// Set only on the root of the mapped path, whose records are read through the mapped
            /// partitioner instead of an index file.
            /// </summary>
            internal bool Mapped;
            /// <summary>
            /// Raw or index file holding the subtree's records; null while the records are in
            /// memory buffers.
            /// </summary>
            internal string DataPath;
            internal double[] Minimum;
            internal double[] Maximum;
            /// <summary>
            /// Byte offset of the node's records within its buffer.
            /// </summary>
            internal int Offset;
            /// <summary>
            /// Which of the two ping-pong buffers holds the node's records.
            /// </summary>
            internal int BufferIndex;
            /// <summary>
            /// Relative to the payload start; -1 for a node without records.
            /// </summary>
            internal long PayloadOffset = -1L;
        }

        /// <summary>One canonical point in metres with its preserved attribute bytes.</summary>
        private struct PointValue
        {
            /// <summary>
            /// Coordinates in metres, after scaling.
            /// </summary>
            internal double X;
            internal double Y;
            internal double Z;
            internal byte R;
            internal byte G;
            internal byte B;
            internal byte Intensity;
            internal byte Classification;

            /// <summary>
            /// Any axis value other than 0 or 1 returns Z.
            /// </summary>
            internal double Coordinate(int axis)
            {
                switch (axis) {
                case 1:
                    return Y;
                case 0:
                    return X;
                }
                return Z;
            }
        }

        /// <summary>Buffered writer for 29-byte records and index blocks.</summary>
        private sealed class RecordWriter : IDisposable
        {
            /// <summary>
            /// The last index written and whether one exists. WriteMappedDestination uses them to
            /// require rising index values within one file.
            /// </summary>
            internal bool HasPrevious;
            internal ulong PreviousIndex;
            private readonly Stream stream;
            private int used;
            /// <summary>
            /// Holds 1024 records of 29 bytes exactly, so whole records always fit.
            /// </summary>
            private readonly byte[] buffer = new byte[29696];

            internal RecordWriter(Stream stream)
            {
                this.stream = stream;
            }

            internal unsafe void Write(PointValue value)
            {
                // Flushing only when exactly full works because the buffer size is a multiple of
                // 29.
                if (used == buffer.Length) {
                    Flush();
                }
                int start = used;
                fixed (byte* pointer = buffer) {
                    *(double*)(pointer + start) = value.X;
                    *(double*)(pointer + start + 8) = value.Y;
                    *(double*)(pointer + start + 16) = value.Z;
                }
                buffer[start + 24] = value.R;
                buffer[start + 25] = value.G;
                buffer[start + 26] = value.B;
                buffer[start + 27] = value.Intensity;
                buffer[start + 28] = value.Classification;
                used += RecordBytes;
            }

            internal void Write(byte[] source, int offset, int count)
            {
                // Copies as much as fits in the free space and flushes whenever the buffer fills;
                // the byte count need not be a multiple of the record size.
                while (count != 0) {
                    if (used == buffer.Length) {
                        Flush();
                    }
                    int step = Math.Min(count, buffer.Length - used);
                    Buffer.BlockCopy(source, offset, buffer, used, step);
                    used += step;
                    offset += step;
                    count -= step;
                }
            }

            private void Flush()
            {
                if (used != 0) {
                    // used is reset before the write, so bytes from a failed write are not written
                    // again on a later flush.
                    int count = used;
                    used = 0;
                    stream.Write(buffer, 0, count);
                }
            }

            public void Dispose()
            {
                // The stream is closed even if the final flush throws.
                try {
                    Flush();
                }
                finally {
                    stream.Dispose();
                }
            }
        }

        /// <summary>Record-aligned cursor over a raw file or a memory range of 29-byte records.</summary>
        private sealed class RawFileReader : IDisposable
        {
            /// <summary>
            /// Null in memory mode.
            /// </summary>
            private readonly Stream stream;
            private readonly byte[] buffer;
            /// <summary>
            /// Byte offsets in buffer: next is where the next record starts, and end is the limit
            /// of valid data.
            /// </summary>
            private int end;
            private int next;
            /// <summary>
            /// The pending run of adjacent records for one writer, written by Complete.
            /// </summary>
            private RecordWriter runTarget;
            private int runStart;
            private int runLength;
            /// <summary>
            /// Byte offset of the current record, -1 before the first.
            /// </summary>
            private int current = -1;

            internal RawFileReader(byte[] records, int offset, int count)
            {
                // Memory mode reads the caller's array in place, limited to offset through offset
                // + count × 29.
                int bytes = checked(count * RecordBytes);
                if (records == null || offset < 0 || offset > records.Length - bytes) {
                    throw new InvalidDataException("Spatial memory record bounds mismatch.");
                }
                buffer = records;
                next = offset;
                end = checked(offset + bytes);
            }

            internal RawFileReader(string path)
            {
                // File mode buffer holding 1024 records.
                buffer = new byte[29696];
                if (IntPtr.Size != 8 || !BitConverter.IsLittleEndian) {
                    throw new PlatformNotSupportedException("VPC raw buffers require a little-endian x64 host.");
                }
                stream = new FileStream(path, FileStreamMode.Open, FileStreamAccess.Read, FileStreamShare.Read, 65536);
            }

            internal bool TryAdvance()
            {
                // Once the buffer is used up, the pending run must be written before the refill,
                // because the run points into the buffer.
                if (next == end) {
                    Complete();
                    if (stream == null) {
                        current = -1;
                        return false;
                    }
                    end = 0;
                    next = 0;
                    current = -1;
                    // Fills the buffer completely unless the file ends, so only the final fill can
                    // be short.
                    while (end < buffer.Length) {
                        int read = stream.Read(buffer, end, buffer.Length - end);
                        if (read == 0) {
                            break;
                        }
                        end += read;
                    }
                    // Data that ends partway through a record means the file was truncated.
                    if (end % RecordBytes != 0) {
                        throw new EndOfStreamException("VPC raw point record was truncated.");
                    }
                    if (end == 0) {
                        return false;
                    }
                }
                current = next;
                next += RecordBytes;
                return true;
            }

            internal bool TryTakeBlock(out byte[] records, out int offset, out int count)
            {
                // Hands out every remaining record in the buffer as one block, refilling first if
                // it is empty. Afterwards next equals end, so the following call refills again.
                Complete();
                if (next == end) {
                    if (!TryAdvance()) {
                        records = null;
                        offset = 0;
                        count = 0;
                        return false;
                    }
                    offset = current;
                } else {
                    offset = next;
                }
                if (offset < 0 || offset > end || (end - offset) % RecordBytes != 0) {
                    throw new InvalidDataException("Spatial scan block record bounds mismatch.");
                }
                records = buffer;
                count = (end - offset) / RecordBytes;
                next = end;
                // current points at the block's last record so the cursor stays record-aligned.
                current = end - RecordBytes;
                return true;
            }

            internal unsafe double Axis(int axis)
            {
                // The unsigned compare rejects negative axes and axes above 2 in one test.
                if ((uint)axis > 2u || current < 0 || current > end - RecordBytes) {
                    throw new InvalidDataException("No complete current raw record.");
                }
                fixed (byte* pointer = buffer) {
                    return *(double*)(pointer + current + axis * 8);
                }
            }

            internal PointValue Current()
            {
                int start = current;
                return new PointValue {
                    X = Axis(0),
                    Y = Axis(1),
                    Z = Axis(2),
                    R = buffer[start + 24],
                    G = buffer[start + 25],
                    B = buffer[start + 26],
                    Intensity = buffer[start + 27],
                    Classification = buffer[start + 28]
                };
            }

            internal void CopyTo(byte[] destination, int offset)
            {
                if (current < 0 || current > end - RecordBytes || destination == null || offset < 0 || offset > destination.Length - RecordBytes) {
                    throw new InvalidDataException("No complete current raw encoding record.");
                }
                Buffer.BlockCopy(buffer, current, destination, offset, RecordBytes);
            }

            /// <summary>Appends the current record, coalescing consecutive records for the same target.</summary>
            internal void AppendTo(RecordWriter target)
            {
                if (current < 0 || current > end - RecordBytes || target == null) {
                    throw new InvalidDataException("No complete current raw partition record.");
                }
                // Extends the run when this record directly follows it for the same target;
                // otherwise the old run is written and a new one starts. Dispose does not write a
                // pending run, so callers call Complete first.
                if (target == runTarget && current == runStart + runLength) {
                    runLength += RecordBytes;
                    return;
                }
                Complete();
                runTarget = target;
                runStart = current;
                runLength = RecordBytes;
            }

            /// <summary>Writes any pending appended run.</summary>
            internal void Complete()
            {
                RecordWriter target = runTarget;
                int start = runStart;
                int length = runLength;
                // The run is cleared before writing, so a failure cannot leave the same run
                // pending for a second write.
                runTarget = null;
                runLength = 0;
                if (target != null) {
                    target.Write(buffer, start, length);
                }
            }

            public void Dispose()
            {
                // Only file mode owns a stream.
                if (stream != null) {
                    stream.Dispose();
                }
            }
        }

        /// <summary>Payload output: a buffered file stream or the native payload file.</summary>
        private sealed class PayloadWriter : IDisposable
        {
            /// <summary>
            /// Null in native mode.
            /// </summary>
            private readonly Stream stream;
            private readonly QuavotiaBodyWriter nativeFile;
            /// <summary>
            /// Bytes handed to the native writer so far.
            /// </summary>
            private long nativeLength;
            /// <summary>
            /// Scalar records are staged here before writing: 64 KiB in file mode, and in native
            /// mode 458738 bytes, which is 32767 × 14, the largest node.
            /// </summary>
            internal readonly byte[] Pending;
            internal int PendingLength;

            internal PayloadWriter(Stream stream) : this(stream, null)
            {
            }

            internal PayloadWriter(Stream stream, QuavotiaBodyWriter nativeFile)
            {
                this.stream = stream;
                this.nativeFile = nativeFile;
                Pending = new byte[nativeFile == null ? 65536 : 458738];
            }

            internal long Position
            {
                // Position includes pending bytes, so a node's offset can be taken before its
                // records are flushed.
                get { return checked((nativeFile == null ? stream.Position : nativeLength) + PendingLength); }
            }

            internal void Reserve(int bytes)
            {
                // Flushing is only allowed in file mode; in native mode Flush throws.
                if (bytes > Pending.Length - PendingLength) {
                    Flush();
                }
            }

            internal void CommitScalarNode(int expectedLength, int recordSize, CancellationToken token)
            {
                // File mode leaves the bytes pending; they reach the stream on a later flush or on
                // Dispose.
                if (nativeFile == null) {
                    return;
                }
                if (PendingLength != expectedLength) {
                    throw new InvalidDataException("QUAVOTIA encoded node length mismatch.");
                }
                nativeFile.EnqueueNode(Pending, PendingLength, recordSize, token);
                nativeLength = checked(nativeLength + PendingLength);
                PendingLength = 0;
            }

            internal void WriteNativeNode(byte[] bytes, int length, int recordSize, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (nativeFile == null) {
                    Flush();
                    if (length != 0) {
                        stream.Write(bytes, 0, length);
                    }
                } else {
                    // Scalar and native nodes cannot share the staging buffer.
                    if (PendingLength != 0) {
                        throw new InvalidDataException("QUAVOTIA native node overlaps a pending scalar node.");
                    }
                    nativeFile.EnqueueNode(bytes, length, recordSize, token);
                    nativeLength = checked(nativeLength + length);
                }
            }

            private void Flush()
            {
                // Native mode has no stream to flush into, so overflowing the staging buffer is an
                // error.
                if (nativeFile != null) {
                    throw new InvalidDataException("QUAVOTIA node exceeds its bounded buffer.");
                }
                if (PendingLength != 0) {
                    int count = PendingLength;
                    PendingLength = 0;
                    stream.Write(Pending, 0, count);
                }
            }

            public void Dispose()
            {
                // Native mode discards pending bytes. The native writer is disposed by its own
                // using block in Write.
                if (nativeFile != null) {
                    PendingLength = 0;
                    return;
                }
                try {
                    Flush();
                }
                finally {
                    stream.Dispose();
                }
            }
        }

        /// <summary>Integer grid cell.</summary>
        private struct Grid : IEquatable<Grid>
        {
            internal long X;
            internal long Y;
            internal long Z;

            public bool Equals(Grid other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object other)
            {
                return other is Grid && Equals((Grid)other);
            }

            public override int GetHashCode()
            {
                // Multiplies X, Y and Z by distinct factors before combining them with xor, so
                // coordinates in a different order rarely produce the same hash.
                return X.GetHashCode() * 73856093 ^ Y.GetHashCode() * 19349663 ^ Z.GetHashCode() * 83492791;
            }
        }

        /// <summary>Reusable buffers of the spatial selection pass.</summary>
        private sealed class SpatialScratch
        {
            /// <summary>
            /// Two record buffers for in-memory spatial subtrees, allocated by the first such node.
            /// </summary>
            internal byte[][] Buffers;
            /// <summary>
            /// Dense cell grid reused by CellCount and SelectIndex.
            /// </summary>
            internal int[] CellCounts;
            /// <summary>
            /// Candidate indices and their points from CollectCandidates, cleared before each scan
            /// round.
            /// </summary>
            internal readonly List<long> Candidates = new List<long>();
            internal readonly List<PointValue> CandidatePoints = new List<PointValue>();
            /// <summary>
            /// Accepted indices, copied to an array before SelectIndex returns.
            /// </summary>
            internal readonly List<long> Selected = new List<long>();
        }

        /// <summary>Fills the staged raw stream and the bounds; returns the record count.</summary>
        internal delegate long RawPointSpool(Stream output, double[] minimum, double[] maximum, CancellationToken token);
    }
}
