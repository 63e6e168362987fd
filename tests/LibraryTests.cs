using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Core;
using Xunit;

// JOBS 20 and 21: AsciiPointReader, OctreePointIndex, PointFilter/ClipPlane, TransformedPointSource.
public class LibraryTests : TempFolderTest
{
    static readonly CancellationToken None = CancellationToken.None;

    // 10x10x10 integer grid, id = x + 10y + 100z.
    MemoryPointSource Grid()
    {
        var sb = new StringBuilder();
        for (int z = 0; z < 10; z++) for (int y = 0; y < 10; y++) for (int x = 0; x < 10; x++) sb.Append(x).Append(' ').Append(y).Append(' ').Append(z).Append('\n');
        return AsciiPointReader.Read(Write("grid.xyz", sb.ToString()), None);
    }

    OctreePointIndex Index() { return new OctreePointIndex(Grid(), 4); }

    [Fact]
    public void ReadsPtsAndXyzColumnsWithCountHeader()
    {
        var pts = AsciiPointReader.Read(Write("a.pts", "# scan\n3\n1 2 3 0.5 10 20 30\n4 5 6 0.25 40 50 60\n\n7.5 8 9 1 70 80 90\n"), None);
        Assert.Equal(3, pts.Count);
        PointRecord p;
        Assert.True(pts.TryGetPoint(2, out p));
        Assert.Equal(new object[] { 7.5, 8.0, 9.0, 1.0, (byte)70, (byte)80, (byte)90, PointAttributes.Color | PointAttributes.Intensity },
            new object[] { p.X, p.Y, p.Z, p.Intensity, p.R, p.G, p.B, p.Attributes });
        var b = pts.Bounds;
        Assert.Equal(new[] { 1, 2, 3, 7.5, 8, 9 }, new[] { b.MinX, b.MinY, b.MinZ, b.MaxX, b.MaxY, b.MaxZ });

        var xyz = AsciiPointReader.Read(Write("b.xyz", "1 2 3\n4 5 6 7\n1 1 1 5 6 7\n"), None);
        var all = xyz.ReadBlocks(2, None).SelectMany(block => block).ToArray();
        Assert.Equal(new[] { PointAttributes.None, PointAttributes.Intensity, PointAttributes.Color }, all.Select(q => q.Attributes).ToArray());
        Assert.Equal((byte)200, all[0].R);
        Assert.Equal(7.0, all[1].Intensity);
        Assert.Equal((byte)6, all[2].G);
    }

    [Theory]
    [InlineData("a.las", "1 2 3\n", 10, typeof(NotSupportedException))]
    [InlineData("a.vpc", "", 10, typeof(NotSupportedException))]
    [InlineData("a.pts", "x\n1 2 3\n", 10, typeof(FormatException))]
    [InlineData("a.pts", "3\n1 2 3\n", 10, typeof(FormatException))]
    [InlineData("a.pts", "5\n1 2 3\n", 2, typeof(InvalidOperationException))]
    [InlineData("a.xyz", "1 2 3\n4 5 6\n1 1 1\n", 2, typeof(InvalidOperationException))]
    [InlineData("a.xyz", "1 2\n", 10, typeof(FormatException))]
    [InlineData("a.xyz", "1 2 NaN\n", 10, typeof(FormatException))]
    [InlineData("a.txt", "1 2 3 256 0 0\n", 10, typeof(FormatException))]
    public void ReaderRefusesBadInput(string name, string text, int maxPoints, Type error)
    {
        Assert.Throws(error, () => AsciiPointReader.Read(Write(name, text), None, maxPoints));
    }

