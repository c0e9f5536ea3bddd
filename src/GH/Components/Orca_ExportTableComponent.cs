using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;

namespace Orca.GH.Components
{
    /// <summary>
    /// Writes one or more index tables (indexTable output of Orca IR = single or multiple) to a
    /// single CSV. Frequency bands are the columns (the union of all tables' bands), and every
    /// input table adds its own T20/T30/C50 rows, with an average row appended for T20/T30.
    /// Each table's metadata is written as comment lines starting with "#". Writing happens
    /// only while the Save input is True, so a Grasshopper Button works as an on-demand save.
    /// While unsaved it runs no I/O and only outputs the planned path / number of tables.
    /// </summary>
    public class Orca_ExportTableComponent : GH_Component
    {
        public Orca_ExportTableComponent()
            : base("Orca Export Table", "OrcaExportTable",
                "Writes one or more index tables (indexTable output of Orca IR) to a single CSV. Bands are rows; every input table adds its own T20/T30/C50 columns, and average T20/T30 columns are appended per band. Metadata of each table is written as comment lines. Files are written only while Save is True (button recommended).",
                "Orca", "06_Utility")
        { }

        public override Guid ComponentGuid => new("c5a9e3b7-6d14-482f-91a0-3b7e2c8d5f16");

        protected override System.Drawing.Bitmap Icon => Icons.ExportTable;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("indexTable", "Table",
                "Index tables to export (indexTable output of Orca IR, single or multiple).",
                GH_ParamAccess.list);
            int pFolder = pManager.AddTextParameter("Folder", "Folder",
                "Output folder (defaults to the GH document folder, else the temp folder).",
                GH_ParamAccess.item);
            pManager[pFolder].Optional = true;
            pManager.AddTextParameter("FileName", "File",
                "CSV file name (extension optional; default indexTable).", GH_ParamAccess.item, "indexTable");
            pManager.AddBooleanParameter("Save", "Save",
                "Writes only while True (connect a Button and click to save on demand).", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "Path", "Path of the written CSV (planned path while unsaved).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Write info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var tableObjs = new List<object>();
            if (!DA.GetDataList(0, tableObjs) || tableObjs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect one or more index tables (indexTable output of Orca IR).");
                return;
            }
            var tables = new List<IndexTable>(tableObjs.Count);
            foreach (object o in tableObjs)
            {
                IndexTable t = GhConvert.Unwrap<IndexTable>(o);
                if (t == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "An input is not an index table (connect the indexTable output of Orca IR).");
                    // A single bad input aborts the whole export with no partial output.
                    return;
                }
                tables.Add(t);
            }

            string folder = null;
            DA.GetData(1, ref folder);
            string fileName = "indexTable";
            DA.GetData(2, ref fileName);
            bool save = false;
            DA.GetData(3, ref save);

            if (string.IsNullOrWhiteSpace(folder))
            {
                string docPath = OnPingDocument()?.FilePath;
                // An unsaved document has no file path, so output falls back to the temp folder.
                folder = !string.IsNullOrEmpty(docPath) ? Path.GetDirectoryName(docPath) : Path.GetTempPath();
            }
            fileName = string.IsNullOrWhiteSpace(fileName) ? "indexTable" : fileName.Trim();
            // A name like "a.txt" becomes "a.txt.csv". The extension is appended rather than
            // replaced.
            if (!fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) fileName += ".csv";

            string path = Path.Combine(folder, fileName);
            // The CSV is built even while Save is False, so the planned line count is real. An
            // exception raised here is outside the try block.
            List<string> lines = BuildCombinedCsv(tables);

            if (!save)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Save is False; nothing was written (set True to write).");
                DA.SetData(0, path);
                DA.SetData(1, $"Not saved / planned: {fileName} ({tables.Count} tables, {lines.Count} lines)");
                return;
            }

