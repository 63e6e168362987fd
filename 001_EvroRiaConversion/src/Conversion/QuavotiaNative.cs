using System;

namespace Elrivia.PointCloud.VpcFormat
{
    internal sealed class QuavotiaNative : IDisposable
    {
        internal QuavotiaNative(string nativePath) { }
        internal IntPtr CreateCompressor(int workers) { throw new NotImplementedException(); } // TODO(az)
        internal int CompressCodec5(IntPtr codec, byte[] raw, int count, int stride, byte[] compressed, byte[] scratch) { throw new NotImplementedException(); } // TODO(az)
        internal void FreeCompressor(IntPtr codec) { }
        internal void DecompressInto(byte[] frame, int frameBytes, byte[] raw, int rawBytes) { throw new NotImplementedException(); } // TODO(az)
        internal void DecompressCodec3(byte[] frame, int frameBytes, byte[] raw, int rawBytes, int stride, byte[] scratch) { throw new NotImplementedException(); } // TODO(az)
        internal void DecompressCodec5(byte[] frame, int frameBytes, byte[] raw, int rawBytes, int stride, byte[] scratch) { throw new NotImplementedException(); } // TODO(az)
        public void Dispose() { }
    }

    internal static partial class QuavotiaIo
    {
        internal static void TransformRecords(byte[] source, byte[] destination, int bytes, int stride, bool decode, System.Threading.CancellationToken token) { throw new NotImplementedException(); } // TODO(az)
    }

    public sealed class QuavotiaCoordinatePacking
    {
        internal static QuavotiaCoordinatePacking Read(System.IO.Stream stream, long offset, int size, int stride, int index) { throw new NotImplementedException(); } // TODO(az)
        internal void VerifyDecodedFrame(byte[] frame) { throw new NotImplementedException(); } // TODO(az)
    }
}
