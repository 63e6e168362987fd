/*
 * Enumerates reader options for source files: ASCII column layouts, LAS value range handling, and
 * horizontal axis order.
 */
using Elrivia.PointCloud.Core;
namespace Elrivia.PointCloud.Conversion {
public enum ConversionAsciiLayout { Xyz, XyzRgb, XyzIntensity, XyzIntensityRgb, XyzRgbIntensity, Auto } public enum ConversionLasRange { PreserveByteValues, FullUInt16Range, Auto } public enum ConversionCoordinateOrder { EastNorthOrLongitudeLatitude, NorthEastOrLatitudeLongitude } }