            try
            {
                Directory.CreateDirectory(folder);
                // The BOM lets Excel detect UTF-8. The file is overwritten whenever Save is True
                // at solve time, so a held True toggle rewrites it on every recompute.
                File.WriteAllLines(path, lines, new UTF8Encoding(true));  // UTF-8 with BOM (Excel-safe)
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Writing the CSV failed: " + ex.Message);
                return;
            }
            DA.SetData(0, path);
            DA.SetData(1, $"CSV written: {fileName} ({tables.Count} tables combined, {lines.Count} lines)");
        }

        /// <summary>Builds the combined CSV lines: per-table metadata comments, bands as columns, one T20/T30/C50 row per table, plus an average row for T20/T30.</summary>
        private static List<string> BuildCombinedCsv(List<IndexTable> tables)
        {
            // unified band axis = union of all tables' bands (rounded to 3 decimals for a stable key)
            var bandSet = new SortedSet<double>();
            foreach (IndexTable t in tables)
                foreach (double hz in t.BandHz) bandSet.Add(Math.Round(hz, 3));
            var bands = new List<double>(bandSet);

            var lines = new List<string>();
            // per-table metadata (each table's Serialize lines, prefixed with '#   ', numbered)
            for (int c = 0; c < tables.Count; c++)
            {
                string name = string.IsNullOrWhiteSpace(tables[c].Metadata.Name) ? $"Table{c + 1}" : tables[c].Metadata.Name;
                lines.Add($"# [{c + 1}] {name}");
                foreach (string ml in tables[c].Metadata.Serialize().Split('\n'))
                {
                    string m = ml.TrimEnd('\r');
                    // Empty metadata lines are dropped so that no bare "#" lines appear.
                    if (m.Length > 0) lines.Add("#   " + m);
                }
            }

            // band header
            var header = new StringBuilder();
            // The header starts with a comma, which leaves the first cell empty above the
            // row-label column.
            foreach (double hz in bands) header.Append(',').Append(FreqLabel(hz));
            lines.Add(header.ToString());

            // per-table listing (T20/T30) + average row, then a C50 group
            AppendMetricGroup(lines, tables, bands, "T20", "0.000", t => t.T20, includeAvg: true);
            lines.Add("");
            AppendMetricGroup(lines, tables, bands, "T30", "0.000", t => t.T30, includeAvg: true);
            lines.Add("");
            AppendMetricGroup(lines, tables, bands, "C50", "0.00", t => t.C50, includeAvg: false);

            // G / MTI / STI per table
            if (AnyFinite(tables, t => t.G)) { lines.Add(""); AppendMetricGroup(lines, tables, bands, "G", "0.00", t => t.G, includeAvg: true); }
            if (AnyFinite(tables, t => t.Mti)) { lines.Add(""); AppendMetricGroup(lines, tables, bands, "MTI", "0.000", t => t.Mti, includeAvg: false); }
            bool anySti = false;
            // STI is a single value per table, so it gets its own one-column rows rather than the
            // band grid.
            foreach (IndexTable t in tables) if (!double.IsNaN(t.Sti)) anySti = true;
            if (anySti)
            {
                lines.Add("");
                for (int c = 0; c < tables.Count; c++)
                    lines.Add($"STI[{c + 1}],{Fmt(tables[c].Sti, "0.000")}");
            }
            return lines;
        }

        /// <summary>Whether any table has a finite value in the metric.</summary>
        private static bool AnyFinite(List<IndexTable> tables, Func<IndexTable, double[]> pick)
        {
            foreach (IndexTable t in tables)
                foreach (double v in pick(t))
                    if (!double.IsNaN(v) && !double.IsInfinity(v)) return true;
            return false;
        }

        private static void AppendMetricGroup(
            List<string> lines, List<IndexTable> tables, List<double> bands,
            string metric, string fmt, Func<IndexTable, double[]> pick, bool includeAvg)
        {
            // per-table listing
            for (int c = 0; c < tables.Count; c++)
            {
                var row = new StringBuilder($"{metric}[{c + 1}]");
                foreach (double hz in bands)
                {
                    int k = BandIndex(tables[c], hz);
                    // A band that a table lacks is written as "NaN" rather than left blank, which
                    // keeps the column count fixed.
                    double v = k >= 0 ? pick(tables[c])[k] : double.NaN;
                    row.Append(',').Append(Fmt(v, fmt));
                }
                lines.Add(row.ToString());
            }

            // average row across tables — only finite values into the sum, NaN when empty
            if (includeAvg)
            {
                var avg = new StringBuilder(metric + "[avg]");
                foreach (double hz in bands)
                {
                    double sum = 0.0;
                    int n = 0;
                    foreach (IndexTable t in tables)
                    {
                        int k = BandIndex(t, hz);
                        double v = k >= 0 ? pick(t)[k] : double.NaN;
                        // Infinite values are skipped as well as NaN, so a single divergent table
                        // does not poison the average.
                        if (!double.IsNaN(v) && !double.IsInfinity(v)) { sum += v; n++; }
                    }
                    double av = n > 0 ? sum / n : double.NaN;
                    avg.Append(',').Append(Fmt(av, fmt));
                }
                lines.Add(avg.ToString());
            }
        }

        private static string FreqLabel(double hz)
            => hz.ToString("0", CultureInfo.InvariantCulture) + "Hz";

        /// <summary>Index of the first band of t.BandHz within 0.5 Hz of the target hz, or -1.</summary>
        private static int BandIndex(IndexTable t, double hz)
        {
            for (int k = 0; k < t.BandHz.Length; k++)
                if (Math.Abs(t.BandHz[k] - hz) <= 0.5) return k;
            return -1;
        }

        private static string Fmt(double v, string fmt)
            => double.IsNaN(v) || double.IsInfinity(v) ? "NaN" : v.ToString(fmt, CultureInfo.InvariantCulture);
    }
}
