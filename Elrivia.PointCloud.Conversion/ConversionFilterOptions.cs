using System;

namespace Elrivia.PointCloud.Conversion;

/// <summary>Filter, noise, and diagnostic options for conversion.</summary>
public sealed class ConversionFilterOptions
{
    public double SpacingMetres;
    public double NoiseRadiusMetres;
    /// <summary>
    /// Defaults to null unless a caller assigns a handler.
    /// </summary>
    public Action<string> Warning;
}
