using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Conversion;
using Elrivia.PointCloud.Core;
using Elrivia.PointCloud.VpcFormat;
using Xunit;

public class VpcTests : TempFolderTest
{
    const PointAttributes All = PointAttributes.Color | PointAttributes.Intensity | PointAttributes.Classification;

    /// <summary>Point <paramref name="i"/> carries its number in R, G, B so that a decoded point names its source.</summary>
    static PointRecord P(int i, double x, double y, double z) { return new PointRecord(i, x, y, z, (byte)(i >> 16), (byte)(i >> 8), (byte)i, i % 256, (byte)(i % 7), All, 0, 0); }
    static int Number(VpcPoint p) { return p.Red << 16 | p.Green << 8 | p.Blue; }

    /// <summary>A cloud from x = -10 to 10 m, a fifth of it on the root's split plane x = 0 (the bounds are widened by 0.01 m on each side).</summary>
    static List<PointRecord> Cloud(int count)
    {
        var random = new Random(17);
        return Enumerable.Range(0, count).Select(i => P(i, i < 2 ? i * 20 - 10 : i % 5 == 0 ? 0 : random.NextDouble() * 20 - 10, random.NextDouble() * 10, random.NextDouble() * 2)).ToList();
    }

    Vpc17WriteResult WriteVpc(string name, IEnumerable<PointRecord> points, long count)
    {
        return Vpc17StreamWriter.Write(PathOf(name), PathOf(name + ".work"), points, 1.0, count, CancellationToken.None);
    }

    static VpcPoint[] ReadAll(Vpc17PagedReader reader) { return reader.ReadAllPages(4096, CancellationToken.None).SelectMany(p => p.Points).ToArray(); }

    /// <summary>Every source point is in the file once, within 0.112 mm per axis, with its colour and attribute bytes.</summary>
    static void SamePoints(IList<PointRecord> source, VpcPoint[] decoded)
    {
        Assert.Equal(source.Count, decoded.Length);
        Assert.Equal(source.Count, decoded.Select(Number).Distinct().Count());
        var byNumber = source.ToDictionary(p => (int)p.Id);
        foreach (VpcPoint p in decoded)
        {
            PointRecord s = byNumber[Number(p)];
            Assert.InRange(Math.Max(Math.Abs(p.X - s.X), Math.Max(Math.Abs(p.Y - s.Y), Math.Abs(p.Z - s.Z))), 0, 0.000112);
            Assert.Equal((byte)s.Intensity, p.Attribute3);
            Assert.Equal(s.Classification, p.Attribute4);
        }
    }

