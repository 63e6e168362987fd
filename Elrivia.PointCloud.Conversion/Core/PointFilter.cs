/*
 * Selects points by testing them against a set of oriented half-spaces, each a ClipPlane holding a
 * unit normal, an origin and an offset. A point passes a plane when its signed distance is not
 * below the filter's negated tolerance. ClipPlane values are built from an origin and normal, from
 * a plane equation, or from already stored unit normals, and can be rescaled uniformly with the
 * cloud. PointFilter keeps its planes in an array that callers can reach only through a copy.
 * Besides testing single points, it classifies axis-aligned PointBounds boxes by probing, for each
 * plane, the box corners with the lowest and highest signed distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrivia.PointCloud.Core
{
    /// <summary>
    /// Oriented half-space: normal · (X - origin) + distanceOffset >= 0.
    /// </summary>
    public struct ClipPlane
    {
        /// <summary>
        /// default(ClipPlane) has an all-zero normal, and the length checks in ScaleWorld and the
        /// PointFilter constructor reject such a plane.
        /// </summary>
        public readonly double OriginX, OriginY, OriginZ, NormalX, NormalY, NormalZ, DistanceOffset;

        /// <summary>
        /// The origin and offset must be finite, and the normal is normalized here, so
        /// SignedDistance measures distance in world units whatever length of normal the caller
        /// passes.
        /// </summary>
        public ClipPlane(double ox, double oy, double oz, double nx, double ny, double nz, double distanceOffset = 0.0)
        {
            Geometry.RequireFinite(ox, "originX"); Geometry.RequireFinite(oy, "originY"); Geometry.RequireFinite(oz, "originZ");
            Geometry.RequireFinite(distanceOffset, "distanceOffset");
            Geometry.Normalize(ref nx, ref ny, ref nz);
            OriginX = ox; OriginY = oy; OriginZ = oz;
            NormalX = nx; NormalY = ny; NormalZ = nz; DistanceOffset = distanceOffset;
        }

        /// <summary>
        /// Copies the normal exactly from an existing plane and replaces only the origin and
        /// offset, so ScaleWorld never renormalizes a normal that is already unit length.
        /// </summary>
        private ClipPlane(ClipPlane original, double x, double y, double z, double offset)
        {
            OriginX = x; OriginY = y; OriginZ = z; DistanceOffset = offset;
            NormalX = original.NormalX; NormalY = original.NormalY; NormalZ = original.NormalZ;
        }

        /// <summary>
        /// Assigns every field as given, with no validation; within this struct only
        /// FromStoredUnitNormal calls it, after its own checks.
        /// </summary>
        private ClipPlane(double originX, double originY, double originZ,
            double normalX, double normalY, double normalZ, double distanceOffset, bool normalized)
        {
            OriginX = originX; OriginY = originY; OriginZ = originZ;
            NormalX = normalX; NormalY = normalY; NormalZ = normalZ;
            DistanceOffset = distanceOffset;
        }

        /// <summary>
        /// Restores a plane whose normal is already normalized and keeps the given components
        /// exactly instead of renormalizing them; every value must be finite and the normal's
        /// length must be within 1e-9 of 1, otherwise it throws.
        /// </summary>
        internal static ClipPlane FromStoredUnitNormal(
            double originX, double originY, double originZ,
            double normalX, double normalY, double normalZ, double distanceOffset)
        {
            Geometry.RequireFinite(originX, "originX"); Geometry.RequireFinite(originY, "originY");
            Geometry.RequireFinite(originZ, "originZ"); Geometry.RequireFinite(normalX, "normalX");
            Geometry.RequireFinite(normalY, "normalY"); Geometry.RequireFinite(normalZ, "normalZ");
            Geometry.RequireFinite(distanceOffset, "distanceOffset");
            double normalLength = Geometry.Length(normalX, normalY, normalZ);
            Geometry.RequireFinite(normalLength, "normalLength");
            if (Math.Abs(normalLength - 1d) > 1e-9)
            {
                throw new ArgumentException("Stored clipping normal must have unit length within 1e-9.", "normalLength");
            }
            return new ClipPlane(originX, originY, originZ, normalX, normalY, normalZ, distanceOffset, true);
        }

        /// <summary>
        /// Converts the plane into scaled world coordinates. The normal is invariant
        /// under uniform scaling; the origin and offset scale with the cloud.
        /// </summary>
        public ClipPlane ScaleWorld(double factor)
        {
            Geometry.RequireFinite(factor, "factor");
            // The reciprocal test also rejects factors so small that 1/factor overflows: for
            // 1e-310 the reciprocal exceeds double.MaxValue and becomes infinity.
            if (factor <= 0.0 || double.IsInfinity(1.0 / factor)) throw new ArgumentOutOfRangeException("factor");
            // Rejects a plane with a zero normal, such as default(ClipPlane), before any scaling.
            if (Geometry.Length(NormalX, NormalY, NormalZ) < 1.0 - 1e-9) throw new ArgumentException("Invalid clipping plane.");
            if (factor == 1.0) return this;
            return new ClipPlane(this, ScaleWorldValue(OriginX, factor), ScaleWorldValue(OriginY, factor),
                ScaleWorldValue(OriginZ, factor), ScaleWorldValue(DistanceOffset, factor));
        }

        /// <summary>
        /// Multiplies one origin or offset component and rejects two results: a non-finite product,
        /// and a non-zero value that underflows to zero. Either would put the plane in a different
        /// place.
        /// </summary>
        private static double ScaleWorldValue(double value, double factor)
        {
            double scaled = value * factor;
            Geometry.RequireFinite(scaled, "scaledWorldValue");
            if (value != 0.0 && scaled == 0.0)
            {
                throw new ArgumentOutOfRangeException("factor", "World scaling would lose a non-zero value.");
            }
            return scaled;
        }

        /// <summary>Constructs a half-space from normal and offset of n·x + d = 0.</summary>
        public static ClipPlane FromEquation(double nx, double ny, double nz, double d)
        {
            Geometry.RequireFinite(d, "d"); Geometry.RequireFinite(nx, "normalX");
            Geometry.RequireFinite(ny, "normalY"); Geometry.RequireFinite(nz, "normalZ");
            double scale = Math.Max(Math.Abs(nx), Math.Max(Math.Abs(ny), Math.Abs(nz)));
            if (scale == 0.0) throw new ArgumentException("A finite non-zero plane normal is required.");
            // Dividing each term by the largest absolute component before squaring keeps the
            // squares from overflowing or underflowing, and the result is d divided by the
            // normal's length. For n = (0, 3, 4) and d = 10: scale 4, components (0, 0.75, 1),
            // root 1.25, offset 10 / 4 / 1.25 = 2. With the normal (0, 0.6, 0.8) the plane becomes
            // 0.6y + 0.8z + 2 = 0.
            double scaledOffset = d / scale / Math.Sqrt(nx / scale * (nx / scale) + ny / scale * (ny / scale) + nz / scale * (nz / scale));
            Geometry.Normalize(ref nx, ref ny, ref nz);
            // With the origin at zero, SignedDistance reduces to the unit normal dotted with the
            // point, plus scaledOffset.
            return new ClipPlane(0, 0, 0, nx, ny, nz, scaledOffset);
        }

        public double SignedDistance(PointRecord point)
        {
            // Distance from the plane, shifted by DistanceOffset; a non-negative value means
            // inside, and NaN coordinates give NaN.
            return NormalX * (point.X - OriginX) + NormalY * (point.Y - OriginY) + NormalZ * (point.Z - OriginZ) + DistanceOffset;
        }
    }

    /// <summary>Conjunction of coordinate clipping half-spaces and an optional slice.</summary>
    public sealed class PointFilter
    {
        /// <summary>
        /// Planes are captured when the filter is built and are never handed out directly, only
        /// cloned by CopyHalfSpaces.
        /// </summary>
        private readonly ClipPlane[] planes;
        public readonly double Tolerance;

        /// <summary>
        /// With no planes, Contains accepts every point, and FullyContainsBounds and MayIntersect
        /// accept every non-empty box.
        /// </summary>
        public bool IsUnrestricted { get { return planes.Length == 0; } }
        /// <summary>
        /// Returns a new instance on each access.
        /// </summary>
        public static PointFilter All { get { return new PointFilter(new ClipPlane[0]); } }

        public PointFilter(IEnumerable<ClipPlane> halfSpaces, double tolerance = 0.0)
        {
            if (halfSpaces == null) throw new ArgumentNullException("halfSpaces");
            Geometry.RequireFinite(tolerance, "tolerance");
            if (tolerance < 0.0) throw new ArgumentOutOfRangeException("tolerance");
            // ToArray copies the sequence, so later changes to the caller's collection do not
            // affect the filter.
            planes = halfSpaces.ToArray(); Tolerance = tolerance;
            foreach (ClipPlane plane in planes)
            {
                // Rejects planes whose normal is zero or too short, such as default(ClipPlane),
                // for which every signed distance would simply equal the offset.
                if (Geometry.Length(plane.NormalX, plane.NormalY, plane.NormalZ) < 1.0 - 1e-9)
                {
                    throw new ArgumentException("Each clipping plane must have a valid non-zero normal.");
                }
            }
        }

        /// <summary>Slab of the given total width centred on a plane, expressed as two opposing half-spaces.</summary>
        public static PointFilter Slice(double ox, double oy, double oz, double nx, double ny, double nz,
            double totalWidth, double tolerance = 0.0)
        {
            Geometry.RequireFinite(totalWidth, "totalWidth");
            if (totalWidth < 0.0) throw new ArgumentOutOfRangeException("totalWidth");
            // Normalizing once here gives the two half-spaces exactly opposite normals. A point at
            // signed distance s from the centre plane must satisfy s + half >= 0 and -s + half >=
            // 0, so |s| <= half. With width 2, a point at s = 1.5 misses the second plane by 0.5
            // unless Tolerance is at least 0.5. A width of 0 keeps only points lying on the plane,
            // within tolerance.
            Geometry.Normalize(ref nx, ref ny, ref nz);
            double half = totalWidth * 0.5;
            return new PointFilter(new ClipPlane[] {
                new ClipPlane(ox, oy, oz, nx, ny, nz, half), new ClipPlane(ox, oy, oz, -nx, -ny, -nz, half) }, tolerance);
        }

        /// <summary>
        /// ClipPlane is a struct, so the clone holds independent copies and callers cannot change
        /// this filter's planes.
        /// </summary>
        public ClipPlane[] CopyHalfSpaces() { return (ClipPlane[])planes.Clone(); }

        public bool Contains(PointRecord point)
        {
            foreach (ClipPlane plane in planes)
            {
                double distance = plane.SignedDistance(point);
                // A point passes only if every plane gives a distance of at least -Tolerance, and
                // a NaN distance fails.
                if (double.IsNaN(distance) || distance < -Tolerance) return false;
            }
            return true;
        }

        /// <summary>Conservative conjunction test: true means the bounds lie entirely inside every half-space.</summary>
        public bool FullyContainsBounds(PointBounds bounds)
        {
            // An empty box never counts as contained, even when the filter has no planes.
            if (bounds.IsEmpty) return false;
            foreach (ClipPlane plane in planes)
            {
                // For each axis, this corner takes the minimum coordinate where the normal is
                // non-negative and the maximum otherwise. Because signed distance is linear, that
                // corner has the lowest distance of all eight corners, so if it is inside within
                // tolerance the whole box is.
                PointRecord closest = new PointRecord(0,
                    plane.NormalX >= 0.0 ? bounds.MinX : bounds.MaxX,
                    plane.NormalY >= 0.0 ? bounds.MinY : bounds.MaxY,
                    plane.NormalZ >= 0.0 ? bounds.MinZ : bounds.MaxZ);
                // The opposite corner has the highest distance and is checked only for being
                // finite.
                PointRecord farthest = new PointRecord(0,
                    plane.NormalX >= 0.0 ? bounds.MaxX : bounds.MinX,
                    plane.NormalY >= 0.0 ? bounds.MaxY : bounds.MinY,
                    plane.NormalZ >= 0.0 ? bounds.MaxZ : bounds.MinZ);
                double closestDistance = plane.SignedDistance(closest);
                double farthestDistance = plane.SignedDistance(farthest);
                // A non-finite distance at either extreme corner makes the answer false, which
                // keeps the test conservative.
                if (double.IsNaN(closestDistance) || double.IsInfinity(closestDistance) ||
                    double.IsNaN(farthestDistance) || double.IsInfinity(farthestDistance) || closestDistance < -Tolerance)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Conservative overlap test: false means the box lies wholly outside at least one plane,
        /// but true does not guarantee that any point of the box satisfies all planes at once.
        /// </summary>
        public bool MayIntersect(PointBounds bounds)
        {
            if (bounds.IsEmpty) return false;
            foreach (ClipPlane plane in planes)
            {
                PointRecord farthest = new PointRecord(0,
                    plane.NormalX >= 0.0 ? bounds.MaxX : bounds.MinX,
                    plane.NormalY >= 0.0 ? bounds.MaxY : bounds.MinY,
                    plane.NormalZ >= 0.0 ? bounds.MaxZ : bounds.MinZ);
                // If even the corner with the highest distance is below -Tolerance, the whole box
                // is outside this plane. A NaN distance compares false here and so does not
                // exclude the box.
                if (plane.SignedDistance(farthest) < -Tolerance) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The origin must be finite, and the direction is stored after normalization.
    /// </summary>
    public struct PointRay
    {
        public readonly double OriginX, OriginY, OriginZ, DirectionX, DirectionY, DirectionZ;
        public PointRay(double ox, double oy, double oz, double dx, double dy, double dz)
        {
            Geometry.RequireFinite(ox, "originX"); Geometry.RequireFinite(oy, "originY"); Geometry.RequireFinite(oz, "originZ");
            Geometry.Normalize(ref dx, ref dy, ref dz);
            OriginX = ox; OriginY = oy; OriginZ = oz; DirectionX = dx; DirectionY = dy; DirectionZ = dz;
        }
    }

    public struct PointHit
    {
        public readonly PointRecord Point; public readonly double Distance, AlongRay;
        public PointHit(PointRecord point, double distance, double alongRay) { Point = point; Distance = distance; AlongRay = alongRay; }
    }
}
