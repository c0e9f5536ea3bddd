/*
 * Holds a mono sample array with a positive sample rate and optional metadata, and derives the
 * duration, the absolute peak and a peak-normalized copy from those samples.
 */
using System;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics
{
    public sealed class ImpulseResponse
    {
        public float[] Samples { get; }

        public int SampleRate { get; }

        public SignalMetadata Metadata { get; set; }

        /// <summary>Length of the response in seconds.</summary>
        public double Duration => (double)Samples.Length / SampleRate;

        public ImpulseResponse(float[] samples, int sampleRate)
        {
            // The caller's array is stored by reference, so later writes to it show up in this
            // response.
            Samples = samples ?? throw new ArgumentNullException(nameof(samples));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            SampleRate = sampleRate;
        }

        /// <summary>Largest absolute sample value.</summary>
        public float Peak()
        {
            float peak = 0f;
            foreach (var s in Samples)
            {
                float magnitude = Math.Abs(s);
                if (magnitude > peak) peak = magnitude;
            }
            return peak;
        }

        /// <summary>Copy scaled so the peak equals <paramref name="target"/>; this instance when silent.</summary>
        public ImpulseResponse Normalized(float target = 0.95f)
        {
            float peak = Peak();
            if (peak <= 0f) return this;

            // Every sample is multiplied by the same factor. For example, a peak of 0.5 with the
            // default target of 0.95 gives a scale of 1.9.
            float scale = target / peak;
            var scaled = new float[Samples.Length];
            for (int i = 0; i < Samples.Length; i++) scaled[i] = Samples[i] * scale;
            // The new instance receives only samples and rate, so its Metadata starts unset.
            return new ImpulseResponse(scaled, SampleRate);
        }

        /// <summary>
        /// For example, 44100 samples at 44100 Hz format as "IR 1000 ms @ 44100 Hz".
        /// </summary>
        public override string ToString() =>
            string.Format("IR {0:f0} ms @ {1} Hz", Duration * 1000.0, SampleRate);
    }
}
