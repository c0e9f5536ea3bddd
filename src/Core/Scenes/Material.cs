/*
 * Holds per-band absorption, scattering and transmission for one surface. The constructor
 * validates all three arrays, copies them, and precomputes the scattering and transmission
 * averages, so a Material never changes after construction. Uniform builds its arrays and passes
 * them through the same constructor.
 */
using System;
namespace Orca.Core.Scenes;

/// <summary>
/// One band per index, in the caller's chosen order - by convention octave
/// bands from low to high frequency, but nothing here depends on that.
/// </summary>
public sealed class Material
{
    public double[] Absorption { get; }
    public double[] Scattering { get; }
    public double[] Transmission { get; }
    public int BandCount => Absorption.Length;

    public double AverageScattering { get; }
    public double AverageTransmission { get; }

    /// <summary>
    /// Validation runs before any copy, so a bad argument leaves nothing half-built.
    /// </summary>
    public Material(double[] absorption, double[] scattering, double[] transmission)
    {
        Validate(absorption, nameof(absorption));
        Validate(scattering, nameof(scattering));
        Validate(transmission, nameof(transmission));
        // Only lengths are compared here; each array's own values were already range-checked.
        if (absorption.Length != scattering.Length || absorption.Length != transmission.Length)
            throw new ArgumentException(
                "absorption / scattering / transmission have mismatched band counts.");
        // Copies keep the stored bands and the averages in step, even if the caller later edits
        // its own arrays.
        Absorption = (double[])absorption.Clone();
        Scattering = (double[])scattering.Clone();
        Transmission = (double[])transmission.Clone();
        double sc = 0, tr = 0;
        for (int i = 0; i < absorption.Length; i++)
        {
            sc += Scattering[i];
            tr += Transmission[i];
        }
        // Validate rejects empty arrays, so this never divides by zero; for example, scattering
        // [0.1, 0.3] gives 0.2.
        AverageScattering = sc / absorption.Length;
        AverageTransmission = tr / absorption.Length;
    }

    /// <summary>Convenience: the same value in every band.</summary>
    public static Material Uniform(int bandCount, double absorption,
        double scattering = 0.0, double transmission = 0.0)
    {
        // A bandCount of 0 reaches Validate as empty arrays and throws there.
        var a = new double[bandCount];
        var sc = new double[bandCount];
        var tr = new double[bandCount];
        for (int i = 0; i < bandCount; i++)
        {
            a[i] = absorption;
            sc[i] = scattering;
            tr[i] = transmission;
        }
        return new Material(a, sc, tr);
    }

    private static void Validate(double[] values, string name)
    {
        // Both ends are inclusive, so 0 and 1 are accepted.
        if (values is null) throw new ArgumentNullException(name);
        if (values.Length == 0) throw new ArgumentException("No bands at all.", name);
        foreach (double v in values)
            if (v < 0 || v > 1)
                throw new ArgumentOutOfRangeException(name, v, "Must be in the range 0 to 1.");
    }
}
