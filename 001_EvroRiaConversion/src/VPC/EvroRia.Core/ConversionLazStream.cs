using System;
using System.IO;
using System.Threading;

namespace Elrivia.PointCloud.Conversion
{
    internal sealed class ConversionLazStream : Stream
    {
        internal ConversionLazStream(string path, CancellationToken token) { throw new NotImplementedException(); } // TODO(inputs)
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotImplementedException(); } } // TODO(inputs)
        public override long Position { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } } // TODO(inputs)
        public override int Read(byte[] buffer, int offset, int count) { throw new NotImplementedException(); } // TODO(inputs)
        public override long Seek(long offset, SeekOrigin origin) { throw new NotImplementedException(); } // TODO(inputs)
        public override void Flush() { }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }
}
