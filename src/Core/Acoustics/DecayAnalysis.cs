using System;
using System.Collections.Generic;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Acoustics;

/// <summary>
/// Energy decay histograms, plus a standard linear-regression estimate of reverberation time
/// from them.
/// </summary>
public static class DecayAnalysis {
    /// <summary>
    /// Accumulates the acoustic energy of every ray into a time histogram, with no per-arrival
    /// weighting, giving the energy decay as the sampled rays age.
    /// </summary>
    public static double[] TotalEnergyHistogram(
        IReadOnlyList<RayPath> paths,
        SoundScene scene,
        int band,
        double airAttenuation,
        double speedOfSound,
        double binWidth,
        int binCount) {
        var histogram = new double[binCount];
        var decayPerSecond = airAttenuation * speedOfSound;

        foreach (var path in paths) {
            // Every ray starts with unit energy, so the histogram is in units of initial ray
            // energy and does not depend on the source power.
            var energy = 1.0;
            var t0 = 0.0;
            foreach (var hit in path.Hits) {
                AddSegment(histogram, binWidth, t0, hit.Time, energy, decayPerSecond);
                // Air loss over the segment just added is applied before the wall absorption, so
                // the energy entering the next segment has suffered both.
                energy *= Math.Exp(-decayPerSecond * (hit.Time - t0));
                // Transmissions pass through without losing the absorbed share; only reflections
                // are scaled by one minus absorption.
                if (hit.Kind != ReflectionKind.Transmission)
                    energy *= 1.0 - scene.MaterialOf(hit.TriangleIndex).Absorption[band];
                t0 = hit.Time;
            }
            // After the last hit the ray keeps travelling until its end time, and that tail counts
            // too.
            AddSegment(histogram, binWidth, t0, path.EndTime, energy, decayPerSecond);
        }

        return histogram;
    }

    /// <summary>
    /// Adds one straight, attenuating ray segment to a time histogram.
    /// </summary>
    /// <remarks>
    /// The segment spans [t0, t1).  Every bin whose midpoint lies in that span receives the energy
    /// the segment still carries at that midpoint, with the air attenuation applied from t0.
    /// </remarks>
    private static void AddSegment(
        double[] hist,
        double binWidth,
        double t0,
        double t1,
        double e,
        double decayPerSecond) {
        if (t1 <= t0)
            return;

        // Truncating the start time may select a bin whose midpoint lies before t0; the midpoint
        // check below skips it.
        var firstBin = Math.Max(0, (int)(t0 / binWidth));
        var lastBin = Math.Min(hist.Length - 1, (int)(t1 / binWidth));
        for (var b = firstBin; b <= lastBin; b++) {
            var t = (b + 0.5) * binWidth;
            // A bin counts only when its midpoint falls inside [t0, t1), so a segment shorter than
            // a bin may add nothing.
            if (t < t0 || t >= t1)
                continue;
            hist[b] += decayPerSecond > 0.0
                ? e * Math.Exp(-decayPerSecond * (t - t0))
                : e;
        }
    }

    /// <summary>
    /// Estimates reverberation time from a time-binned energy histogram, fitting a straight line to
    /// the level between <paramref name="upperDb"/> and <paramref name="lowerDb"/> (relative to the
    /// first bin) and extrapolating it to a 60 dB decay.
    /// </summary>
    public static double EstimateReverberationTime(double[] energyHistogram, double binWidth,
                                                   double upperDb = -5.0, double lowerDb = -35.0) {
        if (energyHistogram == null || energyHistogram.Length == 0)
            throw new ArgumentException("The histogram is empty.", nameof(energyHistogram));
        if (!(upperDb > lowerDb))
            throw new ArgumentException("Requires upperDb > lowerDb.");

        var initial = energyHistogram[0];
        if (!(initial > 0.0))
            throw new InvalidOperationException("Initial energy is zero, so the decay cannot be evaluated.");

        var xs = new List<double>();
        var ys = new List<double>();
        for (var i = 0; i < energyHistogram.Length; i++) {
            // The fit stops at the first empty bin, since the logarithm of zero is undefined and
            // later bins are taken as past the end of the decay.
            if (energyHistogram[i] <= 0.0)
                break;
            var db = 10.0 * Math.Log10(energyHistogram[i] / initial);

            //  Skip the levels above the upper limit of the fit.
            if (db > upperDb)
                continue;
            // Stopping at the first level below the lower limit keeps a noisy late rise from being
            // added to the fit.
            if (db < lowerDb)
                break;

            //  Each point sits at the middle of its own bin.
            xs.Add((i + 0.5) * binWidth);
            ys.Add(db);
        }

        // Five points is the least accepted for a stable slope; with the defaults that means the
        // 30 dB fit range spans at least five bins.
        if (xs.Count < 5)
            throw new InvalidOperationException(
                $"Not enough regression points ({xs.Count}). Reconsider the cutoff time or the bin width.");

        var slope = LinearRegressionSlope(xs, ys);
        if (!(slope < 0.0))
            throw new InvalidOperationException("Could not obtain a decay slope.");

        // A slope of −60 dB/s gives 1 s; −120 dB/s gives 0.5 s.
        return -60.0 / slope;
    }

    private static double LinearRegressionSlope(List<double> xs, List<double> ys) {
        var count = xs.Count;
        double sx = 0, sy = 0, sxx = 0, sxy = 0;
        for (var i = 0; i < count; i++) {
            sx += xs[i]; sy += ys[i]; sxx += xs[i] * xs[i]; sxy += xs[i] * ys[i];
        }
        // The denominator is zero only when every x is equal, which five or more distinct bin
        // midpoints rule out.
        var denominator = count * sxx - sx * sx;
        return (count * sxy - sx * sy) / denominator;
    }
}
