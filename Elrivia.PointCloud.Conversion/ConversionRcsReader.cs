/*
 * Validates and reads RCS scan files of one accepted layout, rejecting every other shape with
 * NotSupportedException. Inspect checks the header, the chunk table, the scan attribute chunk and
 * the leaf index, and fills an RcsInfo with the point count and data ranges. Read reruns that
 * inspection on its own stream, then walks the leaves in index order and decodes each leaf's
 * 16-byte point records into PointRecords. Both share one FileStream positioned through ReadAt,
 * and Read's cursor follows the data chunk leaf by leaf so that the final checks confirm the
 * leaves covered it exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Core;

namespace Elrivia.PointCloud.Conversion
{
    /// <summary>
    /// Header and chunk facts gathered by Inspect. Offsets and sizes are absolute byte positions in
    /// the file, and CachedPointCount is -1 when the stored value does not fit a long.
    /// </summary>
    internal sealed class RcsInfo
    {
        internal string ScanId;
        internal long PointCount, CachedPointCount, FileLength, LeafCount;
        internal bool HasColor, HasIntensity, HasNormals, HasClassification;
        internal double TranslationX, TranslationY, TranslationZ;
        internal float IntensityMinimum, IntensityMaximum;
        internal long LeafIndexOffset, LeafIndexSize, DataOffset, DataSize;
        internal uint ScanType;
    }

    internal static class ConversionRcsReader
    {
        /// <summary>
        /// One chunk table entry: its type, byte offset and byte size.
        /// </summary>
        private sealed class Chunk
        {
            internal uint Type;
            internal long Offset, Size;
        }

        /// <summary>
        /// The header ends with room for 4096 chunk entries of 24 bytes from offset 301, since 301
        /// + 4096 × 24 = 98605. A leaf record is 368 bytes, and points are read in batches of 4096,
        /// which is 65536 bytes.
        /// </summary>
        private const int HeaderSize = 98605, LeafSize = 368, BatchPoints = 4096;

        internal static RcsInfo Inspect(string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (var stream = Open(path)) return Inspect(stream, token);
        }

        /// <summary>
        /// As an iterator, nothing here runs, not even the null check, until the first MoveNext.
        /// localCoordinates keeps points relative to the scan translation instead of adding it.
        /// </summary>
        internal static IEnumerable<PointRecord> Read(string path, ConversionRequest options, CancellationToken token,
            Action<double> progress, bool localCoordinates = false)
        {
            if (options == null) throw new ArgumentNullException("options");
            token.ThrowIfCancellationRequested();
            using (var stream = Open(path))
            {
                // Inspecting again on this stream yields the offsets and counts that the loop
                // below depends on.
                var info = Inspect(stream, token);
                if (info.HasNormals && !options.AllowAttributeReduction) throw Unsupported("包含法线，普通 VPC 无法保存；须显式允许属性降精度或丢弃。");
                if (info.HasNormals) Warn(options, "RCS 法线不写入普通 VPC，已按兼容设置显式丢弃。");
                Warn(options, "RCS 输出普通点云，不转存扫描网格、站名、扫描分组、相机及其他原始元数据；不应用项目可视、裁剪或选区编辑。");
                // A declared range outside 0..255 cannot be decoded into a byte, so the stored
                // normalized byte is used instead, and only when reduction is allowed.
                bool rescale = info.IntensityMinimum < 0f || info.IntensityMaximum > 255f;
                if (rescale && !options.AllowAttributeReduction) throw Unsupported("原始数值强度范围超出 0..255；须显式允许改用已存的归一强度。");
                if (rescale) Warn(options, "RCS 原始数值强度范围超出 0..255，已按兼容设置改用文件内归一强度字节；原数值强度不保留。");
                else if (options.AllowAttributeReduction) Warn(options, "RCS 原始数值强度按 AwayFromZero 四舍五入为 8 位整数，可能产生量化误差。");
                if (progress != null) progress(0);
                byte[] leaf = new byte[LeafSize], batch = new byte[BatchPoints * 16];
                long cursor = info.DataOffset, read = 0, emitted = 0, skipped = 0;
                // Inspect verified that the leaves' data blocks lie back to back in the data chunk
                // in index order, so cursor advances by each leaf's dataBytes.
                for (long i = 0; i < info.LeafCount; i++)
                {
                    token.ThrowIfCancellationRequested();
                    ReadAt(stream, checked(info.LeafIndexOffset + 8 + i * LeafSize), leaf, leaf.Length);
                    long leafPoints, nodeBytes, dataBytes; ValidateLeaf(leaf, out leafPoints, out nodeBytes, out dataBytes);
                    double minX = BitConverter.ToDouble(leaf, 0), minY = BitConverter.ToDouble(leaf, 8), minZ = BitConverter.ToDouble(leaf, 16);
                    // Each leaf's block starts with 4-byte node entries, 4 × (internal nodes +
                    // points) bytes long, which are skipped; the 16-byte point records follow.
                    stream.Position = checked(cursor + nodeBytes);
                    long remaining = leafPoints;
                    while (remaining != 0)
                    {
                        token.ThrowIfCancellationRequested();
                        int count = (int)Math.Min(BatchPoints, remaining);
                        ReadExact(stream, batch, count * 16);
                        for (int j = 0; j < count; j++)
                        {
                            token.ThrowIfCancellationRequested();
                            int o = j * 16;
                            // The first 8 bytes pack three 18-bit axes at bits 0, 18 and 36, an
                            // 8-bit classification at bit 54 and a skip marker at bit 63.
                            ulong packed = BitConverter.ToUInt64(batch, o);
                            if (!info.HasClassification && ((packed >> 54) & 0xff) != 0) throw Unsupported("含非零分类位，尚未验证此类分类数据。");
                            read++;
                            // Marked records count as read but are not emitted, so ids stay dense.
                            if ((packed >> 63) != 0) skipped++;
                            else
                            {
                                // Each axis counts 0.001 units above the minimum of the leaf's
                                // first box. A low field of 1500 puts x at minX + 1.5, and the
                                // largest field, 262143, puts it at minX + 262.143.
                                double x = minX + ((packed & 0x3ffff) * 1e-3), y = minY + (((packed >> 18) & 0x3ffff) * 1e-3), z = minZ + (((packed >> 36) & 0x3ffff) * 1e-3);
                                if (!localCoordinates) { x += info.TranslationX; y += info.TranslationY; z += info.TranslationZ; }
                                byte intensity = MapIntensity(info.IntensityMinimum, info.IntensityMaximum, batch[o + 8], rescale, options.AllowAttributeReduction);
                                var flags = PointAttributes.Intensity | PointAttributes.Color;
                                if (info.HasClassification) flags |= PointAttributes.Classification;
                                // Byte 8 is the intensity, and bytes 11, 10 and 9 go in that order
                                // into the three colour positions, which the E57 reader fills with
                                // R, G and B.
                                yield return new PointRecord(emitted++, x, y, z, batch[o + 11], batch[o + 10], batch[o + 9], intensity, (byte)((packed >> 54) & 0xff), flags, 0, 0);
                            }
                            // Progress is reported every 4096 raw records and stays below 1 until
                            // the closing checks pass.
                            if (read < info.PointCount && (read & 4095) == 0 && progress != null) progress(Math.Min(0.9999999999999999, (double)read / info.PointCount));
                        }
                        remaining -= count;
                    }
                    cursor = checked(cursor + dataBytes);
                }
                token.ThrowIfCancellationRequested();
                // If the records read, emitted plus skipped, or the final cursor disagree with the
                // inspected totals, the read is rejected, even though points have already been
                // yielded.
                if (read != info.PointCount || emitted + skipped != read || cursor != checked(info.DataOffset + info.DataSize)) throw Unsupported("完整点数或点块末尾不一致，拒绝不完整读取。");
                if (skipped != 0) Warn(options, Path.GetFullPath(path) + "：RCS 已按文件内持久删除标记跳过 " + skipped + " 条记录；读取原始记录 " + read + " 条，保留 " + emitted + " 点。");
                token.ThrowIfCancellationRequested();
                if (progress != null) progress(1);
            }
        }

        private static FileStream Open(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.RandomAccess);
        }

        private static RcsInfo Inspect(FileStream stream, CancellationToken token)
        {
            // BitConverter uses the machine's byte order, and every field here is read as
            // little-endian.
            if (!BitConverter.IsLittleEndian) throw Unsupported("当前平台不是已验证的小端平台。");
            long fileLength = stream.Length;
            if (fileLength <= HeaderSize) throw Unsupported("文件头截断或没有数据块。");
            byte[] h = new byte[HeaderSize];
            ReadAt(stream, 0, h, h.Length);
            // The signature bytes and the version words 3 and 2 at offsets 8 and 12 must match the
            // one accepted container; the capability word at 208 and the scan type at 212 are
            // restricted the same way.
            if (h[0] != 0x41 || h[1] != 0x44 || h[2] != 0x4f || h[3] != 0x43 || h[4] != 0x54 || U32(h, 8) != 3 || U32(h, 12) != 2) throw Unsupported("仅支持已验证的 ADOCT 3.2 容器。");
            if (U32(h, 208) != 131) throw Unsupported("点属性能力标记尚未验证。");
            uint scanType = U32(h, 212);
            if (scanType != 0 && scanType != 1 && scanType != 6) throw Unsupported("扫描类型或分类存在性尚未验证。");
            // Bytes 224 to 226 must all be 1, and the info then records colour, normals and
            // intensity as present.
            if (h[224] != 1 || h[225] != 1 || h[226] != 1) throw Unsupported("尚未验证此颜色、法线或强度存在性组合。");
            string marked = Encoding.ASCII.GetString(h, 227, 38);
            Guid g; string dashed = marked.Replace('_', '-');
            // The 38-byte scan id is a braced GUID with underscores where dashes belong. It is
            // parsed after swapping them for dashes and stored in dashed form without braces.
            if (marked[0] != '{' || marked[37] != '}' || marked[9] != '_' || marked[14] != '_' || marked[19] != '_' || marked[24] != '_' || !Guid.TryParseExact(dashed, "B", out g)) throw Unsupported("扫描标识不是已验证的 38 字节 UUID。");
            for (int i = 227; i < 265; i++) if (h[i] > 0x7f) throw Unsupported("扫描标识含未知编码。");
            for (int i = 265; i < 297; i++) if (h[i] != 0 && h[i] != 0x20) throw Unsupported("包含尚未验证的原始坐标系标记。");
            var info = new RcsInfo { ScanId = g.ToString("D"), ScanType = scanType, FileLength = fileLength, HasColor = true, HasNormals = true, HasIntensity = true,
                CachedPointCount = BitConverter.ToUInt64(h, 216) <= long.MaxValue ? (long)BitConverter.ToUInt64(h, 216) : -1 };
            // Twelve doubles from offset 16 to 111 form the transform, and all must be finite.
            for (int i = 16; i < 112; i += 8) if (!Finite(BitConverter.ToDouble(h, i))) throw Unsupported("扫描变换包含非有限数值。");
            // Only one shape passes: the doubles at 40 to 63 are zero, those at 64 to 87 are one,
            // and the three at 88 to 111 equal the three at 16 to 39, which become the
            // translation.
            for (int i = 0; i < 3; i++) if (BitConverter.ToDouble(h, 40 + i * 8) != 0 || BitConverter.ToDouble(h, 64 + i * 8) != 1 || BitConverter.ToDouble(h, 16 + i * 8) != BitConverter.ToDouble(h, 88 + i * 8)) throw Unsupported("尚未验证此旋转、缩放或扫描原点组合。");
            info.TranslationX = BitConverter.ToDouble(h, 16); info.TranslationY = BitConverter.ToDouble(h, 24); info.TranslationZ = BitConverter.ToDouble(h, 32);
            uint chunkCount = U32(h, 297);
            // Each entry holds a type, a zero word, an offset and a size, and the count must fit
            // the 4096 header slots.
            if (chunkCount == 0 || chunkCount > 4096) throw Unsupported("块表数量超出固定容量。");
            var chunks = new Chunk[checked((int)chunkCount)]; var seen = new HashSet<uint>();
            for (int i = 0; i < chunks.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                int o = 301 + i * 24; var c = new Chunk { Type = U32(h, o), Offset = U64Long(h, o + 8), Size = U64Long(h, o + 16) };
                // Types must be unique, each chunk must start after the header and be non-empty,
                // and End confirms it lies inside the file.
                if (U32(h, o + 4) != 0 || !seen.Add(c.Type) || c.Offset < HeaderSize || c.Size <= 0) throw Unsupported("块表含未知标记、重复类型或无效位置。");
                End(c.Offset, c.Size, fileLength); chunks[i] = c;
                // Type 1 is the point data chunk and type 2 the leaf index.
                if (c.Type == 1) { info.DataOffset = c.Offset; info.DataSize = c.Size; }
                if (c.Type == 2) { info.LeafIndexOffset = c.Offset; info.LeafIndexSize = c.Size; }
            }
            // Scan types 0 and 1 need exactly chunks 1, 2, 3 and 11; type 6 also needs 6, 7 and
            // 12.
            uint[] required = scanType == 0 || scanType == 1 ? new uint[] { 1, 2, 3, 11 } : new uint[] { 1, 2, 3, 6, 7, 11, 12 };
            if (!seen.SetEquals(required)) throw Unsupported("块集合缺失或包含尚未验证的数据。");
            // Sorted by offset, the chunks must tile the file from the header end to the last byte
            // with no gap or overlap; the attribute chunk, type 11, is parsed during this pass.
            Array.Sort(chunks, (a, b) => a.Offset.CompareTo(b.Offset));
            long expected = HeaderSize;
            foreach (var c in chunks)
            {
                if (c.Offset != expected) throw Unsupported("块范围重叠、存在间隙或未解释的数据。");
                expected = End(c.Offset, c.Size, fileLength);
                if (c.Type == 11) ReadOtherInfo(stream, c, info, token);
            }
            if (expected != fileLength) throw Unsupported("文件末尾存在未解释的数据。");
            // Scan type 1 always counts as classified, while type 6 with the attribute flag set is
            // rejected.
            info.HasClassification |= scanType == 1;
            if (info.HasClassification && scanType != 0 && scanType != 1) throw Unsupported("此扫描类型的分类通道尚未验证。");
            byte[] leaf = new byte[LeafSize], len = new byte[8]; if (info.LeafIndexSize < 8) throw Unsupported("叶索引块截断。");
            ReadAt(stream, info.LeafIndexOffset, len, len.Length);
            // The leaf index is an 8-byte count followed by exactly that many 368-byte records;
            // for example, 3 leaves need 1112 bytes.
            long leafCount = U64Long(len, 0); if (info.LeafIndexSize < 8 || leafCount > (info.LeafIndexSize - 8) / LeafSize || info.LeafIndexSize != 8 + leafCount * LeafSize) throw Unsupported("叶索引数量、记录长度或块范围不一致。");
            info.LeafCount = leafCount; expected = info.DataOffset; long dataEnd = End(expected, info.DataSize, fileLength), points = 0;
            // The leaves' data lengths must fit in order within the data chunk and together reach
            // its end exactly, and their summed point counts become PointCount.
            for (long i = 0; i < leafCount; i++)
            {
                token.ThrowIfCancellationRequested();
                ReadAt(stream, checked(info.LeafIndexOffset + 8 + i * LeafSize), leaf, leaf.Length);
                long p, nodeBytes, dataBytes; ValidateLeaf(leaf, out p, out nodeBytes, out dataBytes);
                expected = End(expected, dataBytes, dataEnd); points = checked(points + p);
            }
            if (expected != dataEnd || points == 0) throw Unsupported("叶数据不能完整解释点块，或扫描没有有效点。"); info.PointCount = points; return info;
        }

        /// <summary>
        /// Parses the type 11 chunk: a 4-byte entry count that must be 10, then an id, a length and
        /// a value for each entry, ending exactly at the chunk end.
        /// </summary>
        private static void ReadOtherInfo(FileStream stream, Chunk chunk, RcsInfo info, CancellationToken token)
        {
            byte[] b = new byte[8]; long end = checked(chunk.Offset + chunk.Size), p = chunk.Offset; End(p, 4, end); ReadAt(stream, p, b, 4); p += 4;
            uint count = U32(b, 0); if (count != 10) throw Unsupported("扫描属性表集合尚未验证。");
            var ids = new HashSet<uint>();
            for (uint i = 0; i < count; i++)
            {
                token.ThrowIfCancellationRequested();
                End(p, 8, end); ReadAt(stream, p, b, 8); p += 8;
                uint id = U32(b, 0), length = U32(b, 4);
                // Ids 100 and 301 take one byte, ids 101, 102, 201 and 202 four bytes, and ids 203
                // to 206 eight bytes. Ten distinct entries drawn from these ten ids means each
                // appears once, so both intensity bounds are always set.
                uint expected = id == 100 || id == 301 ? 1 : id == 101 || id == 102 || id == 201 || id == 202 ? 4 : id >= 203 && id <= 206 ? 8u : 0u;
                if (expected == 0 || length != expected || !ids.Add(id)) throw Unsupported("扫描属性存在未知类型、错误长度或重复项。");
                End(p, length, end); ReadAt(stream, p, b, checked((int)length)); p += length;
                // Id 100 must be 1, id 301 must be 0 or 1, and ids 201 and 202 must be zero; ids
                // 101 and 102 carry the float intensity maximum and minimum.
                if ((id == 100 && b[0] != 1) || (id == 301 && b[0] > 1) || ((id == 201 || id == 202) && U32(b, 0) != 0)) throw Unsupported("强度归一、结构化网格或分类数据尚未验证。");
                if (id == 301) info.HasClassification = b[0] == 1;
                if (id == 101) info.IntensityMaximum = BitConverter.ToSingle(b, 0);
                if (id == 102) info.IntensityMinimum = BitConverter.ToSingle(b, 0);
            }
            if (p != end || !Finite(info.IntensityMinimum) || !Finite(info.IntensityMaximum) || info.IntensityMinimum > info.IntensityMaximum) throw Unsupported("扫描属性范围或属性块末尾无效。");
        }

        /// <summary>
        /// Validates a 368-byte leaf record and derives its sizes. It holds two boxes of six
        /// doubles, each minimum XYZ then maximum XYZ, at 0 and 48, followed by a level at 96, the
        /// point count at 100 and the data length at 104. Then come 32 per-level counts of internal
        /// nodes from 108 and of points from 236.
        /// </summary>
        private static void ValidateLeaf(byte[] leaf, out long points, out long nodeBytes, out long dataBytes)
        {
            for (int axis = 0; axis < 2; axis++) for (int i = 0; i < 3; i++)
            {
                double a = BitConverter.ToDouble(leaf, axis * 48 + i * 8), c = BitConverter.ToDouble(leaf, axis * 48 + 24 + i * 8);
                if (!Finite(a) || !Finite(c) || a > c) throw Unsupported("叶包围盒含非有限或倒置范围。");
            }
            uint level = U32(leaf, 96); if (level < 1 || level > 32) throw Unsupported("叶层级超出已验证范围。");
            long internalNodes = 0; points = 0;
            for (int i = 0; i < 32; i++)
            {
                uint identified = U32(leaf, 108 + i * 4), real = U32(leaf, 236 + i * 4);
                // Levels at or beyond level must be empty, and the deepest used level may hold no
                // internal nodes.
                if ((i >= level && (identified != 0 || real != 0)) || (i == level - 1 && identified != 0)) throw Unsupported("叶层级拓扑尚未验证。");
                internalNodes = checked(internalNodes + identified); points = checked(points + real);
            }
            // For example, 3 internal nodes and 5 points give 32 node bytes and 32 + 80 = 112 data
            // bytes, and both must match the stored values.
            nodeBytes = checked(4 * (internalNodes + points)); dataBytes = checked(nodeBytes + 16 * points);
            if (points != U32(leaf, 100) || dataBytes != U32(leaf, 104)) throw Unsupported("叶真实点数或数据长度不一致。");
        }

        /// <summary>
        /// With useNormalized the stored byte comes back unchanged. Otherwise it is decoded against
        /// the declared range, must lie in 0..255 and is rounded away from zero; without reduction
        /// it must already be whole. For example, the range 0 to 100 with byte 51 gives exactly 20,
        /// while byte 1 gives 0.39, which becomes 0 only when reduction is allowed.
        /// </summary>
        private static byte MapIntensity(float minimum, float maximum, byte normalized, bool useNormalized, bool allowReduction)
        {
            if (useNormalized) return normalized;
            float value = DecodeNumericIntensity(minimum, maximum, normalized);
            if (!Finite(value) || value < 0 || value > 255) throw Unsupported("解码数值强度超出 8 位范围。");
            double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
            if (!allowReduction && rounded != value) throw Unsupported("原始数值强度包含小数；须显式允许量化。");
            return (byte)rounded;
        }

        /// <summary>
        /// Computes minimum + (maximum − minimum) × byte / 255 step by step in float, rounding to
        /// float after each step.
        /// </summary>
        private static float DecodeNumericIntensity(float minimum, float maximum, byte normalized)
        {
            float reduced = (float)(maximum - minimum);
            float scaled = (float)(reduced * normalized);
            float divided = (float)(scaled / 255.0f);
            return (float)(divided + minimum);
        }

        private static uint U32(byte[] raw, int offset) { return BitConverter.ToUInt32(raw, offset); }
        private static long U64Long(byte[] raw, int offset) { ulong v = BitConverter.ToUInt64(raw, offset); if (v > long.MaxValue) throw Unsupported("偏移或数量超过有符号 64 位安全范围。"); return (long)v; }
        /// <summary>
        /// Testing size &gt; limit - offset instead of offset + size &gt; limit keeps the check
        /// from overflowing, so the returned end never exceeds limit.
        /// </summary>
        private static long End(long offset, long size, long limit) { if (offset < 0 || size < 0 || offset > limit || size > limit - offset) throw Unsupported("块偏移、长度溢出或文件截断。"); return offset + size; }
        /// <summary>
        /// Every positioned read is first range-checked against the current file length.
        /// </summary>
        private static void ReadAt(FileStream stream, long offset, byte[] raw, int size) { End(offset, size, stream.Length); stream.Position = offset; ReadExact(stream, raw, size); }
        private static void ReadExact(FileStream stream, byte[] raw, int size)
        {
            // Loops because Read may return fewer bytes than requested; a zero return before size
            // bytes are filled means the file ended early.
            int done = 0; while (done < size) { int n = stream.Read(raw, done, size - done); if (n == 0) throw Unsupported("数据提前结束。"); done += n; }
        }
        private static bool Finite(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
        private static NotSupportedException Unsupported(string message) { return new NotSupportedException("RCS：" + message); }
        private static void Warn(ConversionRequest options, string message) { if (options.Warning != null) options.Warning(message); }
    }
}
