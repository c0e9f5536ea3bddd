using System;

namespace Orca.Core.Signal;

/// <summary>
/// General linear convolution via the power-of-two FFT. Length-preserving filtering of an impulse
/// response and a kernel is <c>Convolve(...)[0 .. count)</c>.
/// </summary>
public static class Convolution
{
    /// <summary>Full linear convolution; result length is <c>a.Length + b.Length - 1</c>.</summary>
    public static double[] Convolve(double[] a, double[] b, Action<double>? progress = null)
    {
        if (a is null || b is null) throw new ArgumentNullException();
        if (a.Length == 0 || b.Length == 0) return Array.Empty<double>();
        progress?.Invoke(0);
        int outLength = a.Length + b.Length - 1;
        // Padding to a power of two of at least a.Length + b.Length - 1 keeps the circular FFT
        // product free of wrap-around. For example, lengths 100 and 30 give 129, padded to 256.
        int n = Fft.NextPow2(outLength);

        var aRe = new double[n]; var aIm = new double[n];
        var bRe = new double[n]; var bIm = new double[n];
        Array.Copy(a, aRe, a.Length);
        Array.Copy(b, bRe, b.Length);
        progress?.Invoke(0.05);

        Fft.Forward(aRe, aIm);
        progress?.Invoke(0.30);
        Fft.Forward(bRe, bIm);
        progress?.Invoke(0.55);

        // Pointwise complex multiply: (aRe + i aIm)(bRe + i bIm).
        for (int i = 0; i < n; i++)
        {
            double r = aRe[i] * bRe[i] - aIm[i] * bIm[i];
            double j = aRe[i] * bIm[i] + aIm[i] * bRe[i];
            aRe[i] = r;
            aIm[i] = j;
        }
        progress?.Invoke(0.70);

        Fft.Inverse(aRe, aIm);
        progress?.Invoke(0.96);

        var output = new double[outLength];
        // Only the first outLength samples are kept. The padding tail holds only round-off.
        Array.Copy(aRe, output, outLength);
        progress?.Invoke(1);
        return output;
    }

    /// <summary>
    /// Single-precision convolution; the arithmetic runs in double precision and the result is
    /// narrowed back to single precision.
    /// </summary>
    public static float[] Convolve(float[] a, float[] b, Action<double>? progress = null)
    {
        // The null and empty checks happen in the double overload. Here a null input fails on
        // .Length first.
        progress?.Invoke(0);
        var da = new double[a.Length];
        var db = new double[b.Length];
        for (int i = 0; i < a.Length; i++) da[i] = a[i];
        for (int i = 0; i < b.Length; i++) db[i] = b[i];
        progress?.Invoke(0.03);
        var doubleOutput = Convolve(da, db,
            fraction => progress?.Invoke(0.03 + 0.94 * fraction));
        var output = new float[doubleOutput.Length];
        for (int i = 0; i < doubleOutput.Length; i++) output[i] = (float)doubleOutput[i];
        progress?.Invoke(1);
        return output;
    }
}
