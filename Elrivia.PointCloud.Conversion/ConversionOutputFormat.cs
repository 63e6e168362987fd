/*
 * Declares coordinate reference system kinds, numbered from 1, and the two conversion output
 * formats.
 */
using Elrivia.PointCloud.Core;
using Elrivia.PointCloud.VpcFormat;
namespace Elrivia.PointCloud.Conversion {
public enum ProjCrsKind { Geographic = 1, Projected = 2, Geocentric = 3 }
public enum ConversionOutputFormat { Vpc, Quavotia }
}
