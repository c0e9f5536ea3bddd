using System;
using Orca.Core.Geometry;
using Orca.Core.Sampling;

namespace Orca.Core.Scenes;

/// <summary>
/// An axisymmetric directivity for a source or a receiver. "Axisymmetric" means
/// the pattern depends only on the angle between the aim axis and the ray's own
/// direction of travel, i.e. it can be rotated freely around the axis without
/// changing its shape. Each pattern's gain is a function of cos(theta), where
/// theta is the angle between the aim axis and the ray.
/// </summary>
public sealed class Directivity
{
    /// <summary>
    /// Sample directions spread evenly over the sphere (a Fibonacci spherical
    /// spiral), computed once up front.
    /// </summary>
    public Vec3[] Directions { get; }

    /// <summary>
    /// The <see cref="EnergyWeight"/> toward each of the <see cref="Directions"/>,
    /// computed once up front.
    /// </summary>
    public double[] EnergyWeights { get; }

    public Directivity(DirectivityPattern pattern, Vec3 axis, int directionCount = 256)
    {
        if (directionCount < 1)
            throw new ArgumentOutOfRangeException(nameof(directionCount));
        Pattern = pattern;
        // A near-zero axis falls back to +X instead of producing NaN from normalization.
        Axis = axis.LengthSquared > 1e-12 ? axis.Normalized() : new Vec3(1, 0, 0);

        // Directions and weights are fixed once at construction; Pattern and Axis cannot change
        // afterwards.
        Directions = FibonacciSphere.Directions(directionCount);
        EnergyWeights = new double[directionCount];
        for (int k = 0; k < directionCount; k++)
            EnergyWeights[k] = EnergyWeight(Directions[k]);
    }

    public DirectivityPattern Pattern { get; }
    public Vec3 Axis { get; }

    /// <summary>
    /// Pressure gain toward <paramref name="cosTheta"/>, the cosine of the angle
    /// between the aim axis and the ray's direction of travel. Magnitude only:
    /// a dipole's lobes are both magnitude 1 whether they're in phase or out of
    /// phase. <see cref="SignedPressureGain"/> keeps the dipole's back lobe
    /// inverted.
    /// </summary>
    public double PressureGain(double cosTheta)
    {
        return Pattern switch
        {
            DirectivityPattern.Dipole => Math.Abs(cosTheta),
            DirectivityPattern.Cardioid => 0.5 * (1.0 + cosTheta),
            _ => 1.0,
        };
    }

    /// <summary>
    /// Like <see cref="PressureGain"/>, but keeps the sign: a dipole's front lobe
    /// is positive and its rear lobe negative, which is what models the 180-degree
    /// phase inversion a speaker produces between its front and back.
    /// </summary>
    public double SignedPressureGain(double cosTheta)
    {
        return Pattern switch
        {
            DirectivityPattern.Dipole => cosTheta,
            DirectivityPattern.Cardioid => 0.5 * (1.0 + cosTheta),
            _ => 1.0,
        };
    }

    /// <summary>
    /// Energy-domain weight for a ray along <paramref name="arrivalDirection"/>:
    /// pressure gain toward the angle between the aim axis and that direction,
    /// then squared. A dipole's two lobes have the same magnitude of 1 regardless
    /// of sign, so squaring yields +1 on-axis, 0 at 90 degrees, back up to +1 in
    /// the rear, as required for a figure-8. Cardioid falls between: +1 on-axis,
    /// 0.25 at 90 degrees, 0 directly opposite.
    /// </summary>
    public double EnergyWeight(Vec3 arrivalDirection)
    {
        // Omni skips the dot product; any pattern not handled in PressureGain also evaluates to 1.
        if (Pattern == DirectivityPattern.Monopole) return 1.0;
        Vec3 axis = Axis;
        // Assumes arrivalDirection has unit length; otherwise cosTheta and the weight scale with
        // its length.
        double cosTheta = Vec3.Dot(in arrivalDirection, in axis);
        double g = PressureGain(cosTheta);
        return g * g;
    }

    public override string ToString() =>
        $"Directivity({Pattern}, axis=({Axis.X:F2}, {Axis.Y:F2}, {Axis.Z:F2}), N={Directions.Length})";
}
