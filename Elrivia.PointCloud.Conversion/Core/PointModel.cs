using System;
using System.Collections.Generic;
using System.Threading;
namespace Elrivia.PointCloud.Core {
public struct PointRecord {
    public long Id; public double X, Y, Z; public byte R, G, B; public double Intensity; public byte Classification; public PointAttributes Attributes; public byte RawAttribute3, RawAttribute4;
    public PointRecord(long id, double x, double y, double z) : this(id, x, y, z, 0, 0, 0, 0, 0, PointAttributes.None, 0, 0) { }
    public PointRecord(long id, double x, double y, double z, byte r, byte g, byte b, double intensity, byte classification, PointAttributes attributes, byte rawAttribute3, byte rawAttribute4) {
        Id = id; X = x; Y = y; Z = z; R = r; G = g; B = b; Intensity = intensity; Classification = classification; Attributes = attributes; RawAttribute3 = rawAttribute3; RawAttribute4 = rawAttribute4;
    }
}
public struct PointBounds {
    public readonly double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
    public static readonly PointBounds Empty = new PointBounds(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
    public PointBounds(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) { MinX = minX; MinY = minY; MinZ = minZ; MaxX = maxX; MaxY = maxY; MaxZ = maxZ; }
    public bool IsEmpty { get { return !(MinX <= MaxX && MinY <= MaxY && MinZ <= MaxZ); } }
    public PointBounds Include(PointRecord p) { return new PointBounds(Math.Min(MinX, p.X), Math.Min(MinY, p.Y), Math.Min(MinZ, p.Z), Math.Max(MaxX, p.X), Math.Max(MaxY, p.Y), Math.Max(MaxZ, p.Z)); }
    public bool Intersects(PointBounds o) { return !IsEmpty && !o.IsEmpty && MinX <= o.MaxX && o.MinX <= MaxX && MinY <= o.MaxY && o.MinY <= MaxY && MinZ <= o.MaxZ && o.MinZ <= MaxZ; }
    public bool Contains(PointRecord p) { return p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY && p.Z >= MinZ && p.Z <= MaxZ; }
}
public sealed class MemoryPointSource : IPointSource {
    private readonly PointRecord[] points;
    public long Count { get { return points.Length; } }
    public PointBounds Bounds { get; private set; }
    public MemoryPointSource(List<PointRecord> points, CancellationToken cancellationToken) {
        if (points == null) throw new ArgumentNullException("points");
        this.points = points.ToArray();
        PointBounds b = PointBounds.Empty;
        for (int i = 0; i < this.points.Length; i++) { if ((i & 4095) == 0) cancellationToken.ThrowIfCancellationRequested(); b = b.Include(this.points[i]); }
        Bounds = b;
    }
    public PointRecord GetPointAt(int index) { return points[index]; }
    private Dictionary<long, int> byId;
    public bool TryGetPoint(long id, out PointRecord point) {
        int i = (int)id;
        if (!(id >= 0 && id < points.Length && points[id].Id == id)) {
            if (byId == null) { var d = new Dictionary<long, int>(); for (int k = points.Length - 1; k >= 0; k--) d[points[k].Id] = k; byId = d; }
            if (!byId.TryGetValue(id, out i)) { point = default(PointRecord); return false; }
        }
        point = points[i]; return true;
    }
    public IEnumerable<PointRecord[]> ReadBlocks(int blockSize, CancellationToken cancellationToken) {
        if (blockSize < 1) throw new ArgumentOutOfRangeException("blockSize");
        for (int start = 0; start < points.Length; start += blockSize) {
            cancellationToken.ThrowIfCancellationRequested();
            var block = new PointRecord[Math.Min(blockSize, points.Length - start)];
            Array.Copy(points, start, block, 0, block.Length);
            yield return block;
        }
    }
}
/// <summary>x' = M·(x, y, z) + T, from a row-major 3x4 matrix {m00, m01, m02, tx, m10, m11, m12, ty, m20, m21, m22, tz}.</summary>
public sealed class AffineTransform3d {
    private readonly double[] m;
    public AffineTransform3d(double[] matrix) {
        if (matrix == null || matrix.Length != 12) throw new ArgumentException("A 3x4 affine matrix of 12 values is required.", "matrix");
        foreach (double v in matrix) Geometry.RequireFinite(v, "matrix");
        m = (double[])matrix.Clone();
    }
    public PointRecord Apply(PointRecord p) {
        double x = p.X, y = p.Y, z = p.Z;
        p.X = m[0] * x + m[1] * y + m[2] * z + m[3]; p.Y = m[4] * x + m[5] * y + m[6] * z + m[7]; p.Z = m[8] * x + m[9] * y + m[10] * z + m[11];
        return p;
    }
}
}
