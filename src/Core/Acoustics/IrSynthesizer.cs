using System;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics
{
    /// <summary>
    /// Timeline → impulse response.
    /// <para>
    /// Each arrival becomes a signed impulse at its nearest sample, with odd reflection orders
    /// inverted. Per band the impulses are convolved with the sign-preserving square of a
    /// unit-energy FIR, and the signed square root of the result is summed into the output.
    /// </para>
    /// </summary>
    public sealed class IrSynthesizer
    {
        public int SampleRate { get; set; } = 44100;

        /// <summary>Half-length of the per-band FIR filters; 1024 by default. The output is
        /// shifted by this many samples to remove the filter delay.</summary>
        public int FilterHalfLength { get; set; } = 1024;

        public double KaiserBeta { get; set; } = 9.0;

        public ImpulseResponse Synthesize(Orca.Core.Solver.ReceiverResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            int fs = SampleRate;
            var arrivals = response.Arrivals;
            if (arrivals.Count == 0)
                return new ImpulseResponse(new float[1], fs);

            // Long enough to hold the latest arrival, since arrivals are read as ordered by time.
            int pulseLength = (int)Math.Ceiling(arrivals[arrivals.Count - 1].Time * fs) + 1;
            int delay = FilterHalfLength;
            // Extra room for the filter delay that gets removed later.
            int irLength = pulseLength + delay;
            int bandCount = response.Bands.Count;
            var output = new double[irLength];

            for (int j = 0; j < bandCount; j++)
            {
                var pulses = new double[pulseLength];
                bool any = false;

                // Place each arrival at its nearest sample; odd reflection orders flip the sign.
                foreach (var arrival in arrivals)
                {
                    // Energy is weighted by Chord; arrivals with no energy add nothing.
                    double energy = arrival.BandEnergies[j] * arrival.Chord;
                    if (energy <= 0.0) continue;

                    int d = (int)Math.Round(arrival.Time * fs);
                    // Rounding can land one past the end, so the index is clamped to the last
                    // sample.
                    if (d >= pulseLength) d = pulseLength - 1;
                    double signed = ((arrival.ReflectionOrder & 1) == 1 ? -energy : energy) * arrival.SourceSign;
                    pulses[d] += signed;
                    any = true;
                }
                if (!any) continue;

                var fir = CreateBandFilter(response.Bands.CenterFrequencies, j, fs);
                if (fir == null) continue;
                // Unit energy makes the squared kernel sum to 1, so band energy is kept through
                // the convolution.
                NormalizeToUnitEnergy(fir);

                var squared = new double[fir.Length];
                for (int k = 0; k < fir.Length; k++)
                    squared[k] = fir[k] >= 0.0 ? fir[k] * fir[k] : -(fir[k] * fir[k]);

                var conv = Convolution.Convolve(pulses, squared, null);
                for (int k = 0; k < irLength; k++)
                {
                    // conv is pulseLength+fir.Length-1 long, which covers irLength+delay when
                    // fir.Length exceeds twice the delay.
                    double convolved = conv[k + delay];
                    // The signed square root turns energy back into pressure amplitude.
                    output[k] += convolved >= 0.0 ? Math.Sqrt(convolved) : -Math.Sqrt(-convolved);
                }
            }

            var samples = new float[irLength];
            for (int i = 0; i < irLength; i++) samples[i] = (float)output[i];
            return new ImpulseResponse(samples, fs);
        }

        double[] CreateBandFilter(double[] centerFrequencies, int band, int fs)
        {
            double center = centerFrequencies[band];
            double sqrt2 = Math.Sqrt(2.0);
            double lower = center / sqrt2;
            double upper = Math.Min(0.45 * fs, center * sqrt2);
            int top = centerFrequencies.Length - 1;

            // With just one band it falls through to band-pass, not low-pass.
            if (centerFrequencies.Length > 1 && band == 0)
                return KaiserFir.LowPass(upper, fs, FilterHalfLength, KaiserBeta);

            if (centerFrequencies.Length > 1 && band == top)
                return lower < 0.45 * fs ? KaiserFir.HighPass(lower, fs, FilterHalfLength, KaiserBeta) : null;

            return lower < upper ? KaiserFir.BandPass(lower, upper, fs, FilterHalfLength, KaiserBeta) : null;
        }

        static void NormalizeToUnitEnergy(double[] fir)
        {
            double energy = 0.0;
            foreach (var v in fir) energy += v * v;
            if (energy <= 0.0) return;
            double scale = 1.0 / Math.Sqrt(energy);
            for (int k = 0; k < fir.Length; k++) fir[k] *= scale;
        }
    }
}
