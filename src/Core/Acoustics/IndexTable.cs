/*
 * Stores per-band room-acoustic metrics (T20, T30, C50, G, MTI) against band centre frequencies,
 * plus one broadband STI, and round-trips them through CSV text lines. ToCsvLines writes a title
 * comment, the serialized metadata pairs as comment rows, an optional STI comment, a header and
 * then one row per band. FromCsvLines reads that layout back: it rebuilds metadata by joining its
 * comment rows with newlines for SignalMetadata.Deserialize, and collects band rows by position.
 * Both directions use the invariant culture, and non-finite values are written as "NaN" and read
 * back as NaN.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics
{
    public sealed class IndexTable
    {
        public double[] BandHz { get; }
        public double[] T20 { get; }
        public double[] T30 { get; }
        public double[] C50 { get; }

        /// <summary>Per-band strength G [dB]. NaN when not supplied.</summary>
        public double[] G { get; }

        /// <summary>Per-band modulation transfer index [0..1]. NaN when not supplied.</summary>
        public double[] Mti { get; }

        /// <summary>Broadband STI [0..1]; NaN when unavailable.</summary>
        public double Sti { get; }

        public SignalMetadata Metadata { get; }

        public int BandCount => BandHz.Length;

        /// <summary>
        /// Leaves G and MTI as NaN arrays sized to the band count and sets STI to NaN.
        /// </summary>
        public IndexTable(SignalMetadata metadata, double[] bandHz,
                          double[] t20, double[] t30, double[] c50)
            : this(metadata, bandHz, t20, t30, c50, null, null, double.NaN)
        {
        }

        public IndexTable(SignalMetadata metadata, double[] bandHz,
                          double[] t20, double[] t30, double[] c50,
                          double[] g, double[] mti, double sti)
        {
            // A null metadata argument is replaced by an empty instance, so ToCsvLines and
            // ToString can dereference Metadata without checks.
            Metadata = metadata ?? new SignalMetadata();
            BandHz = bandHz ?? throw new ArgumentNullException(nameof(bandHz));
            T20 = t20 ?? throw new ArgumentNullException(nameof(t20));
            T30 = t30 ?? throw new ArgumentNullException(nameof(t30));
            C50 = c50 ?? throw new ArgumentNullException(nameof(c50));
            // Missing G or MTI arrays are built at the band count, so they always pass the length
            // check below; supplied arrays must match that count.
            G = g ?? NanArray(BandHz.Length);
            Mti = mti ?? NanArray(BandHz.Length);
            Sti = sti;

            // Each metric array needs exactly one entry per band. For example, 6 bands with a
            // 5-entry T30 throws. Zero bands with all arrays empty is accepted.
            if (T20.Length != BandHz.Length || T30.Length != BandHz.Length ||
                C50.Length != BandHz.Length || G.Length != BandHz.Length ||
                Mti.Length != BandHz.Length)
                throw new ArgumentException("Metric arrays must match the number of bands.");
        }

        static double[] NanArray(int n)
        {
            var a = new double[n];
            for (int i = 0; i < n; i++) a[i] = double.NaN;
            return a;
        }

        /// <summary>
        /// CSV with metadata and STI in comment lines, followed by a header and one row per band.
        /// </summary>
        public IReadOnlyList<string> ToCsvLines()
        {
            // FromCsvLines drops this title by its exact text, so it is never read back as
            // metadata.
            var lines = new List<string> { "# Orca IndexTable" };
            // Metadata pairs ride in comment rows so the table stays independently readable.
            foreach (var pair in Metadata.Serialize().Split(new[] { '\n' }))
            {
                // Strips a trailing carriage return from CRLF-separated pairs and skips empty
                // pieces.
                var s = pair.TrimEnd('\r');
                if (s.Length > 0) lines.Add("# " + s);
            }
            // Written only when STI is not NaN, with three decimals. For example, 0.6234 becomes
            // "# STI=0.623".
            if (!double.IsNaN(Sti)) lines.Add("# STI=" + Sti.ToString("0.000", CultureInfo.InvariantCulture));
            lines.Add("Band[Hz],T20[s],T30[s],C50[dB],G[dB],MTI[-]");

            for (int i = 0; i < BandCount; i++)
            {
                // The band centre is rounded to whole hertz, so a fractional centre such as 1000.4
                // is written as "1000" and read back without its fraction.
                string row = string.Format(CultureInfo.InvariantCulture,
                    "{0:0},{1},{2},{3},{4},{5}", BandHz[i],
                    Fmt(T20[i], "0.000"), Fmt(T30[i], "0.000"), Fmt(C50[i], "0.00"),
                    Fmt(G[i], "0.00"), Fmt(Mti[i], "0.000"));
                lines.Add(row);
            }
            return lines;
        }

        /// <summary>Parse a table CSV; null when malformed.</summary>
        public static IndexTable FromCsvLines(IEnumerable<string> lines)
        {
            // Null input yields null instead of throwing.
            if (lines == null) return null;
            var meta = new List<string>();
            var bands = new List<double>();
            var t20 = new List<double>(); var t30 = new List<double>(); var c50 = new List<double>();
            var g = new List<double>(); var mti = new List<double>();
            double sti = double.NaN;
            bool headerSeen = false;

            foreach (var raw in lines)
            {
                // Null entries count as blank lines and are skipped.
                var line = (raw ?? "").Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#"))
                {
                    // Leading '#' marks and spaces are removed first. An "STI=" row (any case)
                    // sets the STI, the title row and rows without '=' are ignored, and every
                    // other row is kept as a metadata pair.
                    string c = line.TrimStart('#').Trim();
                    if (c.StartsWith("STI=", StringComparison.OrdinalIgnoreCase))
                        sti = ParseCell(c.Substring(4));
                    else if (c.Length > 0 && c != "Orca IndexTable" && c.Contains("="))
                        meta.Add(c);
                    continue;
                }
                // Any line starting with "Band", in any case, is taken as the header and
                // contributes no data.
                if (line.StartsWith("Band", StringComparison.OrdinalIgnoreCase))
                {
                    headerSeen = true;
                    continue;
                }
                var parts = line.Split(',');
                // A data row needs at least four fields and a numeric first field; anything else
                // is dropped silently. Missing fifth or sixth fields become NaN, so
                // "500,1.2,1.3,-2.1" yields NaN for G and MTI.
                if (parts.Length >= 4 && double.TryParse(parts[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double bandHz))
                {
                    bands.Add(bandHz);
                    t20.Add(ParseCell(parts[1])); t30.Add(ParseCell(parts[2])); c50.Add(ParseCell(parts[3]));
                    g.Add(parts.Length > 4 ? ParseCell(parts[4]) : double.NaN);
                    mti.Add(parts.Length > 5 ? ParseCell(parts[5]) : double.NaN);
                    headerSeen = true;
                }
            }
            // Returns null only when neither a header nor a data row appeared. A header alone
            // yields a zero-band table.
            if (bands.Count == 0 && !headerSeen) return null;
            return new IndexTable(SignalMetadata.Deserialize(string.Join("\n", meta)),
                bands.ToArray(), t20.ToArray(), t30.ToArray(), c50.ToArray(),
                g.ToArray(), mti.ToArray(), sti);
        }

        public override string ToString() => $"IndexTable({Metadata.Name}, {BandCount} bands)";

        // Non-finite values are written as NaN.
        static string Fmt(double v, string fmt) =>
            (double.IsNaN(v) || double.IsInfinity(v)) ? "NaN" : v.ToString(fmt, CultureInfo.InvariantCulture);

        /// <summary>
        /// A blank, "NaN" or unparsable cell all become NaN, so a malformed cell does not reject
        /// the whole table.
        /// </summary>
        static double ParseCell(string s) =>
            double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                ? v : double.NaN;
    }
}
