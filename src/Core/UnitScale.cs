using System;

namespace Orca.Core
{
    /// <summary>
    /// Linear scale of the scene: how many metres one model unit is.
    ///
    /// Speed of sound and air attenuation are per-metre quantities, so they have to be rescaled by
    /// this factor before they are combined with model-unit lengths.
    /// </summary>
    public sealed class UnitScale
    {
        /// <summary>1.0 — a model already in metres.</summary>
        public static readonly UnitScale Meters = new UnitScale(1.0);

        /// <summary>1/100 — a model in centimetres.</summary>
        public static readonly UnitScale Centimeters = new UnitScale(0.01);

        /// <summary>1/1000 — a model in millimetres.</summary>
        public static readonly UnitScale Millimeters = new UnitScale(0.001);

        /// <summary>metres per model unit</summary>
        public double MetersPerUnit { get; }

        /// <summary>model units per metre</summary>
        public double UnitsPerMeter { get { return 1.0 / MetersPerUnit; } }

        public UnitScale(double metersPerUnit)
        {
            // The negated comparison also rejects NaN, which a plain "<= 0" test would let
            // through; infinity is refused separately because its inverse would be zero.
            if (!(metersPerUnit > 0.0) || double.IsInfinity(metersPerUnit))
                throw new ArgumentOutOfRangeException("metersPerUnit");
            MetersPerUnit = metersPerUnit;
        }

        /// <summary>Speed of sound in (metres per second) as model units per second.</summary>
        public double SpeedOfSoundInUnits(double speedMetersPerSecond)
        {
            // Dividing by metres per unit turns a per-metre speed into per-unit: 343 m/s in a
            // millimetre model is 343 / 0.001 = 343000 units per second.
            return speedMetersPerSecond / MetersPerUnit;
        }

        /// <summary>
        /// Air attenuation per metre as attenuation per model unit.
        /// </summary>
        public double AirAttenuationInUnits(double perMeter)
        {
            // Attenuation is per length, so it scales the other way from speed: 0.01 per metre in
            // millimetres becomes 0.01 * 0.001 = 0.00001 per unit.
            return perMeter * MetersPerUnit;
        }

        public double ToMeters(double lengthInUnits) { return lengthInUnits * MetersPerUnit; }
        public double FromMeters(double lengthInMeters) { return lengthInMeters / MetersPerUnit; }
    }
}
