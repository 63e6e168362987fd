using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Elrivia.PointCloud.Conversion;
using Elrivia.PointCloud.VpcFormat;
using Xunit;

public class ProjTests : TempFolderTest
{
    static readonly string ProjData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native", "proj", "data");
    const double Tolerance = 0.001; // PROJ's digits to 4 decimals plus VPC's 0.112 mm encoding

    ConversionResult Convert(string text, int source, int target, Action<ConversionRequest> change = null, string name = "p.xyz")
    {
        var request = new ConversionRequest { InputPaths = new[] { Write(name, text) }, OutputDirectory = PathOf("out"), KeepSourceFileNames = true,
            AutoRenameExistingOutputs = true, SourceEpsg = source, TargetEpsg = target, ProjDataDirectory = ProjData };
        change?.Invoke(request);
        return ConversionEngine.Run(request, CancellationToken.None);
    }

    static VpcPoint Single(ConversionResult result)
    {
        Assert.True(result.Failures.Count == 0, string.Join("\n", result.Failures.Select(f => f.ErrorMessage)));
        using (var reader = new Vpc17PagedReader(result.Outputs.Single().OutputPath))
            return reader.ReadAllPages(16, CancellationToken.None).SelectMany(page => page.Points).Single();
    }

    static void Near(double[] expected, VpcPoint point)
    {
        Assert.InRange(Math.Abs(point.X - expected[0]), 0, Tolerance);
        Assert.InRange(Math.Abs(point.Y - expected[1]), 0, Tolerance);
        if (expected.Length > 2) Assert.InRange(Math.Abs(point.Z - expected[2]), 0, Tolerance);
    }

    [Fact]
    public void CommandLineTransformsLongitudeLatitudeToUtmAndGeocentric()
    {
        string input = Write("wgs.xyz", "114 22 0\n");
        var utm = Cli("--input", input, "--ascii-layout", "xyz", "--output", PathOf("utm"), "--source-epsg", "4326", "--target-epsg", "32650");
        Assert.True(utm.Code == 0, utm.Error);
        var ecef = Cli("--input", input, "--ascii-layout", "xyz", "--output", PathOf("ecef"), "--source-epsg", "4326", "--target-epsg", "4978");
        Assert.True(ecef.Code == 0, ecef.Error);
        using (var reader = new Vpc17PagedReader(PathOf("utm/wgs.vpc"))) Near(new[] { 190234.9499, 2435866.7917, 0 }, reader.ReadAllPages(16, CancellationToken.None).Single().Points.Single());
        using (var reader = new Vpc17PagedReader(PathOf("ecef/wgs.vpc"))) Near(new[] { -2406451.3872, 5404978.3102, 2374412.8953 }, reader.ReadAllPages(16, CancellationToken.None).Single().Points.Single());
    }

    [Fact]
    public void ProjectedToProjectedInSurveyFeetAgreesWithCs2cs()
    {
        // EPSG:2263 (NY Long Island, US survey feet) to EPSG:32618 (UTM 18N, metres); the file is in US survey feet.
        var point = Single(Convert("1000000 200000 10\n", 2263, 32618, r => r.SourceUnitMetres = 1200.0 / 3937.0));
        var start = new ProcessStartInfo("cs2cs", "-f %.6f EPSG:2263 EPSG:32618") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (var cs2cs = Process.Start(start))
        {
            cs2cs.StandardInput.WriteLine("1000000 200000 10"); cs2cs.StandardInput.Close();
            var expected = cs2cs.StandardOutput.ReadToEnd().Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            Near(expected, point);
        }
        Assert.Equal(10 * 1200.0 / 3937.0, point.Z, 3);
    }

    [Fact]
    public void LatitudeLongitudeOrderIsSwappedByTheAxisOrderOption()
    {
        Near(new[] { 190234.9499, 2435866.7917 }, Single(Convert("22 114 0\n", 4326, 32650, r => r.CoordinateOrder = ConversionCoordinateOrder.NorthEastOrLatitudeLongitude)));
        Assert.Contains("经纬度越界", Convert("22 114 0\n", 4326, 32650).Failures.Single().ErrorMessage);
    }

    [Fact]
    public void Egm96OrthometricHeightGainsTheGeoidUndulation()
    {
        // At longitude 0, latitude 0 EGM96 gives N = 17.1616 m: geocentric X is the WGS84 semi-major axis plus H + N.
        Near(new[] { 6378137 + 10 + 17.1616, 0, 0 }, Single(Convert("0 0 10\n", 4326, 4978, r => r.ApplyEgm96OrthometricHeight = true)));
    }

    [Fact]
    public void DatumChangeWarningNamesTheOperationProjUsed()
    {
        // DHDN / Gauss-Kruger zone 3 to ETRS89 / UTM 32N: PROJ offers several operations and the chosen one has no name until used.
        string warning = Convert("3500000 5500000 100\n", 31467, 25832).Warnings.Single(w => w.Contains("操作："));
        Assert.NotEqual("", warning.Substring(warning.IndexOf("操作：") + 3).Trim());
    }

    [Fact]
    public void RefusedTransforms()
    {
        Func<ConversionResult, string> refusal = result => { Assert.Empty(result.Outputs); return result.Failures.Single().ErrorMessage; };
        Assert.Contains("目标不能是经纬度", refusal(Convert("1 2 3\n", 32650, 4326)));
        Assert.Throws<ArgumentException>(() => Convert("1 2 3\n", 32650, 0));
        Assert.Contains("E57、RCS、RCP", refusal(Convert("not a scan", 4326, 32650, null, "scan.rcs")));
        Assert.Contains("EGM96", refusal(Convert("1 2 3\n", 32650, 4978, r => r.ApplyEgm96OrthometricHeight = true)));
        Assert.Contains("EPSG:999999", refusal(Convert("1 2 3\n", 999999, 32650)));
    }
}
