/*
 * Holds a validated, paired list of analysis bands, each with its centre frequency and air
 * attenuation coefficient, plus a factory for a six-band octave set.
 */
using System;

namespace Orca.Core.Acoustics
{
  /// <summary>
  /// Analysis bands: their centre frequencies and the atmospheric
  /// attenuation coefficient at each.
  /// </summary>
  public sealed class BandDefinition
  {
    public double[] CenterFrequencies { get; }
    public double[] AirAttenuation { get; }

    public int Count { get { return CenterFrequencies.Length; } }

    /// <summary>
    /// Both arrays must be non-null, equally long and non-empty; they are cloned so later edits to
    /// the caller's arrays cannot change the bands.
    /// </summary>
    public BandDefinition(double[] centerFrequencies, double[] airAttenuation)
    {
      if (centerFrequencies == null) throw new ArgumentNullException("centerFrequencies");
      if (airAttenuation == null) throw new ArgumentNullException("airAttenuation");
      if (centerFrequencies.Length != airAttenuation.Length)
        throw new ArgumentException("CenterFrequencies and AirAttenuation have different lengths.");
      if (centerFrequencies.Length == 0) throw new ArgumentException("No bands at all.");

      CenterFrequencies = (double[])centerFrequencies.Clone();
      AirAttenuation = (double[])airAttenuation.Clone();
    }

    /// <summary>The six octave bands 125 Hz .. 4 kHz.</summary>
    public static BandDefinition OctaveBands125To4k()
    {
      // Frequencies and coefficients pair up by index, so the first coefficient belongs to 125 Hz.
      return new BandDefinition(
        new[] { 125.0, 250.0, 500.0, 1000.0, 2000.0, 4000.0 },
        new[] { 0.000102, 0.000304, 0.000629, 0.00107, 0.00227, 0.00677 });
    }
  }
}
