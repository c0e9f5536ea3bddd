using System;

namespace Orca.Core.Geometry
{
    /// <summary>
    /// Axis-aligned bounding box. Mutable, so arrays of boxes can be grown in place; Empty is
    /// inverted (Min = +inf, Max = -inf) and is the identity for Expand and Union.
    /// </summary>
    public struct Aabb
    {
        public Vec3 Min;
        public Vec3 Max;

        public Aabb(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public static Aabb Empty => new Aabb(
            new Vec3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
            new Vec3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

        public bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;

        public void Expand(in Vec3 p)
        {
            Min = new Vec3(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Vec3(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }

        public void Union(in Aabb b)
        {
            // An empty box has +inf/-inf corners, so it changes nothing here.
            Expand(in b.Min);
            Expand(in b.Max);
        }

        /// <summary>Grows every side by <paramref name="d"/>; an empty box stays empty.</summary>
        public void Inflate(double d)
        {
            if (IsEmpty || d == 0.0) return;
            Min = new Vec3(Min.X - d, Min.Y - d, Min.Z - d);
            Max = new Vec3(Max.X + d, Max.Y + d, Max.Z + d);
        }

        public double SurfaceArea()
        {
            if (IsEmpty) return 0.0;
            Vec3 s = Max - Min;
            return 2.0 * (s.X * s.Y + s.Y * s.Z + s.Z * s.X);
        }

        /// <summary>0 = X, 1 = Y, 2 = Z; ties go to the lower axis.</summary>
        public int LongestAxis()
        {
            Vec3 s = Max - Min;
            if (s.X >= s.Y && s.X >= s.Z) return 0;
            return s.Y >= s.Z ? 1 : 2;
        }
    }
}
