/*
 * Opens a VPC version 17 point file, checks its fixed header and binary-tree node table, and then
 * serves node metadata and point records by seeking into the file on demand. The constructor walks
 * the tree table in order to build node descriptors with cell bounds. It checks that node payloads
 * tile the file, widens node maxima where decoding or profile rules require it, and propagates
 * child maxima to parents. The read paths all position the one shared FileStream while holding its
 * monitor, so seeks and reads from different callers never interleave. Each public entry point
 * rechecks, at most every 250 ms, that the file's length and write time still match those captured
 * at open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Elrivia.PointCloud.Core;

namespace Elrivia.PointCloud.VpcFormat;

/// <summary>Streams the verified production VPC profile without retaining accumulated full attributes.</summary>
public sealed class Vpc17PagedReader : IDisposable
{
    /// <summary>
    /// Byte span of one node's payload in the file, kept with the node index so spans can be sorted
    /// by offset and traced back to their node.
    /// </summary>
    private struct Range
    {
        /// <summary>
        /// Begin is inclusive and End exclusive; End is Begin plus stored count times stride.
        /// </summary>
        internal long Begin, End;
        internal int Index;
        internal Range(long begin, long end, int index) { Begin = begin; End = end; Index = index; }
    }
    /// <summary>The exact independent tree-node profile this reader may decode.</summary>
    public const string ProfileId = "VPC17-kind1-binarytree-0.1mm-verified-20261017";
    /// <summary>
    /// Uppercase SHA-256 hex of the tree table required for the first recorded profile; compared
    /// against the computed hash in the constructor.
    /// </summary>
    private const string VerifiedTreeHash = "048EC3BF1BF511A4F83BB382AA3F0F20EA5372FA63DC465A9939EA743C3FAD8E";
    private const string SmallTreeHash = "39BA68BE7ECE3269B4A630E1EA05C512404A2F7B43B331525B48C206A6B916BB";
    /// <summary>
    /// Exact byte length required for the first recorded profile.
    /// </summary>
    private const long VerifiedLength = 3147343584L;
    /// <summary>
    /// Size of the fixed header block; this constructor interprets fields only in its first 92
    /// bytes, and the whole block is also passed to Vpc17WrittenFile.
    /// </summary>
    private const int HeaderBytes = 124;
    /// <summary>
    /// One tree record: flags byte, stride byte, 16-bit valid count, 16-bit stored count and 64-bit
    /// payload offset.
    /// </summary>
    private const int TreeRecordBytes = 14;
    private readonly FileStream stream;
    private readonly BinaryReader reader;
    private readonly VpcPagedNode[] nodes;
    private readonly FileInfo sourceInfo;
    /// <summary>
    /// Environment.TickCount of the last passed source check; it is used to throttle
    /// ValidateSourceUnchanged.
    /// </summary>
    private int sourceCheckTick;
    private bool disposed;
    /// <summary>
    /// Both counters are only changed while the stream lock is held, and the public getters read
    /// them under the same lock.
    /// </summary>
    private long decodedBytesRead;
    private int pageReads;
    /// <summary>
    /// Buffers reused by ReadResidentPages across pages and calls; they are allocated lazily and
    /// dropped on Dispose.
    /// </summary>
    private byte[] residentBytes;
    private VpcPoint[] residentPoints;

    /// <summary>VPC header with exact bounds and the effective point count.</summary>
    public readonly VpcHeader Header;
    /// <summary>Total physical point records stored in the nodes. A partial tail can exceed Header.PointCount.</summary>
    public readonly long StoredPointCount;
    /// <summary>Source identity captured before decoding.</summary>
    public readonly string SourcePath;
    /// <summary>Byte length captured before decoding.</summary>
    public readonly long SourceLength;
    /// <summary>UTC write time captured before decoding.</summary>
    public readonly DateTime SourceLastWriteTimeUtc;
    /// <summary>Specific profile that is independently accepted by this reader.</summary>
    public readonly string VerifiedProfile;
    /// <summary>False for the original control-label stream; true to decode physical records.</summary>
    public readonly bool IncludesStoredRecords;
    /// <summary>Nodes whose exact bounds were independently widened to decoded maxima.</summary>
    public readonly int AdjustedBoundsNodeCount;
    /// <summary>Bytes necessarily read to validate stored rounded bounds before internal reads begin.</summary>
    public readonly long BoundsValidationBytesRead;
    /// <summary>True when node maxima were widened to their representable coordinate domains.</summary>
    public readonly bool UsesConservativeSpatialBounds;
    /// <summary>Nodes whose reported maxima were replaced by their conservative domains.</summary>
    public readonly int ConservativeBoundsNodeCount;
    /// <summary>Count exposed by this reader's mode: physical records when they are included, otherwise the effective count.</summary>
    public long PointCount => IncludesStoredRecords ? StoredPointCount : Header.PointCount;
    /// <summary>Independent node count.</summary>
    public int NodeCount => nodes.Length;
    /// <summary>VPC node bytes/file header bytes read from the source.</summary>
    public long DecoderBytesRead { get { lock (stream) return decodedBytesRead; } }
    /// <summary>Bounded file reads since open.</summary>
    public int PageReads { get { lock (stream) return pageReads; } }

    /// <summary>Validate the exact independent VPC17 tree and open nodes without retaining whole attributes.</summary>
    public Vpc17PagedReader(string path) : this(path, false) { }
    /// <summary>Open using the original stream labels or physical stored records.</summary>
    public Vpc17PagedReader(string path, bool restoreStoredRecords) {
        IncludesStoredRecords = restoreStoredRecords;
        SourcePath = Path.GetFullPath(path);
        // The write time is captured before the stream opens, so any later write shows up as a
        // mismatch in ValidateSourceUnchanged.
        SourceLastWriteTimeUtc = File.GetLastWriteTimeUtc(SourcePath);
        // FileShare.ReadWrite lets other processes keep writing, which is why the source identity
        // is checked again on later reads.
        stream = new FileStream(SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.RandomAccess);
        reader = new BinaryReader(stream);
        SourceLength = stream.Length;
        sourceInfo = new FileInfo(SourcePath);
        // Any failure after the stream opens disposes the reader, and with it the stream, before
        // rethrowing.
        try {
        if (SourceLength < HeaderBytes) throw Unsupported("Truncated fixed header.");
        byte[] h = reader.ReadBytes(HeaderBytes);
        decodedBytesRead += h.Length;
        // Header layout: kind at byte 0, version at 4, tree count at 8, stored point count as
        // Int64 at 12, then min, max and origin vectors at 20, 44 and 68.
        if (BitConverter.ToInt32(h, 0) != 1 || BitConverter.ToInt32(h, 4) != 17) throw Unsupported("Only verified kind=1, version=17 is supported.");
        int treeCount = BitConverter.ToInt32(h, 8);
        StoredPointCount = BitConverter.ToInt64(h, 12);
        // The cap on treeCount keeps treeCount * 14 at or below 2147483646, so the int
        // multiplication for the table read cannot overflow.
        if (treeCount < 1 || treeCount > 153391689 || StoredPointCount < 1 || checked(HeaderBytes + (long)treeCount * TreeRecordBytes) > SourceLength) throw Unsupported("Invalid point/tree count.");
        double[] min = Vector(h, 20), max = Vector(h, 44), origin = Vector(h, 68);
        // Each axis needs a strictly positive extent, and the origin must be exactly zero.
        for (int a = 0; a < 3; a++) if (min[a] >= max[a] || origin[a] != 0) throw Unsupported("Unverified bounds or non-zero header origin.");
        byte[] tree = reader.ReadBytes(checked(treeCount * TreeRecordBytes));
        decodedBytesRead += tree.Length;
        string treeHash;
        // Hex is uppercased and stripped of dashes so it compares directly with the hash
        // constants.
        using (SHA256 sha = SHA256.Create()) treeHash = BitConverter.ToString(sha.ComputeHash(tree)).Replace("-", "");
        // A file qualifies for one of two recorded profiles only when its length, tree hash,
        // counts and all six bound values match exactly.
        bool verified = SourceLength == VerifiedLength && treeHash == VerifiedTreeHash && treeCount == 72619 && StoredPointCount == 285947478
            && min[0] == -28.478500000000004 && min[1] == 8.569500000000001 && min[2] == -2.7095 && max[0] == 8.8965 && max[1] == 53.2265 && max[2] == 5.0745000000000005;
        bool creatorSmall = SourceLength == 459072 && treeHash == SmallTreeHash && treeCount == 15 && StoredPointCount == 32767
            && min[0] == -0.51 && min[1] == -0.51 && min[2] == -0.51 && max[0] == 0.51 && max[1] == 0.51 && max[2] == 0.51;
        // Otherwise the header is offered to Vpc17WrittenFile, and a metadata failure there drops
        // back to the structural profile instead of rejecting the file.
        bool writtenElrivia = !verified && !creatorSmall && Vpc17WrittenFile.MatchesHeader(h);
        if (writtenElrivia) {
            try { Vpc17WrittenFile.ValidateMetadata(h, tree, SourceLength); }
            catch (InvalidDataException) { writtenElrivia = false; }
        }
        VerifiedProfile = verified ? "huiyizhongxin-24-complete-nodes" : creatorSmall ? "Creator-small-32767-complete-points" :
            (writtenElrivia ? "Elrivia-VPC17-streamed-v1" : "VPC17-kind1-binarytree-0.1mm-structural-v1");
        nodes = new VpcPagedNode[treeCount];
        int[] parents = new int[treeCount];
        Stack<Frame> stack = new Stack<Frame>();
        // The root frame covers the header bounds, has parent -1 and depth 0.
        stack.Push(new Frame(min, max, -1, false, 0));
        List<Range> ranges = new List<Range>();
        long eff = 0, stored = 0;
        for (int i = 0; i < nodes.Length; i++) {
            if (stack.Count == 0) throw Unsupported("Tree ends before its declared table.");
            // Frames pop in preorder, so record i's byte offset in the table is i * 14.
            Frame f = stack.Pop(); parents[i] = f.Parent; int b = i * TreeRecordBytes;
            int flags = tree[b], stride = tree[b + 1]; ushort valid = BitConverter.ToUInt16(tree, b + 2), count = BitConverter.ToUInt16(tree, b + 4);
            long off = BitConverter.ToInt64(tree, b + 6); int splitBits = flags & 28;
            // Only one split bit may be set: 4 selects X, 8 selects Y and 16 selects Z; any other
            // combination gives -1 and is rejected.
            int splitAxis = splitBits == 4 ? 0 : splitBits == 8 ? 1 : splitBits == 16 ? 2 : -1;
            // The low two flag bits must be both clear (leaf) or both set (has children), the
            // stride must be 11 or 14, valid cannot exceed stored, and an empty node must carry
            // offset -1.
            if ((flags & ~31) != 0 || splitAxis < 0 || ((flags & 3) != 0 && (flags & 3) != 3) || (stride != 11 && stride != TreeRecordBytes) || (valid > count || count == 0 && off != -1)) throw Unsupported("Unverified tree flags, point width or record counts.");
            VpcPagedNode n = new VpcPagedNode(i, flags, stride, valid, count, off, f.Min, f.Max, f.Depth);
            nodes[i] = n;
            if (f.Parent >= 0) { if (f.IsRight) nodes[f.Parent].RightIndexValue = i; else nodes[f.Parent].LeftIndexValue = i; }
            // eff sums valid counts and stored sums stored counts; checked arithmetic turns
            // overflow into an exception.
            eff = checked(eff + valid); stored = checked(stored + count);
            if (count != 0) {
                long end = checked(off + (long)count * stride);
                // A payload must start after the header and tree table and end within the file.
                if (off < HeaderBytes + tree.Length || end > SourceLength) throw Unsupported("Node data is outside its source file.");
                ranges.Add(new Range(off, end, i));
            }
            if ((flags & 3) == 3) {
                // Children split the cell at its midpoint, e.g. an axis spanning 0 to 1 gives a
                // left child of 0 to 0.5 and a right child of 0.5 to 1.
                double split = (f.Min[splitAxis] + f.Max[splitAxis]) / 2d;
                if (f.Depth >= 512 || double.IsInfinity(split) || double.IsNaN(split) || split <= f.Min[splitAxis] || split >= f.Max[splitAxis]) throw Unsupported("Tree split is non-finite, degenerate or too deep.");
                double[] lo = (double[])f.Min.Clone(), hi = (double[])f.Max.Clone();
                lo[splitAxis] = split; hi[splitAxis] = split;
                // The right frame is pushed first so the left child is popped next, which makes
                // every child's index larger than its parent's.
                stack.Push(new Frame(lo, f.Max, i, true, f.Depth + 1));
                stack.Push(new Frame(f.Min, hi, i, false, f.Depth + 1));
            }
        }
        // The stack must empty exactly at the table's end, stored counts must match the header,
        // and the two recorded profiles also require fixed effective totals.
        if (stack.Count != 0 || stored != StoredPointCount || verified && eff != 285895293 || creatorSmall && eff != 32767) throw Unsupported("Tree closure or effective/stored sum differs from its declared source.");
        ranges.Sort((a, b) => a.Begin.CompareTo(b.Begin));
        // expected tracks the end of the byte prefix covered so far, starting right after the tree
        // table.
        long expected = HeaderBytes + tree.Length, allocationTotal = 0, previousBegin = -1; int previousIndex = -1;
        bool exactContiguous = verified || creatorSmall || writtenElrivia;
        HashSet<int> nodesNeedingBounds = new HashSet<int>();
        // In structural mode the root is always scanned for bounds.
        if (!exactContiguous) nodesNeedingBounds.Add(0);
        foreach (Range r in ranges) {
            // Only bytes past the covered prefix are counted, so a shared payload counts once; for
            // spans 200–300 then 200–250, the second adds 0.
            allocationTotal = checked(allocationTotal + Math.Max(0, r.End - expected));
            if (exactContiguous && r.Begin != expected) throw Unsupported("Node payload overlap or unverified gap.");
            if (!exactContiguous && r.Begin < expected) {
                // Overlap is accepted only when a span starts at the same offset as the last
                // non-overlapping span; both nodes then get their bounds checked.
                if (r.Begin != previousBegin) throw Unsupported("Partial node payload overlap.");
                nodesNeedingBounds.Add(previousIndex); nodesNeedingBounds.Add(r.Index);
            } else {
                previousBegin = r.Begin; previousIndex = r.Index;
            }
            expected = Math.Max(expected, r.End);
        }
        // Coverage reaching the file's end, plus an allocation total equal to the payload size,
        // means no gaps and no trailing bytes.
        if (expected != SourceLength || allocationTotal != SourceLength - HeaderBytes - tree.Length) throw Unsupported("Node allocation total or trailing bytes differ from the declared payload.");
        long boundsScanBytes = 0;
        foreach (int id in nodesNeedingBounds) boundsScanBytes += (long)nodes[id].StoredCount * nodes[id].Stride;
        // If scanning the flagged nodes would read more than 1 MiB, the set falls back to the root
        // alone.
        if (boundsScanBytes > 1048576) { nodesNeedingBounds.Clear(); nodesNeedingBounds.Add(0); }
        long boundsStart = decodedBytesRead;
        foreach (int index in nodesNeedingBounds) {
            VpcPagedNode n = nodes[index];
            var physical = ReadStoredNodeBytes(index, CancellationToken.None);
            double maxX = n.MaxX, maxY = n.MaxY, maxZ = n.MaxZ;
            // Decoding skips the cell check here because stored records may lie above the reported
            // maxima; only the maxima are widened.
            for (int p = 0; p < n.StoredCount; p++) { VpcPoint decoded = Decode(physical, p * n.Stride, n, false); maxX = Math.Max(maxX, decoded.X); maxY = Math.Max(maxY, decoded.Y); maxZ = Math.Max(maxZ, decoded.Z); }
            if (maxX > n.MaxX || maxY > n.MaxY || maxZ > n.MaxZ) { n.ExpandMaximum(maxX, maxY, maxZ); AdjustedBoundsNodeCount++; }
        }
        BoundsValidationBytesRead = decodedBytesRead - boundsStart;
        // Conservative bounds apply exactly when payloads were not required to be contiguous, that
        // is in the structural profile.
        UsesConservativeSpatialBounds = !exactContiguous;
        if (UsesConservativeSpatialBounds)
            foreach (var n in nodes) if (n.StoredCount != 0) {
                // Largest raw coordinate for the record width: 65535 for 2-byte fields and
                // 16777215 for 3-byte ones; e.g. 65535 gives minimum + 6.5535.
                int maxWire = n.Stride == 11 ? 65535 : 16777215;
                double maxX = Coordinate(maxWire, n.MinX), maxY = Coordinate(maxWire, n.MinY), maxZ = Coordinate(maxWire, n.MinZ);
                if (double.IsNaN(maxX) || double.IsInfinity(maxX) || double.IsNaN(maxY) || double.IsInfinity(maxY) || double.IsNaN(maxZ) || double.IsInfinity(maxZ)) throw Unsupported("Representable coordinate domain is non-finite.");
                // Only nodes whose domain exceeds the reported maximum are counted, but
                // ExpandMaximum is called for every non-empty node.
                if (maxX > n.MaxX || maxY > n.MaxY || maxZ > n.MaxZ) ConservativeBoundsNodeCount++;
                n.ExpandMaximum(maxX, maxY, maxZ);
            }
        // Walking backwards finalises each child before its parent absorbs it, because preorder
        // gives parents smaller indices; index 0 has no parent.
        for (int i = nodes.Length - 1; i > 0; i--) { VpcPagedNode child = nodes[i]; nodes[parents[i]].ExpandMaximum(child.MaxX, child.MaxY, child.MaxZ); }
        Header = new VpcHeader(17, eff, min, max, origin);
        // A forced check confirms the file did not change while it was being validated.
        ValidateSourceUnchanged(true);
        } catch { reader.Dispose(); throw; }
    }

    /// <summary>Return all node descriptors in VPC stream order. Point data remains in the file.</summary>
    public VpcPagedNode[] GetNodes() { ThrowIfDisposed(); return (VpcPagedNode[])nodes.Clone(); }
    /// <summary>
    /// Records per node visible in this mode: stored records when restoring, otherwise only the
    /// valid prefix.
    /// </summary>
    internal int ActiveCount(VpcPagedNode node) { return IncludesStoredRecords ? node.StoredCount : node.ValidCount; }
    /// <summary>Return bounded metadata for one independent leaf without reading its points.</summary>
    public VpcPagedNode GetNodeInfo(int index) { ThrowIfDisposed(); if (index < 0 || index >= nodes.Length) throw new ArgumentOutOfRangeException("index"); return nodes[index]; }

    /// <summary>Read the active records of one independent leaf. This is an explicit bounded convenience read.</summary>
    public VpcPoint[] ReadNode(int index) {
        // The array holds the full active count, and each 4096-point page is copied to its
        // FirstLocalIndex position.
        VpcPagedNode n = GetNodeInfo(index); var points = new VpcPoint[ActiveCount(n)];
        foreach (VpcPointPage page in ReadNodePages(index, 4096, CancellationToken.None)) Array.Copy(page.Points, 0, points, page.FirstLocalIndex, page.Points.Length);
        return points;
    }

    /// <summary>Enumerate the active records of one independent leaf in bounded batches.</summary>
    public IEnumerable<VpcPointPage> ReadNodePages(int index, int batchPoints, CancellationToken cancellation) {
        // Because this is an iterator, the index and batch checks run on the first MoveNext, not
        // at the call.
        VpcPagedNode n = GetNodeInfo(index);
        if (batchPoints < 1 || batchPoints > 65535) throw new ArgumentOutOfRangeException("batchPoints");
        cancellation.ThrowIfCancellationRequested();
        int limit = ActiveCount(n);
        for (int offset = 0; offset < limit; offset += batchPoints) {
            cancellation.ThrowIfCancellationRequested();
            int count = Math.Min(batchPoints, limit - offset);
            // Each batch seeks and reads only its own records, so at most batchPoints * stride
            // bytes are held per page.
            byte[] page = ReadPhysical(n, offset, count);
            var points = new VpcPoint[count];
            for (int i = 0; i < count; i++) points[i] = Decode(page, i * n.Stride, n);
            cancellation.ThrowIfCancellationRequested();
            yield return new VpcPointPage(index, offset, points);
        }
    }

    /// <summary>
    /// Reads every stored record, not just the active ones, capped at 1 MiB; the constructor uses
    /// it to scan bounds.
    /// </summary>
    internal byte[] ReadStoredNodeBytes(int index, CancellationToken cancellation) {
        cancellation.ThrowIfCancellationRequested();
        VpcPagedNode node = GetNodeInfo(index);
        int byteCount = checked(node.StoredCount * node.Stride);
        if (byteCount > 1048576) throw Unsupported("Stored node exceeds the bounded raw-node limit.");
        // Seeking and reading must not interleave with other callers sharing the stream.
        lock (stream) {
            ThrowIfDisposed();
            cancellation.ThrowIfCancellationRequested();
            var bytes = new byte[byteCount];
            if (byteCount == 0) return bytes;
            stream.Position = node.Offset;
            int done = 0;
            while (done < byteCount) {
                cancellation.ThrowIfCancellationRequested();
                // Reads go in chunks of at most 64 KiB; a Read returning 0 means end of file and
                // leaves the chunk short.
                int request = Math.Min(65536, byteCount - done), got = 0;
                while (got < request) {
                    cancellation.ThrowIfCancellationRequested();
                    int page = reader.Read(bytes, done + got, request - got); if (page == 0) break; got += page;
                }
                // Bytes are counted even for a short chunk, before the truncation exception.
                decodedBytesRead += got; pageReads++;
                if (got != request) throw new EndOfStreamException("VPC stored node was truncated.");
                done += request;
            }
            cancellation.ThrowIfCancellationRequested();
            return bytes;
        }
    }

    /// <summary>
    /// consume gets the page offset, a shared point buffer and a count; only the first count
    /// entries are valid, and they are overwritten by the next page.
    /// </summary>
    internal void ReadResidentPages(int index, CancellationToken cancellation, Action<int, VpcPoint[], int> consume) {
        VpcPagedNode node = GetNodeInfo(index);
        if (consume == null) throw new ArgumentNullException("consume");
        cancellation.ThrowIfCancellationRequested();
        const int pointsPerRead = 4096;
        int limit = ActiveCount(node);
        for (int offset = 0; offset < limit; offset += Math.Min(pointsPerRead, limit - offset)) {
            cancellation.ThrowIfCancellationRequested();
            int count = Math.Min(pointsPerRead, limit - offset);
            lock (stream) {
                ThrowIfDisposed();
                // 65536 bytes holds a full page even at stride 14: 4096 * 14 = 57344.
                if (residentBytes == null) residentBytes = new byte[65536];
                if (residentPoints == null) residentPoints = new VpcPoint[pointsPerRead];
                stream.Position = checked(node.Offset + (long)offset * node.Stride);
                int byteCount = checked(count * node.Stride), got = 0;
                while (got < byteCount) {
                    int read = reader.Read(residentBytes, got, byteCount - got); if (read == 0) break; got += read;
                }
                decodedBytesRead += got; pageReads++;
                if (got != byteCount) throw new EndOfStreamException("VPC point page was truncated.");
                for (int i = 0; i < count; i++) residentPoints[i] = Decode(residentBytes, i * node.Stride, node);
                cancellation.ThrowIfCancellationRequested();
                // The callback runs while the stream lock is held, so other reads on this reader
                // wait until it returns.
                consume(offset, residentPoints, count);
            }
        }
    }

    /// <summary>Enumerate active independent-leaf records in bounded batches in VPC stream order.</summary>
    public IEnumerable<VpcPointPage> ReadAllPages(int batchPoints, CancellationToken cancellation) {
        // As an iterator, these checks run only when enumeration starts.
        if (batchPoints < 1 || batchPoints > 65535) throw new ArgumentOutOfRangeException("batchPoints");
        ThrowIfDisposed();
        cancellation.ThrowIfCancellationRequested();
        for (int i = 0; i < nodes.Length; i++) {
            cancellation.ThrowIfCancellationRequested();
            foreach (VpcPointPage page in ReadNodePages(i, batchPoints, cancellation)) yield return page;
        }
    }

    /// <summary>Read one point by dense source ordinal. This is still a seek-only operation, not a resident array.</summary>
    public bool TryReadPoint(long stableId, out VpcPoint point) {
        ThrowIfDisposed(); point = default;
        // The upper bits select the node and the low 16 bits the record; e.g. 196613 is node 3,
        // record 5.
        if (stableId < 0 || (stableId >> 16) >= nodes.Length) return false;
        VpcPagedNode n = nodes[stableId >> 16]; int local = (int)(stableId & ushort.MaxValue);
        if (local >= ActiveCount(n)) return false;
        // A single-record read still checks the decoded point against its node cell.
        point = Decode(ReadPhysical(n, local, 1), 0, n, true); return true;
    }
    /// <summary>Visit the exact shared stratum ranks without resident ordinal arrays.</summary>
    internal IEnumerable<VpcSamplePoint> ReadNodeSamples(int index, int sampleCount, byte[] scratch, LodSampleReadStatistics statistics, CancellationToken cancellation) {
        VpcPagedNode node = GetNodeInfo(index); int valid = ActiveCount(node);
        // sampleCount can range from 0 up to the node's active count, and 0 yields nothing.
        if (sampleCount < 0 || sampleCount > valid) throw new ArgumentOutOfRangeException("sampleCount");
        if (scratch == null || scratch.Length < 4096) throw new ArgumentException("A reusable sample window is required.", "scratch");
        if (statistics == null) throw new ArgumentNullException("statistics");
        cancellation.ThrowIfCancellationRequested();
        for (int nextSample = 0; nextSample < sampleCount; ) {
            cancellation.ThrowIfCancellationRequested();
            // LodSamplingPlan picks a contiguous record window covering the next samples, and one
            // read fills scratch with it.
            LodSampleReadWindow window = LodSamplingPlan.NextWindow(valid, sampleCount, nextSample, node.Stride);
            ReadSampleWindow(node, window, scratch, statistics, cancellation);
            int sampleEnd = nextSample + window.SampleCount;
            for (; nextSample < sampleEnd; nextSample++) {
                cancellation.ThrowIfCancellationRequested();
                int localIndex = LodSamplingPlan.Rank(valid, sampleCount, nextSample);
                // Sample ranks are converted to offsets relative to the window's first record
                // before decoding from scratch.
                VpcPoint point = Decode(scratch, (localIndex - window.FirstLocalIndex) * node.Stride, node);
                cancellation.ThrowIfCancellationRequested();
                yield return new VpcSamplePoint(localIndex, point);
            }
        }
    }
    private void ReadSampleWindow(VpcPagedNode node, LodSampleReadWindow window, byte[] scratch, LodSampleReadStatistics statistics, CancellationToken cancellation) {
        lock (stream) {
            ThrowIfDisposed(); cancellation.ThrowIfCancellationRequested();
            stream.Position = checked(node.Offset + (long)window.FirstLocalIndex * node.Stride);
            long beginBytes = statistics.BytesRead, beginReads = statistics.WindowReads;
            // The finally block adds the statistics deltas to the reader's counters even when the
            // window read throws.
            try { LodSamplingPlan.ReadWindow(stream, scratch, checked(window.RecordCount * node.Stride), window.SampleCount, statistics, cancellation); }
            finally { decodedBytesRead += statistics.BytesRead - beginBytes; pageReads += checked((int)(statistics.WindowReads - beginReads)); }
        }
    }
    /// <summary>Convert a source ordinal to its dense 16-bit-node code.</summary>
    public static long StableId(int nodeIndex, int localIndex) {
        // Accepts local indexes 0 through 65534 and any non-negative node index.
        if (nodeIndex < 0 || localIndex < 0 || localIndex >= ushort.MaxValue) throw new ArgumentOutOfRangeException("localIndex");
        // E.g. node 3, local 5 gives 3 * 65536 + 5 = 196613.
        return ((long)nodeIndex << 16) | (uint)localIndex;
    }

    private byte[] ReadPhysical(VpcPagedNode node, int local, int count) {
        lock (stream) {
            ThrowIfDisposed();
            stream.Position = checked(node.Offset + (long)local * node.Stride);
            int bytes = checked(count * node.Stride);
            // BinaryReader.ReadBytes returns fewer bytes at end of file, which the length check
            // below turns into EndOfStreamException.
            byte[] page = reader.ReadBytes(bytes);
            decodedBytesRead += page.Length; pageReads++;
            if (page.Length != bytes) throw new EndOfStreamException("VPC point page was truncated.");
            return page;
        }
    }

    private static VpcPoint Decode(byte[] b, int p, VpcPagedNode node, bool checkBounds = true) {
        // Stride 11 gives w = 2 (6 coordinate bytes plus 5), and stride 14 gives w = 3 (9 plus 5).
        int w = (node.Stride - 5) / 3; // 2 for 16-bit, 3 for 24-bit
        double x = Coordinate(Unsigned(b, p, w), node.MinX), y = Coordinate(Unsigned(b, p + w, w), node.MinY), z = Coordinate(Unsigned(b, p + 2 * w, w), node.MinZ);
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y) || double.IsNaN(z) || double.IsInfinity(z)) throw Unsupported("Decoded coordinate is non-finite.");
        // The 0.000051 tolerance is slightly more than half of the 0.0001 coordinate step.
        if (checkBounds && (x < node.MinX - 0.000051 || y < node.MinY - 0.000051 || z < node.MinZ - 0.000051 ||
            x > node.MaxX + 0.000051 || y > node.MaxY + 0.000051 || z > node.MaxZ + 0.000051)) throw Unsupported("Decoded coordinate is outside its verified node cell.");
        int more = p + 3 * w;
        // The five bytes after the coordinates are passed through to VpcPoint unchanged.
        return new VpcPoint(x, y, z, b[more], b[more + 1], b[more + 2], b[more + 3], b[more + 4]);
    }

    /// <summary>
    /// Big-endian: bytes 0x01 0x02 give 258.
    /// </summary>
    private static int Unsigned(byte[] b, int o, int width) { return width == 2 ? b[o] << 8 | b[o + 1] : b[o] << 16 | b[o + 1] << 8 | b[o + 2]; }

    /// <summary>
    /// The scaled offset is rounded to float before it is added to the double minimum, e.g. 12345
    /// adds (float)1.2345.
    /// </summary>
    private static double Coordinate(int value, double minimum) { return minimum + (float)(value * 0.0001d); }

    /// <summary>
    /// Reads three doubles spaced 8 bytes apart and rejects NaN or infinity.
    /// </summary>
    private static double[] Vector(byte[] h, int offset) { double[] v = new double[3]; for (int i = 0; i < 3; i++) { v[i] = BitConverter.ToDouble(h, offset + i * 8); if (double.IsInfinity(v[i]) || double.IsNaN(v[i])) throw Unsupported("Non-finite header vector."); } return v; }

    private static NotSupportedException Unsupported(string reason) { return new NotSupportedException("Independent VPC17 production profile: " + reason); }
    /// <summary>
    /// Also runs the throttled source check; Monitor is reentrant, so calling this while holding
    /// the stream lock does not deadlock.
    /// </summary>
    private void ThrowIfDisposed() {
        if (disposed) throw new ObjectDisposedException("Vpc17PagedReader");
        ValidateSourceUnchanged(false);
    }

    private void ValidateSourceUnchanged(bool force) {
        lock (stream) {
            int now = Environment.TickCount;
            // Unsigned subtraction keeps the 250 ms throttle correct when TickCount wraps around.
            if (!force && unchecked((uint)(now - sourceCheckTick)) < 250u) return;
            sourceInfo.Refresh();
            // Length and write time must match the values from open, both by path and through the
            // open stream.
            if (!sourceInfo.Exists || sourceInfo.Length != SourceLength || sourceInfo.LastWriteTimeUtc != SourceLastWriteTimeUtc || stream.Length != SourceLength)
                throw new IOException("VPC source changed while it was open; reload the completed file.");
            sourceCheckTick = now;
        }
    }

    /// <summary>Release the source file. Subsequent reads fail explicitly.</summary>
    public void Dispose() { lock (stream) if (!disposed) { disposed = true; residentBytes = null; residentPoints = null; reader.Dispose(); } }
    /// <summary>
    /// Pending tree cell: bounds, parent index (-1 for root), which side of the parent it is, and
    /// depth, which is capped at 512.
    /// </summary>
    private sealed class Frame { internal readonly double[] Min, Max; internal readonly int Parent; internal readonly int Depth; internal readonly bool IsRight;
        internal Frame(double[] min, double[] max, int parent, bool isRight, int depth){ Min = min; Max = max; Parent = parent; IsRight = isRight; Depth = depth; } }
}
