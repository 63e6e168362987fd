/*
 * Presents another point source with an affine transform applied to each point it yields, leaving
 * the underlying data unchanged. Count comes straight from the wrapped source, while Bounds is
 * computed once at construction by transforming the eight corners of the source's box.
 * Single-point lookups and block reads pass through to the wrapped source and transform each
 * result on the way out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Elrivia.PointCloud.Core
{
    public sealed class TransformedPointSource : IPointSource
    {
        private readonly IPointSource source;
        private readonly AffineTransform3d transform;

        public long Count { get { return source.Count; } }
        public PointBounds Bounds { get; private set; }

        public TransformedPointSource(IPointSource source, AffineTransform3d transform)
        {
            if (source == null || transform == null) throw new ArgumentNullException(source == null ? "source" : "transform");
            this.source = source;
            this.transform = transform;
            PointBounds raw = source.Bounds;
            PointBounds result = PointBounds.Empty;
            if (!raw.IsEmpty)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose min or max on X, Y and Z; for example, i = 5
                    // (binary 101) gives (MaxX, MinY, MaxZ). An affine map sends the box to a
                    // parallelepiped whose extremes are these corner images, so their enclosing
                    // box contains every transformed point. An empty source keeps empty bounds.
                    result = result.Include(transform.Apply(new PointRecord(0L,
                        (i & 1) == 0 ? raw.MinX : raw.MaxX, (i & 2) == 0 ? raw.MinY : raw.MaxY, (i & 4) == 0 ? raw.MinZ : raw.MaxZ)));
                }
            }
            Bounds = result;
        }

        public bool TryGetPoint(long id, out PointRecord point)
        {
            PointRecord raw;
            if (!source.TryGetPoint(id, out raw)) { point = default(PointRecord); return false; }
            point = transform.Apply(raw); return true;
        }

        public IEnumerable<PointRecord[]> ReadBlocks(int blockSize, CancellationToken cancellationToken)
        {
            // Because ReadBlocks is an iterator, this check runs on the first MoveNext, not when
            // ReadBlocks is called.
            cancellationToken.ThrowIfCancellationRequested();
            foreach (PointRecord[] block in this.source.ReadBlocks(blockSize, cancellationToken))
            {
                PointRecord[] transformed = new PointRecord[block.Length];
                for (int i = 0; i < block.Length; i++)
                {
                    // Cancellation is checked again every 256 points (i = 0, 256, 512, ...). Each
                    // block gets a new array, so the source's block is left unchanged.
                    if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                    transformed[i] = transform.Apply(block[i]);
                }
                yield return transformed;
            }
        }
    }
}
