using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Elrivia.PointCloud.Conversion
{
    /// <summary>把 .laz 呈现为 LAS 读取器所需的 LAS 文件：文件头与 VLR 原样，点格式压缩位清除，点记录由 LASzip 解压。</summary>
    internal sealed class ConversionLazStream : Stream
    {
        private const string Library = "laszip_standin";
        private const int BlockPoints = 4096;
        [DllImport(Library)] private static extern IntPtr laz_open([MarshalAs(UnmanagedType.LPStr)] string path, out ulong pointOffset, out ulong count, out uint recordLength, StringBuilder message, int capacity);
        [DllImport(Library)] private static extern int laz_read(IntPtr reader, ulong first, uint points, byte[] buffer);
        [DllImport(Library)] private static extern void laz_close(IntPtr reader);

        private readonly FileStream file;
        private readonly CancellationToken token;
        private readonly long pointOffset, pointCount, length;
        private readonly int recordLength;
        private readonly byte[] block;
        private IntPtr reader;
        private long position, blockFirst, blockCount;

        internal ConversionLazStream(string path, CancellationToken token)
        {
            this.token = token;
            token.ThrowIfCancellationRequested();
            var message = new StringBuilder(512);
            ulong offset, points; uint record;
            reader = laz_open(path, out offset, out points, out record, message, message.Capacity);
            if (reader == IntPtr.Zero) throw new NotSupportedException("LAZ 无法解压：" + message);
            try
            {
                pointOffset = (long)offset; pointCount = (long)points; recordLength = (int)record;
                length = checked(pointOffset + pointCount * recordLength);
                block = new byte[checked(BlockPoints * recordLength)];
                file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch { laz_close(reader); reader = IntPtr.Zero; throw; }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return length; } }
        public override long Position { get { return position; } set { Seek(value, SeekOrigin.Begin); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            token.ThrowIfCancellationRequested();
            if (reader == IntPtr.Zero) throw new ObjectDisposedException("ConversionLazStream");
            if (count <= 0 || position >= length) return 0;
            int read;
            if (position < pointOffset)
            {
                file.Position = position;
                read = file.Read(buffer, offset, (int)Math.Min(count, pointOffset - position));
                if (read == 0) throw new EndOfStreamException("LAZ 文件头不完整。");
                if (position <= 104 && 104 < position + read) buffer[offset + 104 - position] &= 63;
            }
            else
            {
                long index = (position - pointOffset) / recordLength;
                if (index < blockFirst || index >= blockFirst + blockCount)
                {
                    blockFirst = index; blockCount = Math.Min(BlockPoints, pointCount - index);
                    if (laz_read(reader, (ulong)index, (uint)blockCount, block) != blockCount) { blockCount = 0; throw new InvalidDataException("LAZ 点记录解压不完整。"); }
                }
                long start = position - pointOffset - blockFirst * recordLength;
                read = (int)Math.Min(count, blockCount * recordLength - start);
                Buffer.BlockCopy(block, (int)start, buffer, offset, read);
            }
            position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : length + offset;
            if (target < 0) throw new IOException("LAZ 定位超出文件开头。");
            return position = target;
        }

        protected override void Dispose(bool disposing)
        {
            if (reader != IntPtr.Zero) { laz_close(reader); reader = IntPtr.Zero; }
            if (disposing && file != null) file.Dispose();
            base.Dispose(disposing);
        }

        public override void Flush() { }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }
}
