/*
 * Pairs two mono Signal channels of one sample rate with stereo-level metadata, and applies gain,
 * resampling and convolution to both channels together. Length is that of the longer channel, so
 * channels of unequal length are allowed. Without given metadata, a name and kind are derived from
 * the channels, while the array constructor names its channels by appending '_L' and '_R'.
 * Convolution results pass through FromConvolvedChannels, which reduces the two channel names to
 * one when they differ only by those suffixes.
 */
using System;
using Orca.Core.Geometry;

namespace Orca.Core.Signal
{
    /// <summary>
    /// A stereo (binaural) audio signal: a left and a right <see cref="Core.Signal.Signal"/>
    /// sharing one sample rate. This is the natural carrier for binaural impulse responses and
    /// for recordings made with a pair of (separated) virtual microphones.
    /// </summary>
    public sealed class StereoSignal
    {
        public Core.Signal.Signal Left { get; }
        public Core.Signal.Signal Right { get; }
        /// <summary>
        /// Reading the left rate is enough because the constructor rejects channels whose rates
        /// differ.
        /// </summary>
        public int SampleRate => Left.SampleRate;
        public int Length => Math.Max(Left.Length, Right.Length);
        public double Duration => (double)Length / SampleRate;
        public SignalMetadata Metadata { get; }

        public StereoSignal(Core.Signal.Signal left, Core.Signal.Signal right, SignalMetadata metadata = null)
        {
            Left = left ?? throw new ArgumentNullException(nameof(left));
            Right = right ?? throw new ArgumentNullException(nameof(right));
            if (left.SampleRate != right.SampleRate)
                throw new InvalidOperationException(
                    $"Sample rates do not match ({left.SampleRate} Hz vs {right.SampleRate} Hz). Resample before creating a stereo signal.");
            // Derived metadata keeps the kind only when both channels share it, and fills
            // positions and properties from the left channel first, then the right.
            Metadata = metadata ?? DeriveMetadata(left, right);
        }

        /// <summary>
        /// Each channel gets a clone of metadata named with '_L' or '_R', e.g. 'hall' gives
        /// 'hall_L' and 'hall_R'. With null metadata the channels are 'Stereo_L' and 'Stereo_R',
        /// and the derived stereo metadata comes out as 'Stereo' of kind Generic.
        /// </summary>
        public StereoSignal(float[] left, float[] right, int sampleRate, SignalMetadata metadata = null)
            : this(new Core.Signal.Signal(left, sampleRate, ChannelMetadata(metadata, "L")),
                   new Core.Signal.Signal(right, sampleRate, ChannelMetadata(metadata, "R")),
                   metadata)
        {
        }

        public float Peak() => Math.Max(Left.Peak(), Right.Peak());

        public StereoSignal Normalized(float target = 0.95f)
        {
            var peak = Peak();
            if (peak <= 0) return this;
            // One gain for both channels keeps their balance: peaks 0.5 and 0.25 with target 0.95
            // give a gain of 1.9, so left reaches 0.95 and right 0.475. The channel names take the
            // multiplication suffix, while the stereo metadata is cloned unchanged.
            var g = target / peak;
            return new StereoSignal(Left * g, Right * g, Metadata.Clone());
        }

        public StereoSignal Resampled(int targetRate)
        {
            if (targetRate == SampleRate) return this;
            // A rate of zero or less fails in the channels' own Resampled.
            return new StereoSignal(Left.Resampled(targetRate), Right.Resampled(targetRate), Metadata.Clone());
        }

        /// <summary>Convolve each channel independently (same IR on both ears).</summary>
        public StereoSignal Convolve(Core.Signal.Signal mono, Action<double> progress = null)
        {
            if (mono == null) throw new ArgumentNullException(nameof(mono));
            // A left-pass fraction f is reported as 0.5f and a right-pass one as 0.5 + 0.5f, so
            // one callback sees a single rising run; a null callback is never invoked.
            return FromConvolvedChannels(
                Left.Convolve(mono, f => progress?.Invoke(0.5 * f)),
                Right.Convolve(mono, f => progress?.Invoke(0.5 + 0.5 * f)));
        }

        /// <summary>Convolve each channel against the matching channel of <paramref name="other"/>.</summary>
        public StereoSignal Convolve(StereoSignal other, Action<double> progress = null)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            return FromConvolvedChannels(
                Left.Convolve(other.Left, f => progress?.Invoke(0.5 * f)),
                Right.Convolve(other.Right, f => progress?.Invoke(0.5 + 0.5 * f)));
        }

        /// <summary>Write a stereo WAV at <paramref name="path"/>.</summary>
        public void WriteWav(string path) =>
            WavFile.WriteStereo(path, Left.Samples, Right.Samples, SampleRate, Metadata);

        public override string ToString() =>
            $"{Metadata.Name} [{Metadata.Kind}] stereo / {Duration * 1000:f0} ms / {Length:n0} samples @ {SampleRate} Hz";

        private StereoSignal FromConvolvedChannels(Core.Signal.Signal l, Core.Signal.Signal r)
        {
            // Channel names come from Signal's convolution naming: a binaural response with
            // channels 'brir_L' and 'brir_R' convolved with the recording 'voice' gives
            // 'voice*brir_L' and 'voice*brir_R', which reduce to 'voice*brir'. Beyond the name,
            // the stereo metadata is a clone of the left channel's.
            var name = CommonChannelName(l.Metadata.Name, r.Metadata.Name);
            var meta = l.Metadata.Clone();
            meta.Name = name;
            return new StereoSignal(l, r, meta);
        }

        private static SignalMetadata DeriveMetadata(Core.Signal.Signal l, Core.Signal.Signal r)
        {
            var kind = l.Metadata.Kind == r.Metadata.Kind ? l.Metadata.Kind : SignalKind.Generic;
            return new SignalMetadata(CommonChannelName(l.Metadata.Name, r.Metadata.Name), kind)
                .FillFrom(l.Metadata)
                .FillFrom(r.Metadata);
        }

        private static SignalMetadata ChannelMetadata(SignalMetadata metadata, string channel)
        {
            var m = metadata?.Clone() ?? new SignalMetadata("Stereo", SignalKind.Generic);
            m.Name = m.Name + "_" + channel;
            return m;
        }

        /// <summary>"xyz_L" + "xyz_R" -> "xyz"; anything else -> "L|R".</summary>
        private static string CommonChannelName(string l, string r)
        {
            // Needs exact case and an identical prefix, so 'a_L' and 'b_R' give 'a_L|b_R'.
            if (l.EndsWith("_L", StringComparison.Ordinal) && r.EndsWith("_R", StringComparison.Ordinal) &&
                string.Equals(l.Substring(0, l.Length - 2), r.Substring(0, r.Length - 2), StringComparison.Ordinal))
                return l.Substring(0, l.Length - 2);
            return l + "|" + r;
        }
    }
}
