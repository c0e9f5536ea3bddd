using System;
using Orca.Core.Compute;

namespace Orca.Core.Signal;

/// <summary>
/// Iterative radix-2 FFT with split real/imaginary arrays; lengths must be powers of two.
/// Large transforms may execute on CUDA when it is available; otherwise the CPU implementation
/// below is used.
/// </summary>
public static class Fft
{
    /// <summary>Smallest power of two >= n.</summary>
    public static int NextPow2(int n)
    {
        int p = 1;
        while (p < n) p <<= 1;
        return p;
    }

    /// <summary>Forward transform in place: X[k] = sum_n x[n] e^(-2 pi i kn/N).</summary>
    public static void Forward(double[] re, double[] im)
    {
        Validate(re, im);
        // If CUDA declines or fails, the CPU transform runs instead.
        if (GpuAcceleration.ShouldUseCuda(re.Length) && CudaFft.TryTransform(re, im, inverse: false))
            return;
        Transform(re, im, invert: false);
    }

    /// <summary>Inverse transform in place, scaled by 1/N (round-trips Forward to identity).</summary>
    public static void Inverse(double[] re, double[] im)
    {
        Validate(re, im);
        // The 1/N scaling below is applied on both the CUDA and CPU routes, so neither transform
        // may scale on its own.
        if (!GpuAcceleration.ShouldUseCuda(re.Length) || !CudaFft.TryTransform(re, im, inverse: true))
            Transform(re, im, invert: true);
        double s = 1.0 / re.Length;
        for (int i = 0; i < re.Length; i++)
        {
            re[i] *= s;
            im[i] *= s;
        }
    }

    private static void Transform(double[] re, double[] im, bool invert)
    {
        Validate(re, im);
        int n = re.Length;

        // Bit-reversal permutation.
        for (int i = 1, j = 0; i < n; i++)
        {
            // Reverse-carry increment of j. It gives the bit-reversed index of i for swapping.
            // Swapping only when i < j exchanges each pair once.
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            double angle = 2.0 * Math.PI / len * (invert ? 1 : -1);
            double wLenRe = Math.Cos(angle), wLenIm = Math.Sin(angle);
            for (int start = 0; start < n; start += len)
            {
                double wRe = 1, wIm = 0;
                int half = len >> 1;
                for (int k = 0; k < half; k++)
                {
                    int i0 = start + k;
                    int i1 = i0 + half;
                    double uRe = re[i0], uIm = im[i0];
                    double vRe = re[i1] * wRe - im[i1] * wIm;
                    double vIm = re[i1] * wIm + im[i1] * wRe;
                    re[i0] = uRe + vRe;
                    im[i0] = uIm + vIm;
                    re[i1] = uRe - vRe;
                    im[i1] = uIm - vIm;
                    // The twiddle factor is advanced by recurrence rather than recomputed with sin
                    // and cos. Rounding accumulates over long stages.
                    double nextRe = wRe * wLenRe - wIm * wLenIm;
                    wIm = wRe * wLenIm + wIm * wLenRe;
                    wRe = nextRe;
                }
            }
        }
    }

    private static void Validate(double[] re, double[] im)
    {
        if (re is null || im is null) throw new ArgumentNullException();
        if (re.Length != im.Length) throw new ArgumentException("re and im must have the same length.");
        if (re.Length == 0 || (re.Length & (re.Length - 1)) != 0)
            throw new ArgumentException("Length must be a power of two.");
    }
}
