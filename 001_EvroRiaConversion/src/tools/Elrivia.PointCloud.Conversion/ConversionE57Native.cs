using System;
using System.Collections.Generic;
using System.Threading;
using Elrivia.PointCloud.Core;

namespace Elrivia.PointCloud.Conversion
{
    internal static class ConversionE57Reader
    {
        internal struct NativePoint { internal double X, Y, Z, Intensity; internal byte R, G, B, ColorInvalid, IntensityInvalid, Invalid, Reserved1, Reserved2; }
        internal sealed class Native : IDisposable
        {
            internal ulong Count;
            internal Native(string libraryPath, string path, bool allowAttributeReduction) { throw new NotImplementedException(); } // TODO(e57)
            internal uint Read(NativePoint[] output, out uint warnings) { throw new NotImplementedException(); } // TODO(e57)
            public void Dispose() { }
        }
        internal static IEnumerable<PointRecord> Read(string path, ConversionRequest options, CancellationToken token, Action<double> progress) { throw new NotImplementedException(); } // TODO(e57)
        internal static void ReportWarnings(ConversionRequest options, uint bits) { throw new NotImplementedException(); } // TODO(e57)
    }

    internal sealed unsafe class E57RawPacker : IDisposable
    {
        internal struct Stats { internal int Consumed, Valid, Invalid; internal double MinX, MinY, MinZ, MaxX, MaxY, MaxZ; }
        internal static E57RawPacker TryCreate() { return null; } // TODO(e57)
        internal Stats Pack(ConversionE57Reader.NativePoint* points, int count, byte* output, int capacity, uint colourMask, int chunk) { throw new NotImplementedException(); } // TODO(e57)
        public void Dispose() { }
    }
}