    [Fact]
    public void BoxQueryWithAndWithoutClipPlane()
    {
        var index = Index();
        var box = new PointBounds(2, 2, 2, 4, 4, 4.5);
        var plain = index.Query(box, null, None).ToList();
        Assert.Equal(27, plain.Count);
        Assert.Equal(27, plain.Select(p => p.Id).Distinct().Count());
        Assert.All(plain, p => Assert.True(box.Contains(p)));
        var clipped = index.Query(box, new PointFilter(new[] { new ClipPlane(3, 0, 0, 2, 0, 0) }), None).ToList();
        Assert.Equal(18, clipped.Count);
        Assert.All(clipped, p => Assert.True(p.X >= 3));
    }

    [Fact]
    public void LodSpreadsOverTheFilteredCloud()
    {
        var index = Index();
        var lod = index.EnumerateLod(10, null, None).ToList();
        Assert.Equal(10, lod.Select(p => p.Id).Distinct().Count());
        Assert.Equal(1000, index.EnumerateLod(5000, null, None).Count());
        Assert.Equal(10, index.EnumerateLod(10, new PointFilter(new[] { ClipPlane.FromEquation(0, 0, 1, 100) }), None).Count());
        // n·x + d = 0 with n = (0,0,2), d = -10: the half-space z >= 5 (500 points).
        var upper = index.EnumerateLod(50, new PointFilter(new[] { ClipPlane.FromEquation(0, 0, 2, -10) }), None).ToList();
        Assert.Equal(50, upper.Select(p => p.Id).Distinct().Count());
        Assert.All(upper, p => Assert.True(p.Z >= 5));
        Assert.Contains(upper, p => p.Z == 5);
        Assert.Contains(upper, p => p.Z == 9);
        Assert.Empty(index.EnumerateLod(0, null, None));
    }

    [Fact]
    public void NearestWithSliceTieAndZeroRadius()
    {
        var index = Index();
        var hit = index.Nearest(3.2, 4.1, 5.4, 1, null, None).Value;
        Assert.Equal(543, hit.Point.Id);
        Assert.Equal(Math.Sqrt(0.21), hit.Distance, 12);
        // Only the z = 6 layer passes the 0.5-wide slice.
        Assert.Equal(643, index.Nearest(3.2, 4.1, 5.4, 1, PointFilter.Slice(0, 0, 6, 0, 0, 1, 0.5), None).Value.Point.Id);
        Assert.Null(index.Nearest(3.2, 4.1, 5.4, 0.3, null, None));
        Assert.Equal(543, index.Nearest(3.5, 4, 5, 0.5, null, None).Value.Point.Id); // tie with 544: lower id
        Assert.Equal(0.0, index.Nearest(3, 4, 5, 0, null, None).Value.Distance);
        Assert.Null(index.Nearest(3.01, 4, 5, 0, null, None));
        Assert.Throws<ArgumentOutOfRangeException>(() => index.Nearest(0, 0, 0, -1, null, None));
    }

    [Fact]
    public void RayQueryWithRadiusDistanceAndFilter()
    {
        var index = Index();
        var onRay = index.QueryRay(new PointRay(-1, 4, 5, 2, 0, 0), 0, double.PositiveInfinity, null, None).OrderBy(h => h.AlongRay).ToList();
        Assert.Equal(Enumerable.Range(540, 10).Select(i => (long)i), onRay.Select(h => h.Point.Id));
        Assert.Equal(Enumerable.Range(1, 10).Select(i => (double)i), onRay.Select(h => h.AlongRay));
        Assert.Equal(50, index.QueryRay(new PointRay(-1, 4, 5, 1, 0, 0), 1, double.PositiveInfinity, null, None).Count());
        Assert.Equal(25, index.QueryRay(new PointRay(-1, 4, 5, 1, 0, 0), 1, 5, null, None).Count());
        var keep = new PointFilter(new[] { new ClipPlane(0, 0, 0, -1, 0, 0, 2) }); // x <= 2
        Assert.Equal(15, index.QueryRay(new PointRay(-1, 4, 5, 1, 0, 0), 1, 5, keep, None).Count());
        Assert.Throws<ArgumentException>(() => index.QueryRay(default(PointRay), 1, 5, null, None).ToList());
    }

