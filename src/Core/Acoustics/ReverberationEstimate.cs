/*
 * Computes reverberation times from room volume and absorption using Sabine's and Eyring's
 * formulas. Both formulas share Coefficient (24 ln10 / c) and add an air term of 4·m·V to the
 * absorption in the denominator. PredictFromEffectiveGeometry converts a scene-unit volume and
 * per-surface areas to metres, accumulates each band's absorption area from the surface materials
 * and derives the area-weighted mean absorption. It then runs both formulas per band with that
 * band's air attenuation and returns everything in one ReverberationPrediction. Degenerate
 * absorption returns infinity, or zero for full Eyring absorption, instead of throwing.
 */
using System;
using System.Collections.Generic;
using Orca.Core.Scenes;

namespace Orca.Core.Acoustics
{
    /// <summary>
    /// Statistical reverberation-time estimates (Sabine and Eyring) including air absorption,
    /// and their per-band prediction from effective volume, surface areas and materials.
    /// </summary>
    public static class ReverberationEstimate
    {
        /// <summary>24 ln10 / c.</summary>
        public static double Coefficient(double speedOfSound = AcousticConstants.SpeedOfSound)
        {
            if (!(speedOfSound > 0.0)) throw new ArgumentOutOfRangeException(nameof(speedOfSound));
            // For example, c = 343 m/s gives 24 · 2.3026 / 343 ≈ 0.1611 s/m.
            return 24.0 * Math.Log(10.0) / speedOfSound;
        }

        public static double Sabine(double volumeM3, double absorptionAreaM2,
                                    double airAttenuationPerMeter = 0.0,
                                    double speedOfSound = AcousticConstants.SpeedOfSound)
        {
            if (!(volumeM3 > 0.0)) throw new ArgumentOutOfRangeException(nameof(volumeM3));
            // For example, V = 200 m³ and A = 20 m² give 0.1611 · 200 / 20 ≈ 1.61 s. Adding m =
            // 0.001 /m raises the denominator to 20.8 and the result to about 1.55 s.
            double denominator = absorptionAreaM2 + 4.0 * airAttenuationPerMeter * volumeM3;
            // Zero or negative total absorption means no decay, so the result is positive
            // infinity.
            if (!(denominator > 0.0)) return double.PositiveInfinity;
            return Coefficient(speedOfSound) * volumeM3 / denominator;
        }

        public static double Eyring(double volumeM3, double surfaceAreaM2,
                                    double meanAbsorption,
                                    double airAttenuationPerMeter = 0.0,
                                    double speedOfSound = AcousticConstants.SpeedOfSound)
        {
            if (!(volumeM3 > 0.0)) throw new ArgumentOutOfRangeException(nameof(volumeM3));
            if (!(surfaceAreaM2 > 0.0)) throw new ArgumentOutOfRangeException(nameof(surfaceAreaM2));
            // Full or greater mean absorption returns 0 before the logarithm below would reach
            // ln(0) or a negative argument.
            if (meanAbsorption >= 1.0) return 0.0;
            // −S·ln(1−α) exceeds S·α. For example, S = 200 and α = 0.1 give about 21.07 instead of
            // Sabine's 20. A non-positive α contributes nothing, leaving only the air term.
            double surfaceTerm = meanAbsorption > 0.0 ? -surfaceAreaM2 * Math.Log(1.0 - meanAbsorption) : 0.0;
            double denominator = surfaceTerm + 4.0 * airAttenuationPerMeter * volumeM3;
            if (!(denominator > 0.0)) return double.PositiveInfinity;
            return Coefficient(speedOfSound) * volumeM3 / denominator;
        }

        public static ReverberationPrediction PredictFromEffectiveGeometry(
            double effectiveVolumeUnits3,
            IReadOnlyList<double> effectiveAreasUnits2,
            IReadOnlyList<Material> materials,
            BandDefinition bands,
            double metersPerUnit,
            double speedOfSound = AcousticConstants.SpeedOfSound)
        {
            if (!(effectiveVolumeUnits3 > 0.0)) throw new ArgumentOutOfRangeException(nameof(effectiveVolumeUnits3));
            if (effectiveAreasUnits2 == null) throw new ArgumentNullException(nameof(effectiveAreasUnits2));
            if (materials == null) throw new ArgumentNullException(nameof(materials));
            if (bands == null) throw new ArgumentNullException(nameof(bands));
            if (effectiveAreasUnits2.Count != materials.Count)
                throw new ArgumentException("Effective-area and material counts must match.");
            if (!(metersPerUnit > 0.0)) throw new ArgumentOutOfRangeException(nameof(metersPerUnit));

            // Areas scale by the square of metres per unit and volume by its cube. For example, at
            // 0.01 m per unit, 1,000,000 cubic units become 1 m³.
            double areaScale = metersPerUnit * metersPerUnit;
            double volumeMeters3 = effectiveVolumeUnits3 * areaScale * metersPerUnit;
            var areasMeters = new double[effectiveAreasUnits2.Count];
            var absorptionArea = new double[bands.Count];
            double totalArea = 0.0;
            for (int i = 0; i < effectiveAreasUnits2.Count; i++)
            {
                double area = effectiveAreasUnits2[i] * areaScale;
                // Negative areas are rejected, while zero areas are accepted and add nothing.
                if (area < 0.0) throw new ArgumentOutOfRangeException(nameof(effectiveAreasUnits2));
                areasMeters[i] = area;
                totalArea += area;
                Material material = materials[i];
                for (int band = 0; band < bands.Count; band++)
                    absorptionArea[band] += area * material.Absorption[Math.Min(band, material.BandCount - 1)];
            }
            // All-zero areas are rejected, because the mean absorption below divides by the total
            // area.
            if (!(totalArea > 0.0)) throw new ArgumentException("The total effective surface area must be positive.", nameof(effectiveAreasUnits2));

            var meanAbsorption = new double[bands.Count];
            var sabine = new double[bands.Count];
            var eyring = new double[bands.Count];
            for (int band = 0; band < bands.Count; band++)
            {
                // Area-weighted mean absorption coefficient. For example, 20 m² of absorption over
                // 200 m² of surface gives 0.1.
                meanAbsorption[band] = absorptionArea[band] / totalArea;
                double airAttenuation = bands.AirAttenuation[band];
                sabine[band] = Sabine(volumeMeters3, absorptionArea[band], airAttenuation, speedOfSound);
                eyring[band] = Eyring(volumeMeters3, totalArea, meanAbsorption[band],
                                      airAttenuation, speedOfSound);
            }
            return new ReverberationPrediction(volumeMeters3, totalArea, areasMeters,
                                               absorptionArea, meanAbsorption, sabine, eyring);
        }
    }
}
