using System;
using System.Linq;
using Orca.Core.Geometry;

namespace Orca.Core.Sampling;

/// <summary>
/// Even spacing over the sphere (golden-angle spiral). The set is fixed for a
/// given count, so the resulting directivity weights are deterministic too -
/// no random number generator involved.
/// </summary>
public static class FibonacciSphere
{
    public static Vec3[] Directions(int count)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        var dirs = new Vec3[count];
        double goldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));
        for (int i = 0; i < count; i++)
        {
            // z is taken at the midpoint of each of the count equal-height slabs, so the poles are
            // never sampled exactly. E.g. count=2 gives z = 0.5 and -0.5.
            double z = 1.0 - (2.0 * i + 1.0) / count;
            double r = Math.Sqrt(Math.Max(0, 1.0 - z * z));
            // The golden angle (about 2.4 rad) keeps neighbouring points from lining up in
            // columns.
            double theta = goldenAngle * i;
            dirs[i] = new Vec3(r * Math.Cos(theta), r * Math.Sin(theta), z);
        }
        return dirs;
    }
}