    [Fact]
    public void LargeWideAsciiCloudSplitsIntoNodesOf14ByteRecords()
    {
        var cloud = Cloud(40000);
        var text = new StringBuilder();
        foreach (var p in cloud) text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R} {3} {4} {5} {6}", p.X, p.Y, p.Z, p.R, p.G, p.B, p.Intensity));
        var request = new ConversionRequest { InputPaths = new[] { Write("wide.xyz", text.ToString()) }, OutputDirectory = PathOf("out"), KeepSourceFileNames = true, AsciiLayout = ConversionAsciiLayout.XyzRgbIntensity };
        var result = ConversionEngine.Run(request, CancellationToken.None);
        Assert.Empty(result.Failures);
        Assert.Equal(40000, result.Outputs.Single().PointCount);
        using (var reader = new Vpc17PagedReader(PathOf("out/wide.vpc")))
        {
            Assert.True(reader.NodeCount > 1);
            Assert.Equal("Elrivia-VPC17-streamed-v1", reader.VerifiedProfile);
            Assert.Contains(reader.GetNodes(), n => n.Stride == 14 && n.StoredCount > 0);
            SamePoints(cloud.Select(p => { p.Classification = 0; return p; }).ToList(), ReadAll(reader));
        }
    }

    [Fact]
    public void VpcInputIsRebuiltIntoANewVpc()
    {
        var cloud = Cloud(3000);
        WriteVpc("source.vpc", cloud, cloud.Count);
        var warnings = new List<string>();
        var request = new ConversionRequest { InputPaths = new[] { PathOf("source.vpc") }, OutputDirectory = PathOf("out"), KeepSourceFileNames = true, Warning = warnings.Add };
        var result = ConversionEngine.Run(request, CancellationToken.None);
        Assert.Empty(result.Failures);
        Assert.Contains(warnings, w => w.Contains("重新构建空间层级"));
        Dictionary<int, VpcPoint> source;
        VpcPoint[] rebuilt;
        using (var reader = new Vpc17PagedReader(PathOf("source.vpc"))) source = ReadAll(reader).ToDictionary(Number);
        using (var reader = new Vpc17PagedReader(PathOf("out/source.vpc"))) rebuilt = ReadAll(reader);
        Assert.Equal(source.Count, rebuilt.Length);
        foreach (var p in rebuilt)
        {
            VpcPoint s = source[Number(p)];
            Assert.InRange(Math.Max(Math.Abs(p.X - s.X), Math.Max(Math.Abs(p.Y - s.Y), Math.Abs(p.Z - s.Z))), 0, 0.000112);
            Assert.Equal(new[] { s.Attribute3, s.Attribute4 }, new[] { p.Attribute3, p.Attribute4 });
        }
    }

    [Fact]
    public void SpacingAndNoiseFiltersKeepAndRemoveTheRightPoints()
    {
        // 100 grid points 1 m apart, 10 near-duplicates 1 cm after a grid point, 5 points 100 m from everything.
        var lines = new List<string>();
        for (int i = 0; i < 100; i++) lines.Add((i % 10) + " " + (i / 10) + " 0 1 2 3 4");
        for (int i = 0; i < 10; i++) lines.Add(i + ".01 0 0 1 2 3 4");
        for (int i = 0; i < 5; i++) lines.Add((100 + i * 100) + " 50 0 1 2 3 4");
        string input = Write("filter.xyz", string.Join("\n", lines));
        foreach (var run in new[] { new[] { "105", "--spacing", "0.5" }, new[] { "110", "--noise-radius", "1.5" }, new[] { "100", "--spacing", "0.5", "--noise-radius", "1.5" } })
        {
            var cli = Cli(new[] { "--input", input, "--output", PathOf("out" + run.Length + run[1]) }.Concat(run.Skip(1)).ToArray());
            Assert.True(cli.Code == 0, cli.Error);
            Assert.Contains("过滤结果：原始有效点 115，保留 " + run[0] + "，删除 " + (115 - int.Parse(run[0])) + "。", string.Join("|", ((System.Collections.ArrayList)cli.Json["warnings"]).Cast<string>()));
            Assert.Equal(int.Parse(run[0]), Convert.ToInt32(cli.Json["totalPoints"]));
        }
    }

    [Fact]
    public void WriterAndFiltersCalledDirectlyGiveTheSameBytesWithAndWithoutAccelerators()
    {
        var cloud = Cloud(40000);
        cloud.AddRange(cloud.Take(500).ToList());
        using (var filtered = ConversionPointFilters.Prepare(cloud, new ConversionFilterOptions { SpacingMetres = 0.0001 }, PathOf("filters"), CancellationToken.None, cloud.Count))
        {
            Assert.Equal(40000, filtered.Count);
            var files = new List<byte[]>();
            var errors = new List<double>();
            var azFiles = new List<byte[]>();
            try
            {
                foreach (bool off in new[] { false, true })
                    foreach (bool quantizerOff in new[] { false, true })
                    {
                        PointNodePartitioner.Off = off;
                        PointNodeQuantizer.Off = quantizerOff;
                        string name = "direct" + files.Count + ".vpc";
                        var write = WriteVpc(name, filtered.ReadPoints(CancellationToken.None), filtered.Count);
                        errors.Add(write.MaximumAxisErrorMetres);
                        files.Add(File.ReadAllBytes(PathOf(name)));
                        // The AZ overload takes the bounded-memory path: 32767 evenly spread records per node, split on depth % 3.
                        Vpc17StreamWriter.Write(PathOf(name + ".az"), PathOf(name + ".azwork"), filtered.ReadPoints(CancellationToken.None), 1.0, filtered.Count, CancellationToken.None, null, false);
                        azFiles.Add(File.ReadAllBytes(PathOf(name + ".az")));
                    }
            }
            finally { PointNodePartitioner.Off = PointNodeQuantizer.Off = false; }
            Assert.All(files, f => Assert.Equal(files[0], f));
            Assert.All(errors, e => Assert.Equal(errors[0], e));
            Assert.All(azFiles, f => Assert.Equal(azFiles[0], f));
            Assert.InRange(errors[0], 0.00004, 0.000112);
        }
    }

    [Fact]
    public void PagedReaderGivesNodesPagesAndPointsByStableId()
    {
        WriteVpc("read.vpc", Cloud(20000), 20000);
        using (var reader = new Vpc17PagedReader(PathOf("read.vpc")))
        {
            VpcPagedNode[] nodes = reader.GetNodes();
            Assert.Equal(20000, nodes.Sum(n => (long)n.ValidCount));
            Assert.True(nodes.Length > 1 && nodes[0].LeftIndexValue == 1);
            VpcPagedNode last = nodes.Last(n => n.ValidCount > 0);
            VpcPointPage[] pages = reader.ReadNodePages(last.Index, 1000, CancellationToken.None).ToArray();
            Assert.Equal(last.ValidCount, pages.Sum(p => p.Points.Length));
            VpcPoint point;
            Assert.True(reader.TryReadPoint(Vpc17PagedReader.StableId(last.Index, last.ValidCount - 1), out point));
            Assert.Equal(pages.Last().Points.Last(), point);
            Assert.False(reader.TryReadPoint(Vpc17PagedReader.StableId(last.Index, last.ValidCount), out point));
        }
    }

    [Fact]
    public void RecordsWidenPast6_5535MetresAndOffGridCoordinatesStayWithin0_112mm()
    {
        foreach (double width in new[] { 6.533, 6.534 })
        {
            // Half steps of the 0.1 mm grid lie as far from it as a coordinate can.
            var points = new List<PointRecord> { P(0, 0, 0, 0), P(1, width, 0.00005, 1.00015), P(2, 1.23456789, 2.00005, 0.33333333) };
            string name = width + ".vpc";
            Assert.InRange(WriteVpc(name, points, 3).MaximumAxisErrorMetres, 0.00004, 0.000112);
            using (var reader = new Vpc17PagedReader(PathOf(name)))
            {
                SamePoints(points, ReadAll(reader));
                Assert.Equal(width < 6.5335 ? 11 : 14, reader.GetNodeInfo(0).Stride);
            }
        }
    }

    [Fact]
    public void VpcInputsRefuseFiltersUnitsCombineAndTransforms()
    {
        foreach (Action<ConversionRequest> change in new Action<ConversionRequest>[] { r => r.SpacingMetres = 0.01, r => r.Multiplier = 2, r => r.Combine = true, r => { r.SourceEpsg = 4326; r.TargetEpsg = 32650; r.ProjDataDirectory = Dir; } })
        {
            var request = new ConversionRequest { InputPaths = new[] { PathOf("in.az") }, OutputDirectory = Dir, KeepSourceFileNames = true, CombinedName = "all" };
            change(request);
            Assert.Contains("VPC/AZ", Assert.Throws<ArgumentException>(() => ConversionEngine.Run(request, CancellationToken.None)).Message);
        }
    }
}
