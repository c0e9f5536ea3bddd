using System;

namespace Orca.Core.Geometry
{
    /// <summary>
    /// Immutable double-precision 3-vector. Operations that take vectors accept them by
    /// <c>in</c> reference, so hot loops copy no structs.
    /// </summary>
    public readonly struct Vec3
    {
        public readonly double X, Y, Z;

        public Vec3(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vec3 Zero => new Vec3(0.0, 0.0, 0.0);

        /// <summary>Component by axis: 0 = X, 1 = Y, 2 = Z.</summary>
        public double this[int axis] => axis == 0 ? X : axis == 1 ? Y : axis == 2 ? Z
            : throw new ArgumentOutOfRangeException(nameof(axis));

        public double LengthSquared => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(LengthSquared);

        /// <summary>
        /// Unit vector along this one. A zero vector stays zero instead of throwing, since
        /// degenerate triangles keep a zero normal.
        /// </summary>
        public Vec3 Normalized()
        {
            double len = Length;
            return len > 0.0 ? new Vec3(X / len, Y / len, Z / len) : Zero;
        }

        public static double Dot(in Vec3 a, in Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vec3 Cross(in Vec3 a, in Vec3 b)
            => new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.X * s, a.Y * s, a.Z * s);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
