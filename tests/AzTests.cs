using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Conversion;
using Elrivia.PointCloud.VpcFormat;
using Xunit;

public class AzTests : TempFolderTest
{
    /// <summary>An x y z r g b i cloud; wider than 6.5535 m so it needs 14-byte records.</summary>
    string Cloud(string name, int count)
    {
        var text = new StringBuilder();
        for (int i = 0; i < count; i++)
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0:0.0###} {1:0.0###} {2:0.0###} {3} {4} {5} {6}",
                (i * 37 % 1000) * 0.01, (i * 53 % 700) * 0.01, (i % 13) * 0.1, i % 256, i / 256 % 256, 7, i % 200));
        return Write(name, text.ToString());
    }

    ConversionResult Run(ConversionOutputFormat format, string output, params string[] inputs)
    {
        var result = ConversionEngine.Run(new ConversionRequest { InputPaths = inputs, OutputDirectory = PathOf(output), OutputFormat = format,
            KeepSourceFileNames = true, AsciiLayout = ConversionAsciiLayout.XyzRgbIntensity, AllowAttributeReduction = true }, CancellationToken.None);
        Assert.True(result.Failures.Count == 0, string.Join("; ", result.Failures.Select(f => f.ErrorMessage)));
        return result;
    }

    static string Key(VpcPoint p) => string.Format(CultureInfo.InvariantCulture, "{0:0.000} {1:0.000} {2:0.000} {3} {4} {5} {6}", p.X, p.Y, p.Z, p.Red, p.Green, p.Blue, p.Attribute3);
    static string[] Points(QuavotiaFile file) { var list = new List<string>(); file.Verify(CancellationToken.None, p => list.Add(Key(p))); return list.OrderBy(k => k).ToArray(); }
    static string[] Points(string vpc) { using (var reader = new Vpc17PagedReader(vpc)) return reader.ReadAllPages(4096, CancellationToken.None).SelectMany(p => p.Points).Select(Key).OrderBy(k => k).ToArray(); }

    [Fact]
    public void PointInputsConvertToAzSmallAndThroughTheMappedPath()
    {
        string small = Cloud("small.xyz", 5), large = Cloud("large.xyz", 40000);
        Run(ConversionOutputFormat.Vpc, "vpc", small, large);
        var run = Cli("--input", small, "--input", large, "--output", PathOf("az"), "--format", "az", "--ascii-layout", "xyzrgbi");
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal(40005, Convert.ToInt32(run.Json["totalPoints"]));
        foreach (string name in new[] { "small", "large" })
            using (var file = QuavotiaFile.Open(PathOf("az/" + name + ".az")))
            {
                Assert.Equal(name == "small" ? 5 : 40000, file.PointCount);
                Assert.Equal(Points(PathOf("vpc/" + name + ".vpc")), Points(file));
                if (name == "large") Assert.True(file.NodeCount > 1 && new FileInfo(PathOf("az/large.az")).Length < file.OriginalVpcLength / 2);
            }
    }

    /// <summary>A VPC of another writer's layout: a root split on x with one record after a 3-byte gap, and two leaves that share their two records.</summary>
    string SharedRecordsAndGapVpc()
    {
        var bytes = new MemoryStream();
        var w = new BinaryWriter(bytes);
        w.Write(1); w.Write(17); w.Write(3); w.Write(5L);
        foreach (double v in new double[] { 0, 0, 0, 2, 2, 2 }) w.Write(v);
        w.Write(new byte[56]);
        foreach (var node in new[] { (Flags: 7, Count: 1, Offset: 191L), (Flags: 4, Count: 2, Offset: 166L), (Flags: 4, Count: 2, Offset: 166L) })
        { w.Write((byte)node.Flags); w.Write((byte)11); w.Write((ushort)node.Count); w.Write((ushort)node.Count); w.Write(node.Offset); }
        w.Write(new byte[] { 3, 232, 7, 208, 11, 184, 1, 2, 3, 4, 5, 19, 136, 19, 136, 19, 136, 6, 7, 8, 9, 10, 238, 238, 238, 39, 16, 39, 16, 39, 16, 11, 12, 13, 14, 15 });
        File.WriteAllBytes(PathOf("s.vpc"), bytes.ToArray());
        return PathOf("s.vpc");
    }

    [Fact]
    public void VpcToAzAsIsExportsTheSameBytesAndAzRecompressesAndRebuilds()
    {
        Run(ConversionOutputFormat.Vpc, "vpc", Cloud("c.xyz", 33000));
        foreach (string vpc in new[] { PathOf("vpc/c.vpc"), SharedRecordsAndGapVpc() })
        {
            string name = Path.GetFileNameWithoutExtension(vpc);
            var asIs = Run(ConversionOutputFormat.Quavotia, "az", vpc);
            Assert.Contains(asIs.Warnings, w => w.Contains("原样"));
            Run(ConversionOutputFormat.Quavotia, "az2", PathOf("az/" + name + ".az"));
            Run(ConversionOutputFormat.Vpc, "rebuilt", PathOf("az2/" + name + ".az"));
            foreach (string az in new[] { "az/" + name + ".az", "az2/" + name + ".az" })
                using (var file = QuavotiaFile.Open(PathOf(az)))
                {
                    file.ExportVpc(PathOf(az.Replace('/', '-') + ".vpc"));
                    Assert.Equal(File.ReadAllBytes(vpc), File.ReadAllBytes(PathOf(az.Replace('/', '-') + ".vpc")));
                }
            Assert.Equal(Points(vpc), Points(PathOf("rebuilt/" + name + ".vpc")));
        }
        Assert.Equal(new[] { "0.100 0.200 0.300 1 2 3 4", "0.500 0.500 0.500 6 7 8 9", "1.000 1.000 1.000 11 12 13 14", "1.100 0.200 0.300 1 2 3 4", "1.500 0.500 0.500 6 7 8 9" }, Points(PathOf("s.vpc")));
    }

    [Fact]
    public void QuavotiaFileReadsNodesAndVouchesForCoordinatePackingOnlyAfterDecoding()
    {
        Run(ConversionOutputFormat.Vpc, "vpc", Cloud("c.xyz", 33000));
        Run(ConversionOutputFormat.Quavotia, "az", PathOf("vpc/c.vpc"));
        using (var vpc = new Vpc17PagedReader(PathOf("vpc/c.vpc")))
        using (var file = QuavotiaFile.Open(PathOf("az/c.az")))
        {
            Assert.Equal(33000, file.VerifyForConversion(CancellationToken.None, null).PointCount);
            var packing = file.CaptureCoordinatePacking(CancellationToken.None);
            int node = Array.FindIndex(vpc.GetNodes(), n => n.StoredCount > 0);
            Assert.Throws<InvalidOperationException>(() => file.RequireVerifiedCoordinatePacking(node, packing[node]));
            Assert.Equal(vpc.ReadStoredNodeBytes(node, CancellationToken.None), file.ReadNodePayload(node));
            file.RequireVerifiedCoordinatePacking(node, packing[node]);
            using (var other = QuavotiaFile.Open(PathOf("az/c.az")))
                Assert.Throws<InvalidOperationException>(() => file.RequireVerifiedCoordinatePacking(node, other.CaptureCoordinatePacking(CancellationToken.None)[node]));
        }
    }

    [Fact]
    public void DamagedAzFilesAreRefused()
    {
        Run(ConversionOutputFormat.Quavotia, "az", Cloud("c.xyz", 100));
        byte[] good = File.ReadAllBytes(PathOf("az/c.az"));
        Func<int, string> flipped = at => { byte[] bad = (byte[])good.Clone(); bad[at] ^= 1; string path = PathOf("bad" + at + ".az"); File.WriteAllBytes(path, bad); return path; };
        Assert.Throws<InvalidDataException>(() => QuavotiaFile.Open(flipped(64 + 30)));
        File.WriteAllBytes(PathOf("cut.az"), good.Take(good.Length - 1).ToArray());
        Assert.ThrowsAny<IOException>(() => QuavotiaFile.Open(PathOf("cut.az")));
        int packing = 64 + BitConverter.ToInt32(good, 24) + 16 * BitConverter.ToInt32(good, 28); // the low byte of the first frame's x base
        foreach (int at in new[] { good.Length - 2, good.Length - 30, packing })
            using (var file = QuavotiaFile.Open(flipped(at)))
                Assert.Throws<InvalidDataException>(() => file.Verify());
        Assert.NotEqual(0, Cli("--input", flipped(packing), "--output", PathOf("cli")).Code);
        var result = ConversionEngine.Run(new ConversionRequest { InputPaths = new[] { flipped(good.Length - 30) }, OutputDirectory = PathOf("out"), KeepSourceFileNames = true }, CancellationToken.None);
        Assert.Single(result.Failures);
        Assert.Empty(result.Outputs);
    }

    [Fact]
    public void MappedPartitionMatchesTheManagedCadenceAndTieRuleThroughEveryIndexFormat()
    {
        const int count = 20000, chosen = 700;
        byte[] raw = new byte[count * 29];
        for (int i = 0; i < count; i++) Buffer.BlockCopy(BitConverter.GetBytes((i * 7919 % 10) * 0.5), 0, raw, i * 29, 8);
        File.WriteAllBytes(PathOf("input.raw"), raw);
        using (var mapped = MappedIndexPartitioner.TryCreateWithCancellation(PathOf("input.raw"), count, CancellationToken.None))
        {
            // The managed rule: cadence records by Split, the rest left below the split and at it while left <= right.
            var expectLeft = new List<ulong>(); var expectRight = new List<ulong>(); var expectChosen = new List<ulong>();
            for (int i = 0, next = 0; i < count; i++)
            {
                double x = BitConverter.ToDouble(raw, i * 29);
                if (next < chosen && i == Vpc17StreamWriter.Split(count, chosen, next)) { expectChosen.Add((ulong)i); next++; }
                else (x < 2 || x == 2 && expectLeft.Count <= expectRight.Count ? expectLeft : expectRight).Add((ulong)i);
            }
            byte[] encoded = new byte[chosen * 29];
            var left = new List<ulong>(); var right = new List<ulong>();
            var state = mapped.Begin(count, chosen, 0, 2.0, CancellationToken.None);
            mapped.AllocateBlocks();
            while (state.Seen < count)
            {
                var before = state;
                mapped.PartitionBlock(ref state, (int)Math.Min(16384, count - state.Seen), true, encoded, CancellationToken.None);
                for (long i = 0; i < state.Left - before.Left; i++) left.Add(BitConverter.ToUInt64(mapped.Left, (int)i * 8));
                for (long i = 0; i < state.Right - before.Right; i++) right.Add(BitConverter.ToUInt64(mapped.Right, (int)i * 8));
            }
            Assert.Equal(expectLeft, left);
            Assert.Equal(expectRight, right);
            Assert.Equal(expectChosen.SelectMany(i => raw.Skip((int)i * 29).Take(29)), encoded);
            byte[] gathered = new byte[left.Count * 29];
            mapped.GatherRaw(left.SelectMany(BitConverter.GetBytes).ToArray(), left.Count, false, gathered, CancellationToken.None);
            Assert.Equal(left.SelectMany(i => raw.Skip((int)i * 29).Take(29)), gathered);
            // Every gap code: runs of 1, gaps of 1 or 2, one byte, two bytes, four bytes; and the 4-byte packing.
            var lists = new[] { Enumerable.Range(5, 20000).Select(i => (long)i), Enumerable.Range(0, 300).Select(i => i * 3L / 2), Enumerable.Range(0, 60).Select(i => i * 200L), new[] { 0L, 9000, 70000 }, new[] { 1L, 100000, uint.MaxValue }, left.Select(i => (long)i) };
            foreach (bool delta in new[] { true, false })
                foreach (var list in lists.Select(l => l.Select(i => (ulong)i).ToArray()))
                {
                    var codec = IndexFileCodec.TryCreateForOutput(1L << 32, delta);
                    var stream = new MemoryStream();
                    byte[] values = list.SelectMany(BitConverter.GetBytes).ToArray();
                    for (int at = 0; at < list.Length; at += 16384)
                    {
                        int n = Math.Min(16384, list.Length - at);
                        byte[] block = values.Skip(at * 8).Take(n * 8).ToArray();
                        if (delta) stream.Write(codec.Delta.WriteFrame, 0, codec.Delta.Pack(block, n, CancellationToken.None));
                        else { codec.Pack(block, n, CancellationToken.None); stream.Write(block, 0, n * 4); }
                    }
                    stream.Position = 0;
                    using (var reader = new IndexFileReader(stream, list.Length, codec))
                    {
                        byte[] back = new byte[list.Length * 8];
                        reader.Read(back, list.Length, CancellationToken.None);
                        reader.Complete(CancellationToken.None);
                        Assert.Equal(values, back);
                    }
                }
        }
    }
}
