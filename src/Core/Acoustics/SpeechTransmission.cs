/*
 * Estimates a speech transmission index from a room impulse response. ModulationTransferFunction
 * band-passes the response into seven octave bands and measures how strongly its squared envelope
 * is modulated at each of fourteen modulation frequencies. Compute can scale each band by a
 * level-and-noise factor, turns each MTF value into a transmission index and averages those into a
 * per-band MTI. CombineMti then folds the bands into one clamped STI with the male alpha and beta
 * weights. ComputeFromImpulseResponse chains these steps using the default filter settings.
 */
using System;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics
{
    /// <summary>
    /// STI via modulation transfer function (IEC 60268-16).
    /// The IR is band-passed per octave band, then the MTF at each octave band's 14 modulation frequencies is computed directly as |DFT|/E at the modulation frequency.
    /// </summary>
    public static class SpeechTransmission
    {
        /// <summary>Octave band center frequencies (7)</summary>
        public static readonly double[] OctaveBandHz = { 125, 250, 500, 1000, 2000, 4000, 8000 };

        /// <summary>Modulation frequencies (Hz)</summary>
        public static readonly double[] ModulationFrequencies =
            { 0.63, 0.80, 1.0, 1.25, 1.6, 2.0, 2.5, 3.15, 4.0, 5.0, 6.3, 8.0, 10.0, 12.5 };

        // Male weighting factors (IEC 60268-16).
        internal static readonly double[] AlphaMale =
            { 0.085, 0.127, 0.230, 0.233, 0.309, 0.224, 0.173 };
        /// <summary>
        /// Six weights, one per adjacent pair of the seven bands, which CombineMti subtracts as
        /// pairwise terms.
        /// </summary>
        internal static readonly double[] BetaMale =
            { 0.085, 0.078, 0.065, 0.011, 0.047, 0.095 };

        // ============================================================
        // IEC 60268-16 level and noise handling.
        // ============================================================

        // Reception threshold (dB SPL) for octave bands 125 Hz - 8 kHz
        private static readonly double[] ReceptionThresholdDb =
            { 46.0, 27.0, 12.0, 6.5, 7.5, 8.0, 12.0 };

        // ============================================================
        // MTF
        // ============================================================

        /// <summary>
        /// MTF from the room IR.
        /// </summary>
        public static double[][] ModulationTransferFunction(float[] ir, int sampleRate,
            int filterHalfLength = 2048, double kaiserBeta = 9.0)
        {
            if (ir == null) throw new ArgumentNullException(nameof(ir));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));

            // The response is widened to double once, so the convolution and the DFT sums run in
            // double precision.
            var x = new double[ir.Length];
            for (int n = 0; n < ir.Length; n++) x[n] = ir[n];

            var result = new double[OctaveBandHz.Length][];
            double sqrt2 = Math.Sqrt(2.0);

            for (int b = 0; b < OctaveBandHz.Length; b++)
            {
                double center = OctaveBandHz[b];
                double low = center / sqrt2;
                // The upper edge is capped at 0.45 of the sample rate. At 8 kHz the 8000 Hz band
                // has a low edge of 5657 Hz and a high edge capped at 3600 Hz, so it is skipped.
                double high = Math.Min(center * sqrt2, 0.45 * sampleRate);
                // A skipped band leaves its row null, which Compute later turns into a NaN MTI.
                if (low >= high) continue;

                double[] h = KaiserFir.BandPass(low, high, sampleRate, filterHalfLength, kaiserBeta);

                // Linear convolution.
                double[] y = Convolution.Convolve(x, h);

                // Filtered IR energy E_k as the normaliser.
                double energy = 0.0;
                // The energy is the zero-frequency term of the same sum used below. Each MTF value
                // is therefore 1 at 0 Hz, and because every y² is non-negative it can never exceed
                // 1.
                for (int n = 0; n < y.Length; n++) energy += y[n] * y[n];
                // An all-zero filtered response also leaves the row null instead of dividing by
                // zero.
                if (energy <= 0.0) continue;

                var mtfBand = new double[ModulationFrequencies.Length];
                for (int m = 0; m < ModulationFrequencies.Length; m++)
                {
                    // The angular step per sample for this modulation frequency. The loop
                    // evaluates one DFT bin of y² at exactly this frequency rather than on an FFT
                    // grid.
                    double w = 2.0 * Math.PI * ModulationFrequencies[m] / sampleRate;
                    double re = 0.0, im = 0.0;
                    for (int n = 0; n < y.Length; n++)
                    {
                        double e2 = y[n] * y[n];
                        // Zero samples add nothing to either sum, so skipping them only saves the
                        // trig calls.
                        if (e2 == 0.0) continue;
                        re += e2 * Math.Cos(w * n);
                        im -= e2 * Math.Sin(w * n);
                    }
                    mtfBand[m] = Math.Sqrt(re * re + im * im) / energy;
                }
                result[b] = mtfBand;
            }
            return result;
        }

        // ============================================================
        // STIPA scoring
        // ============================================================

        public static double Compute(double[][] mtf,
            double[] totalLevelsDb, double[] noiseLevelsDb,
            out double[] mtiPerBand)
        {
            // The MTF needs exactly seven rows in OctaveBandHz order, but any single row may be
            // null.
            if (mtf == null || mtf.Length != OctaveBandHz.Length)
                throw new ArgumentException($"MTF must have {OctaveBandHz.Length} band rows.", nameof(mtf));

            // Level and noise correction is on if either level array is given, and then both are
            // required; with neither, every factor stays 1.
            bool levelCorrection = totalLevelsDb != null || noiseLevelsDb != null;
            if (levelCorrection)
            {
                if (totalLevelsDb == null || noiseLevelsDb == null
                    || totalLevelsDb.Length != OctaveBandHz.Length
                    || noiseLevelsDb.Length != OctaveBandHz.Length)
                    throw new ArgumentException("totalLevelsDb and noiseLevelsDb must both be given with 7 bands.");
            }

            int n = OctaveBandHz.Length;

            // ---- Level and noise correction factor per band (IEC 60268-16) ----
            var levelFactors = new double[n];
            for (int b = 0; b < n; b++) levelFactors[b] = 1.0;

            if (levelCorrection)
            {
                for (int b = 0; b < n; b++)
                {
                    // Band levels in dB become relative intensities; for example, 60 dB gives 1e6.
                    double iTotal = Math.Pow(10.0, totalLevelsDb[b] / 10.0);
                    double iNoise = Math.Pow(10.0, noiseLevelsDb[b] / 10.0);

                    // Term A.
                    double notMasked = Math.Max(0.0, iTotal - iNoise);
                    // Term A is the share of total intensity that is not noise. A total of 70 dB
                    // with 60 dB of noise gives (1e7 − 1e6)/1e7 = 0.9, and noise at or above the
                    // total gives 0.
                    double termA = iTotal > 0.0 ? notMasked / iTotal : 0.0;

                    double termB = 0.0;
                    // The 125 Hz band has no band below it, so its masking term stays 0.
                    if (b > 0)
                    {
                        double levelBelowDb = totalLevelsDb[b - 1];
                        double maskDb = AuditoryMaskingLevelDb(levelBelowDb);
                        // Masking from the band below adds the masking offset to that band's level
                        // by multiplying intensities. A 70 dB lower band gives an offset of 0.5·70
                        // − 59.8 = −24.8 dB, so termB = 10^(45.2/10).
                        termB = Math.Pow(10.0, maskDb / 10.0)
                                * Math.Pow(10.0, levelBelowDb / 10.0);
                    }
                    double termC = Math.Pow(10.0, ReceptionThresholdDb[b] / 10.0);

                    // Term D falls as masking and the reception threshold grow relative to the
                    // band's own intensity. The product A·D then scales every MTF value in the
                    // band.
                    double termD = iTotal > 0.0 ? iTotal / (iTotal + termB + termC) : 0.0;
                    levelFactors[b] = termA * termD;
                }
            }

            // ---- MTI per band ----
            mtiPerBand = new double[n];
            for (int b = 0; b < n; b++)
            {
                double[] row = mtf[b];
                // A null row, from a band that ModulationTransferFunction skipped, is marked NaN
                // so CombineMti leaves it out.
                if (row == null) { mtiPerBand[b] = double.NaN; continue; }

                double sum = 0.0;
                for (int m = 0; m < row.Length; m++)
                    sum += TransmissionIndex(row[m] * levelFactors[b]);
                // The MTI is the mean over however many values the row holds, which is fourteen
                // when the row comes from ModulationTransferFunction.
                mtiPerBand[b] = sum / row.Length;
            }

            return CombineMti(mtiPerBand);
        }

        public static double ComputeFromImpulseResponse(float[] ir, int sampleRate,
            double[] totalLevelsDb, double[] noiseLevelsDb,
            out double[] mtiPerBand)
        {
            var mtf = ModulationTransferFunction(ir, sampleRate);
            return Compute(mtf, totalLevelsDb, noiseLevelsDb, out mtiPerBand);
        }

        // ============================================================
        // Detection threshold of speech
        // ============================================================

        public static double AuditoryMaskingLevelDb(double levelBelowDb)
        {
            // The slope is 0.5 below 63 dB, 1.8 from 63 to 67 dB and 0.5 from 67 to 100 dB, with
            // the pieces meeting at 63 and 67 dB. From 100 dB up the result is a flat −10 dB. For
            // example, 50 dB gives −40 dB.
            if (levelBelowDb < 63.0) return 0.5 * levelBelowDb - 65.0;
            if (levelBelowDb < 67.0) return 1.8 * levelBelowDb - 146.9;
            if (levelBelowDb < 100.0) return 0.5 * levelBelowDb - 59.8;
            return -10.0;
        }


        // STIPA: TI = (10 log10(m/(1-m)) + 15) / 30, saturating at 15 dB / -15 dB.
        internal static double TransmissionIndex(double m)
        {
            // The out-of-range cases are handled first, so the logarithm below never sees a zero
            // or negative ratio.
            if (m >= 1.0) return 1.0;
            if (m <= 0.0) return 0.0;
            // With m = 0.5 the ratio is 0 dB and TI is 0.5. With m = 0.9 it is about 9.54 dB and
            // TI is about 0.818. Any m above about 0.969 reaches the 15 dB cap and maps to 1.
            double ratioDb = 10.0 * Math.Log10(m / (1.0 - m));
            if (ratioDb > 15.0) ratioDb = 15.0;
            if (ratioDb < -15.0) ratioDb = -15.0;
            return (ratioDb + 15.0) / 30.0;
        }

        /// <summary>Combine the 7 per-band MTIs into a single STI with the male weighting factors.</summary>
        internal static double CombineMti(double[] mtiByBand)
        {
            double num = 0.0, den = 0.0;
            for (int b = 0; b < OctaveBandHz.Length; b++)
            {
                // NaN bands drop out of both the numerator and the denominator, so the remaining
                // alpha weights are renormalised.
                if (!double.IsNaN(mtiByBand[b]))
                {
                    num += AlphaMale[b] * mtiByBand[b];
                    den += AlphaMale[b];
                }
            }
            for (int k = 0; k + 1 < OctaveBandHz.Length; k++)
            {
                // A pair term applies only when both neighbouring bands are valid. For example,
                // with valid bands 0 and 1 it subtracts 0.085·√(MTI0·MTI1) from the numerator and
                // 0.085 from the denominator.
                if (!double.IsNaN(mtiByBand[k]) && !double.IsNaN(mtiByBand[k + 1]))
                {
                    num -= BetaMale[k] * Math.Sqrt(mtiByBand[k] * mtiByBand[k + 1]);
                    den -= BetaMale[k];
                }
            }
            // A denominator of zero or less, as when every band is NaN, returns NaN instead of
            // dividing. Otherwise the ratio is clamped to the range 0 to 1.
            if (!(den > 0.0)) return double.NaN;
            double sti = num / den;
            return sti < 0.0 ? 0.0 : (sti > 1.0 ? 1.0 : sti);
        }
    }
}
