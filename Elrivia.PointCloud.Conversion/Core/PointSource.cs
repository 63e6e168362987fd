/*
 * Declares how a point source reports its count and bounds, reads points in cancellable blocks, or
 * fetches one point by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace Elrivia.PointCloud.Core {
public interface IPointSource { long Count { get; } PointBounds Bounds { get; } IEnumerable<PointRecord[]> ReadBlocks(int blockSize, CancellationToken cancellationToken); bool TryGetPoint(long id, out PointRecord point); }
/// <summary>
/// The values are bit flags, so they combine: Color | Intensity gives 3.
/// </summary>
[Flags] public enum PointAttributes { None = 0, Color = 1, Intensity = 2, Classification = 4, RawAttributes = 8 }
}
