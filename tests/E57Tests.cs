using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Conversion;
using Elrivia.PointCloud.VpcFormat;
using Xunit;

public class E57Tests : TempFolderTest
{
    static readonly string Library = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native", "elrivia_e57.dll");

    /// <summary>Two scans: A (scaled-integer XYZ, colour, a valid local origin and one invalid point, no intensity) posed at +10 m in X;
    /// B (double/single XYZ, intensity, no colour) turned 90° about Z and moved to (0, 5, 1).</summary>
    string TwoScans()
    {
        string path = PathOf("site.e57");
        E57File.Write(path,
            new E57File.Scan(new[] { 1.0, 0, 0, 0 }, new[] { 10.0, 0, 0 },
                E57File.Scaled("cartesianX", 0.001, 1, 0, 5, 3), E57File.Scaled("cartesianY", 0.001, 2, 0, 5, 1),
                E57File.Scaled("cartesianZ", 0.001, 3, 0, 5, -1), E57File.Int("cartesianInvalidState", 0, 2, 0, 0, 2, 0),
                E57File.Int("colorRed", 0, 255, 10, 20, 0, 40), E57File.Int("colorGreen", 0, 255, 11, 21, 0, 41), E57File.Int("colorBlue", 0, 255, 12, 22, 0, 42)),
            new E57File.Scan(new[] { Math.Sqrt(0.5), 0, 0, Math.Sqrt(0.5) }, new[] { 0.0, 5, 1 },
                E57File.Float("cartesianX", false, 1, 0, 2), E57File.Float("cartesianY", false, 0, 1, 2), E57File.Float("cartesianZ", true, 0, 0, 0.5),
                E57File.Int("intensity", 0, 255, 7, 8, 9)));
        return path;
    }

    ConversionResult Run(string input, ConversionOutputFormat format, double multiplier = 1, bool reduce = false)
    {
        return ConversionEngine.Run(new ConversionRequest { InputPaths = new[] { input }, OutputDirectory = PathOf("out"), OutputFormat = format, KeepSourceFileNames = true,
            Multiplier = multiplier, AllowAttributeReduction = reduce, E57NativeLibraryPath = Library }, CancellationToken.None);
    }

    static VpcPoint[] ReadBack(string path)
    {
        if (path.EndsWith(".az")) using (var az = QuavotiaFile.Open(path)) az.ExportVpc(path += ".vpc");
        using (var reader = new Vpc17PagedReader(path)) return reader.ReadAllPages(4096, CancellationToken.None).SelectMany(page => page.Points).OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
    }

    static string Output(ConversionResult result)
    {
        Assert.True(result.Failures.Count == 0, string.Join("\n", result.Failures.Select(f => f.ErrorMessage)));
        return result.Outputs.Single().OutputPath;
    }

    static void AssertTwoScans(string output, IEnumerable<string> warnings, double scale)
    {
        Assert.Contains("E57 已按标准坐标无效标记跳过 1 个无效点；有效的局部原点保留。", warnings);
        Assert.Contains(warnings, w => w.Contains("缺少 强度、分类"));
        Assert.Contains(warnings, w => w.Contains("缺少 颜色、分类"));
        // World frame: A + (10,0,0); B rotated (x,y) -> (-y,x) then + (0,5,1).
        var expected = new[] { new[] { -2, 7, 1.5, 200, 9 }, new double[] { -1, 5, 1, 200, 8 }, new double[] { 0, 6, 1, 200, 7 },
            new double[] { 10, 0, 0, 20, 0 }, new double[] { 11, 2, 3, 10, 0 }, new double[] { 13, 1, -1, 40, 0 } };
        VpcPoint[] points = ReadBack(output);
        Assert.Equal(6, points.Length);
        for (int i = 0; i < 6; i++)
        {
            Assert.InRange(Math.Abs(points[i].X - expected[i][0] * scale) + Math.Abs(points[i].Y - expected[i][1] * scale) + Math.Abs(points[i].Z - expected[i][2] * scale), 0, 3 * 0.000112);
            Assert.Equal(new[] { (byte)expected[i][3], (byte)expected[i][4] }, new[] { points[i].Red, points[i].Attribute3 });
        }
    }

    [Fact]
    public void E57ConvertsToAzAndVpcThroughTheRawSpoolWithPosesInvalidPointsAndMissingAttributes()
    {
        string input = TwoScans();
        Assert.True(ConversionE57RawSource.CanUse(new[] { input }, new ConversionRequest()));
        var run = Cli("--input", input, "--output", PathOf("cli"), "--format", "az");
        Assert.True(run.Code == 0, run.Error);
        AssertTwoScans((string)((Dictionary<string, object>)((ArrayList)run.Json["outputs"])[0])["OutputPath"], ((ArrayList)run.Json["warnings"]).Cast<string>().ToList(), 1);
        var vpc = Run(input, ConversionOutputFormat.Vpc);
        AssertTwoScans(Output(vpc), vpc.Warnings, 1);
    }

