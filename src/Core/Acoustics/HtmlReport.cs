/*
 * Turns a list of impulse responses into one HTML string, with its style sheet and SVG charts
 * written inline. Build writes the head and styles. GroupIrs then sorts the responses into room
 * groups keyed by their Room1, Room2, ... metadata specs, and inside each group into sources keyed
 * by exact source position, numbering sources S1.. and receivers R1.. in input order.
 * AppendRoomGroup writes each group: material and absorption tables and an optional plan parsed
 * from the first response's metadata, cross-pair metric tables, and one section per receiver with
 * its table, plan copy, waveform and per-band decay charts. Reverberation times and C50 are
 * computed here by Analyze from band-filtered decay curves, while G, MTI, STI and the Sabine and
 * Eyring values are read from metadata text; coordinates become metres only when a positive
 * MetersPerUnit property is present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics
{
    /// <summary>
    /// Renders measured impulse responses as one self-contained HTML document: room
    /// materials and absorption areas, a plan view, cross-band metric tables over all
    /// source-receiver pairs and, per receiver, positions, metrics, the waveform and
    /// per-octave-band energy decay curves with their T20/T30 fit lines.
    /// </summary>
    public static class HtmlReport
    {
        /// <summary>
        /// Title is written both into the page title element and into the top heading, so changing
        /// it renames both.
        /// </summary>
        private const string Title = "Orca Acoustic Report";
        /// <summary>
        /// Octave band centres in order. Every per-band array, table column and chart loop is sized
        /// from this array. Analyze passes the index b, not the frequency, to the band filter, so a
        /// frequency's position here is what selects its band.
        /// </summary>
        private static readonly double[] BandHz = { 125, 250, 500, 1000, 2000, 4000 };
        /// <summary>
        /// Together with the one-second window below, ResampleForChart produces 1.0 × 8000 + 1 =
        /// 8001 points, one every 0.125 ms.
        /// </summary>
        private const int WaveformRate = 8000; // displayed waveform resampled to this rate
        private const double WaveformSeconds = 1.0; // first second of each IR
        /// <summary>
        /// Chart geometry in SVG user units. The plot area is ChartW − PadL − PadR = 588 wide and
        /// ChartH − PadT − PadB = 147 high, and ChartX, ChartDbY and the waveform mapping all draw
        /// into that area.
        /// </summary>
        private const int ChartW = 640, ChartH = 175, PadL = 42, PadB = 20, PadT = 8, PadR = 10;
        /// <summary>
        /// Fixed width of the plan SVG; AppendPlanSvg derives its height from the room's aspect
        /// ratio and clamps it to 160..460.
        /// </summary>
        private const int PlanW = 560;

        /// <summary>Builds the HTML document.</summary>
        /// <param name="irs">Measured impulse responses in output order.</param>
        /// <param name="generatedAt">Local timestamp shown in the report header.</param>
        public static string Build(IReadOnlyList<ReportIr> irs, DateTime generatedAt)
        {
            // Only the list itself is checked; its elements and their Metadata are dereferenced
            // later without further checks.
            if (irs == null) throw new ArgumentNullException(nameof(irs));
            // The whole document is built in this one StringBuilder, and every Append* helper
            // writes into it in document order, so the call order below is the order of the page.
            var sb = new StringBuilder();
            sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<title>").Append(Title).Append("</title>\n<style>\n");
            sb.Append("body{font-family:'Segoe UI',Meiryo,sans-serif;color:#2b2f36;margin:2.2em auto;max-width:72em;padding:0 1em;}\n");
            sb.Append("h1{font-size:1.5em;border-bottom:2px solid #4a7fb5;padding-bottom:.25em;}\n");
            sb.Append("h2{font-size:1.25em;margin-top:2em;color:#263f59;border-bottom:1px solid #c9d4df;padding-bottom:.2em;}\n");
            sb.Append("h3{font-size:1.08em;margin-top:1.6em;color:#31577f;}\n");
            sb.Append("h4{font-size:1em;margin:1.4em 0 .3em;color:#31577f;}\n");
            sb.Append("h5{font-size:.94em;margin:1em 0 .3em;color:#3c4650;}\n");
            sb.Append("details.grp{margin-top:2em;}\n");
            sb.Append("details.src{margin:1.2em 0 0 .2em;}\n");
            sb.Append("details.receiver{border:1px solid #cdd6df;border-radius:6px;background:#fcfdfe;");
            sb.Append("margin:1em 0 1.6em;padding:0 1em 1em;}\n");
            // These summary rules hide the browser's own disclosure marker and draw a replacement:
            // a minus sign (the CSS escape \2212) while a details block is open and a plus while
            // it is closed.
            sb.Append("summary{cursor:pointer;list-style:none;user-select:none;}\n");
            sb.Append("summary::-webkit-details-marker{display:none;}\n");
            sb.Append("summary::before{content:\"\\2212\";display:inline-block;width:1em;color:#4a7fb5;font-weight:700;margin-right:.25em;}\n");
            sb.Append("details:not([open])>summary::before{content:\"+\";}\n");
            sb.Append("summary.s-room{font-size:1.25em;font-weight:600;color:#263f59;border-bottom:1px solid #c9d4df;padding-bottom:.2em;}\n");
            sb.Append("summary.s-src{font-size:1.08em;font-weight:600;color:#31577f;}\n");
            sb.Append("summary.s-rcv{font-size:1em;font-weight:600;color:#31577f;margin:0 -1em;padding:.5em 1em;background:#eef3f8;");
            sb.Append("border-radius:6px 6px 0 0;border-bottom:1px solid #dbe3ec;}\n");
            sb.Append("details.receiver:not([open])>summary.s-rcv{border-bottom:none;border-radius:6px;}\n");
            // Tables are made block-level with horizontal overflow so wide pair tables scroll
            // inside the page instead of widening it.
            sb.Append("table{border-collapse:collapse;margin:.5em 0;font-size:.92em;display:block;max-width:100%;overflow-x:auto;}\n");
            sb.Append("th,td{border:1px solid #c9d1da;padding:.3em .7em;text-align:right;}\n");
            sb.Append("th{background:#eef3f8;font-weight:600;}\ntd:first-child,th:first-child{text-align:left;}\n");
            sb.Append(".meta{color:#6a7480;font-size:.85em;margin:.2em 0 .6em;}\n");
            sb.Append(".sti{font-weight:600;color:#31577f;}\n");
            sb.Append(".tabnote{font-size:.82em;color:#6a7480;}\n");
            sb.Append(".position-grid{display:grid;grid-template-columns:1fr 1fr;gap:.55em;max-width:34em;}\n");
            sb.Append(".point{background:#fff;border:1px solid #d4dbe3;padding:.45em .7em;}\n");
            sb.Append(".point.source{border-left:3px solid #eb962d}.point.receiver{border-left:3px solid #3ea096}\n");
            sb.Append(".role{display:block;text-transform:uppercase;font-size:.72em;color:#6a7480;margin-bottom:.15em;}\n");
            sb.Append(".coords{font-size:1.0em;font-weight:650;font-variant-numeric:tabular-nums;}\n");
            sb.Append(".unit{font-size:.74em;font-weight:400;color:#6a7480;margin-left:.25em;}\n");
            sb.Append(".distance{font-size:.82em;color:#5d6874;margin:.35em 0 .6em;}\n");
            sb.Append(".rcv-head{display:flex;gap:1.2em;align-items:flex-start;flex-wrap:wrap;margin:.4em 0 .6em;}\n");
            sb.Append(".rcv-left{flex:1 1 24em;min-width:0;}\n");
            sb.Append(".rcv-right{flex:1 1 300px;max-width:380px;min-width:220px;}\n");
            sb.Append(".rcv-right svg.plan{width:100%;}\n");
            sb.Append(".rcv-right h5{margin-top:0;}\n");
            sb.Append(".pair-table th:first-child,.pair-table td:first-child,");
            sb.Append(".pair-table th:nth-child(2),.pair-table td:nth-child(2){text-align:left;}\n");
            sb.Append(".pair-table tr.avg th,.pair-table tr.avg td{background:#f0f5fa;font-weight:600;}\n");
            sb.Append(".pair-table tr.theory th,.pair-table tr.theory td{background:#f7f5ef;font-weight:600;}\n");
            sb.Append(".edc-grid{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:.8em;margin:.6em 0;}\n");
            sb.Append(".decay-chart{margin:0;border:1px solid #d6dce3;background:#fbfcfe;padding:.45em;}\n");
            sb.Append(".decay-chart figcaption{display:flex;gap:.75em;align-items:baseline;flex-wrap:wrap;margin:0 .15em .35em;font-size:.9em;}\n");
            sb.Append(".fit-t20{color:#c52d78}.fit-t30{color:#648b1c}.chart-note{font-size:.84em;color:#68737f;}\n");
            sb.Append(".foot{margin-top:2.5em;color:#8a929b;font-size:.8em;border-top:1px solid #d6dce3;padding-top:.5em;}\n");
            sb.Append("svg{background:#fbfcfe;max-width:100%;height:auto;margin:.3em 0;}\n");
            sb.Append(".edc-grid svg{width:100%;margin:0;}\n");
            sb.Append("svg.plan{border:1px solid #d6dce3;}\n");
            // Below 720 px the two-column position and decay-chart grids fall back to a single
            // column.
            sb.Append("@media(max-width:720px){.position-grid,.edc-grid{grid-template-columns:1fr;}}\n");
            // When printing, the width limit is lifted and each decay chart is kept from being
            // split across pages.
            sb.Append("@media print{body{max-width:none;margin:.5cm}.decay-chart{break-inside:avoid;}}\n");
            sb.Append("</style>\n</head>\n<body>\n");
            sb.Append("<h1>").Append(Title).Append("</h1>\n");
            // The timestamp is formatted with the invariant culture, so digits and separators do
            // not depend on the machine's locale; no time zone is written.
            sb.Append("<p class=\"meta\">Generated ")
              .Append(generatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
              .Append(" by Orca (Grasshopper geometrical acoustics).</p>\n");

            // Groups come back in the order their first response appears in irs. With more than
            // one group, the heading puts the source and receiver counts in parentheses; with one,
            // it puts them after a dash.
            var groups = GroupIrs(irs);
            foreach (var group in groups)
                AppendRoomGroup(sb, group, groups.Count > 1);

            // The footer is fixed text and is written whether or not any of the metrics it names
            // appear in the tables above.
            sb.Append("<p class=\"foot\">T20/T30/C50 computed from the band-filtered IR; Sabine/Eyring predictions use the Solver's ray-estimated effective volume and surface areas; G per ISO 3382-1 (reference: free field at 10 m); ");
            sb.Append("MTI/STI per IEC 60268-16 (male weighting, noiseless, computed on 125 Hz-4 kHz and renormalized). Generated with Orca.</p>\n");
            sb.Append("</body>\n</html>\n");
            return sb.ToString();
        }

        // ---------------- grouping ----------------

        // One room configuration, keyed by its complete Room spec sequence.
        private sealed class RoomGroup
        {
            /// <summary>
            /// Sources holds the distinct source positions in first-seen order. Receivers holds
            /// every response of the group in input order, and each entry is also in exactly one
            /// source's list.
            /// </summary>
            public readonly List<SourceGroup> Sources = new List<SourceGroup>();
            public readonly List<ReceiverEntry> Receivers = new List<ReceiverEntry>();
            /// <summary>
            /// Rooms, Plan, Sabine and Eyring come from the metadata of the response that opened
            /// the group; later responses with the same room key do not update them. Rooms and Plan
            /// stay null when that metadata has nothing usable.
            /// </summary>
            public List<ParsedRoom> Rooms;
            public PlanShape Plan;
            /// <summary>
            /// Sabine and Eyring always have one slot per band, with NaN where the RTSabine or
            /// RTEyring property is missing or unparseable.
            /// </summary>
            public double[] Sabine;
            public double[] Eyring;
        }

        // Keyed by room and exact source position.
        private sealed class SourceGroup
        {
            /// <summary>
            /// S1, S2, ... numbered per room group in first-seen order.
            /// </summary>
            public string Label = "";
            /// <summary>
            /// Position in metres, or null when the response had no source position or no positive
            /// MetersPerUnit. Such a source gets no plan marker and no coordinates in its heading.
            /// </summary>
            public Vec3? PositionM;
            public readonly List<ReceiverEntry> Receivers = new List<ReceiverEntry>();
        }

        /// <summary>
        /// One response with its analysis and display data. The same instance is referenced from
        /// RoomGroup.Receivers and from one SourceGroup.Receivers.
        /// </summary>
        private sealed class ReceiverEntry
        {
            public ReportIr Ir;
            /// <summary>
            /// Computed once in GroupIrs and reused for the pair tables, the per-receiver table and
            /// the charts.
            /// </summary>
            public BandAnalysis Analysis;
            /// <summary>
            /// R1, R2, ... numbered across the whole room group, not restarted per source, so
            /// receiver labels are unique within a group.
            /// </summary>
            public string Label = "";
            /// <summary>
            /// Index of this entry's source in RoomGroup.Sources. AppendPlanSvg compares it with
            /// its loop index to decide which source marker stays highlighted.
            /// </summary>
            public int SourceIndex;
            public Vec3? SourceM, ReceiverM;
        }

        /// <summary>
        /// Makes a single pass in input order. Each response is placed into a room group by
        /// RoomKey, analysed, and attached to a source group keyed by room key plus exact source
        /// position. Example: three responses with identical Room specs, the first and third at
        /// source (0,0,1) and the second at (2,0,1), give one group in which S1 holds R1 and R3 and
        /// S2 holds R2.
        /// </summary>
        private static List<RoomGroup> GroupIrs(IReadOnlyList<ReportIr> irs)
        {
            var groups = new List<RoomGroup>();
            // Both lookups compare ordinally because their keys are raw metadata text and
            // round-trip number strings.
            var byRoom = new Dictionary<string, RoomGroup>(StringComparer.Ordinal);
            var bySource = new Dictionary<string, SourceGroup>(StringComparer.Ordinal);
            foreach (var ir in irs)
            {
                string roomKey = RoomKey(ir.Metadata);
                if (!byRoom.TryGetValue(roomKey, out var group))
                {
                    // Room tables, plan and predicted reverberation times are parsed only here,
                    // when a new group is opened.
                    group = new RoomGroup { Rooms = ParseRooms(ir.Metadata), Plan = ParsePlan(ir.Metadata),
                        Sabine = ParseMetricArray(ir.Metadata, "RTSabine"),
                        Eyring = ParseMetricArray(ir.Metadata, "RTEyring") };
                    byRoom[roomKey] = group;
                    groups.Add(group);
                }
                // The scale is read per response, so responses in one group can carry different
                // MetersPerUnit values and are each converted with their own.
                double mpu = MetersPerUnitOf(ir.Metadata);
                var entry = new ReceiverEntry { Ir = ir, Analysis = Analyze(ir),
                    Label = "R" + (group.Receivers.Count + 1),
                    SourceM = ToMeters(ir.Metadata.SourcePosition, mpu),
                    ReceiverM = ToMeters(ir.Metadata.ReceiverPosition, mpu) };
                // The room-key prefix keeps the same position in two different room configurations
                // in separate source groups.
                string sourceKey = roomKey + "|" + PositionKey(ir.Metadata.SourcePosition);
                if (!bySource.TryGetValue(sourceKey, out var src))
                {
                    // The source's metre position is taken from the first response at this
                    // position.
                    src = new SourceGroup { Label = "S" + (group.Sources.Count + 1), PositionM = entry.SourceM };
                    bySource[sourceKey] = src;
                    group.Sources.Add(src);
                }
                // IndexOf is a linear search over the group's sources; for a newly added source it
                // returns the last index.
                entry.SourceIndex = group.Sources.IndexOf(src);
                src.Receivers.Add(entry);
                group.Receivers.Add(entry);
            }
            return groups;
        }

        // The ordered Room1, Room2, ... specs form the grouping key.
        private static string RoomKey(SignalMetadata metadata)
        {
            // Reads Room1, Room2, ... until the first missing index, so a gap ends the key: with
            // Room1 and Room3 but no Room2, only Room1 counts. Responses without Room1 all get the
            // empty key and share one group. Each spec is followed by '|'.
            var sb = new StringBuilder();
            for (int i = 1; metadata.Properties.TryGetValue($"Room{i}", out var spec); i++)
                sb.Append(spec).Append('|');
            return sb.ToString();
        }

        // Positions are stored in model units and converted to metres. A missing or
        // invalid scale omits physical coordinates rather than guessing.
        private static Vec3? ToMeters(Vec3? position, double metersPerUnit) =>
            position.HasValue && metersPerUnit > 0 ? position.Value * metersPerUnit : (Vec3?)null;

        /// <summary>
        /// The R format round-trips each double, so two positions share a source only when every
        /// coordinate is exactly equal; 1.0 and 1.0000000001 become separate sources. Responses
        /// without a source position all map to "-" and so share one source per room.
        /// </summary>
        private static string PositionKey(Vec3? position) =>
            position.HasValue
                ? string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}",
                    position.Value.X, position.Value.Y, position.Value.Z)
                : "-";

        private static void AppendRoomGroup(StringBuilder sb, RoomGroup group, bool multipleGroups)
        {
            // Open by default: everything expands recursively in the browser.
            string heading = $"{group.Sources.Count} source{(group.Sources.Count == 1 ? "" : "s")}, " +
                             $"{group.Receivers.Count} receiver{(group.Receivers.Count == 1 ? "" : "s")}";
            // Plural endings are picked from the counts, e.g. one source and three receivers gives
            // "1 source, 3 receivers".
            sb.Append("<details class=\"grp\" open>\n<summary class=\"s-room\">Room group")
              .Append(multipleGroups ? " (" + heading + ")" : " - " + heading).Append("</summary>\n");
            // Shared per-room-group data (materials listed as parsed from the metadata).
            AppendRoomTables(sb, group.Rooms);
            // Without a parsed plan, both this group plan and the per-receiver plan copies are
            // left out.
            if (group.Plan != null)
            {
                sb.Append("<h3>Plan</h3>\n")
                  .Append("<p class=\"chart-note\">Filled XY silhouette of the room geometry; sources in orange, receivers in teal.</p>\n");
                // A null highlight draws every source and receiver marker at full size and colour.
                AppendPlanSvg(sb, group, null);
            }
            AppendPairDataSection(sb, group);
            foreach (var src in group.Sources)
            {
                sb.Append("<details class=\"src\" open>\n<summary class=\"s-src\">Source ").Append(src.Label);
                // Coordinates, with up to two decimals, appear in the heading only when the
                // position could be converted to metres; otherwise only the label is shown.
                if (src.PositionM is Vec3 sp)
                    sb.Append(string.Format(CultureInfo.InvariantCulture,
                        " &nbsp;<span class=\"unit\">({0:0.##}, {1:0.##}, {2:0.##} m)</span>", sp.X, sp.Y, sp.Z));
                sb.Append("</summary>\n");
                // Receivers appear in the order they were added to this source, which is input
                // order.
                foreach (var entry in src.Receivers)
                    AppendReceiverSection(sb, group, entry);
                sb.Append("</details>\n");
            }
            sb.Append("</details>\n");
        }

        // Cross-band table per metric over all pairs: rows in source-major order
        // plus a room-average row for the reverberation times.
        private static void AppendPairDataSection(StringBuilder sb, RoomGroup group)
        {
            sb.Append("<h3>Room acoustic metrics</h3>\n")
              .Append("<p class=\"tabnote\">One table per metric over all source-receiver pairs. ")
              .Append("T20/T30 also show a room-average row followed by Solver-predicted Sabine/Eyring values; ")
              .Append("the position-dependent metrics (C50/G/MTI/STI) are listed per receiver without averaging.</p>\n");
            // T20 and T30 pass average: true, which makes their tables appear even when every
            // value is NaN, and they hand over the group's Sabine and Eyring rows. The other
            // metrics are skipped entirely when no pair has a finite value.
            AppendPairBandTable(sb, group, "T20 [s]", "0.00",
                e => Reverb(e.Analysis.T20), average: true, group.Sabine, group.Eyring);
            AppendPairBandTable(sb, group, "T30 [s]", "0.00",
                e => Reverb(e.Analysis.T30), average: true, group.Sabine, group.Eyring);
            AppendPairBandTable(sb, group, "C50 [dB]", "0.0",
                e => e.Analysis.C50, average: false);
            // G and MTI are parsed again from each response's metadata text on every call rather
            // than stored in the entry.
            AppendPairBandTable(sb, group, "G [dB]", "0.0",
                e => ParseMetricArray(e.Ir.Metadata, "G"), average: false);
            AppendPairBandTable(sb, group, "MTI [-]", "0.00",
                e => ParseMetricArray(e.Ir.Metadata, "MTI"), average: false);
            AppendPairStiTable(sb, group);
        }

        /// <summary>
        /// Copies reverberation times into a band-sized array and fills NaN for bands beyond the
        /// fits array, so callers can index every band.
        /// </summary>
        private static double[] Reverb(DecayRegressionFit[] fits)
        {
            var values = new double[BandHz.Length];
            for (int b = 0; b < values.Length; b++)
                values[b] = b < fits.Length ? fits[b].ReverberationTime : double.NaN;
            return values;
        }

        /// <summary>
        /// Writes one row per source-receiver pair: sources in group order, receivers in each
        /// source's order, and the source label in a cell spanning its receivers' rows. select
        /// returns one entry's per-band values; shorter arrays are padded with NaN, which prints as
        /// "-".
        /// </summary>
        private static void AppendPairBandTable(StringBuilder sb, RoomGroup group, string title, string fmt,
            Func<ReceiverEntry, double[]> select, bool average, double[] sabine = null, double[] eyring = null)
        {
            // select is evaluated here once per receiver and again for each row written below.
            if (!average && !group.Receivers.Exists(e => AnyFinite(select(e))))
                return; // no data for this metric at all
            sb.Append("<h4>").Append(Esc(title)).Append("</h4>\n<table class=\"pair-table\">\n")
              .Append("<tr><th>Source</th><th>Receiver</th>");
            foreach (double hz in BandHz) sb.Append("<th>").Append(BandLabel(hz)).Append("</th>");
            sb.Append("</tr>\n");
            // Running sums and counts per band for the Average row. Only finite values count, so
            // missing pairs are left out. Example: T20 at 1 kHz of 1.2 s, NaN and 1.0 s averages
            // to (1.2 + 1.0) / 2 = 1.10; a band with no finite value shows "-".
            var sums = new double[BandHz.Length];
            var counts = new int[BandHz.Length];
            foreach (var src in group.Sources)
                for (int r = 0; r < src.Receivers.Count; r++)
                {
                    var entry = src.Receivers[r];
                    sb.Append("<tr>");
                    // The source cell is emitted only on a source's first receiver row, with
                    // rowspan set to its receiver count, so later rows start directly with the
                    // receiver cell.
                    if (r == 0)
                        sb.Append("<td rowspan=\"").Append(src.Receivers.Count).Append("\">").Append(Esc(src.Label)).Append("</td>");
                    sb.Append("<td>").Append(Esc(entry.Label)).Append("</td>");
                    var values = select(entry);
                    for (int b = 0; b < BandHz.Length; b++)
                    {
                        double v = b < values.Length ? values[b] : double.NaN;
                        sb.Append("<td>").Append(FmtCell(v, fmt)).Append("</td>");
                        if (average && !double.IsNaN(v) && !double.IsInfinity(v)) { sums[b] += v; counts[b]++; }
                    }
                    sb.Append("</tr>\n");
                }
            // Average, Sabine and Eyring rows use header cells spanning both label columns,
            // matching the avg and theory row styles in the style sheet.
            if (average)
            {
                sb.Append("<tr class=\"avg\"><th colspan=\"2\">Average</th>");
                for (int b = 0; b < BandHz.Length; b++)
                    sb.Append("<th>").Append(FmtCell(counts[b] > 0 ? sums[b] / counts[b] : double.NaN, fmt)).Append("</th>");
                sb.Append("</tr>\n");
                AppendTheoryRow(sb, "Sabine", sabine, fmt);
                AppendTheoryRow(sb, "Eyring", eyring, fmt);
            }
            sb.Append("</table>\n");
        }

        /// <summary>
        /// A prediction row is omitted when its array is null or holds no finite value; shorter
        /// arrays are padded with "-".
        /// </summary>
        private static void AppendTheoryRow(StringBuilder sb, string label, double[] values, string fmt)
        {
            if (values == null || !AnyFinite(values)) return;
            sb.Append("<tr class=\"theory\"><th colspan=\"2\">").Append(Esc(label)).Append("</th>");
            for (int b = 0; b < BandHz.Length; b++)
                sb.Append("<th>").Append(FmtCell(b < values.Length ? values[b] : double.NaN, fmt)).Append("</th>");
            sb.Append("</tr>\n");
        }

        /// <summary>
        /// Same layout as the band tables, but with one STI column plus its rating. It is written
        /// only when at least one pair has a parseable STI.
        /// </summary>
        private static void AppendPairStiTable(StringBuilder sb, RoomGroup group)
        {
            if (!group.Receivers.Exists(e => !double.IsNaN(StiOf(e)))) return;
            sb.Append("<h4>STI [-]</h4>\n<table class=\"pair-table\">\n")
              .Append("<tr><th>Source</th><th>Receiver</th><th>STI</th><th>Rating</th></tr>\n");
            foreach (var src in group.Sources)
                for (int r = 0; r < src.Receivers.Count; r++)
                {
                    var entry = src.Receivers[r];
                    sb.Append("<tr>");
                    if (r == 0)
                        sb.Append("<td rowspan=\"").Append(src.Receivers.Count).Append("\">").Append(Esc(src.Label)).Append("</td>");
                    double sti = StiOf(entry);
                    sb.Append("<td>").Append(Esc(entry.Label)).Append("</td><td>")
                      .Append(double.IsNaN(sti) ? "-" : sti.ToString("0.00", CultureInfo.InvariantCulture))
                      .Append("</td><td>").Append(double.IsNaN(sti) ? "-" : StiRating(sti)).Append("</td></tr>\n");
                }
            sb.Append("</table>\n");
        }

        /// <summary>
        /// Parses the STI property with the invariant culture. A missing or unparseable value gives
        /// NaN, which the callers treat as no data.
        /// </summary>
        private static double StiOf(ReceiverEntry entry)
        {
            return entry.Ir.Metadata.Properties.TryGetValue("STI", out string sti)
                && double.TryParse(sti, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                ? v : double.NaN;
        }

        /// <summary>
        /// The header row holds the positions and metrics on the left. When the group has a plan, a
        /// plan copy sits on the right, with this receiver and its source highlighted.
        /// </summary>
        private static void AppendReceiverSection(StringBuilder sb, RoomGroup group, ReceiverEntry entry)
        {
            // Open by default: IR waveform and per-band decay charts show immediately.
            sb.Append("<details class=\"receiver\" open>\n<summary class=\"s-rcv\">")
              .Append(entry.Label).Append(" - ").Append(Esc(entry.Ir.Name)).Append("</summary>\n");
            // The joined metadata listing is escaped as one string, so <, >, & and quotes from
            // metadata keys and values are written as entities.
            sb.Append("<p class=\"meta\">").Append(Esc(MetaListing(entry.Ir.Metadata))).Append("</p>\n");
            sb.Append("<div class=\"rcv-head\">\n<div class=\"rcv-left\">\n");
            AppendPositionPair(sb, entry.Ir.Metadata);
            AppendMetricsTable(sb, entry);
            sb.Append("</div>\n");
            if (group.Plan != null)
            {
                sb.Append("<div class=\"rcv-right\">\n<h5>Position in plan</h5>\n");
                AppendPlanSvg(sb, group, entry);
                sb.Append("</div>\n");
            }
            sb.Append("</div>\n");

            sb.Append("<h5>Broadband impulse response (0-1000 ms, resampled to 8 kHz)</h5>\n");
            // The waveform covers only the first second at 8 kHz: shorter responses are padded
            // with zeros, longer ones are cut off.
            AppendWaveformSvg(sb, ResampleForChart(entry.Ir.Samples, entry.Ir.SampleRate));

            sb.Append("<h5>Octave-band energy decay curves</h5>\n")
              .Append("<p class=\"chart-note\">Schroeder EDC in black; least-squares T20 fit in solid magenta ")
              .Append("(-5 to -25 dB); T30 fit in dashed green (-5 to -35 dB).</p>\n")
              .Append("<div class=\"edc-grid\">\n");
            // All six band charts share the full response duration as their time axis, so the
            // curves of different bands line up.
            double duration = entry.Analysis.Duration;
            for (int b = 0; b < BandHz.Length; b++)
            {
                var analysis = entry.Analysis;
                // Captions read T20 and T30 from the fits; a NaN time shows "-" without a unit.
                sb.Append("<figure class=\"decay-chart\"><figcaption><strong>").Append(BandLabel(BandHz[b])).Append(" Hz</strong>")
                  .Append("<span class=\"fit-t20\">T20 ").Append(FmtSeconds(analysis.T20[b].ReverberationTime)).Append("</span>")
                  .Append("<span class=\"fit-t30\">T30 ").Append(FmtSeconds(analysis.T30[b].ReverberationTime)).Append("</span>")
                  .Append("</figcaption>\n");
                // The band's curve may be null; AppendEdcSvg then draws only the axes.
                AppendEdcSvg(sb, analysis.Edc[b], duration, analysis.T20[b].Line, analysis.T30[b].Line, BandHz[b]);
                sb.Append("</figure>\n");
            }
            sb.Append("</div>\n</details>\n");
        }

        // ---------------- metric computation ----------------

        // Simulation units are explicit through MetersPerUnit metadata. Writing raw
        // model units into these fields would make distances and coordinates wrong by
        // the model's own scale factor.
        private static void AppendPositionPair(StringBuilder sb, SignalMetadata metadata)
        {
            // The block is skipped only when both positions are missing. With one missing, its
            // card shows "Not available" and no distance is written.
            if (!metadata.SourcePosition.HasValue && !metadata.ReceiverPosition.HasValue) return;
            double mpu = MetersPerUnitOf(metadata);
            sb.Append("<div class=\"position-grid\">\n");
            AppendPoint(sb, "source", "Source", metadata.SourcePosition, mpu);
            AppendPoint(sb, "receiver", "Receiver", metadata.ReceiverPosition, mpu);
            sb.Append("</div>\n");
            if (metadata.SourcePosition.HasValue && metadata.ReceiverPosition.HasValue)
            {
                // Distance is computed in model units and scaled afterwards. Example: (0,0,0) and
                // (3,4,0) with MetersPerUnit 0.001 give 5 model units, shown as 0.005 m; without a
                // scale the distance is shown as 5 model units.
                double distance = (metadata.ReceiverPosition.Value - metadata.SourcePosition.Value).Length;
                string unit = " model units";
                if (mpu > 0) { distance *= mpu; unit = " m"; }
                sb.Append("<div class=\"distance\">Direct distance: ")
                  .Append(distance.ToString("0.###", CultureInfo.InvariantCulture))
                  .Append(unit)
                  .Append("</div>\n");
            }
        }
        /// <summary>
        /// Coordinates are printed with two decimals. Without a positive scale, the raw model
        /// values are shown with a unit label saying so.
        /// </summary>
        private static void AppendPoint(StringBuilder sb, string cssClass, string role, Vec3? position, double metersPerUnit)
        {
            sb.Append("<div class=\"point ").Append(cssClass).Append("\"><span class=\"role\">").Append(role).Append("</span><div class=\"coords\">");
            if (position.HasValue)
            {
                var p = position.Value;
                double scale = metersPerUnit > 0 ? metersPerUnit : 1.0;
                sb.Append("X ").Append((p.X * scale).ToString("0.00", CultureInfo.InvariantCulture))
                  .Append(" &nbsp; Y ").Append((p.Y * scale).ToString("0.00", CultureInfo.InvariantCulture))
                  .Append(" &nbsp; Z ").Append((p.Z * scale).ToString("0.00", CultureInfo.InvariantCulture))
                  .Append(" <span class=\"unit\">").Append(metersPerUnit > 0 ? "m" : "model units").Append("</span>");
            }
            else
            {
                sb.Append("Not available");
            }
            sb.Append("</div></div>\n");
        }
        /// <summary>
        /// Returns 0 for a missing, unparseable, zero or negative MetersPerUnit. Every caller
        /// treats a value not above 0 as an unknown scale and does not multiply by it.
        /// </summary>
        private static double MetersPerUnitOf(SignalMetadata metadata)
        {
            return metadata.Properties.TryGetValue("MetersPerUnit", out string raw)
                && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && value > 0 ? value : 0.0;
        }
        // Per-band analysis outputs kept for chart rendering.
        private sealed class BandAnalysis
        {
            /// <summary>
            /// Length of the response in seconds; every decay curve and its fit lines are plotted
            /// against it.
            /// </summary>
            public double Duration;
            /// <summary>
            /// One curve per band in BandHz order; an entry stays null when BuildEdc returns no
            /// curve.
            /// </summary>
            public float[][] Edc = new float[BandHz.Length][];
            public DecayRegressionFit[] T20 = new DecayRegressionFit[BandHz.Length];
            public DecayRegressionFit[] T30 = new DecayRegressionFit[BandHz.Length];
            /// <summary>
            /// C50 per band in dB, NaN where Clarity finds no usable split.
            /// </summary>
            public double[] C50 = new double[BandHz.Length];
        }

        /// <summary>
        /// For each band, the response is band-filtered, turned into a decay curve, fitted twice
        /// and measured for clarity. Example: 96000 samples at 48000 Hz give a Duration of 2.0 s.
        /// </summary>
        private static BandAnalysis Analyze(ReportIr ir)
        {
            var result = new BandAnalysis { Duration = (double)ir.Samples.Length / ir.SampleRate };
            for (int b = 0; b < BandHz.Length; b++)
            {
                // The band index b, not the frequency in BandHz, is what is passed to select the
                // filter.
                float[] band = IrDecayAnalysis.FilterOctaveBand(ir.Samples, ir.SampleRate, b, 512);
                float[] edc = IrDecayAnalysis.BuildEdc(band, 256, -60.0);
                result.Edc[b] = edc;
                // A null curve yields a NaN reverberation time and a null line, which later show
                // as "-" and as a chart without fit lines. T20 fits the −5 to −25 dB range of the
                // curve and T30 the −5 to −35 dB range.
                result.T20[b] = edc == null ? new DecayRegressionFit(double.NaN, null)
                    : IrDecayAnalysis.Fit(edc, result.Duration, -5.0, -25.0);
                result.T30[b] = edc == null ? new DecayRegressionFit(double.NaN, null)
                    : IrDecayAnalysis.Fit(edc, result.Duration, -5.0, -35.0);
                // Clarity works on the band-filtered signal itself, not on the decay curve, with a
                // 0.05 s split.
                result.C50[b] = Clarity(band, ir.SampleRate, 0.05);
            }
            return result;
        }
        /// <summary>
        /// Returns 10·log10 of the energy before the split over the energy after it, with the split
        /// measured from the onset. The onset is the first sample whose magnitude reaches 5% of the
        /// peak. Example at 48 kHz: the split is round(0.05 × 48000) = 2400 samples, so an onset at
        /// sample 100 puts the split at 2500.
        /// </summary>
        private static double Clarity(float[] samples, int sampleRate, double splitSec)
        {
            // Empty, silent and too-short inputs, and inputs with no late energy, all give NaN
            // instead of an infinite or undefined ratio.
            if (samples.Length == 0) return double.NaN;
            float peak = 0f;
            foreach (float s in samples) peak = Math.Max(peak, Math.Abs(s));
            if (peak <= 0f) return double.NaN;
            int start = 0;
            float threshold = 0.05f * peak;
            for (int i = 0; i < samples.Length; i++) if (Math.Abs(samples[i]) >= threshold) { start = i; break; }
            int split = start + (int)Math.Round(splitSec * sampleRate);
            // A response that ends within 50 ms of its onset has no late part.
            if (split >= samples.Length) return double.NaN;
            double early = 0.0, late = 0.0;
            for (int i = start; i < split; i++) early += (double)samples[i] * samples[i];
            for (int i = split; i < samples.Length; i++) late += (double)samples[i] * samples[i];
            if (late <= 0.0) return double.NaN;
            return 10.0 * Math.Log10(early / late);
        }

        /// <summary>
        /// Writes the per-receiver band table. T20, T30 and C50 rows are always written. G and MTI
        /// rows appear only when the metadata gives at least one finite band value, and the STI
        /// line only when it parses to a number.
        /// </summary>
        private static void AppendMetricsTable(StringBuilder sb, ReceiverEntry entry)
        {
            var analysis = entry.Analysis;
            var t20 = new double[BandHz.Length];
            var t30 = new double[BandHz.Length];
            for (int b = 0; b < BandHz.Length; b++)
            {
                t20[b] = analysis.T20[b].ReverberationTime;
                t30[b] = analysis.T30[b].ReverberationTime;
            }
            var g = ParseMetricArray(entry.Ir.Metadata, "G");
            var mti = ParseMetricArray(entry.Ir.Metadata, "MTI");
            sb.Append("<table>\n<tr><th>Band [Hz]</th>");
            foreach (double hz in BandHz) sb.Append("<th>").Append(BandLabel(hz)).Append("</th>");
            sb.Append("</tr>\n");
            AppendMetricRow(sb, "T20 [s]", t20, "0.00");
            AppendMetricRow(sb, "T30 [s]", t30, "0.00");
            AppendMetricRow(sb, "C50 [dB]", analysis.C50, "0.0");
            if (AnyFinite(g)) AppendMetricRow(sb, "G [dB]", g, "0.0");
            if (AnyFinite(mti)) AppendMetricRow(sb, "MTI [-]", mti, "0.00");
            sb.Append("</table>\n");
            if (entry.Ir.Metadata.Properties.TryGetValue("STI", out string sti)
                && double.TryParse(sti, NumberStyles.Float, CultureInfo.InvariantCulture, out double stiValue)
                && !double.IsNaN(stiValue))
            {
                sb.Append("<p class=\"sti\">STI = ").Append(stiValue.ToString("0.00", CultureInfo.InvariantCulture))
                  .Append(" (").Append(StiRating(stiValue)).Append(")</p>\n");
            }
        }

        /// <summary>
        /// Reads a slash-separated per-band list. For "1.2/1.1/x" the first two bands get 1.2 and
        /// 1.1 and the rest stay NaN. Parts beyond the six bands are ignored, a missing or blank
        /// property leaves every band NaN, and the result always has BandHz.Length slots.
        /// </summary>
        private static double[] ParseMetricArray(SignalMetadata metadata, string key)
        {
            var values = new double[BandHz.Length];
            for (int i = 0; i < values.Length; i++) values[i] = double.NaN;
            if (!metadata.Properties.TryGetValue(key, out string raw) || string.IsNullOrWhiteSpace(raw)) return values;
            var parts = raw.Split('/');
            for (int b = 0; b < values.Length && b < parts.Length; b++)
                if (double.TryParse(parts[b].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) values[b] = v;
            return values;
        }
        /// <summary>
        /// Writes one cell per element of values, so the row is as long as the array; NaN and
        /// infinity print as "-".
        /// </summary>
        private static void AppendMetricRow(StringBuilder sb, string label, double[] values, string fmt)
        {
            sb.Append("<tr><td>").Append(Esc(label)).Append("</td>");
            foreach (double v in values)
                sb.Append("<td>").Append(double.IsNaN(v) || double.IsInfinity(v) ? "-" : v.ToString(fmt, CultureInfo.InvariantCulture)).Append("</td>");
            sb.Append("</tr>\n");
        }
        // ---------------- room parsing ----------------

        // Room materials and absorption areas over all rooms (labels default to RO1..ROn).
        // A = S eff x a per band. For audience rooms the absorption table instead lists
        // the seat and person absorption areas (Number = count).
        private static void AppendRoomTables(StringBuilder sb, List<ParsedRoom> rooms)
        {
            // Both room tables are skipped when the group has no parsed rooms.
            if (rooms == null || rooms.Count == 0) return;
            sb.Append("<h3>Room materials</h3>\n<table>\n<tr><th>Room</th><th>S eff [m&#178;]</th>");
            foreach (double hz in BandHz) sb.Append("<th>a ").Append(BandLabel(hz)).Append("</th>");
            sb.Append("<th>s (avg)</th></tr>\n");
            foreach (var room in rooms)
            {
                var m = room.Material;
                sb.Append("<tr><td>").Append(Esc(room.Label)).Append("</td><td>")
                  .Append(FmtCell(room.AreaM2, "0.0")).Append("</td>");
                // The absorption cells follow the material's own band count.
                for (int b = 0; b < m.BandCount; b++)
                    sb.Append("<td>").Append(m.Absorption[b].ToString("0.00", CultureInfo.InvariantCulture)).Append("</td>");
                // AverageScattering comes from the Material built in ParseRoomSpec, where every
                // band holds the same clamped s value.
                sb.Append("<td>").Append(m.AverageScattering.ToString("0.00", CultureInfo.InvariantCulture)).Append("</td></tr>\n");
            }
            sb.Append("<tr><td colspan=\"").Append(BandHz.Length + 3).Append("\" class=\"tabnote\">")
              .Append("S eff = ray-reachable effective surface area (diffuse virtual-source trace, ")
              .Append("both faces of free-standing panels).</td></tr>\n");
            sb.Append("</table>\n");

            sb.Append("<h3>Absorption area</h3>\n<table>\n<tr><th>Room</th><th>Number</th>");
            foreach (double hz in BandHz) sb.Append("<th>A ").Append(BandLabel(hz)).Append(" [m&#178;]</th>");
            sb.Append("</tr>\n");
            // Per-band totals over all rows written, including audience seat and person rows.
            var totals = new double[BandHz.Length];
            // The Total row appears only when every non-audience room has a parsed area. One NaN
            // area hides it, although the other rows still add into totals.
            bool totalKnown = true;
            foreach (var room in rooms)
            {
                // IsAudience is true when seatA or persA was given. The face-based row is then
                // replaced, and the seat row and person row are each written only with a positive
                // count and a parsed area list.
                if (room.IsAudience)
                {
                    // Seat + person bands replace the face-based derivation.
                    if (room.SeatCount > 0 && room.SeatArea != null)
                        AppendAreaRow(sb, room.Label + " (seats)",
                            room.SeatCount.ToString("n0", CultureInfo.InvariantCulture), room.SeatArea, totals);
                    if (room.PersonCount > 0 && room.PersonArea != null)
                        AppendAreaRow(sb, room.Label + " (persons)",
                            room.PersonCount.ToString("n0", CultureInfo.InvariantCulture), room.PersonArea, totals);
                    continue;
                }
                var absorptionAreas = new double[BandHz.Length];
                var m = room.Material;
                for (int b = 0; b < BandHz.Length; b++)
                    absorptionAreas[b] = double.IsNaN(room.AreaM2) || b >= m.BandCount ? double.NaN : room.AreaM2 * m.Absorption[b];
                if (double.IsNaN(room.AreaM2)) totalKnown = false;
                AppendAreaRow(sb, room.Label, "", absorptionAreas, totals);
            }
            if (totalKnown)
            {
                sb.Append("<tr><th>Total</th><th></th>");
                foreach (double t in totals) sb.Append("<th>").Append(t.ToString("0.0", CultureInfo.InvariantCulture)).Append("</th>");
                sb.Append("</tr>\n");
            }
            // The note spans the label, number and band columns, BandHz.Length + 2 in all.
            sb.Append("<tr><td colspan=\"").Append(BandHz.Length + 2).Append("\" class=\"tabnote\">")
              .Append("A = S eff x a. Audience rows list the seat and person absorption areas ")
              .Append("(Number = count) instead of the face-based value; the total is unchanged.</td></tr>\n")
              .Append("</table>\n");
        }

        /// <summary>
        /// Writes a label, a count and one cell per area; each non-NaN area is added into totals at
        /// the same band index.
        /// </summary>
        private static void AppendAreaRow(StringBuilder sb, string label, string number, double[] areas, double[] totals)
        {
            sb.Append("<tr><td>").Append(Esc(label)).Append("</td><td>").Append(Esc(number)).Append("</td>");
            for (int b = 0; b < areas.Length; b++)
            {
                sb.Append("<td>").Append(FmtCell(areas[b], "0.0")).Append("</td>");
                if (!double.IsNaN(areas[b])) totals[b] += areas[b];
            }
            sb.Append("</tr>\n");
        }

        // Parsed `Room<i>` metadata spec.
        private sealed class ParsedRoom
        {
            /// <summary>
            /// Defaults to RO&lt;i&gt; in ParseRooms when the spec has no n entry.
            /// </summary>
            public string Label = "";
            public Material Material;
            /// <summary>
            /// Stays NaN when the spec has no S entry or it does not parse.
            /// </summary>
            public double AreaM2 = double.NaN;
            // Audience only: the seat/person bands replace the face-based metrics.
            public int SeatCount, PersonCount;
            public double[] SeatArea, PersonArea;
            public bool IsAudience => SeatArea != null || PersonArea != null;
        }

        /// <summary>
        /// Returns null when Room1 is absent or no room parses, so callers need only a null check.
        /// Parsing stops at the first missing index or at the first spec ParseRoomSpec rejects,
        /// dropping all later rooms.
        /// </summary>
        private static List<ParsedRoom> ParseRooms(SignalMetadata metadata)
        {
            if (!metadata.Properties.ContainsKey("Room1")) return null; // no room info for this group
            var rooms = new List<ParsedRoom>();
            for (int i = 1; metadata.Properties.TryGetValue($"Room{i}", out string spec); i++)
            {
                var room = ParseRoomSpec(spec);
                if (room == null) break;
                if (string.IsNullOrWhiteSpace(room.Label)) room.Label = $"RO{i}";
                rooms.Add(room);
            }
            return rooms.Count > 0 ? rooms : null;
        }

        /// <summary>
        /// A spec is a ';'-separated list of key=value pairs, e.g. "n=Hall;a=0.1/0.2;s=0.3;S=50".
        /// Keys are case-sensitive, so s is scattering and S is area. Unknown keys are ignored, and
        /// a repeated key keeps its last value.
        /// </summary>
        private static ParsedRoom ParseRoomSpec(string spec)
        {
            var room = new ParsedRoom();
            double[] absorption = null; double scattering = 0.0;
            foreach (string part in (spec ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                // Parts with no '=' or with '=' as the first character are skipped.
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "n": room.Label = value; break;
                    case "a":
                        absorption = ParseSlashArray(value);
                        // One unparseable number in the absorption list rejects the whole room.
                        if (absorption == null) return null;
                        break;
                    // TryParse writes 0 when it fails, so an unparseable s leaves scattering at 0;
                    // seatN and persN behave the same way.
                    case "s": double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out scattering); break;
                    case "S": room.AreaM2 = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : double.NaN; break;
                    case "seatN": int.TryParse(value, out room.SeatCount); break;
                    case "persN": int.TryParse(value, out room.PersonCount); break;
                    // An unparseable seat or person list becomes null, which removes that row and
                    // can make IsAudience false.
                    case "seatA": room.SeatArea = ParseSlashArray(value); break;
                    case "persA": room.PersonArea = ParseSlashArray(value); break;
                }
            }
            // A spec without a usable a entry is rejected even if it has other keys.
            if (absorption == null || absorption.Length == 0) return null;
            var scat = new double[absorption.Length];
            // The single scattering value is clamped to 0..1 and copied to every band; e.g. s=1.4
            // becomes 1.0 in each band.
            for (int i = 0; i < scat.Length; i++) scat[i] = Math.Min(1.0, Math.Max(0.0, scattering));
            // The third array passed to Material is all zeros and as long as the absorption list.
            room.Material = new Material(absorption, scat, new double[absorption.Length]);
            return room;
        }

        /// <summary>
        /// Parses every '/'-separated part with the invariant culture and returns null if any part
        /// fails. This includes an empty string, which splits into one empty part.
        /// </summary>
        private static double[] ParseSlashArray(string value)
        {
            var parts = value.Split('/');
            var arr = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out arr[i]))
                    return null;
            return arr;
        }

        // ---------------- plan drawing ----------------

        // Parses a `Plan=` metadata value: primitives separated by ';' whose parameters
        // are comma-separated ("x0,y0,x1,y1" line segments, or filled "x,y,w,h"
        // rectangles when the value starts with "R|").
        private static PlanShape ParsePlan(SignalMetadata metadata)
        {
            // Returns null when the property is missing or blank, or when no primitive survives
            // parsing.
            if (!metadata.Properties.TryGetValue("Plan", out string raw) || string.IsNullOrWhiteSpace(raw))
                return null;
            var shape = new PlanShape();
            // The R| prefix switches the whole value to rectangles; one plan never mixes segments
            // and rectangles.
            if (raw.StartsWith("R|", StringComparison.Ordinal)) { shape.FilledRectangles = true; raw = raw.Substring(2); }
            foreach (string part in raw.Split(';'))
            {
                var nums = part.Split(',');
                // Parts without exactly four comma-separated fields, or with a field that does not
                // parse, are dropped.
                if (nums.Length != 4) continue;
                var p = new double[4];
                bool ok = true;
                for (int i = 0; i < 4; i++)
                    ok &= double.TryParse(nums[i], NumberStyles.Float, CultureInfo.InvariantCulture, out p[i]);
                // Rectangles need a positive width and height; segments are kept whatever their
                // coordinates.
                if (ok && (!shape.FilledRectangles || (p[2] > 0 && p[3] > 0))) shape.Primitives.Add(p);
            }
            return shape.Primitives.Count > 0 ? shape : null;
        }

        private sealed class PlanShape
        {
            /// <summary>
            /// When true, each primitive is x, y, width, height; otherwise it holds the two
            /// endpoints of a line segment.
            /// </summary>
            public bool FilledRectangles;
            public readonly List<double[]> Primitives = new List<double[]>();
        }

        // Draws the room silhouette with source/receiver markers in the XY plane. When
        // `highlight` is given, the markers not belonging to it are shown dimmed.
        private static void AppendPlanSvg(StringBuilder sb, RoomGroup group, ReceiverEntry highlight)
        {
            // The bounds cover every primitive and every source and receiver marker, so markers
            // outside the walls stay in view. Markers use their metre positions; primitives are
            // used as given.
            var plan = group.Plan;
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            void Include(double x, double y) { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); }
            foreach (double[] p in plan.Primitives)
            {
                // For rectangles the second corner is origin plus size; for segments it is the
                // second endpoint.
                Include(p[0], p[1]); Include(plan.FilledRectangles ? p[0] + p[2] : p[2], plan.FilledRectangles ? p[1] + p[3] : p[3]);
            }
            foreach (var src in group.Sources) if (src.PositionM is Vec3 sp) Include(sp.X, sp.Y);
            foreach (var entry in group.Receivers) if (entry.ReceiverM is Vec3 rp) Include(rp.X, rp.Y);
            // Returns without output when nothing widened the bounds.
            if (double.IsInfinity(minX) || double.IsInfinity(minY)) return;
            // Spans are floored at 0.5 so a single point or a flat room still gets a finite scale,
            // and each side then gets a 6% margin. Example: a 10 × 5 extent becomes 11.2 × 5.6,
            // giving height 280 and scale min(560/11.2, 280/5.6) = 50.
            double spanX = Math.Max(maxX - minX, 0.5), spanY = Math.Max(maxY - minY, 0.5);
            minX -= spanX * 0.06; maxX += spanX * 0.06; minY -= spanY * 0.06; maxY += spanY * 0.06;
            spanX = maxX - minX; spanY = maxY - minY;
            int height = (int)Math.Round(PlanW * spanY / spanX);
            // Height is clamped to 160..460. For a 20 × 1 extent, the padded 22.4 × 1.12 gives a
            // raw height of 28, which becomes 160; the scale is min(25, 142.9) = 25, and the room
            // is centred with 66 units above and below.
            height = Math.Max(160, Math.Min(460, height));
            double scale = Math.Min(PlanW / spanX, height / spanY);

            sb.Append("<svg class=\"plan\" viewBox=\"0 0 ").Append(PlanW).Append(' ').Append(height)
              .Append("\" width=\"").Append(PlanW).Append("\" height=\"").Append(height).Append("\" xmlns=\"http://www.w3.org/2000/svg\">\n");
            // SvgX centres the scaled span horizontally. SvgY centres it vertically and flips the
            // axis, because SVG y grows downwards while plan y grows upwards.
            double SvgX(double x) => (x - minX) * scale + (PlanW - spanX * scale) / 2;
            double SvgY(double y) => height - ((y - minY) * scale + (height - spanY * scale) / 2);
            var path = new StringBuilder();
            // All rectangles go into one filled path drawn with the same winding, so overlapping
            // rectangles fill as one silhouette.
            if (plan.FilledRectangles)
            {
                foreach (var p in plan.Primitives)
                {
                    double x0 = SvgX(p[0]), x1 = SvgX(p[0] + p[2]);
                    double yTop = SvgY(p[1] + p[3]), yBottom = SvgY(p[1]);
                    path.Append("M").Append(x0.ToString("0.#", CultureInfo.InvariantCulture))
                        .Append(' ').Append(yTop.ToString("0.#", CultureInfo.InvariantCulture))
                        .Append('H').Append(x1.ToString("0.#", CultureInfo.InvariantCulture))
                        .Append('V').Append(yBottom.ToString("0.#", CultureInfo.InvariantCulture))
                        .Append('H').Append(x0.ToString("0.#", CultureInfo.InvariantCulture))
                        .Append('Z');
                }
                sb.Append("<path class=\"room-silhouette\" d=\"").Append(path)
                  .Append("\" fill=\"#d9e0e6\" stroke=\"none\" shape-rendering=\"crispEdges\"/>\n");
            }
            else
            {
                // Segments become separate move-and-line pairs in one unfilled path.
                foreach (var p in plan.Primitives)
                    path.Append("M").Append(SvgX(p[0]).ToString("0.#", CultureInfo.InvariantCulture)).Append(' ')
                        .Append(SvgY(p[1]).ToString("0.#", CultureInfo.InvariantCulture)).Append('L')
                        .Append(SvgX(p[2]).ToString("0.#", CultureInfo.InvariantCulture)).Append(' ')
                        .Append(SvgY(p[3]).ToString("0.#", CultureInfo.InvariantCulture));
                sb.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"#565d66\" stroke-width=\"1.2\"/>\n");
            }
            // Sources are drawn as square markers, receivers as circular ones.
            for (int s = 0; s < group.Sources.Count; s++)
            {
                var src = group.Sources[s];
                if (src.PositionM is Vec3 p)
                {
                    // With a highlight, only the source whose index matches the entry's
                    // SourceIndex keeps its colour and size; the others are drawn grey and
                    // smaller.
                    bool active = highlight == null || highlight.SourceIndex == s;
                    AppendMarker(sb, SvgX(p.X), SvgY(p.Y), src.Label,
                        active ? "#eb962d" : "#c9ced4", active, square: true);
                }
            }
            foreach (var entry in group.Receivers)
            {
                if (entry.ReceiverM is Vec3 p)
                {
                    // Receivers are matched by reference, so only the highlighted entry itself
                    // stays coloured.
                    bool active = highlight == null || ReferenceEquals(highlight, entry);
                    AppendMarker(sb, SvgX(p.X), SvgY(p.Y), entry.Label,
                        active ? "#3ea096" : "#c9ced4", active, square: false);
                }
            }
            sb.Append("</svg>\n");
        }

        /// <summary>
        /// Active markers use half-size 5 and dimmed ones 3.6. A square is centred on the point
        /// with side 2r. The label sits r + 2 units to the right and 3.5 units below the centre,
        /// and is grey when dimmed.
        /// </summary>
        private static void AppendMarker(StringBuilder sb, double x, double y, string label,
            string color, bool active, bool square)
        {
            string sx = x.ToString("0.#", CultureInfo.InvariantCulture);
            string sy = y.ToString("0.#", CultureInfo.InvariantCulture);
            double r = active ? 5.0 : 3.6;
            if (square)
                sb.Append("<rect class=\"").Append(active ? "mark-active" : "mark-dim").Append("\" x=\"")
                  .Append((x - r).ToString("0.#", CultureInfo.InvariantCulture)).Append("\" y=\"")
                  .Append((y - r).ToString("0.#", CultureInfo.InvariantCulture)).Append("\" width=\"")
                  .Append((2 * r).ToString("0.#", CultureInfo.InvariantCulture)).Append("\" height=\"")
                  .Append((2 * r).ToString("0.#", CultureInfo.InvariantCulture))
                  .Append("\" fill=\"").Append(color).Append("\"/>\n");
            else
                sb.Append("<circle class=\"").Append(active ? "mark-active" : "mark-dim").Append("\" cx=\"")
                  .Append(sx).Append("\" cy=\"").Append(sy).Append("\" r=\"")
                  .Append(r.ToString("0.#", CultureInfo.InvariantCulture)).Append("\" fill=\"").Append(color).Append("\"/>\n");
            sb.Append("<text x=\"").Append((x + r + 2).ToString("0.#", CultureInfo.InvariantCulture))
              .Append("\" y=\"").Append((y + 3.5).ToString("0.#", CultureInfo.InvariantCulture))
              .Append("\" font-size=\"10\" fill=\"").Append(active ? "#3c4650" : "#b9bfc6").Append("\">")
              .Append(Esc(label)).Append("</text>\n");
        }

        // Resample the first second to 8 kHz for the waveform chart (the EDC
        // chart uses the full-rate decay curve instead).
        private static float[] ResampleForChart(float[] samples, int sampleRate)
        {
            // n = 1.0 × 8000 + 1 = 8001 output points, covering 0 to 1 s inclusive.
            int n = (int)(WaveformSeconds * WaveformRate) + 1;
            var output = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Linear interpolation between neighbouring input samples. At 44100 Hz, output
                // point 3 maps to t = 16.5375 and mixes samples 16 and 17 with weights 0.4625 and
                // 0.5375. At 48000 Hz, t is always a whole multiple of 6, so no mixing occurs.
                double t = (double)i * sampleRate / WaveformRate;
                int a = (int)t;
                // Once t passes the last input sample the loop stops, and the remaining points
                // stay 0.
                if (a >= samples.Length) break;
                double frac = t - a;
                // The last input sample is interpolated toward 0 because there is no next sample.
                double b = a + 1 < samples.Length ? samples[a + 1] : 0.0;
                output[i] = (float)(samples[a] * (1.0 - frac) + b * frac);
            }
            return output;
        }

        /// <summary>
        /// Opens an SVG of ChartW × ChartH; the caller appends the content and closes it with
        /// &lt;/svg&gt;.
        /// </summary>
        private static void BeginChart(StringBuilder sb)
        {
            sb.Append("<svg viewBox=\"0 0 ").Append(ChartW).Append(' ').Append(ChartH)
              .Append("\" width=\"").Append(ChartW).Append("\" height=\"").Append(ChartH)
              .Append("\" xmlns=\"http://www.w3.org/2000/svg\">\n");
        }
        /// <summary>
        /// Draws the plot frame and four text labels: yTop and yBottom at the left, and 0 and the
        /// duration in ms under the plot. Example: a duration of 1.0 prints "1000 ms".
        /// </summary>
        private static void AppendAxes(StringBuilder sb, string yTop, string yBottom, double duration)
        {
            double plotW = ChartW - PadL - PadR, plotH = ChartH - PadT - PadB;
            sb.Append($"<rect x=\"{PadL}\" y=\"{PadT}\" width=\"{plotW}\" height=\"{plotH}\" fill=\"none\" stroke=\"#aab4bf\"/>\n");
            sb.Append($"<text x=\"{PadL - 4}\" y=\"{PadT + 10}\" text-anchor=\"end\" font-size=\"10\" fill=\"#6a7480\">{yTop}</text>\n");
            sb.Append($"<text x=\"{PadL - 4}\" y=\"{ChartH - PadB}\" text-anchor=\"end\" font-size=\"10\" fill=\"#6a7480\">{yBottom}</text>\n");
            string timeLabel = (duration * 1000.0).ToString("f0", CultureInfo.InvariantCulture) + " ms";
            sb.Append($"<text x=\"{ChartW - PadR}\" y=\"{ChartH - 4}\" text-anchor=\"end\" font-size=\"10\" fill=\"#6a7480\">{timeLabel}</text>\n");
            sb.Append($"<text x=\"{PadL}\" y=\"{ChartH - 4}\" font-size=\"10\" fill=\"#6a7480\">0</text>\n");
        }

        /// <summary>
        /// The trace is scaled to its own peak, so "+1" and "-1" mark the positive and negative
        /// peak magnitude, not absolute levels. x spreads the points evenly over the 588-unit plot
        /// width; y maps +peak to the top edge, 0 to the middle and −peak to the bottom edge.
        /// </summary>
        private static void AppendWaveformSvg(StringBuilder sb, float[] samples)
        {
            BeginChart(sb);
            AppendAxes(sb, "+1", "-1", WaveformSeconds);
            double plotW = ChartW - PadL - PadR, plotH = ChartH - PadT - PadB;
            float peak = 0f;
            foreach (float s in samples) peak = Math.Max(peak, Math.Abs(s));
            // An all-zero or single-point signal draws only the axes.
            if (peak > 0f && samples.Length > 1)
            {
                // Capacity is pre-sized at about 14 characters per point.
                var pts = new StringBuilder(samples.Length * 14);
                for (int i = 0; i < samples.Length; i++)
                {
                    double x = PadL + plotW * i / (samples.Length - 1);
                    double y = PadT + plotH * (0.5 - 0.5 * samples[i] / peak);
                    pts.Append(x.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                       .Append(y.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ');
                }
                sb.Append("<polyline points=\"").Append(pts)
                  .Append("\" fill=\"none\" stroke=\"#4a7fb5\" stroke-width=\"1\"/>\n");
            }
            sb.Append("</svg>\n");
        }

        /// <summary>
        /// Draws the decay curve in dB against time from 0 to duration, then the T20 and T30 fit
        /// lines over it.
        /// </summary>
        private static void AppendEdcSvg(StringBuilder sb, float[] edc, double duration,
            DecayRegressionLine t20, DecayRegressionLine t30, double bandHz)
        {
            BeginChart(sb);
            sb.Append("<title>")
              .Append(BandLabel(bandHz))
              .Append(" Hz energy decay curve</title>\n");
            AppendDecayAxes(sb, duration);
            if (edc != null)
            {
                var pts = new StringBuilder();
                for (int i = 0; i < edc.Length; i++)
                {
                    // Points are spread evenly, so point i of an n-point curve sits at duration ·
                    // i / (n − 1).
                    double t = duration * i / (edc.Length - 1);
                    pts.Append(ChartX(t, duration).ToString("f1", CultureInfo.InvariantCulture)).Append(',')
                       .Append(ChartDbY(edc[i]).ToString("f1", CultureInfo.InvariantCulture)).Append(' ');
                    // Drawing stops after the first point at or below −60 dB. ChartDbY clamps
                    // there anyway, so later points would only run flat along the bottom edge.
                    if (edc[i] <= -59.999f) break;
                }
                sb.Append("<polyline class=\"edc\" points=\"").Append(pts)
                  .Append("\" fill=\"none\" stroke=\"#20242a\" stroke-width=\"1.5\"/>\n");
                // Fit lines are drawn only when a curve exists, and AppendRegressionLine skips a
                // null line.
                AppendRegressionLine(sb, t20, duration, "t20", "#e43791", false);
                AppendRegressionLine(sb, t30, duration, "t30", "#79a523", true);
            }
            sb.Append("</svg>\n");
        }

        /// <summary>
        /// Adds horizontal gridlines at −20 and −40 dB and labels at 0, −20, −40 and −60; the frame
        /// edges already mark 0 and −60.
        /// </summary>
        private static void AppendDecayAxes(StringBuilder sb, double duration)
        {
            double plotW = ChartW - PadL - PadR, plotH = ChartH - PadT - PadB;
            sb.Append($"<rect x=\"{PadL}\" y=\"{PadT}\" width=\"{plotW}\" height=\"{plotH}\" fill=\"none\" stroke=\"#aab4bf\"/>\n");
            for (int db = 0; db >= -60; db -= 20)
            {
                double y = ChartDbY(db);
                if (db != 0 && db != -60)
                    sb.Append("<line x1=\"").Append(PadL).Append("\" y1=\"").Append(y.ToString("f1", CultureInfo.InvariantCulture))
                      .Append("\" x2=\"").Append(ChartW - PadR).Append("\" y2=\"")
                      .Append(y.ToString("f1", CultureInfo.InvariantCulture)).Append("\" stroke=\"#e0e5ea\"/>\n");
                sb.Append("<text x=\"").Append(PadL - 4).Append("\" y=\"")
                  .Append((y + 3).ToString("f1", CultureInfo.InvariantCulture))
                  .Append("\" text-anchor=\"end\" font-size=\"10\" fill=\"#6a7480\">").Append(db).Append("</text>\n");
            }
            string timeLabel = (duration * 1000.0).ToString("f0", CultureInfo.InvariantCulture) + " ms";
            sb.Append($"<text x=\"{ChartW - PadR}\" y=\"{ChartH - 4}\" text-anchor=\"end\" font-size=\"10\" fill=\"#6a7480\">{timeLabel}</text>\n")
              .Append($"<text x=\"{PadL}\" y=\"{ChartH - 4}\" font-size=\"10\" fill=\"#6a7480\">0</text>\n");
        }

        /// <summary>
        /// Draws a straight segment from (TimeA, DbA) to (TimeB, DbB) with a dot at each end; the
        /// dashed style is slightly thinner.
        /// </summary>
        private static void AppendRegressionLine(StringBuilder sb, DecayRegressionLine line, double duration,
            string cssClass, string color, bool dashed)
        {
            if (line == null) return;
            double x0 = ChartX(line.TimeA, duration), x1 = ChartX(line.TimeB, duration);
            double y0 = ChartDbY(line.DbA), y1 = ChartDbY(line.DbB);
            sb.Append("<line class=\"").Append(cssClass).Append("\" x1=\"").Append(x0.ToString("f1", CultureInfo.InvariantCulture))
              .Append("\" y1=\"").Append(y0.ToString("f1", CultureInfo.InvariantCulture))
              .Append("\" x2=\"").Append(x1.ToString("f1", CultureInfo.InvariantCulture))
              .Append("\" y2=\"").Append(y1.ToString("f1", CultureInfo.InvariantCulture))
              .Append("\" stroke=\"").Append(color).Append("\" stroke-width=\"")
              .Append(dashed ? "2.6" : "3").Append("\" stroke-linecap=\"round\"");
            if (dashed) sb.Append(" stroke-dasharray=\"8 5\"");
            sb.Append("/>\n");
            sb.Append("<circle cx=\"").Append(x0.ToString("f1", CultureInfo.InvariantCulture)).Append("\" cy=\"")
              .Append(y0.ToString("f1", CultureInfo.InvariantCulture)).Append("\" r=\"2.4\" fill=\"").Append(color).Append("\"/>\n")
              .Append("<circle cx=\"").Append(x1.ToString("f1", CultureInfo.InvariantCulture)).Append("\" cy=\"")
              .Append(y1.ToString("f1", CultureInfo.InvariantCulture)).Append("\" r=\"2.4\" fill=\"").Append(color).Append("\"/>\n");
        }

        private static double ChartX(double time, double duration)
        {
            // Maps 0..duration onto the 588-unit plot width; the 1e-12 floor avoids a division by
            // zero for an empty response. Example: time 0.5 with a duration of 2.0 gives 42 + 588
            // · 0.25 = 189.
            return PadL + (ChartW - PadL - PadR) * time / Math.Max(duration, 1e-12);
        }

        private static double ChartDbY(double db)
        {
            // Clamps to the 0..−60 dB range and maps it linearly over the 147-unit plot height.
            // −30 dB gives 8 + 147 · 0.5 = 81.5, and −80 dB is drawn on the −60 line at 155.
            double clipped = Math.Min(0.0, Math.Max(-60.0, db));
            return PadT + (ChartH - PadT - PadB) * (-clipped / 60.0);
        }

        // ---------------- HTML helpers ----------------

        // Source and receiver positions and the receiver radius are listed in metres
        // when the scale is known; the orientation is a direction and is listed unscaled.
        private static string MetaListing(SignalMetadata m)
        {
            // Builds the "key=value; ..." line shown under each receiver heading: fixed fields
            // first, then every property that IsHiddenKey does not hide, in the dictionary's
            // enumeration order.
            double mpu = MetersPerUnitOf(m);
            var parts = new List<string> { "name=" + m.Name, "kind=" + m.Kind };
            if (m.SourcePosition.HasValue)      parts.Add("src=" + PointListing(m.SourcePosition.Value, mpu));
            if (m.ReceiverPosition.HasValue)    parts.Add("rec=" + PointListing(m.ReceiverPosition.Value, mpu));
            if (m.Orientation.HasValue)         parts.Add("orient=" + PointListing(m.Orientation.Value, 0.0));
            // The radius is scaled like a position, printed with four significant digits, and
            // given " m" only when the scale is known.
            if (m.ReceiverRadius.HasValue)      parts.Add("radius="
                                                   + (m.ReceiverRadius.Value * (mpu > 0 ? mpu : 1)).ToString("g4", CultureInfo.InvariantCulture)
                                                   + (mpu > 0 ? " m" : ""));
            foreach (var kv in m.Properties)
                if (!IsHiddenKey(kv.Key)) parts.Add(kv.Key + "=" + kv.Value);
            return string.Join("; ", parts);
        }
        // Keys already shown in the metric tables, room tables and plan.
        private static bool IsHiddenKey(string key)
        {
            if (key.Equals("G", StringComparison.OrdinalIgnoreCase)
                || key.Equals("MTI", StringComparison.OrdinalIgnoreCase)
                || key.Equals("STI", StringComparison.OrdinalIgnoreCase)
                || key.Equals("RTSabine", StringComparison.OrdinalIgnoreCase)
                || key.Equals("RTEyring", StringComparison.OrdinalIgnoreCase)
                || key.Equals("RoomVolumeM3", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Plan", StringComparison.OrdinalIgnoreCase))
                return true;
            // A key of "Room" followed only by digits is hidden in any letter case: "Room12" and
            // "room3" are hidden, "Room" and "Room1a" are not. MetersPerUnit is not in the list,
            // so it appears in the listing.
            if (key.Length < 5 || !key.StartsWith("Room", StringComparison.OrdinalIgnoreCase)) return false;
            for (int i = 4; i < key.Length; i++)
                if (key[i] < '0' || key[i] > '9') return false;
            return true;
        }
        /// <summary>
        /// With mpu at 0, the vector is printed unscaled and without a unit, which is how the
        /// orientation is listed.
        /// </summary>
        private static string PointListing(Vec3 p, double mpu)
        {
            double scale = mpu > 0 ? mpu : 1;
            return string.Format(CultureInfo.InvariantCulture, "({0:g4}, {1:g4}, {2:g4})", p.X * scale, p.Y * scale, p.Z * scale)
                + (mpu > 0 ? " m" : "");
        }
        /// <summary>
        /// True when at least one element is neither NaN nor infinite; an empty array gives false.
        /// </summary>
        private static bool AnyFinite(double[] values)
        {
            foreach (double v in values) if (!double.IsNaN(v) && !double.IsInfinity(v)) return true;
            return false;
        }
        /// <summary>
        /// NaN and ±infinity print as "-"; other values use fmt with the invariant culture.
        /// </summary>
        private static string FmtCell(double v, string fmt)
        {
            return double.IsNaN(v) || double.IsInfinity(v) ? "-" : v.ToString(fmt, CultureInfo.InvariantCulture);
        }
        private static string FmtSeconds(double seconds)
        {
            return double.IsNaN(seconds) || double.IsInfinity(seconds)
                ? "-" : seconds.ToString("0.00", CultureInfo.InvariantCulture) + " s";
        }
        /// <summary>
        /// Thresholds are inclusive lower bounds: 0.75 is excellent, 0.62 good, 0.45 fair and 0.30
        /// poor; anything lower is bad.
        /// </summary>
        private static string StiRating(double sti) => sti >= 0.75 ? "excellent" : sti >= 0.60 ? "good" : sti >= 0.45 ? "fair" : sti >= 0.30 ? "poor" : "bad";
        /// <summary>
        /// Values from 1000 Hz upward become kHz with up to one decimal, e.g. 1000 → "1k", 4000 →
        /// "4k", 1500 → "1.5k"; lower values print as integers, e.g. "125".
        /// </summary>
        private static string BandLabel(double hz) => hz >= 1000 ? (hz / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k" : hz.ToString("0", CultureInfo.InvariantCulture);
        /// <summary>
        /// Null becomes an empty string. Ampersands are replaced first so the entities added by the
        /// later replacements are not escaped a second time.
        /// </summary>
        private static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
