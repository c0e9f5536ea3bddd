using System;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics
{
    public sealed class DecayRegressionLine
    {
        public double TimeA { get; }
        public double TimeB { get; }
        public float DbA { get; }
        public float DbB { get; }

        public DecayRegressionLine(double timeA, double timeB, float dbA, float dbB)
        {
            TimeA = timeA; TimeB = timeB; DbA = dbA; DbB = dbB;
        }
    }

    public readonly struct DecayRegressionFit
    {
        public readonly double ReverberationTime;
        public readonly DecayRegressionLine Line;

        public DecayRegressionFit(double reverberationTime, DecayRegressionLine line)
        {
            ReverberationTime = reverberationTime;
            Line = line;
        }
    }

    /// <summary>
    /// Impulse-response helpers: octave-band filtering, the backward-integrated energy-decay
    /// curve, and a least-squares decay-line fit that yields a reverberation time.
    /// </summary>
    public static class IrDecayAnalysis
    {
        /// <summary>
        /// Band indices 0 to 5 map to these octave centres.
        /// </summary>
        static readonly double[] BandCenters = { 125, 250, 500, 1000, 2000, 4000 };

        /// <summary>
        /// Filters the IR to one octave band (125 Hz to 4 kHz): low-pass for the lowest band,
        /// high-pass for the highest, band-pass between the octave edges otherwise. The FIR delay
        /// of halfLength samples is removed, so the output is aligned with the input.
        /// </summary>
        public static float[] FilterOctaveBand(float[] ir, int sampleRate, int band,
                                               int halfLength = 512)
        {
            if (ir == null) throw new ArgumentNullException(nameof(ir));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            if (band < 0 || band >= BandCenters.Length) throw new ArgumentOutOfRangeException(nameof(band));

            double center = BandCenters[band];
            double lower = center / Math.Sqrt(2.0);
            // The upper edge is held below 0.45 of the sample rate, short of Nyquist.
            double upper = Math.Min(0.45 * sampleRate, center * Math.Sqrt(2.0));
            double[] kernel;
            if (band == 0)
            {
                kernel = KaiserFir.LowPass(upper, sampleRate, halfLength, 9.0);
            }
            else if (band == BandCenters.Length - 1)
            {
                // When the top band's lower edge reaches that limit, no filter is built and the
                // input is returned unchanged.
                kernel = lower < 0.45 * sampleRate ? KaiserFir.HighPass(lower, sampleRate, halfLength, 9.0) : null;
            }
            else
            {
                kernel = lower < upper ? KaiserFir.BandPass(lower, upper, sampleRate, halfLength, 9.0) : null;
            }
            if (kernel == null) return (float[])ir.Clone();

            var floatKernel = new float[kernel.Length];
            for (int i = 0; i < kernel.Length; i++) floatKernel[i] = (float)kernel[i];
            // The kernel has 2*halfLength+1 taps for a symmetric FIR, so its group delay is
            // halfLength samples.
            float[] filtered = Convolution.Convolve(ir, floatKernel, null);
            var output = new float[ir.Length];
            for (int i = 0; i < output.Length; i++)
            {
                int k = i + halfLength;
                // Reading from k = i + halfLength removes the delay; samples past the end of the
                // convolution read as zero.
                output[i] = k < filtered.Length ? filtered[k] : 0.0f;
            }
            return output;
        }

        /// <summary>
        /// Backward-integrated energy-decay curve over <paramref name="columns"/> equal-width time
        /// columns, in dB relative to the whole-IR energy and clamped to
        /// [<paramref name="floorDb"/>, 0]. null when the IR has no energy.
        /// </summary>
        public static float[] BuildEdc(float[] samples, int columns = 256, double floorDb = -60.0)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            if (samples.Length == 0) return null;
            // Never more columns than samples, so each column covers at least one sample.
            columns = Math.Min(columns, samples.Length);
            if (columns < 2) return null;

            var columnEnergy = new double[columns];
            double total = 0.0;
            for (int i = 0; i < columns; i++)
            {
                // Long arithmetic stops Length*i from overflowing int on long responses.
                int lo = (int)((long)samples.Length * i / columns);
                int hi = (int)((long)samples.Length * (i + 1) / columns);
                double sum = 0.0;
                // The lo+1 bound makes sure every column reads at least one sample.
                for (int k = lo; k < Math.Max(hi, lo + 1); k++) sum += (double)samples[k] * samples[k];
                columnEnergy[i] = sum;
                total += sum;
            }
            if (total <= 0.0) return null;

            var curve = new float[columns];
            double energy = 0.0; // accumulate the tail backward
            for (int i = columns - 1; i >= 0; i--)
            {
                energy += columnEnergy[i];
                // The 1e-12 floor caps the level at -120 dB before the floorDb clamp, avoiding log
                // of zero.
                double levelDb = 10.0 * Math.Log10(Math.Max(energy / total, 1e-12));
                curve[i] = (float)Math.Min(0.0, Math.Max(floorDb, levelDb));
            }
            return curve;
        }

        /// <summary>
        /// Least-squares fit of level against time over the EDC columns between the first column
        /// at or below upperDb and the first at or below lowerDb; the time axis maps column i to
        /// i*duration/(N-1). The reverberation time is -60 / slope. NaN and no line when the fit
        /// is not possible.
        /// </summary>
        public static DecayRegressionFit Fit(float[] edc, double duration,
                                             double upperDb, double lowerDb)
        {
            if (edc == null) throw new ArgumentNullException(nameof(edc));
            if (edc.Length < 3 || duration <= 0.0)
                return new DecayRegressionFit(double.NaN, null);

            int a = FirstAtOrBelow(edc, upperDb);
            int b = FirstAtOrBelow(edc, lowerDb);
            // At least three points are needed for the fit; a and b are searched separately, so b
            // may come before a.
            if (a < 0 || b < 0 || b - a < 2)
                return new DecayRegressionFit(double.NaN, null);

            double dt = duration / (edc.Length - 1);
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            int n = 0;
            for (int i = a; i <= b; i++)
            {
                double x = i * dt;
                double y = edc[i];
                sx += x;
                sy += y;
                sxx += x * x;
                sxy += x * y;
                n++;
            }
            double denom = n * sxx - sx * sx;
            if (Math.Abs(denom) < 1e-12)
                return new DecayRegressionFit(double.NaN, null);
            double slope = (n * sxy - sx * sy) / denom; // dB per second; negative for decay
            if (slope >= 0.0)
                return new DecayRegressionFit(double.NaN, null);
            double intercept = (sy - slope * sx) / n;
            // timeA and timeB are the times at columns a and b, the two ends of the drawn line.
            double timeA = a * dt;
            double timeB = b * dt;
            var line = new DecayRegressionLine(timeA, timeB,
                (float)(slope * timeA + intercept), (float)(slope * timeB + intercept));
            // Example: a slope of -30 dB/s gives 2 s.
            return new DecayRegressionFit(-60.0 / slope, line);
        }

        static int FirstAtOrBelow(float[] edc, double level)
        {
            for (int i = 0; i < edc.Length; i++)
                if (edc[i] <= level) return i;
            return -1;
        }
    }
}
