/*
 * Holds one impulse response per ear at a shared sample rate. The two channels may differ in
 * length, and Duration and Peak look across both of them.
 */
using System;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics
{
    /// <summary>
    /// A two-channel binaural impulse response: one IR per ear (left/right).
    /// </summary>
    public sealed class StereoImpulseResponse
    {
        public float[] Left { get; }
        public float[] Right { get; }
        public int SampleRate { get; }

        public SignalMetadata Metadata { get; set; }

        /// <summary>
        /// Uses the longer channel: 48000 and 24000 samples at 48 kHz give 1 s.
        /// </summary>
        public double Duration => Math.Max(Left.Length, Right.Length) / (double)SampleRate;

        public StereoImpulseResponse(float[] left, float[] right, int sampleRate)
        {
            Left = left ?? throw new ArgumentNullException(nameof(left));
            Right = right ?? throw new ArgumentNullException(nameof(right));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            SampleRate = sampleRate;
        }

        public float Peak()
        {
            // The peak starts at 0, so two empty channels report 0.
            float m = 0f;
            foreach (var v in Left) m = Math.Max(m, Math.Abs(v));
            foreach (var v in Right) m = Math.Max(m, Math.Abs(v));
            return m;
        }

        public override string ToString() =>
            $"Stereo IR {Duration * 1000:f0} ms @ {SampleRate} Hz";
    }
}
