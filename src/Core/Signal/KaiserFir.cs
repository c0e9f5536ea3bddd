using System;

namespace Orca.Core.Signal;

/// <summary>
/// Kaiser-windowed sinc FIR design and the 0th-order modified Bessel function.
/// </summary>
public static class KaiserFir
{
    /// <summary>
    /// Band-pass FIR defined by its corner frequencies. Design: ideal band-pass impulse response
    /// (difference of sincs), Kaiser window; length <c>2 * halfLength + 1</c>.
    /// </summary>
    public static double[] BandPass(double lowHz, double highHz, int sampleRate,
        int halfLength, double beta)
    {
        if (!(lowHz > 0) || !(highHz > lowHz))
            throw new ArgumentException("Requires 0 < lowHz < highHz.");
        if (highHz >= 0.5 * sampleRate)
            throw new ArgumentException("highHz must be below the Nyquist frequency.");
        ValidateHalfLength(halfLength);

        double a = lowHz / sampleRate;
        double b = highHz / sampleRate;
        int length = 2 * halfLength + 1;
        var h = new double[length];
        double i0Beta = BesselI0(beta);
        for (int n = -halfLength; n <= halfLength; n++)
        {
            // At n = 0 the sinc difference takes its limit, 2(b - a).
            double ideal = n == 0
                ? 2.0 * (b - a)
                : (Math.Sin(2.0 * Math.PI * b * n) - Math.Sin(2.0 * Math.PI * a * n))
                  / (Math.PI * n);
            h[n + halfLength] = ideal * KaiserWindow(n, halfLength, beta, i0Beta);
        }
        return h;
    }

    /// <summary>Low-pass windowed-sinc, unity DC gain, length <c>2 * halfLength + 1</c>.</summary>
    public static double[] LowPass(double cutoffHz, int sampleRate,
        int halfLength, double beta)
    {
        if (!(cutoffHz > 0) || cutoffHz >= 0.5 * sampleRate)
            throw new ArgumentException("cutoffHz must be between 0 and the Nyquist frequency.");
        ValidateHalfLength(halfLength);

        double a = cutoffHz / sampleRate;
        var h = new double[2 * halfLength + 1];
        double i0Beta = BesselI0(beta);
        for (int n = -halfLength; n <= halfLength; n++)
        {
            double ideal = n == 0 ? 2.0 * a : Math.Sin(2.0 * Math.PI * a * n) / (Math.PI * n);
            h[n + halfLength] = ideal * KaiserWindow(n, halfLength, beta, i0Beta);
        }
        return h;
    }

    /// <summary>High-pass as a centered spectral inversion of <see cref="LowPass"/> (~unity Nyquist gain).</summary>
    public static double[] HighPass(double cutoffHz, int sampleRate,
        int halfLength, double beta)
    {
        var h = LowPass(cutoffHz, sampleRate, halfLength, beta);
        // The centre tap gets 1 - h. The result is the delta minus the low-pass, which is valid
        // because the FIR is odd-length and symmetric.
        for (int i = 0; i < h.Length; i++) h[i] = -h[i];
        h[halfLength] += 1.0;
        return h;
    }

    /// <summary>|H(e^{j2 pi f/fs})| of an odd-length FIR centered at <c>(length - 1) / 2</c>.</summary>
    public static double MagnitudeAt(double[] fir, double frequencyHz, int sampleRate)
    {
        // Assumes a symmetric, linear-phase FIR of odd length, so the sine terms cancel and only
        // the cosine sum is needed.
        int center = (fir.Length - 1) / 2;
        double re = 0.0;
        for (int n = 0; n < fir.Length; n++)
            re += fir[n] * Math.Cos(2.0 * Math.PI * frequencyHz * (n - center) / sampleRate);
        return Math.Abs(re);
    }

    /// <summary>Modified Bessel function of the 1st kind, 0th order (power series, converges fast).</summary>
    public static double BesselI0(double x)
    {
        double sum = 1.0, term = 1.0;
        for (int k = 1; k <= 64; k++)
        {
            double q = x / (2.0 * k);
            term *= q * q;
            sum += term;
            // Stops once a term adds less than 1e-18 relative to the sum. The 64-term cap bounds
            // the work for large x.
            if (term < 1e-18 * sum) break;
        }
        return sum;
    }

    private static double KaiserWindow(int n, int halfLength, double beta, double i0Beta)
    {
        // r runs from -1 to 1. The Max guards against a tiny negative from rounding at the ends,
        // where the window is 1 / I0(beta).
        double r = (double)n / halfLength;
        return BesselI0(beta * Math.Sqrt(Math.Max(0.0, 1.0 - r * r))) / i0Beta;
    }

    private static void ValidateHalfLength(int halfLength)
    {
        if (halfLength < 1) throw new ArgumentOutOfRangeException(nameof(halfLength));
    }
}
