/*
 * Follows the index table that Orca IR outputs at index 2 through CSV export and import, Totalize
 * and Export Table, and checks the self-contained HTML report. It uses SolvedExample, the same
 * fixture type as SignalTests. The example's IR and a second IR at another receiver supply two
 * different tables. Solved adds each new component at column 5 in the row given, solves, and fails
 * on any error. Rows 0 to 5 are used once each, so the components of these tests do not overlap.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Geometry;
using Orca.GH.Components;
using OrcaExample;
using Xunit;

namespace Orca.Tests
{
    [Collection("Document")]
    public class ReportTests : IClassFixture<SolvedExample>
    {
        readonly SolvedExample _x;
        public ReportTests(SolvedExample x) { _x = x; }

        /// <summary>
        /// Read on every access, so it reflects the IR's latest solution.
        /// </summary>
        IndexTable Table => Canvas.Out<IndexTable>(_x.Doc.Ir, 2);
        IndexTable SecondTable => Canvas.Out<IndexTable>(_x.SecondIr, 2);

        /// <summary>
        /// Builds a CSV row as the export writes it. For example, Row("T30[1]", {0.9, NaN},
        /// "0.000") gives "T30[1],0.900,NaN".
        /// </summary>
        static string Row(string label, double[] values, string fmt)
            => label + string.Concat(values.Select(v => "," + (double.IsNaN(v) ? "NaN" : v.ToString(fmt, CultureInfo.InvariantCulture))));

        [Fact]
        public void IndexTableMakesTheRoundTripThroughCsv()
        {
            // Signal Out writes the table into this folder, Signal In reads it back, and both
            // Totalize and Export Table take the copy that was read back.
            string folder = Path.Combine(_x.Folder, "csv");
            var sigOut = _x.Solved(new Orca_SignalExportComponent(), 0, c =>
            {
                ExampleDocument.Wire(_x.Doc.Ir, 2, c, 0);
                ExampleDocument.Set(c, 1, new GH_String(folder));
                ExampleDocument.Set(c, 4, new GH_Boolean(true));
            });
            var sigIn = _x.Solved(new Orca_SignalImportComponent(), 1, c => ExampleDocument.Wire(sigOut, 0, c, 0));
            var totalize = _x.Solved(new Orca_TotalizeIndicesComponent(), 2, c => ExampleDocument.Wire(sigIn, 2, c, 0));
            var export = _x.Solved(new Orca_ExportTableComponent(), 3, c =>
            {
                ExampleDocument.Wire(sigIn, 2, c, 0);
                ExampleDocument.Set(c, 1, new GH_String(folder));
                ExampleDocument.Set(c, 2, new GH_String("combined"));
                ExampleDocument.Set(c, 3, new GH_Boolean(true));
            });

            var table = Table;
            // Signal Out reports the written file as indexTable.csv in the given folder.
            Assert.Equal(Path.Combine(folder, "indexTable.csv"), Canvas.Out<object>(sigOut, 0));
            var read = Canvas.Out<IndexTable>(sigIn, 2);
            Assert.Equal(table.BandHz, read.BandHz);
            // The CSV keeps three decimals of T20/T30/MTI/STI and two of C50/G, and all the metadata.
            Assert.Equal(table.T30.Select(v => Math.Round(v, 3)), read.T30);
            Assert.Equal(table.G.Select(v => Math.Round(v, 2)), read.G);
            Assert.Equal(Math.Round(table.Sti, 3), read.Sti);
            // The receiver position survives the round trip as metadata.
            Assert.Equal(new Vec3(7.0, 5.5, 1.2), read.Metadata.ReceiverPosition.Value);
            Assert.Equal(table.Metadata.Properties["RTSabine"], read.Metadata.Properties["RTSabine"]);

            // With a single table in, Totalize's average at output 1 equals that table's rounded
            // T20.
            Assert.Equal(table.T20.Select(v => Math.Round(v, 3)), Canvas.Outs<double>(totalize, 1));
            var csv = File.ReadAllLines(Canvas.Out<string>(export, 0));
            // The re-exported file holds the read-back T20 row with three decimals.
            Assert.Contains(Row("T20[1]", read.T20, "0.000"), csv);
        }

        [Fact]
        public void TotalizeAveragesTheTablesPerBand()
        {
            // Two wires into input 0 give two tables, which Totalize passes through at output 0 in
            // wiring order.
            var totalize = _x.Solved(new Orca_TotalizeIndicesComponent(), 4, c =>
            {
                ExampleDocument.Wire(_x.Doc.Ir, 2, c, 0);
                ExampleDocument.Wire(_x.SecondIr, 2, c, 0);
            });
            var a = Table;
            var b = SecondTable;
            Assert.Equal(new[] { a, b }, Canvas.Outs<IndexTable>(totalize, 0));
            // Worked example: T20 values of 0.90 and 1.10 in one band average to 1.00.
            Assert.Equal(a.T20.Zip(b.T20, (p, q) => (p + q) / 2), Canvas.Outs<double>(totalize, 1));
            Assert.Equal(a.T30.Zip(b.T30, (p, q) => (p + q) / 2), Canvas.Outs<double>(totalize, 2));
            // The two receivers must differ, or the averaging checks above would hold for any
            // input.
            Assert.NotEqual(a.T30, b.T30);
        }

        [Fact]
        public void ExportTableWritesEachTableAndTheAverages()
        {
            string folder = Path.Combine(_x.Folder, "export");
            var export = _x.Solved(new Orca_ExportTableComponent(), 5, c =>
            {
                ExampleDocument.Wire(_x.Doc.Ir, 2, c, 0);
                ExampleDocument.Wire(_x.SecondIr, 2, c, 0);
                ExampleDocument.Set(c, 1, new GH_String(folder));
                ExampleDocument.Set(c, 3, new GH_Boolean(true));
            });
            var a = Table;
            var b = SecondTable;
            string path = Path.Combine(folder, "indexTable.csv");
            Assert.Equal(path, Canvas.Out<object>(export, 0));
            // Lines starting with # come first and are skipped, so csv[0] is then the band header.
            var csv = File.ReadAllLines(path).SkipWhile(l => l.StartsWith("#")).ToList();
            Assert.Equal(",125Hz,250Hz,500Hz,1000Hz,2000Hz,4000Hz", csv[0]);
            // Each metric gets one row per table followed by an avg row, in that order.
            Assert.Equal(new[]
            {
                Row("T30[1]", a.T30, "0.000"), Row("T30[2]", b.T30, "0.000"),
                Row("T30[avg]", a.T30.Zip(b.T30, (p, q) => (p + q) / 2).ToArray(), "0.000"),
            }, csv.SkipWhile(l => !l.StartsWith("T30")).Take(3));
            // C50 is written with two decimals, and STI, a single value, fills one column.
            Assert.Contains(Row("C50[2]", b.C50, "0.00"), csv);
            Assert.Contains(Row("STI[1]", new[] { a.Sti }, "0.000"), csv);
        }

        [Fact]
        public void ReportIsASelfContainedHtmlWithTheIrMetrics()
        {
            // The example's Report saves into the fixture folder on the first solve.
            string path = Canvas.Out<string>(_x.Doc.Report, 0);
            // Report output 0 is the path of the file it saved in the fixture folder.
            Assert.Equal(Path.Combine(_x.Folder, "orca_report.html"), path);
            string html = File.ReadAllText(path);
            Assert.Contains("<svg", html);
            // A script, stylesheet link, image, src, href or CSS url would pull in outside
            // content, so none may appear.
            foreach (string external in new[] { "<script", "<link", "<img", "src=\"", "href=\"", "url(" })
                Assert.DoesNotContain(external, html);
            // The report derives T20/T30 from the IR as Orca IR does for its table.
            var table = Table;
            Assert.Contains("<tr><td>T20 [s]</td>" + string.Concat(table.T20.Select(v => $"<td>{v.ToString("0.00", CultureInfo.InvariantCulture)}</td>")) + "</tr>", html);
            Assert.Contains("STI = " + table.Sti.ToString("0.00", CultureInfo.InvariantCulture), html);

            // A room spec with three absorption bands leaves the other bands' areas blank.
            var ir = Canvas.Out<ImpulseResponse>(_x.Doc.Ir, 0);
            // Clone leaves the IR's own metadata untouched while Room1 is added to the copy.
            var meta = ir.Metadata.Clone().Set("Room1", "n=Stage;a=0.1/0.2/0.3;S=50");
            string stage = HtmlReport.Build(new[] { new ReportIr("IR", ir.Samples, 48000, meta) }, DateTime.Now);
            // Worked example: absorption area is a × S, giving 0.1 × 50 = 5.0, 0.2 × 50 = 10.0 and
            // 0.3 × 50 = 15.0. The remaining bands show -, and the cell after the name is empty.
            Assert.Contains("<tr><td>Stage</td><td></td><td>5.0</td><td>10.0</td><td>15.0</td><td>-</td><td>-</td><td>-</td></tr>", stage);
        }
    }
}
