using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;

namespace Elrivia.PointCloud.VpcFormat
{
    /// <summary>
    /// The AZ frame codec. A frame holds one node's raw VPC records (stride 11 or 14: three big-endian
    /// coordinates of 2 or 3 bytes, then five attribute bytes). Its body is a zlib stream (RFC 1950:
    /// 0x78 0x9C, DEFLATE, big-endian Adler-32 of the inflated bytes) of:
    /// codec 1, the records; codec 2, the records split into byte planes (<see cref="QuavotiaIo.TransformRecords"/>);
    /// codec 3, those planes delta-coded byte by byte; codec 5, the codec 3 planes of the records with each
    /// coordinate less its axis base in its packed width, the body led by the 15-byte
    /// <see cref="QuavotiaCoordinatePacking"/>, which the frame's Adler-32 covers ahead of the planes. Only codec 5 is written.
    /// </summary>
    internal sealed class QuavotiaNative : IDisposable
    {
        /// <summary>The codec is managed; <paramref name="nativePath"/> names no library.</summary>
        internal QuavotiaNative(string nativePath) { }

        /// <summary>A compressor handle: the reusable output stream of one writer.</summary>
        internal IntPtr CreateCompressor(int workers)
        {
            if (workers < 1) throw new ArgumentOutOfRangeException("workers");
            return GCHandle.ToIntPtr(GCHandle.Alloc(new MemoryStream()));
        }

