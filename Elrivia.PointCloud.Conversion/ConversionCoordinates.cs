/*
 * Converts input coordinates into metre-based output coordinates for point cloud conversion, and
 * streams E57 points straight into fixed-size binary records when no conversion is requested.
 * ConversionCoordinates wraps a projection transform. Open returns null when no source EPSG is
 * set, the constructor rejects CRS combinations it cannot express in metres, and Apply converts
 * one point at a time. ConversionE57RawSource is the fast path: CanUse checks that the request
 * needs no transform, scaling or filtering, and Spool then reads each file through a native
 * decoder and block prefetcher and widens caller-supplied bounds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Elrivia.PointCloud.Core;

namespace Elrivia.PointCloud.Conversion
{
    /// <summary>
    /// Owns the transform and must be disposed; when no reprojection is requested, callers get null
    /// from Open instead of an instance.
    /// </summary>
    internal sealed class ConversionCoordinates : IDisposable
    {
        readonly ConversionRequest options;
        readonly ProjGeoreferenceTransform transform;
        /// <summary>
        /// Set after the first successful Apply, so the accuracy and operation warning appears once
        /// per instance.
        /// </summary>
        bool operationReported;

        internal static ConversionCoordinates Open(ConversionRequest request)
        {
            // A source EPSG of 0 means no reprojection, so every caller must handle a null result.
            return request.SourceEpsg == 0 ? null : new ConversionCoordinates(request);
        }

        ConversionCoordinates(ConversionRequest request)
        {
            options = request;
            try
            {
                transform = new ProjGeoreferenceTransform(request.ProjDataDirectory, request.SourceEpsg, request.TargetEpsg);
            }
            catch (Exception ex)
            {
                // Any construction failure, whatever its type, becomes an
                // InvalidOperationException that keeps the original as its inner exception.
                throw new InvalidOperationException("无法初始化坐标转换，请检查EPSG及依赖数据：" + ex.Message, ex);
            }
            // If any check below throws, the catch disposes the transform before rethrowing,
            // because a failed constructor leaves no object for the caller to Dispose.
            try
            {
                // Output must be metres, so a geographic target is refused, while projected and
                // geocentric targets pass this check.
                if (transform.Target.Kind == ProjCrsKind.Geographic) throw new NotSupportedException(
                    "VPC输出统一为米，目标不能是经纬度坐标系；请选择投影坐标系或EPSG:4978地心XYZ。");
                if (transform.Source.Kind == ProjCrsKind.Geographic)
                {
                    // Geographic input must be in degrees: each horizontal AxisToSi must equal
                    // π/180 (about 0.0174533) within 1e-14, so radian axes (1.0) or grad axes fail
                    // here.
                    if (Math.Abs(transform.Source.AxisToSi[0] - Math.PI / 180.0) > 1e-14 || Math.Abs(transform.Source.AxisToSi[1] - Math.PI / 180.0) > 1e-14)
                        throw new NotSupportedException("当前经纬度输入仅支持以度为单位的坐标系，不自动猜测弧度或百分度。");
                }
                // Swapping the first two axes only applies to east/north or longitude/latitude
                // pairs, so geocentric XYZ must keep its order.
                if (transform.Source.Kind == ProjCrsKind.Geocentric && request.CoordinateOrder != ConversionCoordinateOrder.EastNorthOrLongitudeLatitude)
                    throw new NotSupportedException("地心坐标必须使用标准XYZ顺序，不能交换前两轴。");
                // Apply looks up the undulation from longitude/latitude, so only the WGS84
                // geographic sources 4326 and 4979 are accepted.
                if (request.ApplyEgm96OrthometricHeight && request.SourceEpsg != 4326 && request.SourceEpsg != 4979)
                    throw new NotSupportedException("EGM96正高转椭球高当前仅接受明确的WGS84经纬度源EPSG:4326或4979，不能直接改地心Z或猜测其他高程基准。");
                // Apply divides by the source factors and multiplies by the target factors, so
                // each of the six must be finite and greater than zero.
                for (int axis = 0; axis < 3; axis++)
                    if (!Positive(transform.Source.AxisToSi[axis]) || !Positive(transform.Target.AxisToSi[axis]))
                        throw new NotSupportedException("坐标系的轴单位无法可靠换算为米。");
                Warn("坐标转换：EPSG:" + request.SourceEpsg + " → EPSG:" + request.TargetEpsg +
                    "；输出投影东/北/高程或标准地心XYZ，统一为米。普通VPC17不内嵌CRS元数据或原厂地理文件头。");
                if (transform.Source.AxisCount == 2)
                    Warn("源EPSG定义为二维坐标系，不定义第三列的高程基准；第三列按用户明确提供的椭球高处理，只有勾选EGM96时才按EGM96正高H处理。");
                if (request.ApplyEgm96OrthometricHeight)
                    Warn("EGM96正高H转椭球高h：先按WGS84经纬度查询15角分格网N，再按h=H+N转换坐标。模型插值精度与VPC编码误差不同。");
            }
            catch { transform.Dispose(); throw; }
        }

        /// <summary>
        /// Formats read as metre Cartesian data (metresInput true) cannot be paired with a
        /// geographic source CRS.
        /// </summary>
        internal void ValidateInput(bool metresInput)
        {
            if (metresInput && transform.Source.Kind == ProjCrsKind.Geographic)
                throw new NotSupportedException("E57、RCS、RCP使用标准米制笛卡尔坐标，不能将它声明成经纬度输入。");
        }

        /// <summary>
        /// Takes each point to target metres in this order: multiplier, axis swap, geographic
        /// checks or conversion to source units, transform, then back to metres. For example, a
        /// projected source in feet (AxisToSi 0.3048) with input x = 3.048 and scale 1 reaches
        /// Transform as x = 10 source units.
        /// </summary>
        internal void Apply(double sourceX, double sourceY, double sourceZ, double scale,
            out double x, out double y, out double z)
        {
            bool sourceGeographic = transform.Source.Kind == ProjCrsKind.Geographic;
            // Geographic horizontal values are degrees and skip the multiplier; only the height
            // column is scaled.
            x = sourceGeographic ? sourceX : Scale(sourceX, scale);
            y = sourceGeographic ? sourceY : Scale(sourceY, scale);
            z = Scale(sourceZ, scale);
            // The swap comes after scaling, so the multiplier applies to the original columns; for
            // geographic input it turns latitude,longitude into longitude,latitude before the
            // range check.
            if (options.CoordinateOrder == ConversionCoordinateOrder.NorthEastOrLatitudeLongitude)
            {
                double swap = x; x = y; y = swap;
            }
            if (sourceGeographic)
            {
                // The check treats x as longitude and y as latitude; NaN or a latitude such as 95
                // stops the whole conversion.
                if (!Finite(x) || x < -180 || x > 180 || !Finite(y) || y < -90 || y > 90)
                    throw new InvalidDataException("经纬度越界：请确认源EPSG、输入轴顺序和角度单位（度）。");
                // Adds the EGM96 undulation N to the orthometric height H, giving ellipsoidal
                // height h = H + N before any unit conversion.
                if (options.ApplyEgm96OrthometricHeight) z += transform.Egm96Undulation(x, y);
            }
            else { x /= transform.Source.AxisToSi[0]; y /= transform.Source.AxisToSi[1]; }
            // Projected and geocentric x and y were turned from metres into source units just
            // above; the height is always divided by its source factor, geographic input included.
            z /= transform.Source.AxisToSi[2];
            // Transform errors are rewrapped as InvalidDataException, so the caller handles them
            // like bad input data.
            try { transform.Transform(ref x, ref y, ref z); }
            catch (Exception ex) { throw new InvalidDataException("坐标转换失败，请检查EPSG、输入轴序及坐标系适用范围：" + ex.Message, ex); }
            // Multiplying by the target factors turns the transform output back into metres.
            x *= transform.Target.AxisToSi[0];
            y *= transform.Target.AxisToSi[1];
            z *= transform.Target.AxisToSi[2];
            // A NaN or infinite result aborts the conversion instead of writing a point.
            if (!Finite(x) || !Finite(y) || !Finite(z))
                throw new InvalidDataException("坐标转换结果不是有限数，未生成文件。");
            if (!operationReported) { operationReported = true;
                Warn("坐标转换精度由所用操作、坐标和高程基准决定；VPC最大单轴0.112毫米仅是文件编码误差，不代表转换或测量精度。操作：" + transform.OperationName); }
        }

        /// <summary>
        /// Without a Warning handler, messages are dropped.
        /// </summary>
        void Warn(string message) { if (options.Warning != null) options.Warning(message); }
        static double Scale(double value, double scale)
        {
            double scaled = value * scale;
            // Throws when multiplying overflows to infinity, yields NaN, or underflows a nonzero
            // value to zero. For example, 1e-300 × 1e-30 gives 0 and is rejected, while an input
            // of 0 is allowed.
            if (!Finite(scaled) || (value != 0 && scaled == 0))
                throw new InvalidDataException("单位或倍率换算造成坐标溢出或下溢。");
            return scaled;
        }

        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Used for AxisToSi factors: zero, negative, NaN and infinity all fail.
        /// </summary>
        static bool Positive(double value) { return value > 0 && Finite(value); }
        public void Dispose() { transform.Dispose(); }
    }

    /// <summary>
    /// Fast E57 path that writes decoded points straight to a stream, with no reprojection, scaling
    /// or filtering.
    /// </summary>
    internal sealed class ConversionE57RawSource
    {
        readonly string[] paths;
        readonly ConversionRequest options;
        /// <summary>
        /// Receives the file path, the points written for that file, and an overall fraction
        /// weighted by file size.
        /// </summary>
        readonly Action<string, long, double> progress;

        internal ConversionE57RawSource(string[] inputPaths, ConversionRequest request,
            Action<string, long, double> readProgress)
        {
            paths = inputPaths; options = request; progress = readProgress;
        }

        /// <summary>
        /// True only when every option that would alter points has its neutral value and every path
        /// ends in .e57 (case-insensitive); an empty array returns false.
        /// </summary>
        internal static bool CanUse(string[] paths, ConversionRequest options)
        {
            if (options.SourceEpsg != 0 || options.TargetEpsg != 0 || options.ApplyEgm96OrthometricHeight
                || options.Multiplier != 1 || options.SpacingMetres != 0 || options.NoiseRadiusMetres != 0)
                return false;
            foreach (string path in paths)
                if (!string.Equals(Path.GetExtension(path), ".e57", StringComparison.OrdinalIgnoreCase))
                    return false;
            return paths.Length > 0;
        }

        /// <summary>
        /// Writes each valid point as 29 bytes (x, y and z as native-order doubles, then R, G, B,
        /// intensity and a zero byte) and returns the total count. minimum and maximum need three
        /// entries and are widened in place, so the caller's starting values take part.
        /// </summary>
        internal unsafe long Spool(Stream destination, double[] minimum, double[] maximum, CancellationToken token)
        {
            if (!CanUse(paths, options)) throw new InvalidOperationException("E57 raw spool settings are unsupported.");
            // OutputCapacity is a power of two, so fileWritten & (OutputCapacity - 1) equals
            // fileWritten modulo 4096 and triggers progress every 4096 points.
            const int BytesPerPoint = 29, OutputCapacity = 4096, QueueCapacity = 4;
            // QueueCapacity reusable point arrays are handed to the prefetcher, which fills them
            // from decoder.Read.
            var prefetch = new ConversionE57Reader.NativePoint[QueueCapacity][];
            for (int i = 0; i < prefetch.Length; i++) prefetch[i] = new ConversionE57Reader.NativePoint[OutputCapacity];
            var output = new byte[OutputCapacity * BytesPerPoint];
            double totalBytes = 0, completedBytes = 0;
            // Each file counts as at least one byte, so empty files still advance progress and
            // totalBytes cannot be zero for a non-empty path list.
            foreach (string path in paths) totalBytes += Math.Max(1, new FileInfo(path).Length);
            token.ThrowIfCancellationRequested();
            long total = 0;
            // TryCreate may return null; then every point goes through the managed loop below.
            var packer = E57RawPacker.TryCreate();
            {
                // Holds the spool's exception so that, if disposing the packer also fails, both
                // are raised together in an AggregateException; if only disposal fails, its own
                // exception propagates.
                Exception primary = null;
                try {
            foreach (string path in paths)
            {
                token.ThrowIfCancellationRequested();
                if (options.Warning != null) options.Warning(Path.GetFileName(path)
                    + "：E57 站位姿态应用到世界坐标一次；输出普通 VPC 点云，不转存站名、扫描分组或原始网格组织。");
                double fileBytes = Math.Max(1, new FileInfo(path).Length), fileFraction = 0;
                // warningMask keeps the decoder warning bits already reported for this file, so
                // each bit is passed on once.
                long fileWritten = 0, invalid = 0; uint warningMask = 0; ulong read = 0;
                // colourState is indexed by missing colour (bit 0) plus missing intensity (bit 1);
                // each of the four combinations triggers one warning per file.
                var colourState = new bool[4];
                if (progress != null) progress(path, 0, completedBytes / totalBytes);
                token.ThrowIfCancellationRequested();
                using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var decoder = new ConversionE57Reader.Native(options.E57NativeLibraryPath, Path.GetFullPath(path), options.AllowAttributeReduction))
                using (var blocks = new E57BlockPrefetch(decoder.Read, decoder.Count, prefetch, token)) { for (;;)
                {
                    token.ThrowIfCancellationRequested();
                    uint count = blocks.Read(out ConversionE57Reader.NativePoint[] block, out uint warningBits);
                    token.ThrowIfCancellationRequested();
                    ConversionE57Reader.ReportWarnings(options, warningBits & ~warningMask);
                    warningMask |= warningBits;
                    // A count larger than the block array, or one that runs past the decoder's
                    // stated total, means the stream contradicts itself.
                    if (count > block.Length || count > decoder.Count - read) throw new InvalidDataException("E57 点数不一致。");
                    // An empty block ends the file only once exactly decoder.Count points have
                    // been read.
                    if (count == 0) { if (read == decoder.Count) break; throw new InvalidDataException("E57 点流提前结束。"); }
                    read += count;
                    // offset restarts for each block, and the packed block is written to
                    // destination in one call after the loop.
                    int offset = 0;
                    fixed (byte* bytes = output) fixed (ConversionE57Reader.NativePoint* native = block)
                    for (int index = 0; index < count; ) {
                        token.ThrowIfCancellationRequested();
                        if (packer != null) {
                            // colourMask passes the colourState flags already set to the packer as
                            // bits.
                            uint colourMask = 0; for (int bit = 0; bit < colourState.Length; bit++) if (colourState[bit]) colourMask |= 1u << bit;
                            // chunk is the distance from fileWritten to the next multiple of 4096,
                            // passed to the packer with the remaining count.
                            int chunk = Math.Min((int)count - index, OutputCapacity - (int)(fileWritten & (OutputCapacity - 1)));
                            E57RawPacker.Stats stats = packer.Pack(native + index, (int)count - index,
                                bytes + offset, output.Length - offset, colourMask, chunk);
                            token.ThrowIfCancellationRequested();
                            // A Consumed of zero means the packer took nothing, so the current
                            // point falls through to the managed path below.
                            if (stats.Consumed != 0) {
                                offset = checked(offset + stats.Valid * BytesPerPoint);
                                invalid = checked(invalid + stats.Invalid); fileWritten = checked(fileWritten + stats.Valid);
                                // A batch with no valid points leaves the bounds unchanged.
                                index += stats.Consumed; if (stats.Valid == 0) continue;
                                minimum[0] = Math.Min(minimum[0], stats.MinX); maximum[0] = Math.Max(maximum[0], stats.MaxX);
                                minimum[1] = Math.Min(minimum[1], stats.MinY); maximum[1] = Math.Max(maximum[1], stats.MaxY);
                                minimum[2] = Math.Min(minimum[2], stats.MinZ); maximum[2] = Math.Max(maximum[2], stats.MaxZ);
                                if (progress != null && (fileWritten & (OutputCapacity - 1)) == 0)
                                    progress(path, fileWritten, (completedBytes + fileBytes * fileFraction) / totalBytes);
                                continue;
                            }
                        }
                        // Flag bytes must be 0 or 1 and reserved fields must be zero; anything
                        // else means the native bridge returned a malformed record.
                        ConversionE57Reader.NativePoint sample = native[index++]; if (sample.ColorInvalid > 1 || sample.IntensityInvalid > 1
                            || sample.Invalid > 1 || sample.Reserved1 != 0 || sample.Reserved2 != 0) throw new InvalidDataException("E57 原生桥返回的点标记无效。");
                        // Invalid points are counted for the end-of-file warning and are not
                        // written.
                        if (sample.Invalid != 0) { invalid++; continue; }
                        double x = sample.X, y = sample.Y, z = sample.Z, intensity = sample.Intensity;
                        Geometry.RequireFinite(x, "x"); Geometry.RequireFinite(y, "y"); Geometry.RequireFinite(z, "z");
                        Geometry.RequireFinite(intensity, "intensity");
                        int state = sample.ColorInvalid | (sample.IntensityInvalid << 1);
                        if (!colourState[state]) { colourState[state] = true;
                            if (options.Warning != null) options.Warning(Path.GetFileName(path) + "：源文件部分点缺少 "
                                + (sample.ColorInvalid != 0 ? "颜色、" : "") + (sample.IntensityInvalid != 0 ? "强度、" : "") + "分类，缺失颜色补 RGB=200，缺失强度或分类补0；已有属性保留。"); }
                        if (sample.IntensityInvalid == 0) {
                            // Public conversion has no source-to-target intensity contract, and VPC17's
                            // legacy block codec stores one unsigned byte.
                            // Do not guess a range by rescaling or domain awareness.
                            if (intensity < 0 || intensity > 255 || intensity != Math.Truncate(intensity))
                                throw new NotSupportedException("源强度不是0～255整数，VPC普通格式无法原值保留。请使用明确的强度映射；本次未自动截断或猜测范围。文件：" + path); }
                        *(double*)(bytes + offset) = x;
                        *(double*)(bytes + offset + 8) = y;
                        *(double*)(bytes + offset + 16) = z;
                        // Missing colour becomes grey 200,200,200 and missing intensity becomes 0;
                        // byte 28 is always 0.
                        bytes[offset + 24] = sample.ColorInvalid == 0 ? sample.R : (byte)200;
                        bytes[offset + 25] = sample.ColorInvalid == 0 ? sample.G : (byte)200;
                        bytes[offset + 26] = sample.ColorInvalid == 0 ? sample.B : (byte)200;
                        bytes[offset + 27] = sample.IntensityInvalid == 0 ? (byte)intensity : (byte)0;
                        bytes[offset + 28] = 0; offset += BytesPerPoint;
                        minimum[0] = Math.Min(minimum[0], x); maximum[0] = Math.Max(maximum[0], x);
                        minimum[1] = Math.Min(minimum[1], y); maximum[1] = Math.Max(maximum[1], y);
                        minimum[2] = Math.Min(minimum[2], z); maximum[2] = Math.Max(maximum[2], z);
                        fileWritten = checked(fileWritten + 1);
                        if (progress != null && (fileWritten & (OutputCapacity - 1)) == 0)
                            progress(path, fileWritten, (completedBytes + fileBytes * fileFraction) / totalBytes);
                    }
                    if (offset != 0) destination.Write(output, 0, offset);
                    // Capped just below 1, so a file only shows as finished when its full byte
                    // weight is added afterwards. For example, after 2048 of 4096 points of a
                    // 1000-byte first file with 3000 total bytes, progress is 500/3000 ≈ 0.167.
                    if (decoder.Count > 0) fileFraction = Math.Min(0.999999999, (double)read / decoder.Count);
                    if (progress != null) progress(path, fileWritten, (completedBytes + fileBytes * fileFraction) / totalBytes);
                }
                // Reports the skipped invalid points once per file, after the whole file has been
                // read.
                if (invalid != 0 && options.Warning != null) options.Warning("E57 已按标准坐标无效标记跳过 " + invalid + " 个无效点；有效的局部原点保留。");
                token.ThrowIfCancellationRequested();
                }
                // The checked addition throws on overflow instead of wrapping the total.
                checked{total += fileWritten;} completedBytes += fileBytes;
                if (progress != null) progress(path, fileWritten, completedBytes / totalBytes);
            }
            token.ThrowIfCancellationRequested();
            return total;
                } catch (Exception ex) { primary = ex; throw; }
                finally { if (packer != null) { try { packer.Dispose(); } catch (Exception ex) { if (primary != null) throw new AggregateException("E57 raw spool and helper cleanup failed.", primary, ex); throw; } } }
            }
        }
    }
}
