/*
 * Holds a mono sample buffer with its sample rate and descriptive metadata, and builds new signals
 * from it through arithmetic operators, convolution, resampling, normalisation and WAV input.
 * Binary operators go through Combine, which zero-pads the shorter input and merges both metadata
 * instances. Unary and scalar operators go through Map, which clones the metadata and appends a
 * suffix to the name. Convolution first brings both inputs to the lower of the two sample rates,
 * then names the result after whichever side is an impulse response. SignalFileName turns a
 * '#TOKEN' template into a file name from a signal's metadata, rate and duration.
 */
using System;
using Orca.Core.Geometry;

namespace Orca.Core.Signal
{
    /// <summary>
    /// A mono audio signal: float samples at [-1, 1] and a <see cref="SignalMetadata"/>.
    /// Immutable in spirit - every operation returns a new signal.
    /// </summary>
    public sealed class Signal
    {
        /// <summary>
        /// WithMetadata passes this same array to the new signal, so a write through Samples shows
        /// in both signals.
        /// </summary>
        public float[] Samples { get; }
        public int SampleRate { get; }
        public SignalMetadata Metadata { get; }

        public int Length => Samples.Length;
        /// <summary>
        /// Seconds as samples divided by rate, e.g. 24000 samples at 48000 Hz give 0.5; the
        /// constructor's rate check keeps the divisor positive.
        /// </summary>
        public double Duration => (double)Samples.Length / SampleRate;

        /// <summary>
        /// Null metadata is replaced by a default instance, so Metadata is never null and callers
        /// can read Metadata.Name without a check.
        /// </summary>
        public Signal(float[] samples, int sampleRate, SignalMetadata metadata = null)
        {
            Samples = samples ?? throw new ArgumentNullException(nameof(samples));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            SampleRate = sampleRate;
            Metadata = metadata ?? new SignalMetadata();
        }

        /// <summary>Same samples with different metadata.</summary>
        public Signal WithMetadata(SignalMetadata metadata) => new Signal(Samples, SampleRate, metadata);

        // --- Arithmetic ------------------------------------------------------

        public static Signal operator +(Signal a, Signal b) => Combine(a, b, (x, y) => x + y, "+");

        public static Signal operator -(Signal a, Signal b) => Combine(a, b, (x, y) => x - y, "-");

        /// <summary>
        /// Negation appends '-' to the name, so 'voice' becomes 'voice-'.
        /// </summary>
        public static Signal operator -(Signal a) => a.Map(x => -x, "-");

        /// <summary>
        /// Scales in double precision and narrows back to float with no clipping; the g4 suffix
        /// names 'voice' scaled by 0.5 as 'voicex0.5', and a scale of 1.23456 adds 'x1.235'.
        /// </summary>
        public static Signal operator *(Signal a, double scale) => a.Map(x => (float)(x * scale), $"x{scale:g4}");

        public static Signal operator *(double scale, Signal a) => a * scale;

        public static Signal operator /(Signal a, double divisor)
        {
            // Only an exact zero is rejected.
            if (divisor == 0) throw new DivideByZeroException("Cannot divide by zero.");
            return a.Map(x => (float)(x / divisor), $"/{divisor:g4}");
        }

        /// <summary>
        /// Applies op sample by sample over the longer length, reading missing samples of the
        /// shorter input as 0. With a of 3 samples and b of 5, the last two results are op(0, b[3])
        /// and op(0, b[4]), so a - b yields -b there. Rates must already match here, unlike
        /// Convolve, which resamples.
        /// </summary>
        private static Signal Combine(Signal a, Signal b, Func<double, double, double> op, string opName)
        {
            if (a == null || b == null) throw new ArgumentNullException();
            if (a.SampleRate != b.SampleRate)
                throw new InvalidOperationException(
                    $"Sample rates do not match ({a.SampleRate} Hz vs {b.SampleRate} Hz). Resample before the operation.");

            var n = Math.Max(a.Length, b.Length);
            var result = new float[n];
            for (var i = 0; i < n; i++)
            {
                var x = i < a.Length ? a.Samples[i] : 0.0;
                var y = i < b.Length ? b.Samples[i] : 0.0;
                result[i] = (float)op(x, y);
            }

            // The name joins both names around the operator, e.g. 'voice+noise', and the kind is
            // Generic. Filling from a first means a's positions, radius and properties win where
            // both sides have them, and b supplies only what a lacks.
            var meta = new SignalMetadata($"{a.Metadata.Name}{opName}{b.Metadata.Name}", SignalKind.Generic)
                .FillFrom(a.Metadata)
                .FillFrom(b.Metadata);
            return new Signal(result, a.SampleRate, meta);
        }

