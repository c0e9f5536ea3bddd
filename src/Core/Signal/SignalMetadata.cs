/*
 * Carries a signal's name, kind, optional source and receiver positions, orientation, receiver
 * radius and free-form string properties, and converts them to and from several text forms. Clone
 * copies every field into an independent instance, and FillFrom merges another instance into the
 * empty fields; Signal and StereoSignal use it to combine the metadata of mixed inputs. Serialize
 * writes escaped 'key=value' lines with properties under a 'p.' prefix, and Deserialize reads that
 * format back, skipping lines it does not recognize. ToString and ToListing are display forms that
 * nothing here parses back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Orca.Core.Geometry;

namespace Orca.Core.Signal
{
    /// <summary>
    /// Describes what a <see cref="Signal"/> is: a raw recording, a dry source recording, or an
    /// impulse response, where it was made, with what receiver and orientation. Everything the
    /// pipeline needs to name its output files and report results.
    /// </summary>
    public sealed class SignalMetadata
    {
        public string Name { get; set; } = "signal";
        public SignalKind Kind { get; set; } = SignalKind.Generic;

        /// <summary>Position of the sound source (speaker / sample origin) in acoustic space.</summary>
        public Vec3? SourcePosition { get; set; }

        /// <summary>Position of the virtual receiver (microphone) in acoustic space.</summary>
        public Vec3? ReceiverPosition { get; set; }

        /// <summary>Orientation of the source or receiver (direction only).</summary>
        public Vec3? Orientation { get; set; }

        /// <summary>Receiver radius.</summary>
        public double? ReceiverRadius { get; set; }

        /// <summary>Free-form key/value properties (keys are case-insensitive).</summary>
        public Dictionary<string, string> Properties { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SignalMetadata()
        {
        }

        public SignalMetadata(string name, SignalKind kind)
        {
            Name = name;
            Kind = kind;
        }

        /// <summary>
        /// Overwrites any existing value under the same key in any letter case, and returns this so
        /// that calls can be chained.
        /// </summary>
        public SignalMetadata Set(string key, string value)
        {
            Properties[key] = value;
            return this;
        }

        /// <summary>
        /// Uses six significant digits and the current culture, unlike the invariant formats of
        /// Serialize; where the culture uses '.', 3.14159265 is stored as '3.14159'.
        /// </summary>
        public SignalMetadata Set(string key, double value) =>
            Set(key, value.ToString("g6"));

        public SignalMetadata Set(string key, int value) => Set(key, value.ToString());

        public SignalMetadata Clone()
        {
            // Vec3? holds a struct, so the copy shares no position data. Properties go into the
            // copy's own case-insensitive dictionary, so later Set calls on either instance leave
            // the other unaffected.
            var copy = new SignalMetadata
            {
                Name = Name, Kind = Kind,
                SourcePosition = SourcePosition, ReceiverPosition = ReceiverPosition,
                Orientation = Orientation, ReceiverRadius = ReceiverRadius
            };
            foreach (var kv in Properties) copy.Properties[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>Fill in any empty fields from <paramref name="other"/> (used for mixed signals).</summary>
        public SignalMetadata FillFrom(SignalMetadata other)
        {
            // Name and Kind are never changed, and only null fields and absent keys are filled, so
            // in a chain the first source to supply a value wins. A null source leaves this
            // unchanged.
            if (other == null) return this;
            if (SourcePosition == null) SourcePosition = other.SourcePosition;
            if (ReceiverPosition == null) ReceiverPosition = other.ReceiverPosition;
            if (Orientation == null) Orientation = other.Orientation;
            if (ReceiverRadius == null) ReceiverRadius = other.ReceiverRadius;
            foreach (var kv in other.Properties)
                if (!Properties.ContainsKey(kv.Key)) Properties[kv.Key] = kv.Value;
            return this;
        }

        public override string ToString()
        {
            // Shows only the name, the kind and the two positions; orientation, radius and
            // properties are left out.
            var parts = new List<string> { $"{Name} [{Kind}]" };
            if (SourcePosition != null) parts.Add($"src {SourcePosition.Value}");
            if (ReceiverPosition != null) parts.Add($"rec {ReceiverPosition.Value}");
            return string.Join(" / ", parts);
        }

        /// <summary>
        /// Multi-line listing for the metadata inspector. Unlike <see cref="Serialize"/> this is
        /// meant for humans, so values are compact and rounded.
        /// </summary>
        public string ToListing()
        {
            var lines = new List<string> { $"name={Name}", $"kind={Kind}" };
            if (SourcePosition != null) lines.Add($"src={Compact(SourcePosition.Value)}");
            if (ReceiverPosition != null) lines.Add($"rec={Compact(ReceiverPosition.Value)}");
            if (Orientation != null) lines.Add($"orient={Compact(Orientation.Value)}");
            if (ReceiverRadius != null)
                lines.Add("radius=" + ReceiverRadius.Value.ToString("g4", CultureInfo.InvariantCulture));
            foreach (var kv in Properties)
                lines.Add($"{kv.Key}={kv.Value}");
            return string.Join("; ", lines);
        }

        /// <summary>
        /// Four significant digits in invariant culture, e.g. (1.23456, 2, 0) gives '(1.235, 2,
        /// 0)'.
        /// </summary>
        private static string Compact(Vec3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:g4}, {1:g4}, {2:g4})", v.X, v.Y, v.Z);

        // --- Serialization ---------------------------------------------------

        public string Serialize()
        {
            // Absent optional fields are skipped, not written empty. Doubles use round-trip 'R'
            // formatting in invariant culture, so Deserialize rebuilds the same values. The 'p.'
            // prefix keeps a property called 'name' apart from the fixed key; only values are
            // escaped, keys are written as they are.
            var sb = new System.Text.StringBuilder();
            Line(sb, "name", Name);
            Line(sb, "kind", Kind.ToString());
            if (SourcePosition != null) Line(sb, "src", FormatVec(SourcePosition.Value));
            if (ReceiverPosition != null) Line(sb, "rec", FormatVec(ReceiverPosition.Value));
            if (Orientation != null) Line(sb, "orient", FormatVec(Orientation.Value));
            if (ReceiverRadius != null)
                Line(sb, "radius", ReceiverRadius.Value.ToString("R", CultureInfo.InvariantCulture));
            foreach (var kv in Properties) Line(sb, "p." + kv.Key, kv.Value);
            return sb.ToString();
        }

        public static SignalMetadata Deserialize(string text)
        {
            var meta = new SignalMetadata();
            // Null or empty text yields a default instance named 'signal' of kind Generic.
            if (string.IsNullOrEmpty(text)) return meta;

            foreach (var raw in text.Split('\n'))
            {
                // Stripping '\r' lets text with Windows line endings parse. Line breaks inside
                // values were written as backslash-n, so splitting on raw '\n' separates entries
                // only.
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                // The key ends at the first '=', so values may themselves contain '=', and lines
                // without one are skipped. A repeated key overwrites the earlier value.
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line.Substring(0, eq);
                var value = Unescape(line.Substring(eq + 1));

                switch (key)
                {
                    case "name":
                        meta.Name = value;
                        break;
                    case "kind":
                        // A kind that fails to parse leaves Generic in place.
                        if (Enum.TryParse(value, out SignalKind k)) meta.Kind = k;
                        break;
                    case "src":
                        // ParseVec returns null for malformed text, so the field stays empty, or
                        // is cleared if an earlier line had set it.
                        meta.SourcePosition = ParseVec(value);
                        break;
                    case "rec":
                        meta.ReceiverPosition = ParseVec(value);
                        break;
                    case "orient":
                        meta.Orientation = ParseVec(value);
                        break;
                    case "radius":
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var r))
                            meta.ReceiverRadius = r;
                        break;
                    default:
                        // Only 'p.' keys with a non-empty remainder become properties; any other
                        // unknown key is dropped.
                        if (key.StartsWith("p.", StringComparison.Ordinal) && key.Length > 2)
                            meta.Properties[key.Substring(2)] = value;
                        break;
                }
            }
            return meta;
        }

        private static void Line(System.Text.StringBuilder sb, string key, string value)
        {
            sb.Append(key).Append('=').Append(Escape(value)).Append('\n');
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for \r and \n are not doubled
        /// again. Unescape reverses this: a stored 'C:\\new' comes back as 'C:\new', not as 'C:'
        /// followed by a line break.
        /// </summary>
        private static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");

        /// <summary>
        /// One pass from the left, so an escaped backslash followed by n or r stays a backslash
        /// and a letter.
        /// </summary>
        private static string Unescape(string s) =>
            System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\\[\\nr]",
                m => m.Value == "\\n" ? "\n" : m.Value == "\\r" ? "\r" : "\\");

        /// <summary>
        /// Comma-separated round-trip values, e.g. '1.5,2,-0.25'; the invariant '.' decimal point
        /// keeps the commas unambiguous for ParseVec.
        /// </summary>
        private static string FormatVec(Vec3 v) =>
            $"{v.X.ToString("R", CultureInfo.InvariantCulture)}," +
            $"{v.Y.ToString("R", CultureInfo.InvariantCulture)}," +
            v.Z.ToString("R", CultureInfo.InvariantCulture);

        private static Vec3? ParseVec(string s)
        {
            var parts = s.Split(',');
            // Anything other than exactly three parts, or any part that fails to parse, gives
            // null.
            if (parts.Length != 3) return null;
            if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return new Vec3(x, y, z);
            return null;
        }
    }
}
