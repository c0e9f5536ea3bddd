/*
 * Converts a ReceiverResponse arrival timeline into per-band strength and a speech transmission
 * index. Both methods weight each arrival by its band energy times its Chord. Strength compares
 * the per-band sum with a point-source reference energy built from ray count, receiver radius and
 * the source's mean squared directivity gain. SpeechTransmissionIndex takes the magnitude of the
 * energy-weighted Fourier sum at each modulation frequency, turns it into a transmission index and
 * averages the results per band; bands near a STI octave centre are then combined by
 * SpeechTransmission.CombineMti. Any band that cannot be computed stays NaN.
 */
using System;
using Orca.Core.Scenes;
using Orca.Core.Signal;
using Orca.Core.Solver;

namespace Orca.Core.Acoustics
{
    /// <summary>
    /// Receiver metrics from the <see cref="ReceiverResponse"/> timeline: per-band strength G
    /// relative to a point source at 10 m, and the speech transmission index with per-band MTI.
    /// </summary>
    public static class ReceiverMetrics
    {
        public static double[] Strength(ReceiverResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            int bands = response.Bands.Count;
            var result = new double[bands];
            for (int j = 0; j < bands; j++) result[j] = double.NaN;
            // With no rays, or a radius that is zero, negative or NaN, every band is returned as
            // NaN.
            if (response.RayCount <= 0 || !(response.Radius > 0.0)) return result;

            // A non-positive scale falls back to 1. The 10 m reference is then expressed in scene
            // units, so 0.01 m per unit gives 1000 units.
            double metersPerUnit = response.MetersPerUnit > 0.0 ? response.MetersPerUnit : 1.0;
            double referenceDistance = 10.0 / metersPerUnit;
            double radius = response.Radius;
            // Reference energy is gain² · rays · r³ / (3 d²). For example, gain 1, 100000 rays, r
            // = 0.5 and d = 10 give 100000 · 0.125 / 300 ≈ 41.67.
            double pointSourceEnergy = MeanSourceGainSquared(response) * response.RayCount
                                        * radius * radius * radius
                                        / (3.0 * referenceDistance * referenceDistance);
            if (!(pointSourceEnergy > 0.0)) return result;

            var numerator = new double[bands];
            foreach (var arrival in response.Arrivals)
                for (int j = 0; j < bands; j++)
                    numerator[j] += arrival.BandEnergies[j] * arrival.Chord;
            // Bands with no arrival energy stay NaN instead of becoming negative infinity. For
            // example, a numerator of 416.7 against a reference of 41.67 gives 10 dB.
            for (int j = 0; j < bands; j++)
                result[j] = numerator[j] > 0.0 ? 10.0 * Math.Log10(numerator[j] / pointSourceEnergy)
                                               : double.NaN;
            return result;
        }

        static double MeanSourceGainSquared(ReceiverResponse response)
        {
            // Averages the squared gain over cosines sampled at 4096 equal-width midpoints across
            // [-1, 1], starting at -1 + 1/4096; uniform steps in cosine weight all directions on
            // the sphere equally. A null directivity counts as gain 1.
            const int Samples = 4096;
            Directivity directivity = response.SourceDirectivity;
            if (directivity == null) return 1.0;

            double sum = 0.0;
            for (int i = 0; i < Samples; i++)
            {
                double cos = -1.0 + (2.0 * i + 1.0) / Samples;
                double gain = directivity.SignedPressureGain(cos);
                sum += gain * gain;
            }
            return sum / Samples;
        }

        public static readonly double[] ModulationFrequencies = SpeechTransmission.ModulationFrequencies;

        public static readonly double[] StiBandHz = SpeechTransmission.OctaveBandHz;

        public static double SpeechTransmissionIndex(ReceiverResponse response, out double[] mtiPerBand)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            int bands = response.Bands.Count;
            mtiPerBand = new double[bands];
            for (int j = 0; j < bands; j++) mtiPerBand[j] = double.NaN;
            var octaveMti = new double[StiBandHz.Length];
            for (int k = 0; k < octaveMti.Length; k++) octaveMti[k] = double.NaN;

            var arrivals = response.Arrivals;
            for (int j = 0; j < bands; j++)
            {
                // Bands not within 5% of an STI octave centre are skipped and keep NaN. For
                // example, 1000 Hz accepts centres from 950 to 1050 Hz.
                int index = StiBandIndex(response.Bands.CenterFrequencies[j]);
                if (index < 0) continue;

                double total = 0.0;
                foreach (var arrival in arrivals) total += arrival.BandEnergies[j] * arrival.Chord;
                if (total <= 0.0) continue;

                double transmissionSum = 0.0;
                foreach (double frequency in ModulationFrequencies)
                {
                    double cosine = 0.0, sine = 0.0;
                    double omega = 2.0 * Math.PI * frequency;
                    foreach (var arrival in arrivals)
                    {
                        double weighted = arrival.BandEnergies[j] * arrival.Chord;
                        if (weighted <= 0.0) continue;
                        cosine += weighted * Math.Cos(omega * arrival.Time);
                        sine -= weighted * Math.Sin(omega * arrival.Time);
                    }
                    // Divides the magnitude of Σ E·e^(−iωt) by Σ E, which keeps it within [0, 1]
                    // because only positive weights are summed. For example, two equal arrivals
                    // 0.1 s apart at 5 Hz are half a cycle apart and give 0.
                    double modulation = Math.Sqrt(cosine * cosine + sine * sine) / total;
                    transmissionSum += SpeechTransmission.TransmissionIndex(modulation);
                }
                double mti = transmissionSum / ModulationFrequencies.Length;
                mtiPerBand[j] = mti;
                // When two bands map to the same octave, the later band overwrites the earlier
                // value.
                octaveMti[index] = mti;
            }
            return SpeechTransmission.CombineMti(octaveMti);
        }

        static int StiBandIndex(double centerHz)
        {
            for (int k = 0; k < StiBandHz.Length; k++)
                if (Math.Abs(centerHz - StiBandHz[k]) <= 0.05 * StiBandHz[k]) return k;
            return -1;
        }
    }
}