    [Fact]
    public void TransformRequestOnE57TakesTheReadPath()
    {
        string input = TwoScans();
        Assert.False(ConversionE57RawSource.CanUse(new[] { input }, new ConversionRequest { Multiplier = 2 }));
        var result = Run(input, ConversionOutputFormat.Vpc, 2);
        AssertTwoScans(Output(result), result.Warnings, 2);
    }

    [Fact]
    public void PrefetchedStreamRefusesAnEarlyEndAndBadMarkers()
    {
        var options = new ConversionRequest();
        E57BlockPrefetch.ReadBlock early = (ConversionE57Reader.NativePoint[] output, out uint warnings) => { warnings = 0; return 0; };
        Assert.Equal("E57 点流提前结束。", Assert.Throws<InvalidDataException>(() => ConversionE57Reader.Read(early, 3, options, CancellationToken.None, null).ToList()).Message);
        E57BlockPrefetch.ReadBlock marked = (ConversionE57Reader.NativePoint[] output, out uint warnings) => { warnings = 0; output[0] = default; output[1].Invalid = 2; return 2; };
        Assert.Equal("E57 原生桥返回的点标记无效。", Assert.Throws<InvalidDataException>(() => ConversionE57Reader.Read(marked, 2, options, CancellationToken.None, null).ToList()).Message);
    }

    [Fact]
    public void NormalisedIntensityAndExtraFieldsNeedAttributeReduction()
    {
        string input = PathOf("scan.e57");
        E57File.Write(input, new E57File.Scan(new[] { 1.0, 0, 0, 0 }, new[] { 0.0, 0, 0 },
            E57File.Float("cartesianX", false, 0, 1), E57File.Float("cartesianY", false, 0, 0), E57File.Float("cartesianZ", false, 0, 0),
            E57File.Float("intensity", true, 0.5, 1), E57File.Float("timeStamp", false, 1, 2))
            { Extra = "<intensityLimits type=\"Structure\"><intensityMinimum type=\"Float\">0</intensityMinimum><intensityMaximum type=\"Float\">1</intensityMaximum></intensityLimits>" });
        Assert.Contains("须显式允许属性降精度", Run(input, ConversionOutputFormat.Vpc).Failures.Single().ErrorMessage);
        var reduced = Run(input, ConversionOutputFormat.Vpc, reduce: true);
        Assert.Contains(reduced.Warnings, w => w.StartsWith("E57 强度已按文件声明的强度范围映射"));
        Assert.Contains(reduced.Warnings, w => w.StartsWith("E57 时间戳"));
        Assert.Equal(new byte[] { 128, 255 }, ReadBack(Output(reduced)).Select(p => p.Attribute3).ToArray());
    }
}

