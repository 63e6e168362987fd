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

public class CommandLineTests : TempFolderTest
{
    static string Lines(int count, Func<int, string> line) { var text = new StringBuilder(); for (int i = 0; i < count; i++) text.AppendLine(line(i)); return text.ToString(); }
    static string F(double value) { return value.ToString("0.0###", CultureInfo.InvariantCulture); }

    static VpcPoint[] ReadBack(string path)
    {
        using (var reader = new Vpc17PagedReader(path)) return reader.ReadAllPages(4096, CancellationToken.None).SelectMany(page => page.Points).ToArray();
    }

    static object[] Items(Dictionary<string, object> json, string key) { return ((ArrayList)json[key]).ToArray(); }
    static string Field(object item, string key) { return Convert.ToString(((Dictionary<string, object>)item)[key], CultureInfo.InvariantCulture); }

    [Fact]
    public void AsciiInputsConvertToVpcOneOutputEachAndReadBackPointByPoint()
    {
        string xyz = Write("a.xyz", Lines(5, i => F(i * 0.25) + " " + F(1 + i * 0.5) + " " + F(2 - i * 0.125) + " 10 20 30 " + (i * 10)));
        string txt = Write("b.txt", Lines(3, i => F(i) + " 0 0"));
        string csv = Write("c.csv", Lines(4, i => F(i) + ",1,2," + (i * 40) + ",5,6,7"));
        string pts = Write("d.pts", "3\n" + Lines(3, i => F(i) + " 1 1 " + (i * 100) + " 1 2 3"));
        var run = Cli("--input", xyz, "--input", txt, "--ascii-layout", "auto", "--input", csv, "--input", pts, "--output", PathOf("out"));
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal(new[] { "a.vpc", "b.vpc", "c.vpc", "d.vpc" }, Items(run.Json, "outputs").Select(o => Path.GetFileName(Field(o, "OutputPath"))).ToArray());
        Assert.Equal(15, Convert.ToInt32(run.Json["totalPoints"]));
        var a = ReadBack(PathOf("out/a.vpc")).OrderBy(p => p.X).ToArray();
        for (int i = 0; i < 5; i++)
        {
            Assert.InRange(Math.Abs(a[i].X - i * 0.25) + Math.Abs(a[i].Y - (1 + i * 0.5)) + Math.Abs(a[i].Z - (2 - i * 0.125)), 0, 3 * 0.000112);
            Assert.Equal(new byte[] { 20, 30, (byte)(i * 10), 10 }, new[] { a[i].Red, a[i].Green, a[i].Blue, a[i].Attribute3 });
        }
        Assert.All(ReadBack(PathOf("out/b.vpc")), p => Assert.Equal(200, p.Red));
        Assert.Equal(new byte[] { 0, 40, 80, 120 }, ReadBack(PathOf("out/c.vpc")).Select(p => p.Attribute3).OrderBy(v => v).ToArray());
        Assert.Equal(new[] { 0, 1, 2 }, ReadBack(PathOf("out/d.vpc")).Select(p => (int)Math.Round(p.X)).OrderBy(x => x).ToArray());
    }

    [Fact]
    public void CombineNumberAndNeverOverwrite()
    {
        string one = Write("one.xyz", Lines(4, i => F(i) + " 0 0 1 2 3 4")), two = Write("two.xyz", Lines(6, i => "0 " + F(i) + " 0 1 2 3 4"));
        var combined = Cli("--input", one, "--input", two, "--combine", "--name", "all", "--output", Dir);
        Assert.True(combined.Code == 0, combined.Error);
        Assert.Equal(10, ReadBack(PathOf("all.vpc")).Length);
        var numbered = Cli("--input", one, "--input", two, "--numbered", "--name", "part", "--output", Dir);
        Assert.Equal(0, numbered.Code);
        Assert.Equal(4, ReadBack(PathOf("part-001.vpc")).Length);
        Assert.Equal(6, ReadBack(PathOf("part-002.vpc")).Length);
        long before = new FileInfo(PathOf("all.vpc")).Length;
        var again = Cli("--input", two, "--combine", "--name", "all", "--output", Dir);
        Assert.Equal(PathOf("all (2).vpc"), Field(Items(again.Json, "outputs").Single(), "OutputPath"));
        Assert.Equal(before, new FileInfo(PathOf("all.vpc")).Length);
    }