    [Fact]
    public void TransformedSourceBlocksPointsAndBounds()
    {
        var grid = Grid();
        double c = Math.Cos(0.5), s = Math.Sin(0.5);
        var t = new AffineTransform3d(new[] { 2 * c, -2 * s, 0, 1000, 2 * s, 2 * c, 0, 2000, 0, 0, -1, 3 });
        var moved = new TransformedPointSource(grid, t);
        var blocks = moved.ReadBlocks(64, None).ToList();
        Assert.Equal(16, blocks.Count);
        var all = blocks.SelectMany(block => block).ToArray();
        Assert.Equal(1000, all.Length);
        PointRecord raw = grid.GetPointAt(321);
        Assert.Equal(new[] { 2 * c * 1 - 2 * s * 2 + 1000, 2 * s * 1 + 2 * c * 2 + 2000, -3 + 3.0 }, new[] { all[321].X, all[321].Y, all[321].Z });
        Assert.Equal(raw.R, all[321].R);
        var b = moved.Bounds;
        Assert.All(all, p => Assert.True(b.Contains(p)));
        Assert.Equal(new[] { all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z), all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z) },
            new[] { b.MinX, b.MinY, b.MinZ, b.MaxX, b.MaxY, b.MaxZ });
        // A source built from query results keeps the original ids.
        var part = new MemoryPointSource(new OctreePointIndex(grid).Query(new PointBounds(5, 5, 5, 9, 9, 9), null, None).ToList(), None);
        PointRecord p2;
        Assert.True(new TransformedPointSource(part, t).TryGetPoint(999, out p2));
        Assert.Equal(t.Apply(grid.GetPointAt(999)).X, p2.X);
        Assert.False(new TransformedPointSource(part, t).TryGetPoint(0, out p2));
    }

    [Fact]
    public void EmptyBoundsGiveNothing()
    {
        var empty = AsciiPointReader.Read(Write("e.pts", "0\n"), None);
        Assert.True(empty.Bounds.IsEmpty);
        var index = new OctreePointIndex(empty);
        Assert.Empty(index.Query(new PointBounds(-1, -1, -1, 1, 1, 1), null, None));
        Assert.Empty(index.EnumerateLod(10, null, None));
        Assert.Null(index.Nearest(0, 0, 0, 1, null, None));
        Assert.Empty(index.QueryRay(new PointRay(0, 0, 0, 1, 0, 0), 1, 1, null, None));
        Assert.True(new TransformedPointSource(empty, new AffineTransform3d(new double[] { 1, 0, 0, 5, 0, 1, 0, 0, 0, 0, 1, 0 })).Bounds.IsEmpty);
        Assert.Empty(Index().Query(PointBounds.Empty, null, None));
        var filter = PointFilter.Slice(0, 0, 0, 0, 0, 1, 1);
        Assert.False(filter.FullyContainsBounds(PointBounds.Empty));
        Assert.False(filter.MayIntersect(PointBounds.Empty));
        Assert.False(PointBounds.Empty.Intersects(new PointBounds(-1, -1, -1, 1, 1, 1)));
    }

    [Fact]
    public void DegenerateNormalsAreRefused()
    {
        Assert.Throws<ArgumentException>(() => new ClipPlane(0, 0, 0, 0, 0, 0));
        Assert.Throws<ArgumentException>(() => ClipPlane.FromEquation(0, 0, 0, 1));
        Assert.Throws<ArgumentException>(() => PointFilter.Slice(0, 0, 0, 0, 0, 0, 1));
        Assert.Throws<ArgumentException>(() => new PointFilter(new[] { default(ClipPlane) }));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ClipPlane(0, 0, 0, double.NaN, 0, 1));
        // A tiny but non-zero normal is normalized, not refused.
        Assert.Equal(1.0, new ClipPlane(0, 0, 0, 1e-300, 0, 0).NormalX);
    }
}