/// <summary>Writes small real ASTM E57 files: 1024-byte pages ending in a big-endian CRC-32C, one compressed-vector
/// section per scan (bitPackCodec, each field's bytestream split over two data packets), then the XML section.</summary>
static class E57File
{
    internal sealed class Field { internal string Xml; internal int Bits; internal Func<double, ulong> Raw; internal double[] Values; }
    internal sealed class Scan
    {
        internal readonly double[] Rotation, Translation; internal readonly Field[] Fields; internal string Extra = "";
        internal Scan(double[] rotation, double[] translation, params Field[] fields) { Rotation = rotation; Translation = translation; Fields = fields; }
    }
    static string N(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    internal static Field Int(string name, long min, long max, params double[] values) { return Integer(name, "Integer", min, max, 1, values); }
    internal static Field Scaled(string name, double scale, params double[] values) { return Integer(name, "ScaledInteger", -100000, 100000, scale, values); }
    static Field Integer(string name, string type, long min, long max, double scale, double[] values)
    {
        int bits = 0; while (bits < 64 && ((ulong)(max - min) >> bits) != 0) bits++;
        return new Field { Bits = bits, Values = values, Raw = v => (ulong)((long)Math.Round(v / scale) - min),
            Xml = "<" + name + " type=\"" + type + "\" minimum=\"" + min + "\" maximum=\"" + max + "\"" + (type == "Integer" ? "" : " scale=\"" + N(scale) + "\" offset=\"0\"") + "/>" };
    }
    internal static Field Float(string name, bool single, params double[] values)
    {
        return new Field { Bits = single ? 32 : 64, Values = values, Xml = "<" + name + " type=\"Float\"" + (single ? " precision=\"single\"" : "") + "/>",
            Raw = v => single ? BitConverter.ToUInt32(BitConverter.GetBytes((float)v), 0) : (ulong)BitConverter.DoubleToInt64Bits(v) };
    }
    static byte[] Pack(Field field)
    {
        var bytes = new List<byte>(); int bit = 0;
        foreach (double value in field.Values)
            for (int b = 0; b < field.Bits; b++, bit++)
            {
                if ((bit & 7) == 0) bytes.Add(0);
                if ((field.Raw(value) >> b & 1) != 0) bytes[bytes.Count - 1] |= (byte)(1 << (bit & 7));
            }
        return bytes.ToArray();
    }
    static long Physical(long logical) { return logical / 1020 * 1024 + logical % 1020; }

    internal static void Write(string path, params Scan[] scans)
    {
        var data = new MemoryStream(); var w = new BinaryWriter(data); var xml = new StringBuilder();
        data.SetLength(48); data.Position = 48;
        foreach (Scan scan in scans)
        {
            long section = data.Position;
            byte[][] streams = scan.Fields.Select(Pack).ToArray();
            data.Position += 32;
            for (int half = 0; half < 2; half++)
            {
                long start = data.Position;
                var slices = streams.Select(s => s.Skip(half * (s.Length + 1) / 2).Take(half == 0 ? (s.Length + 1) / 2 : s.Length).ToArray()).ToArray();
                int length = 6 + 2 * slices.Length + slices.Sum(s => s.Length); length += -length & 3;
                w.Write((byte)1); w.Write((byte)0); w.Write((ushort)(length - 1)); w.Write((ushort)slices.Length);
                foreach (byte[] s in slices) w.Write((ushort)s.Length);
                foreach (byte[] s in slices) w.Write(s);
                data.Position = start + length;
            }
            long end = data.Position;
            data.Position = section; w.Write((byte)1); w.Write(new byte[7]); w.Write(end - section); w.Write(Physical(section + 32)); w.Write(0L);
            data.Position = end;
            string[] q = { "w", "x", "y", "z" };
            xml.Append("<vectorChild type=\"Structure\"><guid type=\"String\"><![CDATA[scan" + section + "]]></guid><pose type=\"Structure\"><rotation type=\"Structure\">")
               .Append(string.Concat(q.Select((a, i) => "<" + a + " type=\"Float\">" + N(scan.Rotation[i]) + "</" + a + ">")))
               .Append("</rotation><translation type=\"Structure\">")
               .Append(string.Concat(q.Skip(1).Select((a, i) => "<" + a + " type=\"Float\">" + N(scan.Translation[i]) + "</" + a + ">")))
               .Append("</translation></pose><points type=\"CompressedVector\" fileOffset=\"" + Physical(section) + "\" recordCount=\"" + scan.Fields[0].Values.Length + "\">")
               .Append("<prototype type=\"Structure\">" + string.Concat(scan.Fields.Select(f => f.Xml)) + "</prototype><codecs type=\"Vector\" allowHeterogeneousChildren=\"1\"/></points>")
               .Append(scan.Extra + "</vectorChild>");
        }
        byte[] text = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<e57Root type=\"Structure\" xmlns=\"http://www.astm.org/COMMIT/E57/2010-e57-v1.0\">"
            + "<formatName type=\"String\"><![CDATA[ASTM E57 3D Imaging Data File]]></formatName><guid type=\"String\"><![CDATA[tests]]></guid><versionMajor type=\"Integer\">1</versionMajor><versionMinor type=\"Integer\"/>"
            + "<data3D type=\"Vector\" allowHeterogeneousChildren=\"1\">" + xml + "</data3D><images2D type=\"Vector\" allowHeterogeneousChildren=\"1\"/></e57Root>");
        long xmlStart = data.Position; w.Write(text);
        long pages = (data.Length + 1019) / 1020;
        data.Position = 0; w.Write(Encoding.ASCII.GetBytes("ASTM-E57")); w.Write(1); w.Write(0); w.Write(pages * 1024); w.Write(Physical(xmlStart)); w.Write((long)text.Length); w.Write(1024L);
        data.SetLength(pages * 1020);
        byte[] logical = data.ToArray();
        using (var file = File.Create(path))
            for (long page = 0; page < pages; page++)
            {
                file.Write(logical, (int)(page * 1020), 1020);
                uint crc = Crc32C(logical, (int)(page * 1020), 1020);
                file.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, 0, 4);
            }
    }

    static uint Crc32C(byte[] bytes, int offset, int count)
    {
        uint crc = uint.MaxValue;
        for (int i = offset; i < offset + count; i++)
        {
            crc ^= bytes[i];
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0x82F63B78u : crc >> 1;
        }
        return ~crc;
    }
}
