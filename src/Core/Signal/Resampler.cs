/*
 * Resamples a float impulse response by linear interpolation between neighbouring source samples,
 * with no anti-alias filtering; the output length scales with the rate ratio.
 */
using System;

namespace Orca.Core.Signal;

/// <summary>Linear-interpolation resampling of materialized impulse responses.</summary>
public static class Resampler
{
    /// <summary>
    /// Resample <c>source</c> (at <c>sourceRate</c>) to <c>targetRate</c>. No filtering.
    /// </summary>
    public static float[] Linear(float[] source, int sourceRate, int targetRate)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (sourceRate <= 0 || targetRate <= 0) throw new ArgumentOutOfRangeException();
        // When the rates are equal or the source is empty, the same array instance is returned,
        // not a copy.
        if (sourceRate == targetRate || source.Length == 0) return source;

        // The product is formed in long so it cannot overflow int; e.g. 100 samples from 48000 to
        // 44100 gives 4410000 / 48000 = 91 after truncation.
        long lengthLong = (long)source.Length * targetRate / sourceRate;
        int length = (int)Math.Max(1, lengthLong);
        var output = new float[length];
        double ratio = (double)sourceRate / targetRate;
        for (int i = 0; i < length; i++)
        {
            double position = i * ratio;
            int index = (int)position;
            if (index >= source.Length - 1)
            {
                output[i] = source[source.Length - 1];
                continue;
            }
            double frac = position - index;
            output[i] = (float)(source[index] * (1.0 - frac) + source[index + 1] * frac);
        }
        return output;
    }
}
