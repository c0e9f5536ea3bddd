/*
 * Turns a list of impulse-response inputs into one HTML report and writes it to disk only on
 * request. Each input is unwrapped as an ImpulseResponse or, failing that, a Signal. It is packed
 * with its name, samples, sample rate and metadata into a ReportIr. The list then goes to
 * HtmlReport.Build together with the current local time. Folder and file name are resolved before
 * the Save check, so the Path output carries the same path whether or not anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;
using Orca.Core.Signal;

namespace Orca.GH.Components
{
    /// <summary>
    /// Writes a self-contained HTML acoustic report from one or more
    /// impulse responses (built by HtmlReport). No scripts and no external
    /// resources are referenced, so the single file can be mailed or
    /// archived anywhere. Files are written only while Save is True.
    /// </summary>
    public class Orca_ReportComponent : GH_Component
    {
        public Orca_ReportComponent()
            : base("Orca Report", "OrcaReport",
                   "Writes a self-contained HTML report from impulse responses (IR_all of Orca IR). Everything is derived from the IR: T20/T30/C50 are computed from the band-filtered IR inside the report; Solver-predicted Sabine/Eyring, G/MTI/STI, source/receiver positions, the room material table (Rhino-layer names, effective surface areas) and the absorption-area table (audiences listed as seat/person counts) come from the embedded metadata. Charts: one broadband waveform (0-1000 ms, resampled to 8 kHz) and six octave-band Schroeder EDCs with T20/T30 fits. No external files or scripts are referenced, so the single .html file can be mailed or archived. Files are written only while Save is True (button recommended).",
                   "Orca", "06_Utility")
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("a2d5f8c1-4b73-49e6-8d10-5c9e3a7b2f64"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.Report; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("IR", "IR",
                "Broadband impulse responses (IR_all of Orca IR, multiple allowed). Metrics, " +
                "positions and room tables are all derived from the IR and its embedded metadata.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Folder", "Folder",
                "Output folder (defaults to the GH document folder, else the temp folder).",
                GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddTextParameter("FileName", "File",
                "HTML file name (extension optional; default orca_report).", GH_ParamAccess.item,
                "orca_report");
            pManager.AddBooleanParameter("Save", "Save",
                "Writes only while True (connect a Button and click to save on demand).",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "Path", "Path of the written HTML (planned path while unsaved).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Write info.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs on every solve: the report string is built each time, even while Save is False, and
        /// only the file write depends on Save.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputs = new List<object>();
            if (!DA.GetDataList(0, inputs) || inputs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect one or more impulse responses (IR_all of Orca IR).");
                return;
            }
            var reportInputs = new List<ReportIr>();
            // Each input is tried as an ImpulseResponse first, then as a Signal. The first input
            // that is neither stops the solve with a warning, so no partial report is built.
            foreach (object io in inputs)
            {
                var ir = GhConvert.Unwrap<ImpulseResponse>(io);
                // A missing name falls back to a counter based on how many inputs were already
                // accepted. Because any rejected input returns, this equals the input's position:
                // an unnamed third input becomes "IR 3".
                if (ir != null) { reportInputs.Add(new ReportIr(ir.Metadata?.Name
                    ?? "IR " + (reportInputs.Count + 1), ir.Samples, ir.SampleRate, ir.Metadata)); continue; }
                var sig = GhConvert.Unwrap<Signal>(io);
                if (sig != null) { reportInputs.Add(new ReportIr(sig.Metadata?.Name
                    ?? "IR " + (reportInputs.Count + 1), sig.Samples, sig.SampleRate, sig.Metadata)); continue; }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "An IR input is neither an impulse response nor a signal.");
                return;
            }
            string folder = null, file = "orca_report";
            bool save = false;
            DA.GetData(1, ref folder);
            DA.GetData(2, ref file);
            DA.GetData(3, ref save);
            // A blank folder resolves to the directory of the saved Grasshopper document, or to
            // the system temp folder while the document has no file path.
            if (string.IsNullOrWhiteSpace(folder))
            {
                string docPath = OnPingDocument()?.FilePath;
                folder = !string.IsNullOrEmpty(docPath) ? Path.GetDirectoryName(docPath) : Path.GetTempPath();
            }
            // A blank name falls back to orca_report. The extension check ignores case, so
            // "Room.HTML" stays as it is, "Room" becomes "Room.html" and "Room.htm" becomes
            // "Room.htm.html".
            file = string.IsNullOrWhiteSpace(file) ? "orca_report" : file.Trim();
            if (!file.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) file += ".html";
            string path = Path.Combine(folder, file);
            string html = HtmlReport.Build(reportInputs, DateTime.Now);
            // With Save False the planned path and a summary are still output, so the target can
            // be checked before anything is written.
            if (!save)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Save is False; nothing was written (set True to write).");
                DA.SetData(0, path);
                DA.SetData(1, "Not saved / planned: " + file + " (" + reportInputs.Count + " IRs)");
                return;
            }
            try
            {
                // Creating the folder first lets a new output folder be used directly, and
                // CreateDirectory does nothing when the folder exists. The UTF8Encoding(true)
                // argument writes a byte-order mark ahead of the text.
                Directory.CreateDirectory(folder);
                File.WriteAllText(path, html, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                // On failure both outputs stay empty, and only the warning explains why.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Writing the HTML failed: " + ex.Message);
                return;
            }
            DA.SetData(0, path);
            DA.SetData(1, "HTML report written: " + file + " (" + reportInputs.Count + " IRs)");
        }
    }
}
