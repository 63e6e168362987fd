/*
 * Streams points out of E57 files through a native library loaded at run time and turns them into
 * PointRecords. Native loads the library with LoadLibrary on Windows or dlopen elsewhere, binds
 * the open, read and close entry points, opens the file and exposes its total point count. The
 * path-based Read wraps Native, and the block-based Read pulls 4096-point blocks through
 * E57BlockPrefetch, checks each block's count and flags, skips invalid points and reports warnings
 * and progress. E57RawPacker applies the same flag rules to a native block, but writes fixed
 * 29-byte records into a caller buffer and returns counts and bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Core;

namespace Elrivia.PointCloud.Conversion
{
    /// <summary>E57 input through the native E57 library at <c>ConversionRequest.E57NativeLibraryPath</c>.</summary>
    internal static class ConversionE57Reader
    {
        /// <summary>One point as the native library writes it (40 bytes): world XYZ with the scan pose applied, flags 0 or 1, reserved 0.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativePoint { internal double X, Y, Z, Intensity; internal byte R, G, B, ColorInvalid, IntensityInvalid, Invalid, Reserved1, Reserved2; }

        /// <summary>The native library loaded with the platform's loader; <see cref="Read"/> fills blocks until it returns 0.</summary>
        internal sealed unsafe class Native : IDisposable
        {
            /// <summary>
            /// The entry points use cdecl. Check treats a negative return as failure and reads a
            /// NUL-terminated UTF-8 message from the error buffer, whose size is passed alongside
            /// it.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int OpenCall(byte[] path, int allowReduction, out IntPtr handle, out ulong count, byte[] error, int size);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ReadCall(IntPtr handle, NativePoint* points, uint capacity, out uint warnings, byte[] error, int size);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void CloseCall(IntPtr handle);
            [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);
            [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr module, string name);
            [DllImport("kernel32")] static extern bool FreeLibrary(IntPtr module);
            [DllImport("libdl.so.2")] static extern IntPtr dlopen(string path, int flags);
            [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr module, string name);
            [DllImport("libdl.so.2")] static extern int dlclose(IntPtr module);
            [DllImport("libdl.so.2")] static extern IntPtr dlerror();
            /// <summary>
            /// Chooses the loader: kernel32 on Windows NT, libdl.so.2 on every other platform.
            /// </summary>
            static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            readonly IntPtr library, handle;
            readonly ReadCall read;
            readonly CloseCall close;
            /// <summary>
            /// The open and read calls share one error buffer, and Check decodes it only after a
            /// negative status.
            /// </summary>
            readonly byte[] error = new byte[1024];
            bool disposed;
            /// <summary>
            /// The total point count from the native open; the block reader treats it as the exact
            /// number of points to expect.
            /// </summary>
            internal readonly ulong Count;

            internal Native(string libraryPath, string path, bool allowAttributeReduction)
            {
                if (string.IsNullOrEmpty(libraryPath)) throw new FileNotFoundException("未设置 E57 读取库路径。");
                // On non-Windows platforms a failed load adds dlerror's reason to the message; on
                // Windows only the path is given.
                library = Windows ? LoadLibrary(libraryPath) : dlopen(libraryPath, 2);
                if (library == IntPtr.Zero)
                    throw new FileNotFoundException("无法加载 E57 读取库：" + libraryPath + (Windows ? "" : "（" + Marshal.PtrToStringAnsi(dlerror()) + "）"), libraryPath);
                try
                {
                    // All three entry points are bound before the file is opened, so a library
                    // missing any of them fails before a handle exists. Any exception unloads the
                    // library, because Dispose never runs on an object whose constructor threw.
                    var open = Bind<OpenCall>("e57_open"); read = Bind<ReadCall>("e57_read"); close = Bind<CloseCall>("e57_close");
                    // The path is passed as UTF-8 with an explicit NUL terminator, and the
                    // reduction flag as 1 or 0.
                    Check(open(Encoding.UTF8.GetBytes(path + "\0"), allowAttributeReduction ? 1 : 0, out handle, out Count, error, error.Length));
                }
                catch { Unload(); throw; }
            }

            T Bind<T>(string name) where T : class
            {
                IntPtr address = Windows ? GetProcAddress(library, name) : dlsym(library, name);
                if (address == IntPtr.Zero) throw new EntryPointNotFoundException("E57 读取库缺少入口 " + name + "。");
                return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
            }

            /// <summary>
            /// Turns a native status into a result or an exception. Zero or positive is returned
            /// unchanged, -2 becomes NotSupportedException, -3 IOException and any other negative
            /// InvalidDataException. Each carries the buffer text up to its first NUL, or all 1024
            /// bytes if there is none.
            /// </summary>
            int Check(int status)
            {
                if (status >= 0) return status;
                int end = Array.IndexOf(error, (byte)0);
                string message = Encoding.UTF8.GetString(error, 0, end < 0 ? error.Length : end);
                if (status == -2) throw new NotSupportedException(message);
                if (status == -3) throw new IOException(message);
                throw new InvalidDataException(message);
            }

            /// <summary>
            /// Pins the caller's array during the call and returns the number of points written,
            /// with 0 at end of stream; warnings receives the native warning bits for this call.
            /// </summary>
            internal uint Read(NativePoint[] output, out uint warnings)
            {
                fixed (NativePoint* points = output) return (uint)Check(read(handle, points, (uint)output.Length, out warnings, error, error.Length));
            }

            void Unload() { if (Windows) FreeLibrary(library); else dlclose(library); }

            /// <summary>
            /// The disposed flag turns a second call into a no-op, so the handle is closed and the
            /// library unloaded once. close runs before Unload because the delegate points into the
            /// library.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                close(handle);
                Unload();
            }
        }

        /// <summary>
        /// Because this is an iterator, nothing is loaded until the first MoveNext. The using block
        /// closes and unloads the library when enumeration ends, throws or is abandoned through
        /// Dispose.
        /// </summary>
        internal static IEnumerable<PointRecord> Read(string path, ConversionRequest options, CancellationToken token, Action<double> progress)
        {
            using (var decoder = new Native(options.E57NativeLibraryPath, Path.GetFullPath(path), options.AllowAttributeReduction))
                foreach (PointRecord point in Read(decoder.Read, decoder.Count, options, token, progress)) yield return point;
        }

        /// <summary>The valid points of a native block stream read ahead by <see cref="E57BlockPrefetch"/>; invalid points are skipped and counted.</summary>
        internal static IEnumerable<PointRecord> Read(E57BlockPrefetch.ReadBlock source, ulong total, ConversionRequest options, CancellationToken token, Action<double> progress)
        {
            // Four 4096-point buffers are handed to the prefetcher as its block storage.
            var buffers = new NativePoint[4][];
            for (int i = 0; i < buffers.Length; i++) buffers[i] = new NativePoint[4096];
            ulong read = 0; long id = 0, invalid = 0; uint reported = 0;
            using (var blocks = new E57BlockPrefetch(source, total, buffers, token))
                for (;;)
                {
                    uint count = blocks.Read(out NativePoint[] block, out uint warnings);
                    // Each warning bit is reported once, because reported collects the bits
                    // already seen. If the first block carries 1 and a later one 3, only bit 2
                    // gives a new message.
                    ReportWarnings(options, warnings & ~reported);
                    reported |= warnings;
                    // read never exceeds total, so total - read cannot underflow. A count larger
                    // than the buffer, or than the points still owed, means the native count and
                    // the stream disagree.
                    if (count > block.Length || count > total - read) throw new InvalidDataException("E57 点数不一致。");
                    // A zero count ends the stream and is accepted only once exactly total points
                    // have arrived.
                    if (count == 0) { if (read == total) break; throw new InvalidDataException("E57 点流提前结束。"); }
                    read += count;
                    for (int i = 0; i < count; i++)
                    {
                        NativePoint p = block[i];
                        // Flags must be 0 or 1 and the reserved bytes 0; anything else aborts the
                        // whole read.
                        if (p.ColorInvalid > 1 || p.IntensityInvalid > 1 || p.Invalid > 1 || p.Reserved1 != 0 || p.Reserved2 != 0)
                            throw new InvalidDataException("E57 原生桥返回的点标记无效。");
                        if (p.Invalid != 0) { invalid++; continue; }
                        var attributes = (p.ColorInvalid == 0 ? PointAttributes.Color : PointAttributes.None) | (p.IntensityInvalid == 0 ? PointAttributes.Intensity : PointAttributes.None);
                        // Ids count only emitted points, so they stay dense after skipped ones. An
                        // invalid intensity becomes 0, the colour bytes pass through unchanged,
                        // and the attribute bits tell which values hold.
                        yield return new PointRecord(id++, p.X, p.Y, p.Z, p.R, p.G, p.B, p.IntensityInvalid == 0 ? p.Intensity : 0, 0, attributes, 0, 0);
                    }
                    // Progress stays below 1 inside the loop; for example, 8192 of 10000 points
                    // read gives 0.8192. The final 1 follows the invalid-point warning.
                    if (progress != null) progress(Math.Min(0.999999999, (double)read / total));
                }
            if (invalid != 0 && options.Warning != null) options.Warning("E57 已按标准坐标无效标记跳过 " + invalid + " 个无效点；有效的局部原点保留。");
            if (progress != null) progress(1);
        }

        /// <summary>The native library's warning bits: 1 intensity and 2 colour mapped from the file's declared range, 4 other per-point fields dropped.</summary>
        internal static void ReportWarnings(ConversionRequest options, uint bits)
        {
            // A null Warning callback silences everything, and each set bit gives one message; for
            // example, bits 3 give both the intensity and the colour message.
            if (options.Warning == null) return;
            if ((bits & 1) != 0) options.Warning("E57 强度已按文件声明的强度范围映射为 round((I − 最小值) / (最大值 − 最小值) × 255) 的 8 位整数，存在量化误差。");
            if ((bits & 2) != 0) options.Warning("E57 颜色已按文件声明的颜色范围映射为 8 位 RGB，存在量化误差。");
            if ((bits & 4) != 0) options.Warning("E57 时间戳、回波序号等其他逐点字段已按设置丢弃，不写入 VPC。");
        }
    }

    /// <summary>
    /// This product's packer for the E57 raw spool: writes the 29-byte records (XYZ doubles, RGB, intensity, 0) exactly as the
    /// managed loop in <c>ConversionE57RawSource.Spool</c> does, and stops before any point that loop must handle itself (a bad
    /// marker, a non-finite value, an intensity it refuses, a colour/intensity state not yet in <c>colourMask</c>) or once
    /// <c>chunk</c> points are written, so that the loop reports progress and warnings at the same points.
    /// </summary>
    internal sealed unsafe class E57RawPacker : IDisposable
    {
        /// <summary>
        /// Consumed counts every point examined, invalid ones included, and Valid counts written
        /// records. The bounds start at the infinities and keep those values when nothing is
        /// written.
        /// </summary>
        internal struct Stats { internal int Consumed, Valid, Invalid; internal double MinX, MinY, MinZ, MaxX, MaxY, MaxZ; }

        /// <summary>
        /// The packer holds no state, so creation cannot fail here and Dispose has nothing to
        /// release.
        /// </summary>
        internal static E57RawPacker TryCreate() { return new E57RawPacker(); }

        internal Stats Pack(ConversionE57Reader.NativePoint* points, int count, byte* output, int capacity, uint colourMask, int chunk)
        {
            var stats = new Stats { MinX = double.PositiveInfinity, MinY = double.PositiveInfinity, MinZ = double.PositiveInfinity,
                MaxX = double.NegativeInfinity, MaxY = double.NegativeInfinity, MaxZ = double.NegativeInfinity };
            // At most chunk records are written, and no more than fit in capacity; for example,
            // 1000 bytes allow 34 records. On break the increment does not run, so Consumed
            // indexes the point that stopped packing; on continue it moves past the invalid point.
            for (int limit = Math.Min(chunk, capacity / 29); stats.Consumed < count && stats.Valid < limit; stats.Consumed++)
            {
                ConversionE57Reader.NativePoint p = points[stats.Consumed];
                if (p.ColorInvalid > 1 || p.IntensityInvalid > 1 || p.Invalid > 1 || p.Reserved1 != 0 || p.Reserved2 != 0) break;
                if (p.Invalid != 0) { stats.Invalid++; continue; }
                // colourMask has one bit per combination of the two invalid flags, at index
                // ColorInvalid | IntensityInvalid << 1. A valid colour with an invalid intensity
                // gives index 2, so bit 4 must be set. A valid intensity must also be a whole
                // number from 0 to 255.
                if ((colourMask & 1u << (p.ColorInvalid | p.IntensityInvalid << 1)) == 0 || !Finite(p.X) || !Finite(p.Y) || !Finite(p.Z) || !Finite(p.Intensity)
                    || p.IntensityInvalid == 0 && (p.Intensity < 0 || p.Intensity > 255 || p.Intensity != Math.Truncate(p.Intensity))) break;
                // Record layout: X, Y and Z doubles at 0, 8 and 16, R, G and B at 24 to 26,
                // intensity at 27, and a zero byte at 28.
                byte* record = output + stats.Valid++ * 29;
                *(double*)record = p.X; *(double*)(record + 8) = p.Y; *(double*)(record + 16) = p.Z;
                // A point without colour gets 200 in each channel, and one without intensity gets
                // 0.
                record[24] = p.ColorInvalid == 0 ? p.R : (byte)200;
                record[25] = p.ColorInvalid == 0 ? p.G : (byte)200;
                record[26] = p.ColorInvalid == 0 ? p.B : (byte)200;
                record[27] = p.IntensityInvalid == 0 ? (byte)p.Intensity : (byte)0;
                record[28] = 0;
                stats.MinX = Math.Min(stats.MinX, p.X); stats.MaxX = Math.Max(stats.MaxX, p.X);
                stats.MinY = Math.Min(stats.MinY, p.Y); stats.MaxY = Math.Max(stats.MaxY, p.Y);
                stats.MinZ = Math.Min(stats.MinZ, p.Z); stats.MaxZ = Math.Max(stats.MaxZ, p.Z);
            }
            return stats;
        }

        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        public void Dispose() { }
    }
}
