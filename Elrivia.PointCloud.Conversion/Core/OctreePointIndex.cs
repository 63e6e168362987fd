/*
 * Builds an octree over a MemoryPointSource and answers box, nearest-point, ray and
 * level-of-detail queries from it. The constructor splits point indices at bounding-box midpoints
 * into up to eight children. Splitting stops when a node holds at most leafCapacity points,
 * reaches maxDepth, or cannot be split. The leaves are then flattened depth-first into
 * spatialOrder, so points close in space sit close in that array. Query and QueryRay walk the tree
 * with an explicit stack and prune nodes whose bounds miss the box or the radius-widened ray;
 * Nearest runs on Query, and EnumerateLod samples evenly along spatialOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Elrivia.PointCloud.Core
{
    public sealed class OctreePointIndex
    {
        /// <summary>
        /// A node is a leaf exactly when Indices is non-null; inner nodes hold only Children, one
        /// per non-empty octant.
        /// </summary>
        private sealed class Node
        {
            internal PointBounds Bounds;
            internal Node[] Children;
            internal int[] Indices;
        }

        private readonly MemoryPointSource source;
        private readonly Node root;
        /// <summary>
        /// Holds every source index once, in depth-first leaf order.
        /// </summary>
        private readonly int[] spatialOrder;

        public IPointSource Source { get { return source; } }
        public long Count { get { return source.Count; } }
        public PointBounds Bounds { get { return source.Bounds; } }

        public OctreePointIndex(MemoryPointSource source, int leafCapacity = 1024, int maxDepth = 20, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (source == null) throw new ArgumentNullException("source");
            if (leafCapacity < 1 || maxDepth < 1 || maxDepth > 64) throw new ArgumentOutOfRangeException("leafCapacity or maxDepth");
            cancellationToken.ThrowIfCancellationRequested();
            this.source = source;
            // The checked cast throws OverflowException for sources with more than int.MaxValue
            // points.
            var indices = Enumerable.Range(0, checked((int)source.Count)).ToArray();
            // An empty source leaves root null, and every query then yields nothing.
            root = indices.Length == 0 ? null : Build(indices, 0, leafCapacity, maxDepth, cancellationToken);
            var order = new List<int>(indices.Length);
            if (root != null) Flatten(root, order);
            cancellationToken.ThrowIfCancellationRequested();
            spatialOrder = order.ToArray();
        }

        private Node Build(int[] indices, int depth, int capacity, int maxDepth, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PointBounds b = PointBounds.Empty;
            int visits = 0;
            foreach (int i in indices)
            {
                // Masking with 255 checks the token once every 256 points to keep the loop cheap.
                if (((visits++) & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                b = b.Include(source.GetPointAt(i));
            }
            var n = new Node { Bounds = b };
            if (indices.Length <= capacity || depth >= maxDepth)
            {
                n.Indices = indices;
                return n;
            }

            // Halving each bound before adding keeps MinX + MaxX from overflowing to infinity for
            // very large coordinates.
            double mx = b.MinX / 2.0 + b.MaxX / 2.0;
            double my = b.MinY / 2.0 + b.MaxY / 2.0;
            double mz = b.MinZ / 2.0 + b.MaxZ / 2.0;
            var groups = new List<int>[8];
            int used = 0;
            foreach (int i in indices)
            {
                if (((visits++) & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                var p = source.GetPointAt(i);
                // Bit 1 is x, bit 2 is y and bit 4 is z, and points on a midpoint go to the upper
                // half; for example x ≥ mx, y < my, z ≥ mz gives octant 1|4 = 5.
                int oct = (p.X >= mx ? 1 : 0) | (p.Y >= my ? 2 : 0) | (p.Z >= mz ? 4 : 0);
                if (groups[oct] == null) { groups[oct] = new List<int>(); used++; }
                groups[oct].Add(i);
            }
            // If every point lands in one octant, as with many identical points, splitting would
            // recurse on the same set, so the node stays a leaf even above capacity.
            if (used <= 1) { n.Indices = indices; return n; }
            var kids = new List<Node>(used);
            // Children are built in octant order 0 to 7, and that order fixes spatialOrder.
            for (int i = 0; i < 8; i++) if (groups[i] != null) kids.Add(Build(groups[i].ToArray(), depth + 1, capacity, maxDepth, cancellationToken));
            n.Children = kids.ToArray();
            return n;
        }

        private static void Flatten(Node node, List<int> result)
        {
            if (node.Indices != null) { result.AddRange(node.Indices); return; }
            foreach (var child in node.Children) Flatten(child, result);
        }

        public IEnumerable<PointRecord> Query(PointBounds bounds, PointFilter filter, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // As an iterator, this body, including the cancellation check above, runs only when
            // enumeration starts.
            if (root == null || bounds.IsEmpty) yield break;
            filter = filter ?? PointFilter.All;
            var stack = new Stack<Node>();
            stack.Push(root);
            int visits = 0;
            while (stack.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var node = stack.Pop();
                // Node bounds are the tight bounds of their own points, so a node that misses the
                // box cannot hold a match.
                if (!node.Bounds.Intersects(bounds)) continue;
                if (node.Indices == null)
                {
                    // Pushing in reverse makes children pop in octant order, so hits come out in
                    // spatialOrder order.
                    for (int i = node.Children.Length - 1; i >= 0; i--) stack.Push(node.Children[i]);
                    continue;
                }
                foreach (int sourceIndex in node.Indices)
                {
                    if (((visits++) & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                    var p = source.GetPointAt(sourceIndex);
                    // A leaf that only overlaps the box can still hold outside points, so each
                    // point is tested against both the box and the filter.
                    if (bounds.Contains(p) && filter.Contains(p)) yield return p;
                }
            }
        }

        public IEnumerable<PointRecord> EnumerateLod(int maxPoints, PointFilter filter, CancellationToken cancellationToken)
        {
            // Because this is an iterator, this exception surfaces on the first MoveNext, not at
            // the call.
            if (maxPoints < 0) throw new ArgumentOutOfRangeException("maxPoints");
            cancellationToken.ThrowIfCancellationRequested();
            if (maxPoints == 0 || spatialOrder.Length == 0) yield break;
            filter = filter ?? PointFilter.All;
            // When the filter accepts every point, this samples count evenly spaced positions;
            // with 10 points and maxPoints 4, floor((n+0.5)*10/4) picks positions 1, 3, 6 and 8.
            if (filter.IsUnrestricted || filter.FullyContainsBounds(root.Bounds))
            {
                int count = (int)Math.Min(maxPoints, spatialOrder.LongLength);
                for (int n = 0; n < count; n++)
                {
                    if ((n & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                    int sourceIndex = (int)Math.Floor((n + 0.5) * spatialOrder.LongLength / count);
                    yield return this.source.GetPointAt(spatialOrder[sourceIndex]);
                }
                yield break;
            }
            // Otherwise two passes are made: one counts accepted points, and the next emits the
            // accepted points whose rank matches the same midpoint spacing.
            long filtered = CountAccepted(filter, cancellationToken);
            if (filtered == 0) yield break;
            int target = (int)Math.Min(maxPoints, filtered);
            // With 5 accepted points and target 2, the ranks to emit are floor(1.25) = 1 and
            // floor(3.75) = 3, the second and fourth accepted points.
            long acceptedSeen = 0, nextToEmit = (long)Math.Floor(0.5 * filtered / target);
            int emitted = 0;
            for (int sourceIndex = 0; sourceIndex < spatialOrder.Length && emitted < target; sourceIndex++)
            {
                if ((sourceIndex & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                var point = this.source.GetPointAt(spatialOrder[sourceIndex]);
                if (!filter.Contains(point)) continue;
                if (acceptedSeen == nextToEmit)
                {
                    yield return point;
                    emitted++;
                    if (emitted < target) nextToEmit = (long)Math.Floor((emitted + 0.5) * filtered / target);
                }
                // Emitted points are counted too, so acceptedSeen stays the rank of the next
                // accepted point.
                acceptedSeen++;
            }
        }

        private long CountAccepted(PointFilter filter, CancellationToken cancellationToken)
        {
            long accepted = 0;
            for (int n = 0; n < spatialOrder.Length; n++)
            {
                if ((n & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (filter.Contains(source.GetPointAt(spatialOrder[n]))) accepted++;
            }
            return accepted;
        }

        public PointHit? Nearest(double x, double y, double z, double radius, PointFilter filter, CancellationToken cancellationToken)
        {
            Geometry.RequireFinite(x, "x"); Geometry.RequireFinite(y, "y"); Geometry.RequireFinite(z, "z"); Geometry.RequireFinite(radius, "radius");
            if (radius < 0) throw new ArgumentOutOfRangeException("radius");
            cancellationToken.ThrowIfCancellationRequested();
            // x ± radius can overflow for large finite inputs, so each edge of the search cube
            // goes through Geometry.ClampFinite.
            var search = new PointBounds(Geometry.ClampFinite(x - radius), Geometry.ClampFinite(y - radius), Geometry.ClampFinite(z - radius), Geometry.ClampFinite(x + radius), Geometry.ClampFinite(y + radius), Geometry.ClampFinite(z + radius));
            PointHit? best = null;
            // Starting at radius keeps cube-corner points beyond the sphere out, so the result is
            // null when no point lies within radius.
            double bestDistance = radius;
            foreach (var p in Query(search, filter, cancellationToken))
            {
                double d = Geometry.Length(p.X - x, p.Y - y, p.Z - z);
                // Equal distances go to the smaller point Id, so the result does not depend on
                // traversal order.
                if (d <= bestDistance && (!best.HasValue || d < bestDistance || p.Id < best.Value.Point.Id))
                { best = new PointHit(p, d, 0); bestDistance = d; }
            }
            return best;
        }

        public IEnumerable<PointHit> QueryRay(PointRay ray, double radius, double maxDistance, PointFilter filter, CancellationToken cancellationToken)
        {
            Geometry.RequireFinite(radius, "radius");
            // maxDistance may be positive infinity but not NaN or negative.
            if (radius < 0 || double.IsNaN(maxDistance) || maxDistance < 0 || double.IsNegativeInfinity(maxDistance)) throw new ArgumentOutOfRangeException("radius or maxDistance");
            // Only too-short directions are rejected; the projection below gives distance along
            // the ray only for a unit direction.
            if (Geometry.Length(ray.DirectionX, ray.DirectionY, ray.DirectionZ) < 0.999999999) throw new ArgumentException("A valid ray is required.");
            cancellationToken.ThrowIfCancellationRequested();
            if (root == null) yield break;
            filter = filter ?? PointFilter.All;
            var stack = new Stack<Node>(); stack.Push(root); int visits = 0;
            while (stack.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var node = stack.Pop();
                if (!IntersectsRay(node.Bounds, ray, radius, maxDistance)) continue;
                if (node.Indices == null) { for (int i = node.Children.Length - 1; i >= 0; i--) stack.Push(node.Children[i]); continue; }
                foreach (int sourceIndex in node.Indices)
                {
                    if (((visits++) & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                    var p = source.GetPointAt(sourceIndex);
                    if (!filter.Contains(p)) continue;
                    double dx = p.X - ray.OriginX, dy = p.Y - ray.OriginY, dz = p.Z - ray.OriginZ;
                    // Projecting onto the direction gives the distance along the ray, and points
                    // behind the origin or past maxDistance are skipped.
                    double distance = dx * ray.DirectionX + dy * ray.DirectionY + dz * ray.DirectionZ;
                    if (distance < 0 || distance > maxDistance) continue;
                    // This is the perpendicular distance from the ray line; for origin 0,
                    // direction (1,0,0) and point (3,4,0), distance is 3 and off is 4.
                    double off = Geometry.Length(dx - distance * ray.DirectionX, dy - distance * ray.DirectionY, dz - distance * ray.DirectionZ);
                    // Hits come in traversal order, not sorted by distance.
                    if (off <= radius) yield return new PointHit(p, off, distance);
                }
            }
        }

        private static bool IntersectsRay(PointBounds b, PointRay r, double radius, double maxDistance)
        {
            // The ray's parameter interval starts at [0, maxDistance] and each axis narrows it;
            // boxes are widened by radius so leaves with points near the ray are not pruned.
            double near = 0, far = maxDistance;
            return Slab(b.MinX - radius, b.MaxX + radius, r.OriginX, r.DirectionX, ref near, ref far) &&
                   Slab(b.MinY - radius, b.MaxY + radius, r.OriginY, r.DirectionY, ref near, ref far) &&
                   Slab(b.MinZ - radius, b.MaxZ + radius, r.OriginZ, r.DirectionZ, ref near, ref far);
        }

        private static bool Slab(double min, double max, double origin, double direction, ref double near, ref double far)
        {
            // A ray parallel to this axis meets the slab only if its origin lies inside it.
            if (direction == 0) return origin >= min && origin <= max;
            double a = (min - origin) / direction, b = (max - origin) / direction;
            // A negative direction makes a larger than b, so they are swapped to keep the entry
            // value first.
            if (a > b) { var t = a; a = b; b = t; }
            near = Math.Max(near, a); far = Math.Min(far, b);
            return near <= far;
        }
    }
}
