using System;
using System.Collections.Generic;
namespace Elrivia.PointCloud.Conversion {
public sealed class ConversionRequest {
    public string[] InputPaths; public string OutputDirectory; public ConversionOutputFormat OutputFormat;
    public bool Combine; public string CombinedName; public bool KeepSourceFileNames; public bool AutoRenameExistingOutputs;
    public double SourceUnitMetres = 1.0; public double Multiplier = 1.0; public ConversionAsciiLayout AsciiLayout;
    public bool AllowAttributeReduction; public bool KeepPtxZeroCoordinates; public ConversionLasRange LasColorRange, LasIntensityRange;
    public double SpacingMetres, NoiseRadiusMetres;
    public int SourceEpsg, TargetEpsg; public ConversionCoordinateOrder CoordinateOrder; public bool ApplyEgm96OrthometricHeight;
    public string ProjDataDirectory; public string E57NativeLibraryPath; public Action<string> Warning;
}
public sealed class ConversionResult {
    public readonly List<ConversionOutput> Outputs = new List<ConversionOutput>();
    public readonly List<ConversionFailure> Failures = new List<ConversionFailure>();
    public readonly List<string> Warnings = new List<string>();
    public bool Cancelled;
}
public sealed class ConversionOutput { public string OutputPath; public long PointCount; public double MaximumAxisErrorMetres; }
public sealed class ConversionFailure { public string InputPath; public string ErrorMessage; }
public sealed class ConversionProgress {
    public string Stage, CurrentFile; public long Points, TotalPoints; public int CompletedFiles, TotalFiles;
    public double OverallPercent; public bool OverallIsEstimated;
}
}
