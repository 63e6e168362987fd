/*
 * Turns a point cloud file into a lazily produced sequence of PointRecord values, picking a reader
 * from the file extension. Text formats (XYZ/TXT/CSV, PTS and PTX) are split into tokens by the
 * nested Lines reader and converted by Parse. LAS/LAZ records are decoded here from the binary
 * header and fixed-length point records, and other formats are passed to separate reader classes.
 * The readers defined here are iterators, so files are opened and checked only as the caller
 * enumerates. ASCII intensity mapping and Auto LAS range detection read the input twice, once to
 * scan values and once to emit points. Lossy steps depend on
 * ConversionRequest.AllowAttributeReduction and report through its Warning callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Elrivia.PointCloud.Core;

namespace Elrivia.PointCloud.Conversion {
    /// <summary>常规格式输入适配；输出与预通道保持流式。</summary>
    public static class ConversionInputReader {
        /// <summary>
        /// Used for parsing and formatting, so decimal points and digits do not depend on the
        /// machine's culture.
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Convenience overload that reads without progress reporting.
        /// </summary>
        public static IEnumerable<PointRecord> Read(string path, ConversionRequest options, CancellationToken token) { return Read(path, options, token, null); }

        /// <summary>
        /// This method is not an iterator, so the argument checks, the cancellation check and the
        /// initial progress(0) run as soon as it is called. Opening and reading the file waits
        /// until the returned sequence is enumerated.
        /// </summary>
        public static IEnumerable<PointRecord> Read(string path, ConversionRequest options, CancellationToken token, Action<double> readProgress) {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("请选择输入文件。", "path");
            token.ThrowIfCancellationRequested();
            if (readProgress != null) readProgress(0);
            // The extension is lowercased, so ".XYZ" and ".xyz" select the same reader. A path
            // with no extension reaches the default branch.
            switch (Path.GetExtension(path).ToLowerInvariant()) {
                case ".xyz": case ".txt": case ".csv": return ReadAscii(path, options, token, false, readProgress);
                // PTS uses the ASCII path with a point count on its first line and column layout
                // detection.
                case ".pts": return ReadAscii(path, options, token, true, readProgress);
                case ".ptx": return ReadPtx(path, options, token, readProgress);
                case ".las": case ".laz": return ReadLas(path, options, token, readProgress);
                case ".ply": return ConversionPlyReader.Read(path, options, token, readProgress);
                case ".e57": return ReadE57(path, options, token, readProgress);
                case ".rcs": return ConversionRcsReader.Read(path, options, token, readProgress, false);
                case ".rcp": return ConversionRcpReader.Read(path, options, token, readProgress);
                default: throw new NotSupportedException("不支持的点云输入扩展名：" + Path.GetExtension(path));
            }
        }

        /// <summary>
        /// When AllowAttributeReduction is set, the file is read twice. The first pass scans every
        /// intensity to pick a mapping, and the second pass emits points. Progress is split into
        /// 0..0.5 and 0.5..1. Without the flag there is one pass and intensities pass through
        /// unchanged.
        /// </summary>
        static IEnumerable<PointRecord> ReadAscii(string path, ConversionRequest options, CancellationToken token, bool pts, Action<double> progress) {
            var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                // 0 leaves intensity unchanged, 1 maps a 0..1 normalized range, 2 maps a signed
                // -2048..2047 integer range.
                var range = 0;
                if (options.AllowAttributeReduction) {
                    // Each flag starts true and is cleared by the first value that breaks it, so
                    // after the pass it holds only if every intensity in the file satisfied it.
                    bool seen = false, byteSafe = true, normalized = true, signed = true, anyNegative = false;
                    double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
                    foreach (var point in ReadAsciiRaw(path, options, token, pts, progress == null ? null : (Action<double>)delegate(double value) { progress(value * 0.5); })) {
                        // Points whose layout has no intensity column play no part in choosing the
                        // range.
                        if ((point.Attributes & PointAttributes.Intensity) == 0) continue;
                        double value = point.Intensity; seen = true; minimum = Math.Min(minimum, value); maximum = Math.Max(maximum, value);
                        bool integral = value == Math.Truncate(value);
                        byteSafe &= integral && value >= 0 && value <= 255;
                        normalized &= value >= 0 && value <= 1;
                        signed &= integral && value >= -2048 && value <= 2047; anyNegative |= value < 0;
                    }
                    // Values that are all integers in 0..255 are kept as they are, even when they
                    // also fit 0..1 (for example only 0 and 1). A normalized range is preferred
                    // over the signed one, and the signed one needs at least one negative value.
                    // For example, 0.25 and 0.9 give range 1, while 12.5 and 300 throw.
                    if (seen && !byteSafe) {
                        if (normalized) range = 1; else if (signed && anyNegative) range = 2; else throw new NotSupportedException("ASCII 强度范围 [" + minimum.ToString("R", Invariant) + ", " + maximum.ToString("R", Invariant) + "] 无法可靠自动映射；仅自动支持 0..255 整数、0..1 归一值或含负值的 -2048..2047 整数。请明确源强度范围后转换。");
                        if (options.Warning != null) options.Warning(range == 1 ? "ASCII 强度已按全文件 0..1 归一范围映射 round(I × 255)，存在 8 位量化误差。" : "ASCII 强度已按含负值的 Leica PTS -2048..2047 整数范围映射 round((I + 2048) / 4096 × 255)，存在 8 位量化误差；未按当前文件最小最大值拉伸。");
                    }
                }
                // The second pass reopens the file through a new ReadAsciiRaw, so the points are
                // parsed again instead of being buffered from the first pass.
                foreach (var point in ReadAsciiRaw(path, options, token, pts, progress == null ? null : (Action<double>)delegate(double value) { progress(options.AllowAttributeReduction ? 0.5 + value * 0.5 : value); })) {
                    token.ThrowIfCancellationRequested();
                    if (range == 0 || (point.Attributes & PointAttributes.Intensity) == 0) { yield return point; continue; }
                    // Worked values for range 2: -2048 gives 0, 0 gives 127.5 which rounds to 128,
                    // and 2047 gives 254.94 which rounds to 255. For range 1, 0.5 gives 127.5,
                    // which rounds to 128.
                    double value = range == 1 ? point.Intensity : (point.Intensity + 2048) / 4096;
                    // The rebuilt record keeps every field except intensity, which now holds the
                    // rounded 0..255 value.
                    yield return new PointRecord(point.Id, point.X, point.Y, point.Z, point.R, point.G, point.B, Math.Round(value * 255, MidpointRounding.AwayFromZero), point.Classification, point.Attributes, 0, 0);
                }
            } finally { file.Dispose(); }
        }

        /// <summary>
        /// Yields one record per data line, with ids numbered from 0 in file order. For PTS the
        /// first non-comment line must be a single non-negative integer, and the number of points
        /// must match it exactly.
        /// </summary>
        static IEnumerable<PointRecord> ReadAsciiRaw(string path, ConversionRequest options, CancellationToken token, bool pts, Action<double> progress) {
            using (var reader = new Lines(path, token, progress)) {
                long declared = -1, emitted = 0;
                ConversionAsciiLayout layout;
                // A count of 0 is allowed here (positive is false), which makes a PTS file with no
                // data lines valid.
                if (pts) declared = Count(reader.Next(true), reader, false);
                // PTS always detects its layout, whatever AsciiLayout the request asks for.
                layout = pts ? ConversionAsciiLayout.Auto : options.AsciiLayout;
                for (var values = reader.Next(false); values != null; values = reader.Next(false)) {
                    // The check runs before the line is parsed, so an extra line fails with its
                    // own line number.
                    if (declared >= 0 && emitted >= declared) throw reader.Error("PTS 实际点数超过首行声明。");
                    // The layout is fixed from the first data line only. Parse then demands the
                    // same column count on every later line.
                    if (layout == ConversionAsciiLayout.Auto) layout = DetectAsciiLayout(values.Length, reader);
                    yield return Parse(values, layout, emitted++, reader, options);
                }
                // This check runs only after the last line has been read, so a short PTS file
                // fails only once it has been fully enumerated.
                if (declared >= 0 && emitted != declared) throw reader.Error("PTS 实际点数少于首行声明。");
                // The final progress(1) is sent only when at least one point was emitted.
                token.ThrowIfCancellationRequested(); if (progress != null && emitted > 0) progress(1);
            }
        }

        /// <summary>
        /// Detection cannot distinguish 7 columns of XYZ I RGB from XYZ RGB I, so it always picks
        /// intensity before color. XyzRgbIntensity must therefore be chosen explicitly.
        /// </summary>
        static ConversionAsciiLayout DetectAsciiLayout(int columns, Lines lines) {
            switch (columns) {
                case 3: return ConversionAsciiLayout.Xyz;
                case 4: return ConversionAsciiLayout.XyzIntensity;
                case 6: return ConversionAsciiLayout.XyzRgb;
                case 7: return ConversionAsciiLayout.XyzIntensityRgb;
                default: throw lines.Error("自动识别仅支持 XYZ、XYZ I、XYZ RGB 或 XYZ I RGB（3、4、6、7 列），同一文件列顺序必须一致。");
            }
        }

        /// <summary>
        /// The column count must match the layout exactly. Points without color get gray
        /// 200,200,200 and no Color flag. Classification is always 0.
        /// </summary>
        static PointRecord Parse(string[] values, ConversionAsciiLayout layout, long id, Lines lines, ConversionRequest options) {
            int expected;
            switch (layout) {
                case ConversionAsciiLayout.Xyz: expected = 3; break;
                case ConversionAsciiLayout.XyzRgb: expected = 6; break;
                case ConversionAsciiLayout.XyzIntensity: expected = 4; break;
                case ConversionAsciiLayout.XyzIntensityRgb:
                case ConversionAsciiLayout.XyzRgbIntensity: expected = 7; break;
                default: throw new System.ArgumentOutOfRangeException("AsciiLayout");
            }
            if (values.Length != expected) throw lines.Error("所选 " + layout + " 必须恰好包含 " + expected + " 列。");
            double x = Number(values[0]), y = Number(values[1]), z = Number(values[2]), intensity = 0;
            byte r = 200, g = 200, b = 200; var attributes = PointAttributes.None;
            // Example: XyzIntensityRgb puts intensity in column 3 and RGB in columns 4..6.
            // XyzRgbIntensity puts RGB in columns 3..5 and intensity in column 6.
            int color = layout == ConversionAsciiLayout.XyzRgb || layout == ConversionAsciiLayout.XyzRgbIntensity ? 3 : layout == ConversionAsciiLayout.XyzIntensityRgb ? 4 : -1;
            int intensityLocation = layout == ConversionAsciiLayout.XyzIntensity || layout == ConversionAsciiLayout.XyzIntensityRgb ? 3 : layout == ConversionAsciiLayout.XyzRgbIntensity ? 6 : -1;
            if (color >= 0) { r = Color(values[color]); g = Color(values[color + 1]); b = Color(values[color + 2]); attributes |= PointAttributes.Color; }
            if (intensityLocation >= 0) { intensity = Number(values[intensityLocation]); attributes |= PointAttributes.Intensity; }
            return new PointRecord(id, x, y, z, r, g, b, intensity, 0, attributes, 0, 0);
        }

        /// <summary>
        /// A PTX file can hold several scans one after another. Each scan has a column count and a
        /// row count, four lines of three numbers that are read and discarded, a 4x4 matrix and
        /// columns×rows point lines. Point ids run on across scans.
        /// </summary>
        static IEnumerable<PointRecord> ReadPtx(string path, ConversionRequest options, CancellationToken token, Action<double> progress) {
            using (var reader = new Lines(path, token, progress)) {
                long id = 0; bool normalizedWarned = false, scanned = false;
                for (var headers = reader.Next(false); headers != null; headers = reader.Next(false)) {
                    // Both counts must be at least 1. The multiplication is checked, so an
                    // overflowing product throws OverflowException instead of wrapping.
                    long declaredColumns = Count(headers, reader, true), declaredRows = Count(reader.Next(true), reader, true);
                    long declaredPoints = checked(declaredColumns * declaredRows); scanned = true;
                    for (int row = 0; row < 4; row++) RequireNumbers(reader.Next(true), 3, reader);
                    var matrix = new double[4][];
                    for (int row = 0; row < 4; row++) matrix[row] = RequireNumbers(reader.Next(true), 4, reader);
                    // The last column must be 0,0,0,1, so the translation sits in the fourth row
                    // and points are transformed as row vectors.
                    if (matrix[0][3] != 0 || matrix[1][3] != 0 || matrix[2][3] != 0 || matrix[3][3] != 1) throw reader.Error("PTX 必须使用行向量约定的仿射配准矩阵。");
                    long zeroSkipped = 0, keptZero = 0, declaredSamples = 0;
                    // Skipped all-zero samples still count toward the declared grid size, so the
                    // loop always consumes exactly columns×rows point lines.
                    while (declaredSamples < declaredPoints) {
                        token.ThrowIfCancellationRequested(); var values = reader.Next(true);
                        if (values.Length != 4 && values.Length != 7) throw reader.Error("PTX 点行必须为 XYZ 强度 [R G B] 共 4 或 7 列。");
                        var raw = Parse(values, values.Length == 4 ? ConversionAsciiLayout.XyzIntensity : ConversionAsciiLayout.XyzIntensityRgb, id, reader, options);
                        if (raw.X == 0 && raw.Y == 0 && raw.Z == 0) {
                            // Skipped points do not reach the intensity range check below, and
                            // they consume no id.
                            if (!options.KeepPtxZeroCoordinates) { zeroSkipped++; declaredSamples++; continue; }
                            keptZero++;
                        }
                        // Kept points must have intensity in 0..1 in every mode, including kept
                        // all-zero samples.
                        if (raw.Intensity < 0 || raw.Intensity > 1) throw reader.Error("PTX 强度必须在标准归一范围 0..1 内。");
                        double intensity = raw.Intensity;
                        // The quantization warning is sent once per file, not once per scan.
                        if (options.AllowAttributeReduction) { intensity = Math.Round(intensity * 255, MidpointRounding.AwayFromZero); if (!normalizedWarned && options.Warning != null) options.Warning("PTX 归一强度按 round(I × 255) 显式转换为 8 位，存在量化误差。"); normalizedWarned = true; }
                        // Computes [x y z 1] times the matrix: each output axis is a column of the
                        // upper 3x3 block plus the fourth-row translation.
                        double px = raw.X * matrix[0][0] + raw.Y * matrix[1][0] + raw.Z * matrix[2][0] + matrix[3][0];
                        double py = raw.X * matrix[0][1] + raw.Y * matrix[1][1] + raw.Z * matrix[2][1] + matrix[3][1];
                        double pz = raw.X * matrix[0][2] + raw.Y * matrix[1][2] + raw.Z * matrix[2][2] + matrix[3][2];
                        yield return new PointRecord(id++, px, py, pz, raw.R, raw.G, raw.B, intensity, 0, raw.Attributes, 0, 0);
                        declaredSamples++;
                    }
                    // The zero-sample warnings are sent once per scan.
                    if (zeroSkipped != 0 && options.Warning != null) options.Warning("PTX 本扫描跳过 " + zeroSkipped.ToString(Invariant) + " 个局部 XYZ 全零的无效网格样本；真实原点无法与此标记区分。");
                    if (keptZero != 0 && options.Warning != null) options.Warning("PTX 按设置保留了 " + keptZero.ToString(Invariant) + " 个全零坐标记录；此模式也会保留无法与真实原点区分的缺失网格样本。");
                }
                // The final progress(1) is sent only if at least one scan header was read.
                token.ThrowIfCancellationRequested(); if (progress != null && scanned) progress(1);
            }
        }

        /// <summary>
        /// Requires exactly one token of plain digits (NumberStyles.None rejects signs, spaces and
        /// separators). The value must be at least 1 when positive is true, and at least 0
        /// otherwise.
        /// </summary>
        static long Count(string[] values, Lines lines, bool positive) { long value; if (values.Length != 1 || !long.TryParse(values[0], NumberStyles.None, Invariant, out value) || value < (positive ? 1 : 0)) throw lines.Error("点数或网格行列数无效。"); return value; }
        static double[] RequireNumbers(string[] values, int count, Lines lines) { if (values.Length != count) throw lines.Error("必须恰好包含 " + count + " 个数值。"); var result = new double[count]; for (int i = 0; i < count; i++) result[i] = Number(values[i]); return result; }
        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent, such as "-1.5e3".
        /// The Finite check rejects results such as NaN or infinity.
        /// </summary>
        static double Number(string text) { double result; if (!double.TryParse(text, NumberStyles.Float, Invariant, out result) || !Finite(result)) throw new InvalidDataException("不是有效有限数值：" + text); return result; }
        /// <summary>
        /// Only unsigned integer text in 0..255 is accepted, so "255.0" or "256" throws.
        /// </summary>
        static byte Color(string text) { byte value; if (!byte.TryParse(text, NumberStyles.None, Invariant, out value)) throw new InvalidDataException("文本 RGB 必须是 0..255 的整数：" + text); return value; }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Reads a text file line by line for the ASCII parsers and keeps a count of physical
        /// lines, so errors can name the line they came from.
        /// </summary>
        sealed class Lines : IDisposable {
            readonly StreamReader reader; readonly CancellationToken token; readonly Action<double> progress; long number;
            internal Lines(string path, CancellationToken cancellation, Action<double> readProgress = null) { reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan)); token = cancellation; progress = readProgress; }
            /// <summary>
            /// Blank lines and lines starting with # or // are skipped but still counted. When the
            /// file ends, required true throws and required false returns null.
            /// </summary>
            internal string[] Next(bool required) {
                string line;
                while (true) {
                    token.ThrowIfCancellationRequested();
                    if ((line = reader.ReadLine()) == null) break;
                    number++;
                    // Progress is reported every 4096 lines and capped just below 1, so only the
                    // caller's final report reaches 1.
                    if (progress != null && (number & 4095) == 0 && reader.BaseStream.Length > 0) progress(Math.Min(0.999999999, (double)reader.BaseStream.Position / reader.BaseStream.Length));
                    line = line.Trim(); if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("//", StringComparison.Ordinal)) continue;
                    // Lines without a comma or semicolon are split on whitespace runs.
                    if (line.IndexOf(',') < 0 && line.IndexOf(';') < 0) return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Otherwise both comma and semicolon act as delimiters, and each field is
                    // split again on whitespace. For example "1 2,3" gives three tokens, while
                    // "1,,2" or a trailing comma throws.
                    string[] delimited = line.Split(new char[] { ',', ';' }); var parts = new List<string>();
                    foreach (string raw in delimited) { string part = raw.Trim(); if (part.Length == 0) throw Error("CSV 不允许空列。"); parts.AddRange(part.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
                    return parts.ToArray();
                }
                if (required) throw Error("输入文件提前结束。"); return null;
            }
            /// <summary>
            /// The message includes the current physical line count, so it names the line last
            /// read.
            /// </summary>
            internal InvalidDataException Error(string text) { return new InvalidDataException("第 " + number.ToString(Invariant) + " 行：" + text); }
            public void Dispose() { reader.Dispose(); }
        }

        /// <summary>
        /// Validates the LAS header, optionally scans every record to resolve Auto color and
        /// intensity ranges, then rewinds to the point data and yields one record per point.
        /// Coordinates are computed as integer × scale + offset.
        /// </summary>
        static IEnumerable<PointRecord> ReadLas(string path, ConversionRequest options, CancellationToken token, Action<double> progress) {
            if (!Enum.IsDefined(typeof(ConversionLasRange), options.LasColorRange)) throw new System.ArgumentOutOfRangeException("LasColorRange", "请选择有效的 LAS 颜色范围。");
            if (!Enum.IsDefined(typeof(ConversionLasRange), options.LasIntensityRange)) throw new System.ArgumentOutOfRangeException("LasIntensityRange", "请选择有效的 LAS 强度范围。");
            // An explicit full 16-bit range is rejected up front unless attribute reduction is
            // allowed. Auto is checked again after detection.
            if (!options.AllowAttributeReduction && (options.LasColorRange == ConversionLasRange.FullUInt16Range || options.LasIntensityRange == ConversionLasRange.FullUInt16Range)) throw new NotSupportedException("LAS 完整 16 位范围映射会降低精度；须显式允许属性降精度。");
            // The stream must support Length and Position, because the header checks and the
            // rewinds use both.
            using (var raw = string.Equals(Path.GetExtension(path), ".laz", StringComparison.OrdinalIgnoreCase) ? (Stream)new ConversionLazStream(path, token) : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            using (var reader = new BinaryReader(raw)) {
                token.ThrowIfCancellationRequested(); if (raw.Length < 227) throw new InvalidDataException("LAS 文件头不完整。");
                byte[] h = reader.ReadBytes(227);
                if (h[0] != 'L' || h[1] != 'A' || h[2] != 'S' || h[3] != 'F') throw new InvalidDataException("LAS 文件标识无效。");
                // The version major byte must be 1 and the minor byte at most 4.
                int minor = h[25], format = h[104]; if (h[24] != 1 || minor > 4) throw new NotSupportedException("仅支持 LAS 1.0 至 1.4。");
                // Point formats with either of the top two bits set are rejected, so the format
                // value used below is at most 63.
                int offset = U16(h, 94), recordLength = U16(h, 105); if ((format & 192) != 0) throw new NotSupportedException("暂不支持压缩 LAS/LAZ 点数据。");
                // Both tables are indexed by point format 0..10: the minimum record size and the
                // lowest LAS minor version that allows that format.
                int[] recordLengths = { 20, 28, 26, 34, 57, 63, 30, 36, 38, 59, 67 }, minimumMinor = { 0, 1, 2, 2, 3, 3, 4, 4, 4, 4, 4 };
                if (format > 10 || minor < minimumMinor[format]) throw new InvalidDataException("LAS 点格式与文件版本不匹配。");
                // The minimum header size grows with version: 227 bytes up to 1.2, 235 for 1.3 and
                // 375 for 1.4.
                int headerBytes = minor >= 4 ? 375 : minor >= 3 ? 235 : 227; uint pointOffset = U32(h, 96);
                if (offset < headerBytes || pointOffset < offset || pointOffset > raw.Length || recordLength < recordLengths[format]) throw new InvalidDataException("LAS 文件头大小、点数据偏移或记录长度无效。");
                // For LAS 1.4 the 64-bit count at byte 247 takes precedence. A non-zero legacy
                // count must agree with it, and formats 6..10 may not rely on the legacy count
                // alone.
                ulong count = U32(h, 107); if (minor >= 4) { raw.Position = 247; ulong extended = reader.ReadUInt64(); if (extended != 0) { if (count != 0 && count != extended) throw new InvalidDataException("LAS 旧版点数与扩展点数冲突。"); count = extended; } else if (format >= 6 && count != 0) throw new InvalidDataException("LAS 格式 6..10 必须使用扩展点数。"); }
                // Rejects counts that the bytes after the point offset cannot hold. The record
                // length is at least 20 here, so the division is never by zero.
                if (count > long.MaxValue || count > (ulong)((raw.Length - pointOffset) / recordLength)) throw new InvalidDataException("LAS 声明点数超过实际可读记录。");
                // Longer records than the format needs, or waveform formats, carry data that
                // cannot be kept. Loss throws unless reduction is allowed.
                if (recordLength > recordLengths[format] || format == 4 || format == 5 || format == 9 || format == 10) Loss(options, "VPC 无法保留 LAS 波形包或扩展点属性。");
                if (format == 8 || format == 10) Loss(options, "VPC 无法保留 LAS 近红外通道。");
                if (options.Warning != null) options.Warning("LAS 文件头、VLR 元数据及 CRS 不写入 VPC；不做坐标重投影；空白或默认采集字段省略。");
                double sx = D64(h, 131), sy = D64(h, 139), sz = D64(h, 147), ox = D64(h, 155), oy = D64(h, 163), oz = D64(h, 171);
                // Scales must be finite and positive, and offsets finite, before any coordinate is
                // computed.
                if (!Finite(sx) || !Finite(sy) || !Finite(sz) || sx <= 0 || sy <= 0 || sz <= 0 || !Finite(ox) || !Finite(oy) || !Finite(oz)) throw new InvalidDataException("LAS 各轴比例必须为正，比例和偏移必须为有限数值。");
                raw.Position = pointOffset; byte[] record = new byte[recordLength];
                ConversionLasRange colorRange = options.LasColorRange, intensityRange = options.LasIntensityRange;
                bool detectRange = colorRange == ConversionLasRange.Auto || intensityRange == ConversionLasRange.Auto;
                // The scan pass reads every record just to learn whether any intensity or color
                // channel exceeds 255. It reports progress from 0 to 0.5 and then rewinds to the
                // point offset.
                if (detectRange) {
                    bool bright = false, brightIntensity = false; int colorOffset = format == 2 ? 20 : format == 3 || format == 5 ? 28 : format == 7 || format == 8 || format == 10 ? 30 : -1;
                    for (long index = 0; index < (long)count; index++) { token.ThrowIfCancellationRequested(); ReadExact(raw, record); brightIntensity |= U16(record, 12) > 255; if (colorOffset >= 0) bright |= U16(record, colorOffset) > 255 || U16(record, colorOffset + 2) > 255 || U16(record, colorOffset + 4) > 255; if (progress != null && ((index + 1) & 4095) == 0) progress(0.5 * (index + 1) / count); }
                    // Auto picks the full 16-bit mapping only when a value above 255 was seen;
                    // otherwise byte values are kept as they are.
                    if (colorRange == ConversionLasRange.Auto) colorRange = bright ? ConversionLasRange.FullUInt16Range : ConversionLasRange.PreserveByteValues;
                    if (intensityRange == ConversionLasRange.Auto) intensityRange = brightIntensity ? ConversionLasRange.FullUInt16Range : ConversionLasRange.PreserveByteValues;
                    if (!options.AllowAttributeReduction && (colorRange == ConversionLasRange.FullUInt16Range || intensityRange == ConversionLasRange.FullUInt16Range)) throw new NotSupportedException("LAS 自动检查发现颜色或强度超过 255，完整 16 位映射须显式允许属性降精度。");
                    raw.Position = pointOffset; if (progress != null && count > 0) progress(0.5);
                }
                bool colorWarned = false, intensityWarned = false, discarded = false;
                for (long index = 0, id = 0; index < (long)count; index++, id++) {
                    token.ThrowIfCancellationRequested(); ReadExact(raw, record); ushort rawIntensity = U16(record, 12);
                    // RGB starts at byte 20 for format 2, 28 for formats 3 and 5, and 30 for
                    // formats 7, 8 and 10. Other formats have no color and stay gray.
                    byte r = 200, g = 200, b = 200; int colorOffset = format == 2 ? 20 : format == 3 || format == 5 ? 28 : format == 7 || format == 8 || format == 10 ? 30 : -1;
                    var attributes = PointAttributes.Intensity | PointAttributes.Classification;
                    if (colorOffset >= 0) { r = Reduce(U16(record, colorOffset), colorRange, "LAS 颜色", options, ref colorWarned); g = Reduce(U16(record, colorOffset + 2), colorRange, "LAS 颜色", options, ref colorWarned); b = Reduce(U16(record, colorOffset + 4), colorRange, "LAS 颜色", options, ref colorWarned); attributes |= PointAttributes.Color; }
                    double intensity = Reduce(rawIntensity, intensityRange, "LAS 强度", options, ref intensityWarned);
                    // Formats 0..5 keep the class in the low five bits of byte 15, while formats
                    // 6..10 use the whole byte 16.
                    byte classification = format >= 6 ? record[16] : (byte)(record[15] & 31);
                    // The default return byte is 9 for formats 0..5 and 17 for formats 6..10,
                    // meaning return 1 of 1 in each bit layout. Any other return value or flag,
                    // scan angle, user data, source id or GPS time counts as non-default.
                    bool nonDefaultAcquisition = format < 6 ? record[14] != 0 && record[14] != 9 || ((record[15] & 0xE0) != 0 || record[16] != 0 || record[17] != 0) || U16(record, 18) != 0 || (format == 1 || format == 3 || format == 4 || format == 5) && D64(record, 20) != 0 : record[14] != 0 && record[14] != 17 || record[15] != 0 || record[17] != 0 || U16(record, 18) != 0 || U16(record, 20) != 0 || D64(record, 22) != 0;
                    if (nonDefaultAcquisition && !discarded) { Loss(options, "将显式丢弃非默认 LAS GPS 时间、回波、扫描或分类标记、扫描角、用户数据及来源编号。"); discarded = true; }
                    yield return new PointRecord(id, I32(record, 0) * sx + ox, I32(record, 4) * sy + oy, I32(record, 8) * sz + oz, r, g, b, intensity, classification, attributes, 0, 0);
                    // Progress continues from 0.5 when the scan pass ran and from 0 otherwise. It
                    // stops short of the last record so the final report after the loop sends
                    // exactly 1.
                    if (progress != null && ((id + 1) & 4095) == 0 && (ulong)(id + 1) < count) progress((detectRange ? 0.5 : 0) + (detectRange ? 0.5 : 1) * (id + 1) / count);
                }
                token.ThrowIfCancellationRequested(); if (progress != null && count > 0) progress(1);
            }
        }
        /// <summary>
        /// The multi-byte readers decode little-endian, as LAS stores them, whatever the platform's
        /// byte order.
        /// </summary>
        static ushort U16(byte[] bytes, int offset) { return (ushort)(bytes[offset] | bytes[offset + 1] << 8); }
        static uint U32(byte[] bytes, int offset) { return (uint)bytes[offset] | ((uint)bytes[offset + 1] << 8) | ((uint)bytes[offset + 2] << 16) | ((uint)bytes[offset + 3] << 24); }
        static int I32(byte[] bytes, int offset) { return (int)U32(bytes, offset); }
        static double D64(byte[] bytes, int offset) { if (BitConverter.IsLittleEndian) return BitConverter.ToDouble(bytes, offset); var temp = new byte[8]; Array.Copy(bytes, offset, temp, 0, 8); Array.Reverse(temp); return BitConverter.ToDouble(temp, 0); }
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. A read of zero before the
        /// buffer is full means the record is truncated.
        /// </summary>
        static void ReadExact(Stream stream, byte[] bytes) { int read = 0; while (read < bytes.Length) { int n = stream.Read(bytes, read, bytes.Length - read); if (n == 0) throw new EndOfStreamException("LAS 点记录不完整。"); read += n; } }

        /// <summary>
        /// In byte mode, values above 255 throw. In full 16-bit mode the value is divided by 257
        /// and rounded, and the loss is reported once per field through the reported flag. For
        /// example 65535 gives 255, 32896 gives 128, and 100 gives 0.
        /// </summary>
        static byte Reduce(ushort value, ConversionLasRange range, string field, ConversionRequest options, ref bool reported) {
            if (range == ConversionLasRange.PreserveByteValues) { if (value > 255) throw new NotSupportedException(field + "值超过 255，无法按 8 位值原样保留；请在" + field + "范围中显式选择完整 16 位范围，并允许属性降精度。"); return (byte)value; }
            if (!reported) { Loss(options, field + "按所选完整 16 位范围统一映射为 round(值 / 257)；原 0..255 低值也会变化，不猜测厂商以 16 位字段存储 8 位值的惯例。"); reported = true; }
            return (byte)Math.Round(value / 257.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Throws when attribute reduction is not allowed. Otherwise it passes the message to the
        /// Warning callback, if one is set.
        /// </summary>
        static void Loss(ConversionRequest options, string warning) {
            if (!options.AllowAttributeReduction) throw new NotSupportedException(warning + " 须显式允许属性降精度或丢弃。");
            if (options.Warning != null) options.Warning(warning);
        }

        /// <summary>
        /// Delegates E57 reading entirely to ConversionE57Reader.
        /// </summary>
        static IEnumerable<PointRecord> ReadE57(string path, ConversionRequest options, CancellationToken token, Action<double> progress) {
            return ConversionE57Reader.Read(path, options, token, progress);
        }
    }
}
