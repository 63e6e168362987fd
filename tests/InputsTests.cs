using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Conversion;
using Elrivia.PointCloud.VpcFormat;
using Xunit;

/// <summary>LAS, LAZ, PLY, PTX, RCS and RCP inputs to VPC; the inputs are written here from what the readers read.</summary>
public class InputsTests : TempFolderTest
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static BinaryWriter At(BinaryWriter w, long offset) { w.BaseStream.Position = offset; return w; }
    static string F(double v) { return v.ToString("R", Inv); }

    ConversionResult Run(Action<ConversionRequest> set, params string[] inputs)
    {
        var request = new ConversionRequest { InputPaths = inputs, OutputDirectory = PathOf("out"), KeepSourceFileNames = true, AutoRenameExistingOutputs = true, AllowAttributeReduction = true, LasColorRange = ConversionLasRange.Auto, LasIntensityRange = ConversionLasRange.Auto };
        if (set != null) set(request);
        return ConversionEngine.Run(request, CancellationToken.None);
    }

    static string Only(ConversionResult result) { Assert.True(result.Failures.Count == 0, string.Join("\n", result.Failures.Select(f => f.ErrorMessage))); return result.Outputs.Single().OutputPath; }
    static string Failure(ConversionResult result) { Assert.Empty(result.Outputs); return result.Failures.Single().ErrorMessage; }
    static string[] Texts(Dictionary<string, object> json, string key, string field = null) { return ((ArrayList)json[key]).Cast<object>().Select(o => field == null ? (string)o : (string)((Dictionary<string, object>)o)[field]).ToArray(); }

    /// <summary>Reads the VPC back and compares it point by point with rows {x, y, z, r, g, b, intensity, classification}.</summary>
    static void AssertPoints(string vpc, double[][] expected)
    {
        VpcPoint[] actual;
        using (var reader = new Vpc17PagedReader(vpc)) actual = reader.ReadAllPages(4096, CancellationToken.None).SelectMany(page => page.Points).OrderBy(p => p.X).ToArray();
        var want = expected.OrderBy(e => e[0]).ToArray();
        Assert.Equal(want.Length, actual.Length);
        for (int i = 0; i < want.Length; i++)
        {
            var p = actual[i];
            Assert.True(Math.Abs(p.X - want[i][0]) <= 0.000112 && Math.Abs(p.Y - want[i][1]) <= 0.000112 && Math.Abs(p.Z - want[i][2]) <= 0.000112, vpc + ": point " + i + " at " + p.X + " " + p.Y + " " + p.Z);
            Assert.Equal(want[i].Skip(3).Select(v => (byte)v).ToArray(), new[] { p.Red, p.Green, p.Blue, p.Attribute3, p.Attribute4 });
        }
    }

    /// <summary>LAS 1.2 (minor 2) or 1.4 (minor 4); rows {x, y, z (integers at scale 0.001, offset 100 200 10), intensity, r, g, b, class}; compressor >= 0 writes a .laz with a LASzip VLR of that compressor.</summary>
    string Las(string name, int minor, int format, int[][] points, int compressor = -1)
    {
        int header = minor == 4 ? 375 : 227, length = new[] { 20, 28, 26, 34, 0, 0, 30, 36, 38 }[format], vlr = compressor < 0 ? 0 : 94;
        int colour = format == 2 ? 20 : format == 3 ? 28 : format >= 7 ? 30 : -1;
        var m = new MemoryStream(); var w = new BinaryWriter(m);
        w.Write(Encoding.ASCII.GetBytes("LASF")); At(w, 24).Write(new byte[] { 1, (byte)minor });
        At(w, 94).Write((ushort)header); w.Write((uint)(header + vlr)); w.Write(compressor < 0 ? 0u : 1u); w.Write((byte)(format | (compressor < 0 ? 0 : 128))); w.Write((ushort)length); w.Write(format < 6 ? (uint)points.Length : 0u);
        At(w, 131); foreach (double v in new double[] { 0.001, 0.001, 0.001, 100, 200, 10 }) w.Write(v);
        if (minor == 4) At(w, 247).Write((ulong)points.Length);
        if (compressor >= 0)
        {
            At(w, header + 2).Write(Encoding.ASCII.GetBytes("laszip encoded")); At(w, header + 18).Write((ushort)22204); w.Write((ushort)40);
            At(w, header + 54).Write((ushort)compressor); At(w, header + 86).Write((ushort)1); w.Write((ushort)0); w.Write((ushort)length); w.Write((ushort)2);
        }
        for (int k = 0; k < points.Length; k++)
        {
            long at = header + vlr + k * length; var p = points[k];
            At(w, at).Write(p[0]); w.Write(p[1]); w.Write(p[2]); w.Write((ushort)p[3]);
            At(w, at + (format >= 6 ? 16 : 15)).Write((byte)p[7]);
            if (colour >= 0) { At(w, at + colour).Write((ushort)p[4]); w.Write((ushort)p[5]); w.Write((ushort)p[6]); }
        }
        m.SetLength(header + vlr + points.Length * length);
        File.WriteAllBytes(PathOf(name), m.ToArray());
        return PathOf(name);
    }

    static readonly int[][] LasPoints = Enumerable.Range(0, 3).Select(i => new[] { 1 + i * 1000, -i * 500, i * 250, 10 + i * 100, i * 50, 255 - i, 7, i + 1 }).ToArray();
    static double[][] LasExpected(int[][] points, bool colour, Func<int, int> reduceColour = null, Func<int, int> reduceIntensity = null)
    {
        reduceColour = reduceColour ?? (v => v); reduceIntensity = reduceIntensity ?? (v => v);
        return points.Select(p => new double[] { p[0] * 0.001 + 100, p[1] * 0.001 + 200, p[2] * 0.001 + 10, colour ? reduceColour(p[4]) : 200, colour ? reduceColour(p[5]) : 200, colour ? reduceColour(p[6]) : 200, reduceIntensity(p[3]), p[7] }).ToArray();
    }

    [Fact]
    public void LasPointFormatsOfVersions12And14ConvertPointByPoint()
    {
        var formats = new[] { 0, 1, 2, 3, 6, 7, 8 };
        var result = Run(null, formats.Select(f => Las("f" + f + ".las", f < 6 ? 2 : 4, f, LasPoints)).ToArray());
        Assert.True(result.Failures.Count == 0, string.Join("\n", result.Failures.Select(f => f.ErrorMessage)));
        Assert.Equal(formats.Select(f => "f" + f + ".vpc"), result.Outputs.Select(o => Path.GetFileName(o.OutputPath)));
        foreach (int f in formats) AssertPoints(PathOf("out/f" + f + ".vpc"), LasExpected(LasPoints, f == 2 || f == 3 || f >= 7));
        Assert.Contains(result.Warnings, w => w.Contains("近红外"));
    }

    [Fact]
    public void LasColourAndIntensityRangesAutoByteAndFullSixteenBit()
    {
        var high = new[] { new[] { 0, 0, 0, 1000, 65535, 514, 25700, 2 }, new[] { 5000, 1, 1, 3, 0, 255, 300, 1 } };
        string low = Las("low.las", 2, 3, LasPoints), bright = Las("high.las", 2, 3, high);
        Func<int, int> by257 = v => (int)Math.Round(v / 257.0, MidpointRounding.AwayFromZero);
        Assert.Equal(0, Cli("--input", bright, "--output", PathOf("out")).Code);
        AssertPoints(PathOf("out/high.vpc"), LasExpected(high, true, by257, by257));
        Assert.Equal(0, Cli("--input", low, "--las-color-range", "16bit", "--las-intensity-range", "byte", "--output", PathOf("out")).Code);
        AssertPoints(PathOf("out/low.vpc"), LasExpected(LasPoints, true, by257));
        var refused = Cli("--input", bright, "--las-color-range", "byte", "--output", PathOf("byte"));
        Assert.Equal(2, refused.Code);
        Assert.Contains("无法按 8 位值原样保留", Texts(refused.Json, "failures", "ErrorMessage").Single());
    }

    [Fact]
    public void LasSixteenBitValuesAreRefusedWithoutAttributeReduction()
    {
        string low = Las("low.las", 2, 3, LasPoints), bright = Las("high.las", 2, 2, new[] { new[] { 0, 0, 0, 1000, 1, 2, 3, 0 } }), nir = Las("nir.las", 4, 8, LasPoints);
        AssertPoints(Only(Run(r => r.AllowAttributeReduction = false, low)), LasExpected(LasPoints, true));
        Assert.Contains("须显式允许属性降精度", Failure(Run(r => r.AllowAttributeReduction = false, bright)));
        Assert.Contains("完整 16 位范围映射会降低精度", Failure(Run(r => { r.AllowAttributeReduction = false; r.LasIntensityRange = ConversionLasRange.FullUInt16Range; }, low)));
        Assert.Contains("近红外", Failure(Run(r => r.AllowAttributeReduction = false, nir)));
    }

    [Fact]
    public void LazWithoutCompressionReadsThroughTheStandInAndCompressedLazIsRefusedByName()
    {
        var run = Cli("--input", Las("plain.laz", 4, 7, LasPoints, 0), "--input", Las("chunked.laz", 2, 3, LasPoints, 2), "--input", Las("layered.laz", 4, 6, LasPoints, 3), "--input", Las("renamed.laz", 2, 0, LasPoints), "--output", PathOf("out"));
        Assert.Equal(2, run.Code);
        AssertPoints(Texts(run.Json, "outputs", "OutputPath").Single(), LasExpected(LasPoints, true));
        var failures = Texts(run.Json, "failures", "ErrorMessage");
        Assert.Equal(3, failures.Length);
        Assert.Contains("compressor 2 (pointwise chunked)", failures[0]);
        Assert.Contains("compressor 3 (layered chunked)", failures[1]);
        Assert.Contains("no LASzip VLR", failures[2]);
    }

    /// <summary>PLY with double x y z, optional uchar red green blue, uchar intensity; ascii or binary little-endian.</summary>
    string Ply(string name, bool binary, bool colour, double[][] points)
    {
        string head = "ply\nformat " + (binary ? "binary_little_endian" : "ascii") + " 1.0\ncomment made by a test\nelement vertex " + points.Length + "\nproperty double x\nproperty double y\nproperty double z\n" +
            (colour ? "property uchar red\nproperty uchar green\nproperty uchar blue\n" : "") + "property uchar intensity\nend_header\n";
        var m = new MemoryStream(); var w = new BinaryWriter(m); w.Write(Encoding.ASCII.GetBytes(head));
        foreach (var p in points)
        {
            var fields = colour ? p.Take(7) : p.Take(3).Concat(p.Skip(6).Take(1));
            if (binary) { foreach (double v in p.Take(3)) w.Write(v); foreach (double v in fields.Skip(3)) w.Write((byte)v); }
            else w.Write(Encoding.ASCII.GetBytes(string.Join(" ", fields.Select(F)) + "\n"));
        }
        File.WriteAllBytes(PathOf(name), m.ToArray());
        return PathOf(name);
    }

    [Fact]
    public void PlyAsciiAndBinaryLittleEndianWithAndWithoutColour()
    {
        var points = Enumerable.Range(0, 4).Select(i => new double[] { i * 0.5 - 1, 2.25 + i, -i * 0.125, 10 * i, 20 + i, 255 - i, 40 + i, 0 }).ToArray();
        foreach (bool binary in new[] { false, true })
            foreach (bool colour in new[] { false, true })
                AssertPoints(Only(Run(null, Ply("p" + binary + colour + ".ply", binary, colour, points))), colour ? points : points.Select(p => new[] { p[0], p[1], p[2], 200, 200, 200, p[6], 0 }).ToArray());
    }

    [Fact]
    public void PlyRefusesSixteenBitColourAndStrictlyRefusesUnknownProperties()
    {
        string wide = Write("wide.ply", "ply\nformat ascii 1.0\nelement vertex 1\nproperty float x\nproperty float y\nproperty float z\nproperty ushort red\nproperty ushort green\nproperty ushort blue\nend_header\n0 0 0 1 2 3\n");
        string normals = Write("normals.ply", "ply\nformat ascii 1.0\nelement vertex 1\nproperty float x\nproperty float y\nproperty float z\nproperty float nx\nend_header\n0 0 0 1\n");
        Assert.Contains("PLY RGB 只支持 uchar", Failure(Run(null, wide)));
        Assert.Contains("严格模式拒绝转换", Failure(Run(r => r.AllowAttributeReduction = false, normals)));
        var dropped = Run(null, normals);
        Only(dropped);
        Assert.Contains(dropped.Warnings, w => w.Contains("已显式丢弃 vertex 属性 nx"));
    }

    // One 2 x 2 PTX scan: its registration matrix (row vectors) turns local (x, y, z) into (10 - y, 20 + x, 30 + z); one sample is all zero.
    const string PtxScan = "2\n2\n0 0 0\n1 0 0\n0 1 0\n0 0 1\n0 1 0 0\n-1 0 0 0\n0 0 1 0\n10 20 30 1\n1 2 3 0.5\n0 0 0 0.1\n4 5 6 1 10 20 30\n-1 0 2 0.2\n";

    [Fact]
    public void PtxAppliesTheRegistrationMatrixAndSkipsOrKeepsAllZeroSamples()
    {
        string ptx = Write("scan.ptx", PtxScan);
        var expected = new[] { new double[] { 8, 21, 33, 200, 200, 200, 128, 0 }, new double[] { 5, 24, 36, 10, 20, 30, 255, 0 }, new double[] { 10, 19, 32, 200, 200, 200, 51, 0 } };
        var skipped = Cli("--input", ptx, "--output", PathOf("skip"));
        AssertPoints(PathOf("skip/scan.vpc"), expected);
        Assert.Contains(Texts(skipped.Json, "warnings"), w => w.Contains("跳过 1 个"));
        var kept = Cli("--input", ptx, "--keep-ptx-zero", "--output", PathOf("keep"));
        AssertPoints(PathOf("keep/scan.vpc"), expected.Concat(new[] { new double[] { 10, 20, 30, 200, 200, 200, 26, 0 } }).ToArray());
        Assert.Contains(Texts(kept.Json, "warnings"), w => w.Contains("保留了 1 个"));
    }

    [Fact]
    public void PtxRefusesIntensityOutsideZeroToOneAndANonAffineMatrix()
    {
        Assert.Contains("PTX 强度必须在标准归一范围 0..1 内", Failure(Run(null, Write("bright.ptx", PtxScan.Replace("1 2 3 0.5", "1 2 3 1.5")))));
        Assert.Contains("仿射配准矩阵", Failure(Run(null, Write("skew.ptx", PtxScan.Replace("0 1 0 0\n-1", "0 1 0 0.5\n-1")))));
    }

    /// <summary>An ADOCT 3.2 RCS scan with one leaf at (1, 2, 3); rows {x, y, z (mm in the leaf), intensity, r, g, b, deleted}.</summary>
    string Rcs(string name, Guid id, double[] translation, float intensityMaximum, params long[][] points)
    {
        const int header = 98605; int n = points.Length;
        var m = new MemoryStream(); var w = new BinaryWriter(m);
        w.Write(Encoding.ASCII.GetBytes("ADOCT")); At(w, 8).Write(3u); w.Write(2u);
        foreach (double v in translation.Concat(new double[] { 0, 0, 0, 1, 1, 1 }).Concat(translation)) w.Write(v);
        At(w, 208).Write(131u); w.Write(0u); w.Write((ulong)n); w.Write(new byte[] { 1, 1, 1 }); w.Write(Encoding.ASCII.GetBytes(id.ToString("B").Replace('-', '_')));
        At(w, 297).Write(4u); long offset = header; int chunk = 0;
        foreach (var c in new[] { Tuple.Create(1u, 20L * n), Tuple.Create(2u, 8L + 368), Tuple.Create(3u, 1L), Tuple.Create(11u, 134L) })
        { At(w, 301 + chunk++ * 24).Write(c.Item1); w.Write(0u); w.Write(offset); w.Write(c.Item2); offset += c.Item2; }
        At(w, header).Write(new byte[4 * n]);
        foreach (var p in points) { w.Write((ulong)(p[0] | p[1] << 18 | p[2] << 36 | p[7] << 63)); w.Write(new[] { (byte)p[3], (byte)p[6], (byte)p[5], (byte)p[4] }); w.Write(0); }
        w.Write(1L); foreach (double v in new double[] { 1, 2, 3, 300, 300, 300, 1, 2, 3, 300, 300, 300 }) w.Write(v);
        w.Write(1u); w.Write((uint)n); w.Write((uint)(20 * n)); w.Write(new byte[128]); w.Write((uint)n); w.Write(new byte[128]);
        w.Write((byte)0);
        w.Write(10u); w.Write(100u); w.Write(1u); w.Write((byte)1); w.Write(301u); w.Write(1u); w.Write((byte)0); w.Write(101u); w.Write(4u); w.Write(intensityMaximum); w.Write(102u); w.Write(4u); w.Write(0f);
        foreach (uint k in new uint[] { 201, 202, 203, 204, 205, 206 }) { w.Write(k); w.Write(k < 203 ? 4u : 8u); w.Write(new byte[k < 203 ? 4 : 8]); }
        File.WriteAllBytes(PathOf(name), m.ToArray());
        return PathOf(name);
    }

    static readonly long[][] RcsPoints = { new long[] { 0, 0, 0, 10, 1, 2, 3, 0 }, new long[] { 1500, 250, 4000, 200, 40, 50, 60, 0 }, new long[] { 7, 7, 7, 99, 9, 9, 9, 1 }, new long[] { 3000, 100000, 12, 255, 255, 128, 0, 0 } };
    static double[][] RcsLocal(double[] shift) { return RcsPoints.Where(p => p[7] == 0).Select(p => new double[] { 1 + p[0] * 1e-3 + shift[0], 2 + p[1] * 1e-3 + shift[1], 3 + p[2] * 1e-3 + shift[2], p[4], p[5], p[6], p[3], 0 }).ToArray(); }

    [Fact]
    public void RcsScanConvertsWithItsTranslationAndSkipsDeletedRecords()
    {
        var translation = new double[] { 1000, 2000, 30 };
        var result = Run(null, Rcs("scan.rcs", Guid.NewGuid(), translation, 255, RcsPoints));
        AssertPoints(Only(result), RcsLocal(translation));
        Assert.Contains(result.Warnings, w => w.Contains("跳过 1 条记录"));
    }

    [Fact]
    public void RcsRefusesStrictModeForItsNormalsAndAnUnknownContainer()
    {
        string rcs = Rcs("wide.rcs", Guid.NewGuid(), new double[] { 0, 0, 0 }, 4000, RcsPoints);
        var wide = Run(null, rcs);
        AssertPoints(Only(wide), RcsLocal(new double[] { 0, 0, 0 }));
        Assert.Contains(wide.Warnings, w => w.Contains("改用文件内归一强度字节"));
        Assert.Contains("包含法线", Failure(Run(r => r.AllowAttributeReduction = false, rcs)));
        var bytes = File.ReadAllBytes(rcs); bytes[8] = 4; File.WriteAllBytes(PathOf("v4.rcs"), bytes);
        Assert.Contains("ADOCT 3.2", Failure(Run(null, PathOf("v4.rcs"))));
    }

    /// <summary>A ReCap project: one root XML in a ZIP, a VoxelTreeRunTime node per scan with translation and rotation about Z.</summary>
    string Rcp(string name, params Tuple<string, Guid, double, double[]>[] scans)
    {
        var xml = new StringBuilder("<Autodesk Version=\"1.0\"><ProjectId UUID=\"" + Guid.NewGuid().ToString("B") + "\"/><UnitType Value=\"1\"/><GlobalTransformation");
        for (int r = 1; r <= 4; r++) for (int c = 1; c <= 4; c++) xml.Append(" m" + r + c + "=\"" + (r == c ? 1 : 0) + "\"");
        xml.Append("/><CoordinateSystem Value=\"\"/><Nodes>");
        foreach (var s in scans)
            xml.Append("<VoxelTreeRunTime Id=\"" + s.Item2.ToString("B") + "\"><Translation x=\"" + F(s.Item4[0]) + "\" y=\"" + F(s.Item4[1]) + "\" z=\"" + F(s.Item4[2]) + "\"/><Rotation x=\"0\" y=\"0\" z=\"" + F(s.Item3) +
                "\"/><Scale x=\"1\" y=\"1\" z=\"1\"/><Group Value=\"\"/><IsLidarData Value=\"0\"/><RangeImageWidth Value=\"0\"/><RangeImageHeight Value=\"0\"/><RelativePath Value=\"" + s.Item1 + "\"/><NumPoints Value=\"3\"/></VoxelTreeRunTime>");
        xml.Append("</Nodes></Autodesk>");
        using (var zip = new ZipArchive(File.Create(PathOf(name)), ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("project.xml").Open()) { var bytes = new UTF8Encoding(false).GetBytes(xml.ToString()); entry.Write(bytes, 0, bytes.Length); }
        return PathOf(name);
    }

    [Fact]
    public void RcpProjectPlacesEachScanWithItsTransform()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(); var zero = new double[] { 0, 0, 0 };
        Rcs("a.rcs", a, new double[] { 5, 5, 5 }, 255, RcsPoints); Rcs("b.rcs", b, zero, 255, RcsPoints);
        string rcp = Rcp("project.rcp", Tuple.Create("a.rcs", a, 0.0, new double[] { 100, 0, 0 }), Tuple.Create("b.rcs", b, 90.0, new double[] { 0, 50, 1 }));
        var expected = RcsLocal(new double[] { 100, 0, 0 }).Concat(RcsLocal(zero).Select(p => new[] { -p[1], 50 + p[0], 1 + p[2] }.Concat(p.Skip(3)).ToArray()));
        AssertPoints(Only(Run(null, rcp)), expected.ToArray());
    }

    [Fact]
    public void RcpRefusesAMissingScanAndAScanWhoseIdDiffers()
    {
        Rcs("a.rcs", Guid.NewGuid(), new double[] { 0, 0, 0 }, 255, RcsPoints);
        Assert.Contains("RCP 配套扫描缺失", Failure(Run(null, Rcp("missing.rcp", Tuple.Create("gone.rcs", Guid.NewGuid(), 0.0, new double[] { 0, 0, 0 })))));
        Assert.Contains("扫描 ID 不一致", Failure(Run(null, Rcp("other.rcp", Tuple.Create("a.rcs", Guid.NewGuid(), 0.0, new double[] { 0, 0, 0 })))));
    }
}
