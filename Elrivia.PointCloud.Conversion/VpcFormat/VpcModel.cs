using System;
using System.Collections.Generic;
using System.IO;

namespace Elrivia.PointCloud.VpcFormat
{
    /// <summary>One tree node of a VPC 17 file; readers widen its maximum in place.</summary>
    public sealed class VpcPagedNode
    {
        public readonly int Index, Flags, Stride, ValidCount, StoredCount, Depth;
        public readonly long Offset;
        public readonly double MinX, MinY, MinZ;
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }
        public double MaxZ { get; private set; }
        public int LeftIndexValue = -1, RightIndexValue = -1;

        public VpcPagedNode(int index, int flags, int stride, int validCount, int storedCount, long offset, double[] minimum, double[] maximum, int depth)
        {
            Index = index; Flags = flags; Stride = stride; ValidCount = validCount; StoredCount = storedCount; Offset = offset; Depth = depth;
            MinX = minimum[0]; MinY = minimum[1]; MinZ = minimum[2]; MaxX = maximum[0]; MaxY = maximum[1]; MaxZ = maximum[2];
        }

        public void ExpandMaximum(double x, double y, double z) { MaxX = Math.Max(MaxX, x); MaxY = Math.Max(MaxY, y); MaxZ = Math.Max(MaxZ, z); }
    }

    public struct VpcPoint
    {
        public readonly double X, Y, Z;
        public readonly byte Red, Green, Blue, Attribute3, Attribute4;
        public VpcPoint(double x, double y, double z, byte red, byte green, byte blue, byte attribute3, byte attribute4)
        { X = x; Y = y; Z = z; Red = red; Green = green; Blue = blue; Attribute3 = attribute3; Attribute4 = attribute4; }
    }

    public sealed class VpcPointPage
    {
        public readonly int NodeIndex, FirstLocalIndex;
        public readonly VpcPoint[] Points;
        public VpcPointPage(int nodeIndex, int firstLocalIndex, VpcPoint[] points) { NodeIndex = nodeIndex; FirstLocalIndex = firstLocalIndex; Points = points; }
    }

    public sealed class VpcHeader
    {
        public readonly int Version;
        public readonly long PointCount;
        public readonly double[] Minimum, Maximum, Origin;
        public VpcHeader(int version, long pointCount, double[] minimum, double[] maximum, double[] origin) { Version = version; PointCount = pointCount; Minimum = minimum; Maximum = maximum; Origin = origin; }
    }

    public sealed class Vpc17WriteResult
    {
        public long PointCount;
        public int NodeCount;
        public double MaximumAxisErrorMetres;
        public long HeaderSpacing;
    }

    /// <summary>The exact layout <see cref="Vpc17StreamWriter"/> writes: its header, its node order and its packed payload.</summary>
    internal static class Vpc17WrittenFile
    {
        internal static bool MatchesHeader(byte[] h)
        {
            if (h == null || h.Length != 124 || BitConverter.ToInt32(h, 0) != 1 || BitConverter.ToInt32(h, 4) != 17) return false;
            for (int i = 68; i < 92; i++) if (h[i] != 0) return false;
            if (BitConverter.ToDouble(h, 100) != 1.0 || BitConverter.ToInt64(h, 108) != 0L || BitConverter.ToInt64(h, 116) != 0L) return false;
            double[] min = new double[3], max = new double[3];
            for (int a = 0; a < 3; a++)
            {
                min[a] = BitConverter.ToDouble(h, 20 + a * 8); max[a] = BitConverter.ToDouble(h, 44 + a * 8);
                if (double.IsNaN(min[a]) || double.IsInfinity(min[a]) || double.IsNaN(max[a]) || double.IsInfinity(max[a]) || !(min[a] < max[a])) return false;
            }
            try { return Vpc17StreamWriter.BuildSpacing(min, max) == BitConverter.ToInt64(h, 92); }
            catch (NotSupportedException) { return false; }
        }

        internal static VpcPagedNode[] ValidateMetadata(byte[] header, byte[] tree, long length)
        {
            if (!MatchesHeader(header)) throw Invalid("header");
            int count = BitConverter.ToInt32(header, 8);
            long points = BitConverter.ToInt64(header, 12);
            if (count < 1 || count > 1000000 || tree == null || tree.Length != count * 14L || points < 1) throw Invalid("node count");
            var nodes = new VpcPagedNode[count];
            var stack = new Stack<Tuple<double[], double[], int>>();
            stack.Push(Tuple.Create(Vector(header, 20), Vector(header, 44), 0));
            long expected = 124L + tree.Length, stored = 0;
            for (int i = 0; i < count; i++)
            {
                if (stack.Count == 0) throw Invalid("tree closes early");
                var cell = stack.Pop();
                double[] min = cell.Item1, max = cell.Item2; int depth = cell.Item3, longest = 0, b = i * 14;
                int flags = tree[b], stride = tree[b + 1], valid = BitConverter.ToUInt16(tree, b + 2), n = BitConverter.ToUInt16(tree, b + 4);
                long offset = BitConverter.ToInt64(tree, b + 6);
                bool children = (flags & 3) == 3, narrow = true, fits = true;
                for (int a = 0; a < 3; a++) { if (max[a] - min[a] > max[longest] - min[longest]) longest = a; narrow &= max[a] - min[a] <= 6.5535000000000005; fits &= max[a] - min[a] <= 1677.7215; }
                // The bounded-memory path splits on depth % 3, the spatial path on the longest cell axis.
                int axis = (flags & 28) == 4 ? 0 : (flags & 28) == 8 ? 1 : 2;
                if (depth > 512 || (axis != depth % 3 && axis != longest) || flags != ((4 << axis) | (children ? 3 : 0)) || valid != n || n > 32767 ||
                    (n == 0 ? stride != 11 || offset != -1 : !fits || stride != (narrow ? 11 : 14) || offset != expected))
                    throw Invalid("node " + i);
                if (n != 0) expected = checked(expected + (long)n * stride);
                stored += n;
                nodes[i] = new VpcPagedNode(i, flags, stride, valid, n, offset, min, max, depth);
                if (children)
                {
                    double split = min[axis] * 0.5 + max[axis] * 0.5;
                    if (depth >= 512 || !(split > min[axis] && split < max[axis])) throw Invalid("split");
                    double[] rightMin = (double[])min.Clone(), leftMax = (double[])max.Clone();
                    rightMin[axis] = split; leftMax[axis] = split;
                    stack.Push(Tuple.Create(rightMin, max, depth + 1));
                    stack.Push(Tuple.Create(min, leftMax, depth + 1));
                }
            }
            if (stack.Count != 0 || stored != points || expected != length) throw Invalid("tree, point count or length");
            return nodes;
        }

        static double[] Vector(byte[] h, int offset) { return new[] { BitConverter.ToDouble(h, offset), BitConverter.ToDouble(h, offset + 8), BitConverter.ToDouble(h, offset + 16) }; }
        static InvalidDataException Invalid(string what) { return new InvalidDataException("Not the streamed Elrivia VPC 17 layout: " + what + "."); }
    }
}