        /// <summary>
        /// Works on cloned metadata, so renaming the result leaves the source signal's name as it
        /// was.
        /// </summary>
        private Signal Map(Func<float, float> f, string suffix)
        {
            var result = new float[Samples.Length];
            for (var i = 0; i < Samples.Length; i++)
                result[i] = f(Samples[i]);

            var meta = Metadata.Clone();
            meta.Name = Metadata.Name + suffix;
            return new Signal(result, SampleRate, meta);
        }

        // --- DSP -------------------------------------------------------------

        /// <summary>
        /// Convolve with <paramref name="other"/>. If one of them is an impulse response and the
        /// other a recording, the standard "auralization" name is derived.
        /// </summary>
        public Signal Convolve(Signal other, Action<double> progress = null)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            // Differing rates are brought to the lower one, e.g. 44100 and 48000 become 44100.
            // Resampled returns the side that already matches unchanged, so the recursive call
            // takes the equal-rate path and recurses only once.
            if (SampleRate != other.SampleRate)
            {
                var rate = Math.Min(SampleRate, other.SampleRate);
                return Resampled(rate).Convolve(other.Resampled(rate), progress);
            }

            // Convolution.Convolve does the numeric work on the raw arrays; this method adds only
            // the rate handling and the naming.
            var samples = Convolution.Convolve(Samples, other.Samples, progress);
            var meta = DeriveConvolutionMetadata(this, other);
            return new Signal(samples, SampleRate, meta);
        }

        public Signal Resampled(int targetRate)
        {
            if (targetRate <= 0) throw new ArgumentOutOfRangeException(nameof(targetRate));
            // Equal rates return this very instance, not a copy; otherwise the metadata is cloned
            // unchanged, name included.
            if (targetRate == SampleRate) return this;
            return new Signal(Resampler.Linear(Samples, SampleRate, targetRate), targetRate,
                Metadata.Clone());
        }

        /// <summary>
        /// Checks a before b, so when both are impulse responses a is treated as the response. With
        /// a response on either side, the result is named recording*response whatever the argument
        /// order, e.g. 'voice' with the response 'hall' gives 'voice*hall' either way. That result
        /// is marked Auralized and takes positions from the response only; otherwise it is Generic,
        /// named a*b, and filled from a, then b.
        /// </summary>
        private static SignalMetadata DeriveConvolutionMetadata(Signal a, Signal b)
        {
            var aIr = a.Metadata.Kind == SignalKind.ImpulseResponse ||
                      a.Metadata.Kind == SignalKind.BinauralImpulseResponse;
            var bIr = b.Metadata.Kind == SignalKind.ImpulseResponse ||
                      b.Metadata.Kind == SignalKind.BinauralImpulseResponse;

            var ir = aIr ? a : (bIr ? b : null);
            var other = aIr ? b : (bIr ? a : null);

            if (ir != null)
            {
                var name = other != null
                    ? other.Metadata.Name + "*" + ir.Metadata.Name
                    : a.Metadata.Name + "*" + b.Metadata.Name;
                return new SignalMetadata(name, SignalKind.Auralized).FillFrom(ir.Metadata);
            }

            return new SignalMetadata(a.Metadata.Name + "*" + b.Metadata.Name, SignalKind.Generic)
                .FillFrom(a.Metadata)
                .FillFrom(b.Metadata);
        }

        /// <summary>Complex spectrum (zero-padded to a power of two).</summary>
        public (double[] Re, double[] Im) Spectrum()
        {
            // Samples are copied into the real part from index 0, while the rest of re and all of
            // im stay zero; both arrays are returned after Fft.Forward has run on them.
            var n = Fft.NextPow2(Length);
            var re = new double[n];
            var im = new double[n];
            for (var i = 0; i < Length; i++) re[i] = Samples[i];
            Fft.Forward(re, im);
            return (re, im);
        }

        public float Peak()
        {
            // Starting at 0 makes an empty signal report a peak of 0.
            float p = 0;
            foreach (var s in Samples) p = Math.Max(p, Math.Abs(s));
            return p;
        }

