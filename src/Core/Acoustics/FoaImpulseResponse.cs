using System;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics;

/// <summary>
/// A four-channel first-order ambisonic (FOA) impulse response carrying the directional arrival
/// structure of the ray traced response, in the ACN / SN3D convention.
/// </summary>
public sealed class FoaImpulseResponse {
    /// <summary>
    /// Zeroth-order (omnidirectional) channel.
    /// </summary>
    public float[] W { get; }

    /// <summary>
    /// First-order Y (left-right) channel, ACN order 1.
    /// </summary>
    public float[] Y { get; }

    /// <summary>
    /// First-order Z (up-down) channel, ACN order 2.
    /// </summary>
    public float[] Z { get; }

    /// <summary>
    /// First-order X (front-back) channel, ACN order 3.
    /// </summary>
    public float[] X { get; }

    /// <summary>
    /// Sample rate of every channel, in Hertz.
    /// </summary>
    public int SampleRate { get; }

    /// <summary>
    /// Duration of the response in seconds, derived from the channel length.
    /// </summary>
    public double Duration => (double)W.Length / SampleRate;

    /// <summary>
    /// Signal metadata describing this response.
    /// </summary>
    public SignalMetadata Metadata { get; set; } = null!;

    /// <summary>
    /// Constructs an FOA impulse response from the four channels.
    /// </summary>
    public FoaImpulseResponse(float[] w, float[] y, float[] z, float[] x, int sampleRate) {
        // Channel lengths are not compared; Duration uses W's length alone.
        W = w ?? throw new ArgumentNullException(nameof(w));
        Y = y ?? throw new ArgumentNullException(nameof(y));
        Z = z ?? throw new ArgumentNullException(nameof(z));
        X = x ?? throw new ArgumentNullException(nameof(x));
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        SampleRate = sampleRate;
    }

    /// <summary>
    /// Exposes the channels in ACN order (<c>W</c>, <c>Y</c>, <c>Z</c>, <c>X</c>), ready to be
    /// written as a four-channel file.
    /// </summary>
    public float[][] ChannelsAcn() => new[] { W, Y, Z, X };

    /// <summary>
    /// Largest absolute sample across all four channels, for headroom checks and normalisation.
    /// </summary>
    public float Peak() {
        // Peak starts at zero, so empty channels give 0, and a NaN sample never compares greater
        // and is skipped.
        float peak = 0f;
        foreach (var ch in ChannelsAcn())
            foreach (var s in ch) {
                var a = Math.Abs(s);
                if (a > peak)
                    peak = a;
            }
        return peak;
    }

    /// <summary>Human-readable summary.</summary>
    public override string ToString() => $"FOA IR {Duration * 1000.0:f0} ms @ {SampleRate} Hz";
}
