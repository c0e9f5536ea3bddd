/*
 * Collects index tables from one list input, passes them on unchanged, and averages their T20 and
 * T30 per band for both the outputs and an in-component table. SolveInstance clears the two
 * display lists, unwraps every input, then takes the band list of the first table as the
 * reference. AverageAtBand finds each reference band in every table by frequency within 0.5 Hz, so
 * tables whose bands sit at different indices still line up by frequency. The attributes read
 * _bandLabels and _rows through lambdas, so the drawn table shows whatever the last solve left in
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;
using Orca.GH.UI;

namespace Orca.GH.Components
{
    /// <summary>
    /// Bundles the index tables output by Orca IR into one list and outputs them unchanged.
    /// It also builds a table of bands × reverberation time from the arithmetic mean within each
    /// band and shows it inside the component. The mean is unweighted over the input tables, and
    /// NaN and infinite entries are ignored.
    /// </summary>
    public class Orca_TotalizeIndicesComponent : GH_Component
    {
        /// <summary>
        /// Column headers for the display, rebuilt on each solve in the same order as the first
        /// table's bands.
        /// </summary>
        private readonly List<string> _bandLabels = new List<string>();
        private readonly List<BandTableRow> _rows = new List<BandTableRow>();

        public Orca_TotalizeIndicesComponent()
            : base(
                "Orca Totalize Indices",
                "OrcaTotalize",
                "Bundles multiple index tables (the indexTable output of Orca IR) into one list and, " +
                "when more than one is connected, displays the average reverberation time (T20 / T30) " +
                "per band as a table inside the component. The output is simply the list of the input tables.",
                "Orca",
                "06_Utility")
        {
        }

        public override Guid ComponentGuid =>
            new Guid("b3e7c1a5-8d42-4906-9f37-2c5a8e1d4b70");

        protected override Bitmap Icon => Icons.TotalizeIndices;

        public override void CreateAttributes()
        {
            m_attributes = new BandTableAttributes(
                this,
                () => _bandLabels,
                () => _rows,
                48f,
                "Average Reverberation Time [s]");
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("indexTable", "Table",
                "Index tables to bundle (indexTable output of Orca IR, multiple allowed).",
                GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("indexTable", "Tables", "The bundled list of the input index tables (unchanged).", GH_ParamAccess.list);
            pManager.AddNumberParameter("AvgT20", "AvgT20", "Average T20 [s] per band (over the input tables).", GH_ParamAccess.list);
            pManager.AddNumberParameter("AvgT30", "AvgT30", "Average T30 [s] per band (over the input tables).", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Clearing first means an early return on missing or wrong input leaves an empty
            // display instead of the previous solve's values.
            _bandLabels.Clear();
            _rows.Clear();

            var inputs = new List<object>();
            if (!DA.GetDataList(0, inputs) || inputs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect one or more index tables (indexTable output of Orca IR).");
                return;
            }

            var tables = new List<IndexTable>(inputs.Count);
            foreach (var input in inputs)
            {
                var table = GhConvert.Unwrap<IndexTable>(input);
                if (table == null)
                {
                    // One input that is not an index table stops the whole solve with no outputs
                    // set, rather than skipping just that entry.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "An input is not an index table (connect the indexTable output of Orca IR).");
                    return;
                }
                tables.Add(table);
            }

            // Bands present only in later tables are ignored; a reference band that a later table
            // lacks simply gets nothing from that table.
            double[] bandHz = tables[0].BandHz;
            int bands = bandHz.Length;
            var avgT20 = new double[bands];
            var avgT30 = new double[bands];
            for (int b = 0; b < bands; b++)
            {
                avgT20[b] = AverageAtBand(tables, bandHz[b], t => t.T20);
                avgT30[b] = AverageAtBand(tables, bandHz[b], t => t.T30);
            }

            // Table display (acoustic convention)
            foreach (double hz in bandHz)
                _bandLabels.Add(hz >= 1000.0 ? $"{hz / 1000.0:0.#}k" : $"{hz:0}");
            // Labels above come out as, for example, 125 -> "125" and 2000 -> "2k". Each row holds
            // the same array that is sent to its output.
            _rows.Add(new BandTableRow { Label = "T20", Values = avgT20, Format = "0.00" });
            _rows.Add(new BandTableRow { Label = "T30", Values = avgT30, Format = "0.00" });

            // Output 0 gets the unwrapped IndexTable objects, not the original input wrappers.
            DA.SetDataList(0, tables);
            DA.SetDataList(1, avgT20);
            DA.SetDataList(2, avgT30);
            DA.SetData(3, $"Bundled {tables.Count} index tables / {bands} bands. Averages ignore NaN entries.");
        }

        /// <summary>Arithmetic mean across the tables at the same band (NaN when there are no finite values).</summary>
        private static double AverageAtBand(List<IndexTable> tables, double hz, Func<IndexTable, double[]> pick)
        {
            double sum = 0;
            int count = 0;
            foreach (var table in tables)
            {
                var values = pick(table);
                // Walks this table's own bands; the first one within 0.5 Hz of hz is used and the
                // loop then ends.
                for (int i = 0; i < table.BandHz.Length; i++)
                {
                    // For example, 1000 and 1000.3 Hz match, while 1000 and 1001 Hz do not.
                    if (Math.Abs(table.BandHz[i] - hz) > 0.5) continue;
                    // The picked array must have an entry at every index of this table's BandHz.
                    double v = values[i];
                    // A non-finite value at the matching band ends the search for this table, so
                    // it adds to neither sum nor count.
                    if (double.IsNaN(v) || double.IsInfinity(v)) break; // NaN / infinite values are excluded in this component
                    sum += v;
                    count++;
                    break;
                }
            }
            // For example, T20 values 1.2, NaN and 1.5 at 500 Hz give sum 2.7 and count 2, so the
            // mean is 1.35. If no table has a finite value there, the result is NaN.
            return count > 0 ? sum / count : double.NaN;
        }
    }
}