    [Fact]
    public void UnitMultiplierAndLayoutScaleAndPickColumns()
    {
        string input = Write("mm.xyz", Lines(2, i => F(1000 + i * 500) + " 250 0 " + (i + 7) + " 9 8 7"));
        var run = Cli("--input", input, "--unit", "mm", "--multiplier", "2", "--ascii-layout", "xyzirgb", "--output", Dir);
        Assert.True(run.Code == 0, run.Error);
        var points = ReadBack(PathOf("mm.vpc")).OrderBy(p => p.X).ToArray();
        Assert.Equal(new[] { 2.0, 3.0 }, points.Select(p => Math.Round(p.X, 3)).ToArray());
        Assert.Equal(0.5, points[0].Y, 3);
        Assert.Equal(new byte[] { 9, 8, 7, 7 }, new[] { points[0].Red, points[0].Green, points[0].Blue, points[0].Attribute3 });
        var wrongColumns = Cli("--input", input, "--ascii-layout", "xyzrgb", "--output", PathOf("w"));
        Assert.Equal(2, wrongColumns.Code);
        Assert.Equal(1, Cli("--input", input, "--unit", "furlong", "--output", Dir).Code);
    }

    [Fact]
    public void ResultJsonWarningsFailuresAndExitCodes()
    {
        string good = Write("good.xyz", Lines(3, i => F(i) + " 0 0 1 2 3 4")), bad = Write("bad.xyz", "1 2 three\n");
        string resultFile = PathOf("result.json");
        var run = Cli("--input", good, "--input", bad, "--output", PathOf("out"), "--result-json", resultFile);
        Assert.Equal(2, run.Code);
        Assert.Single(Items(run.Json, "outputs"));
        Assert.Equal(bad, Field(Items(run.Json, "failures").Single(), "InputPath"));
        Assert.NotEmpty(Items(run.Json, "warnings"));
        Assert.Equal(2, Convert.ToInt32(run.Json["exitCode"]));
        Assert.Contains("\"exitCode\":2", File.ReadAllText(resultFile));
        Assert.Equal(1, Cli("--input", good, "--output", Dir, "--result-json", resultFile).Code);

        var help = Cli("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("--result-json", help.Error);
        foreach (var wrong in new[] { new[] { "--input", good, "--output", Dir, "--bogus", "1" }, new[] { "--input", good, "--output", Dir, "--output", Dir },
            new[] { "--input", good, "--output" }, new[] { "--output", Dir }, new[] { "--input", good, "--format", "las", "--output", Dir } })
        {
            var refused = Cli(wrong);
            Assert.Equal(1, refused.Code);
            Assert.False(string.IsNullOrEmpty((string)refused.Json["error"]));
            Assert.Empty(Items(refused.Json, "outputs"));
        }
    }

    [Fact]
    public void EngineReportsStagesWarnsOnceAndStopsWhenCancelled()
    {
        string a = Write("a.xyz", Lines(3, i => F(i) + " 0 0 1 2 3 4")), b = Write("b.xyz", Lines(3, i => "0 " + F(i) + " 0 1 2 3 4"));
        var stages = new List<string>();
        var warnings = new List<string>();
        var request = new ConversionRequest { InputPaths = new[] { a, b }, OutputDirectory = Dir, KeepSourceFileNames = true, AsciiLayout = ConversionAsciiLayout.XyzRgbIntensity, Warning = warnings.Add };
        var result = ConversionEngine.Run(request, CancellationToken.None, p => { if (!stages.Contains(p.Stage)) stages.Add(p.Stage); });
        Assert.Equal(2, result.Outputs.Count);
        Assert.Contains("逐点校验输出", stages);
        Assert.Equal(warnings.Distinct().Count(), warnings.Count);
        using (var cancel = new CancellationTokenSource())
        {
            cancel.Cancel();
            var cancelled = ConversionEngine.Run(request, cancel.Token);
            Assert.True(cancelled.Cancelled);
            Assert.Empty(cancelled.Outputs);
        }
        request.InputPaths = new[] { a, a };
        Assert.Throws<ArgumentException>(() => ConversionEngine.Run(request, CancellationToken.None));
    }
}
