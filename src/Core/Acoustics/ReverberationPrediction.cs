/*
 * Immutable result of a reverberation prediction. It holds the effective room volume and surface
 * area, area arrays per surface element, and per-band mean absorption with Sabine and Eyring
 * times, all fixed at construction.
 */
using Orca.Core.Scenes;

namespace Orca.Core.Acoustics
{
    /// <summary>Reverberation prediction per octave band.</summary>
    public sealed class ReverberationPrediction
    {
        public double EffectiveVolumeM3 { get; }
        public double EffectiveSurfaceAreaM2 { get; }

        /// <summary>per surface element</summary>
        public double[] EffectiveAreasM2 { get; }

        /// <summary>S_n * alpha_n</summary>
        public double[] AbsorptionAreasM2 { get; }

        /// <summary>ᾱ[band] = Σ S_n alpha_n / S</summary>
        public double[] MeanAbsorption { get; }

        /// <summary>T_Sabine[band]</summary>
        public double[] SabineSeconds { get; }

        /// <summary>T_Eyring[band]</summary>
        public double[] EyringSeconds { get; }

        /// <summary>
        /// Only this assembly can build instances. The arrays are stored by reference as passed, so
        /// anyone reading these properties shares them with the code that built the prediction.
        /// </summary>
        internal ReverberationPrediction(double effectiveVolumeM3, double effectiveSurfaceAreaM2,
            double[] effectiveAreasM2, double[] absorptionAreasM2,
            double[] meanAbsorption, double[] sabineSeconds, double[] eyringSeconds)
        {
            EffectiveVolumeM3 = effectiveVolumeM3;
            EffectiveSurfaceAreaM2 = effectiveSurfaceAreaM2;
            EffectiveAreasM2 = effectiveAreasM2;
            AbsorptionAreasM2 = absorptionAreasM2;
            MeanAbsorption = meanAbsorption;
            SabineSeconds = sabineSeconds;
            EyringSeconds = eyringSeconds;
        }
    }
}