        /// <summary>Encodes <paramref name="count"/> record bytes as one codec 5 frame; returns the frame length.</summary>
        internal int CompressCodec5(IntPtr codec, byte[] raw, int count, int stride, byte[] compressed, byte[] scratch)
        {
            var output = (MemoryStream)GCHandle.FromIntPtr(codec).Target;
            QuavotiaCoordinatePacking packing = QuavotiaCoordinatePacking.Measure(raw, count, stride);
            int bytes = Planes(raw, scratch, count, stride, packing.Base, packing.Width, false);
            Delta(scratch, bytes, false);
            output.SetLength(0);
            output.Write(packing.Bytes, 0, QuavotiaCoordinatePacking.Size);
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true)) deflate.Write(scratch, 0, bytes);
            uint adler = Adler(scratch, bytes, Adler(packing.Bytes, QuavotiaCoordinatePacking.Size));
            for (int shift = 24; shift >= 0; shift -= 8) output.WriteByte((byte)(adler >> shift));
            Buffer.BlockCopy(output.GetBuffer(), 0, compressed, 0, (int)output.Length);
            return (int)output.Length;
        }

        internal void FreeCompressor(IntPtr codec) { GCHandle.FromIntPtr(codec).Free(); }

        /// <summary>Codec 1: the frame inflates to the records.</summary>
        internal void DecompressInto(byte[] frame, int frameBytes, byte[] raw, int rawBytes)
        {
            Inflate(frame, 0, frameBytes, raw, rawBytes);
        }

        internal void DecompressCodec3(byte[] frame, int frameBytes, byte[] raw, int rawBytes, int stride, byte[] scratch)
        {
            Inflate(frame, 0, frameBytes, scratch, rawBytes);
            Delta(scratch, rawBytes, true);
            QuavotiaIo.TransformRecords(scratch, raw, rawBytes, stride, true, CancellationToken.None);
        }

        internal void DecompressCodec5(byte[] frame, int frameBytes, byte[] raw, int rawBytes, int stride, byte[] scratch)
        {
            if (frameBytes < QuavotiaCoordinatePacking.Size + 6) throw new InvalidDataException("QUAVOTIA codec 5 frame is truncated.");
            var packing = new QuavotiaCoordinatePacking(frame, stride, -1);
            int bytes = checked(rawBytes / stride * packing.Stride);
            Inflate(frame, QuavotiaCoordinatePacking.Size, frameBytes, scratch, bytes, Adler(frame, QuavotiaCoordinatePacking.Size));
            Delta(scratch, bytes, true);
            Planes(raw, scratch, rawBytes, stride, packing.Base, packing.Width, true);
        }

        public void Dispose() { }

        /// <summary>
        /// Moves records to byte planes (or back when <paramref name="decode"/>): per record, each coordinate
        /// less its axis base in <c>width</c> bytes (most significant first), then the five attribute bytes;
        /// plane <c>c</c> holds byte <c>c</c> of every record. Returns the plane bytes.
        /// </summary>
        internal static int Planes(byte[] records, byte[] planes, int bytes, int stride, int[] basis, int[] width, bool decode)
        {
            if ((stride != 11 && stride != 14) || bytes < 0 || bytes % stride != 0)
                throw new InvalidDataException("QUAVOTIA record stride or length is invalid.");
            int w = (stride - 5) / 3, n = bytes / stride, limit = (1 << (8 * w)) - 1;
            for (int i = 0, r = 0; i < n; i++, r += stride)
            {
                int c = i;
                for (int axis = 0; axis < 3; axis++)
                {
                    int p = r + axis * w, value = 0;
                    if (decode)
                    {
                        for (int k = 0; k < width[axis]; k++, c += n) value = value << 8 | planes[c];
                        value += basis[axis];
                        if (value > limit) throw new InvalidDataException("QUAVOTIA packed coordinate exceeds its record width.");
                        for (int k = w - 1; k >= 0; k--) records[p++] = (byte)(value >> (8 * k));
                    }
                    else
                    {
                        for (int k = 0; k < w; k++) value = value << 8 | records[p + k];
                        value -= basis[axis];
                        for (int k = width[axis] - 1; k >= 0; k--, c += n) planes[c] = (byte)(value >> (8 * k));
                    }
                }
                for (int k = r + 3 * w; k < r + stride; k++, c += n)
                    if (decode) records[k] = planes[c]; else planes[c] = records[k];
            }
            return n * (width[0] + width[1] + width[2] + 5);
        }

        static void Delta(byte[] bytes, int count, bool decode)
        {
            if (decode) for (int i = 1; i < count; i++) bytes[i] += bytes[i - 1];
            else for (int i = count - 1; i > 0; i--) bytes[i] -= bytes[i - 1];
        }

        static uint Adler(byte[] bytes, int count, uint adler = 1)
        {
            uint a = adler & 0xFFFF, b = adler >> 16;
            for (int i = 0; i < count;)
            {
                for (int end = Math.Min(count, i + 5552); i < end; i++) { a += bytes[i]; b += a; }
                a %= 65521;
                b %= 65521;
            }
            return b << 16 | a;
        }

        /// <summary>Inflates the zlib stream <c>frame[start..end)</c> to exactly <paramref name="count"/> bytes and checks its Adler-32, continued from <paramref name="adler"/>.</summary>
        static void Inflate(byte[] frame, int start, int end, byte[] target, int count, uint adler = 1)
        {
            if (end - start < 6 || frame[start] != 0x78 || frame[start + 1] != 0x9C)
                throw new InvalidDataException("QUAVOTIA frame header is invalid.");
            try
            {
                using (var deflate = new DeflateStream(new MemoryStream(frame, start + 2, end - start - 6), CompressionMode.Decompress))
                {
                    int done = 0, read;
                    while (done < count && (read = deflate.Read(target, done, count - done)) > 0) done += read;
                    if (done != count || deflate.ReadByte() != -1) throw new InvalidDataException("QUAVOTIA frame length differs from its node.");
                }
            }
            catch (IOException failure) { throw new InvalidDataException("QUAVOTIA frame is damaged.", failure); }
            adler = Adler(target, count, adler);
            for (int i = 0; i < 4; i++)
                if (frame[end - 4 + i] != (byte)(adler >> (24 - 8 * i))) throw new InvalidDataException("QUAVOTIA frame checksum mismatch.");
        }
    }

    internal static partial class QuavotiaIo
    {
        /// <summary>Codec 2's record transform: records to byte planes, or back when <paramref name="decode"/>.</summary>
        internal static void TransformRecords(byte[] source, byte[] destination, int bytes, int stride, bool decode, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            int w = (stride - 5) / 3;
            int[] whole = { w, w, w };
            if (decode) QuavotiaNative.Planes(destination, source, bytes, stride, new int[3], whole, true);
            else QuavotiaNative.Planes(source, destination, bytes, stride, new int[3], whole, false);
        }
    }

    /// <summary>
    /// How a codec 5 frame packs its node's coordinates: per axis a little-endian 32-bit base and a
    /// byte width (0 to the record's coordinate width), 15 bytes leading the frame.
    /// </summary>
    public sealed class QuavotiaCoordinatePacking
    {
        internal const int Size = 15;
        internal readonly byte[] Bytes = new byte[Size];
        internal readonly int[] Base = new int[3], Width = new int[3];
        internal readonly int Stride;
        readonly int index;

        internal QuavotiaCoordinatePacking(byte[] bytes, int stride, int index)
        {
            this.index = index;
            Buffer.BlockCopy(bytes, 0, Bytes, 0, Size);
            int w = (stride - 5) / 3;
            for (int axis = 0; axis < 3; axis++)
            {
                uint basis = BitConverter.ToUInt32(bytes, axis * 5);
                Width[axis] = bytes[axis * 5 + 4];
                if ((stride != 11 && stride != 14) || Width[axis] > w || basis >> (8 * w) != 0)
                    throw new InvalidDataException("QUAVOTIA node " + index + " coordinate packing is invalid.");
                Base[axis] = (int)basis;
                Stride += Width[axis];
            }
            Stride += 5;
        }

        /// <summary>Reads the packing leading the frame at <paramref name="offset"/>.</summary>
        internal static QuavotiaCoordinatePacking Read(Stream stream, long offset, int size, int stride, int index)
        {
            if (size < Size + 6) throw new InvalidDataException("QUAVOTIA node " + index + " frame is shorter than its coordinate packing.");
            stream.Position = offset;
            return new QuavotiaCoordinatePacking(QuavotiaIo.ReadExactly(stream, Size, CancellationToken.None), stride, index);
        }

        /// <summary>The tightest packing of the records: each axis's least value and the bytes its range needs.</summary>
        internal static QuavotiaCoordinatePacking Measure(byte[] raw, int bytes, int stride)
        {
            if ((stride != 11 && stride != 14) || bytes < stride || bytes % stride != 0)
                throw new ArgumentException("Invalid QUAVOTIA node byte count.");
            int w = (stride - 5) / 3;
            byte[] packing = new byte[Size];
            for (int axis = 0; axis < 3; axis++)
            {
                int low = int.MaxValue, high = 0;
                for (int p = axis * w; p < bytes; p += stride)
                {
                    int value = 0;
                    for (int k = 0; k < w; k++) value = value << 8 | raw[p + k];
                    low = Math.Min(low, value);
                    high = Math.Max(high, value);
                }
                int range = high - low, width = 0;
                while (range >> (8 * width) != 0) width++;
                Buffer.BlockCopy(BitConverter.GetBytes(low), 0, packing, axis * 5, 4);
                packing[axis * 5 + 4] = (byte)width;
            }
            return new QuavotiaCoordinatePacking(packing, stride, -1);
        }

        /// <summary>Checks that a frame this reader decoded completely still leads with this packing.</summary>
        internal void VerifyDecodedFrame(byte[] frame)
        {
            for (int i = 0; i < Size; i++)
                if (frame == null || frame.Length < Size || frame[i] != Bytes[i])
                    throw new InvalidDataException("QUAVOTIA node " + index + " coordinate packing differs from its decoded frame.");
        }
    }
}
