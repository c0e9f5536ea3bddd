namespace Orca.Core.Geometry
{
    /// <summary>
    /// Immutable triangle with precomputed edges, normal, area, centroid, and bounds.
    /// Intersect is the Moller-Trumbore algorithm with no back-face culling, so
    /// back-facing hits are reported too.
    /// </summary>
    public sealed class Triangle
    {
        private const double DetEpsilon = 1e-12;   // determinant parallel-ray threshold
        private const double BaryEpsilon = 1e-9;    // tolerate grazing rays at triangle edges

        public readonly Vec3 V0, V1, V2;
        public readonly Vec3 E1, E2;       // V1-V0, V2-V0
        public readonly Vec3 Normal;       // unit
        public readonly double Area;
        public readonly Vec3 Centroid;
        public readonly Aabb Bounds;
        public readonly int MaterialIndex;
        public readonly int ElementId;

        public Triangle(Vec3 v0, Vec3 v1, Vec3 v2, int materialIndex = 0, int elementId = 0)
        {
            V0 = v0; V1 = v1; V2 = v2;
            E1 = v1 - v0;
            E2 = v2 - v0;
            var cross = Vec3.Cross(in E1, in E2);
            // A zero cross product makes det zero in Intersect, so such triangles are always
            // rejected there.
            Area = 0.5 * cross.Length;      // degenerate (zero-area) triangles are kept; they just never hit
            Normal = cross.Normalized();
            Centroid = (v0 + v1 + v2) * (1.0 / 3.0);
            var b = Aabb.Empty;
            b.Expand(in v0); b.Expand(in v1); b.Expand(in v2);
            Bounds = b;
            MaterialIndex = materialIndex;
            ElementId = elementId;
        }

        public bool Intersect(in Vec3 origin, in Vec3 direction, out double t)
        {
            t = 0.0;
            var p = Vec3.Cross(in direction, in E2);
            double det = Vec3.Dot(in E1, in p);
            // det is intentionally signed; only near-parallel rays are rejected.
            if (det > -DetEpsilon && det < DetEpsilon) return false;

            double inv = 1.0 / det;
            var s = origin - V0;
            double u = Vec3.Dot(in s, in p) * inv;
            // The epsilon lets rays that land exactly on a shared edge hit at least one neighbour
            // instead of slipping between the two.
            if (u < -BaryEpsilon || u > 1.0 + BaryEpsilon) return false;

            var q = Vec3.Cross(in s, in E1);
            double v = Vec3.Dot(in direction, in q) * inv;
            if (v < -BaryEpsilon || u + v > 1.0 + BaryEpsilon) return false;

            double tHit = Vec3.Dot(in E2, in q) * inv;
            // Hits behind or exactly at the origin are rejected. Callers add their own minimum
            // distance on top of this.
            if (tHit <= 0.0) return false;

            t = tHit;
            return true;
        }
    }
}