        public Signal Normalized(float target = 0.95f)
        {
            var peak = Peak();
            // Silent or empty signals come back unchanged, which also avoids dividing by zero.
            // Otherwise the gain is target / peak, e.g. 0.95 / 0.5 = 1.9, and the cloned metadata
            // drops the 'x1.9' suffix the multiplication adds, so the name stays as before.
            if (peak <= 0) return this;
            return (this * (target / peak)).WithMetadata(Metadata.Clone());
        }

        // --- Conversion ------------------------------------------------------

        public static Signal FromWav(string path)
        {
            var (samples, rate, meta) = WavFile.ReadWithMetadata(path);
            // A file without stored metadata gives a Recording named after the file name without
            // its extension.
            meta = meta ?? new SignalMetadata(System.IO.Path.GetFileNameWithoutExtension(path), SignalKind.Recording);
            // SourceFile is added only when absent, and the key check ignores case, as the
            // Properties dictionary does.
            if (!meta.Properties.ContainsKey("SourceFile")) meta.Set("SourceFile", path);
            return new Signal(samples, rate, meta);
        }

        public void WriteWav(string path) => WavFile.Write(path, Samples, SampleRate, Metadata);

        /// <summary>
        /// Duration is shown in whole milliseconds, e.g. 48000 samples at 48000 Hz show as 1000 ms.
        /// </summary>
        public override string ToString() =>
            $"{Metadata.Name} [{Metadata.Kind}] {Duration * 1000:f0} ms / {Length:n0} samples @ {SampleRate} Hz";
    }

    /// <summary>Resolves an export filename template against a signal's metadata.</summary>
    public static class SignalFileName
    {
        /// <summary>
        /// Kind, name and receiver position joined by underscores; with no receiver position, the
        /// result ends in 'RecAt'.
        /// </summary>
        public const string DefaultTemplate = "#KIND_#NAME_RecAt#RECPOS";

        public static string Resolve(string template, Signal signal)
        {
            if (signal == null) throw new ArgumentNullException(nameof(signal));
            return Resolve(template, signal.Metadata, signal.SampleRate, signal.Duration);
        }

        public static string Resolve(string template, StereoSignal signal)
        {
            if (signal == null) throw new ArgumentNullException(nameof(signal));
            return Resolve(template, signal.Metadata, signal.SampleRate, signal.Duration);
        }

        private static string Resolve(string template, SignalMetadata m, int sampleRate, double duration)
        {
            if (string.IsNullOrWhiteSpace(template)) template = DefaultTemplate;

            // A token is '#' plus the longest run of ASCII letters and digits, so '#NAME_' reads
            // NAME but '#NAMEx' reads NAMEx. Known tokens match in any case, and any other token
            // is looked up in Properties, becoming empty when missing. The default template with
            // kind ImpulseResponse, name 'hall' and receiver (1.5, 2, 0) gives
            // 'ImpulseResponse_hall_RecAt1.5_2_0'.
            var name = System.Text.RegularExpressions.Regex.Replace(template, @"#([A-Za-z0-9]+)",
                match =>
                {
                    var token = match.Groups[1].Value;
                    switch (token.ToUpperInvariant())
                    {
                        case "NAME":
                            return m.Name;
                        case "KIND":
                            return m.Kind.ToString();
                        case "SRCPOS":
                            return FormatPos(m.SourcePosition);
                        case "RECPOS":
                            return FormatPos(m.ReceiverPosition);
                        case "RADIUS":
                            return m.ReceiverRadius.HasValue
                                ? m.ReceiverRadius.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                                : "";
                        case "ORIENT":
                            return FormatPos(m.Orientation);
                        case "FS":
                            return sampleRate.ToString();
                        case "DUR":
                            // Rounds seconds to whole milliseconds, e.g. 1.2346 s gives '1235ms'.
                            return ((int)System.Math.Round(duration * 1000)).ToString() + "ms";
                        default:
                            return m.Properties.TryGetValue(token, out var value) ? value : "";
                    }
                });

            // Runs after substitution because substituted values may hold characters the platform
            // forbids in file names; if only whitespace remains, 'signal' is used.
            name = Sanitize(name);
            return !string.IsNullOrWhiteSpace(name) ? name : "signal";
        }

        private static string FormatPos(Vec3? p)
        {
            if (!p.HasValue) return "";
            var v = p.Value;
            // Each coordinate keeps at most two decimals with '.' as separator, e.g. (1.234, 2,
            // -0.5) gives '1.23_2_-0.5'.
            return $"{v.X.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}_" +
                   $"{v.Y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}_" +
                   v.Z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Sanitize(string name)
        {
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
