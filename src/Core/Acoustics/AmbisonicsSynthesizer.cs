using System;
using System.Collections.Generic;
using Orca.Core.Geometry;
using Orca.Core.Solver;

namespace Orca.Core.Acoustics
{
  /// <summary>
  /// Converts a simulated receiver response into a first-order Ambisonic
  /// impulse response. Each arrival is weighted by the first-order spherical
  /// harmonic of its direction along the channel axis.
  /// </summary>
  public sealed class AmbisonicsSynthesizer
  {
    public int SampleRate { get; set; } = 44100;
    public int FilterHalfLength { get; set; } = 1024;
    public double KaiserBeta { get; set; } = 9.0;

    /// <summary>
    /// Synthesizes four first-order B-Format channels.
    /// W uses ACN/SN3D normalization with W = 1. X, Y and Z are ordered as
    /// conventional Front, Left and Up microphone/source axes.
    /// </summary>
    public FoaImpulseResponse Synthesize(ReceiverResponse response,
      Vec3 forward)
    {
      if (response == null) throw new ArgumentNullException("response");

      // A near-zero forward vector falls back to +X.
      Vec3 x = forward.LengthSquared > 1e-12
        ? forward.Normalized()
        : new Vec3(1.0, 0.0, 0.0);
      Vec3 up = new Vec3(0.0, 0.0, 1.0);
      Vec3 right = Vec3.Cross(x, up);
      // When forward is vertical, the cross product with +Z is zero, so +Y is used as up instead.
      if (right.LengthSquared < 1e-12)
      {
        up = new Vec3(0.0, 1.0, 0.0);
        right = Vec3.Cross(x, up);
      }
      right = right.Normalized();
      Vec3 left = -right;
      // x × left gives the up axis that is used for the Z channel.
      Vec3 zAxis = Vec3.Cross(x, left);

      IrSynthesizer synth = new IrSynthesizer
      {
        SampleRate = SampleRate,
        FilterHalfLength = FilterHalfLength,
        KaiserBeta = KaiserBeta,
      };

      // W is not scaled, so it keeps every arrival at full weight.
      ImpulseResponse w = synth.Synthesize(ScaleByHarmonic(response, null));
      ImpulseResponse yy = synth.Synthesize(ScaleByHarmonic(response, left));
      ImpulseResponse z = synth.Synthesize(ScaleByHarmonic(response, zAxis));
      ImpulseResponse xx = synth.Synthesize(ScaleByHarmonic(response, x));

      // The channels can come out with different lengths, and all are zero-padded to the longest.
      int n = Math.Max(Math.Max(w.Samples.Length, xx.Samples.Length),
        Math.Max(yy.Samples.Length, z.Samples.Length));
      return new FoaImpulseResponse(
        PadTo(w.Samples, n), PadTo(yy.Samples, n),
        PadTo(z.Samples, n), PadTo(xx.Samples, n), SampleRate);
    }

    private static ReceiverResponse ScaleByHarmonic(ReceiverResponse response, Vec3? axis)
    {
      if (!axis.HasValue) return response;

      List<ReceiverArrival> arrivals = new List<ReceiverArrival>(response.Arrivals.Count);
      foreach (ReceiverArrival arrival in response.Arrivals)
      {
        Vec3 arrivalDirection = -arrival.Direction;
        double projection = Vec3.Dot(arrivalDirection, axis.Value);
        // The harmonic is squared because the energies are powers: an arrival 60° off axis keeps
        // 0.25 of its energy.
        double harmonic = projection * projection;
        float[] scaled = new float[arrival.BandEnergies.Length];
        for (int i = 0; i < scaled.Length; i++)
          scaled[i] = (float)(arrival.BandEnergies[i] * harmonic);
        // An arrival from the negative side of the axis gets its sign flipped to carry the channel
        // polarity.
        float sign = projection < 0 ? -arrival.SourceSign : arrival.SourceSign;
        arrivals.Add(new ReceiverArrival(arrival.Time, arrival.Direction,
          arrival.ReflectionOrder, arrival.RayIndex, arrival.Chord, scaled, sign));
      }
      return new ReceiverResponse(response.Center, response.Radius,
        arrivals, response.Bands, response.SpeedOfSoundUnits,
        response.MetersPerUnit, response.RayCount);
    }

    private static float[] PadTo(float[] samples, int n)
    {
      // If the length already matches, the same array is returned, not a copy.
      if (samples.Length == n) return samples;
      float[] padded = new float[n];
      Array.Copy(samples, padded, samples.Length);
      return padded;
    }
  }
}
