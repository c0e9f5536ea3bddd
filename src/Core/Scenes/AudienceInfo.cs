using System;
namespace Orca.Core.Scenes;

/// <summary>
/// Seat and person counts together with their per-frequency-band absorption
/// areas.
/// </summary>
public sealed class AudienceInfo
{
    public int SeatCount { get; }
    public int PersonCount { get; }

    /// <summary>Total absorption area (m^2) of all seats, per band.</summary>
    public double[] SeatAbsorptionAreaM2 { get; }

    /// <summary>Total absorption area (m^2) of all people, per band.</summary>
    public double[] PersonAbsorptionAreaM2 { get; }

    public AudienceInfo(int seatCount, int personCount,
        double[] seatAbsorptionAreaM2, double[] personAbsorptionAreaM2)
    {
        if (seatCount < 0) throw new ArgumentOutOfRangeException(nameof(seatCount));
        if (personCount < 0) throw new ArgumentOutOfRangeException(nameof(personCount));
        SeatCount = seatCount;
        PersonCount = personCount;
        // The arrays are stored as given, not copied, so later changes made by the caller show
        // through.
        SeatAbsorptionAreaM2 = seatAbsorptionAreaM2
            ?? throw new ArgumentNullException(nameof(seatAbsorptionAreaM2));
        PersonAbsorptionAreaM2 = personAbsorptionAreaM2
            ?? throw new ArgumentNullException(nameof(personAbsorptionAreaM2));
        if (SeatAbsorptionAreaM2.Length != PersonAbsorptionAreaM2.Length)
            throw new ArgumentException(
                "Seat and person area arrays must have the same band count.");
    }
}
