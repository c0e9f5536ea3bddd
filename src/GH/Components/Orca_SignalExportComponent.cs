/*
 * Writes a list of Grasshopper inputs either as one CSV file or as one WAV file per signal, and
 * touches the disk only while Save is True. SolveInstance first picks the route. If every input is
 * text or an IndexTable, their lines go to SaveCsv. Otherwise each input is converted to a mono or
 * stereo signal, optionally normalized, named from the template and made unique within the batch.
 * Both routes output planned paths even when nothing is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;
using Orca.Core.Signal;

namespace Orca.GH.Components
{
    /// <summary>
    /// Writes signals and text lists to files: signals go to WAV
    /// (16-bit PCM + metadata), an indexTable or text lines to CSV.
    /// The file name is resolved from a template by substituting the
    /// metadata tokens. Files are written only while Save is True
    /// (intended use: connect a Button and click it on demand);
    /// write timing never depends on input changes implicitly.
    /// </summary>
    public class Orca_SignalExportComponent : GH_Component
    {
        /// <summary>
        /// Default file-name template; because it contains '#' tokens, SaveCsv never uses it and
        /// falls back to indexTable for CSV output.
        /// </summary>
        private static readonly string DefaultTemplate = "#KIND_#NAME_RecAt#RECPOS";

        public Orca_SignalExportComponent()
            : base("Orca Signal Out", "OrcaSigOut",
                   "Writes signals or tables to files. Mono/stereo Signal / IR / Stereo IR go to WAV (16-bit PCM with embedded metadata, multiple allowed); the indexTable of Orca IR (or a list of text lines) goes to CSV. The file name is a template whose metadata tokens are replaced dynamically: #NAME #KIND #SRCPOS #RECPOS #ORIENT #RADIUS #FS #DUR and #<property> (e.g. #RayCount). Files are written only while Save is True (button recommended).",
                   "Orca", "06_Utility")
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("e6c1a8b3-2d47-4f90-8b15-3a9d7f2c4e21"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.SignalExport; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Signal", "Signal",
                "Content to write (multiple allowed). Mono/stereo Signal / IR / Stereo IR / WAV path go to WAV; an indexTable (or a list of text lines) goes to CSV.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Folder", "Folder",
                "Output folder (defaults to the GH document folder, else the temp folder).",
                GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddTextParameter("FileName", "File", "File-name template (extension optional). Tokens: #NAME #KIND #SRCPOS #RECPOS #ORIENT #RADIUS #FS #DUR / #<property>. For CSV only a token-free name is used (default indexTable).",
                GH_ParamAccess.item, DefaultTemplate);
            pManager.AddBooleanParameter("Normalize", "Norm",
                "Normalize to peak 0.95 before writing (WAV only).",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Save", "Save",
                "Writes only while True (connect a Button and click to save on demand).",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "Path", "Paths of the written files (planned paths while unsaved).", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Write info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputs = new List<object>();
            if (!DA.GetDataList(0, inputs) || inputs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect content to write (Signal / indexTable).");
                return;
            }
            string folder = null;
            DA.GetData(1, ref folder);
            string template = DefaultTemplate;
            DA.GetData(2, ref template);
            bool normalize = false, save = false;
            DA.GetData(3, ref normalize);
            DA.GetData(4, ref save);

            if (string.IsNullOrWhiteSpace(folder))
            {
                string docPath = OnPingDocument()?.FilePath;
                folder = !string.IsNullOrEmpty(docPath) ? Path.GetDirectoryName(docPath) : Path.GetTempPath();
            }

            // Content counts as a table only if every input is text or an index table (written as
            // its CSV lines); the first other item sends the whole list down the WAV path.
            var lines = new List<string>(inputs.Count);
            // Several IndexTables are joined in input order into a single CSV, and tables may be
            // mixed with plain strings.
            bool allText = true;
            foreach (object io in inputs)
            {
                if (GhConvert.Unwrap<IndexTable>(io) is IndexTable table) { lines.AddRange(table.ToCsvLines()); continue; }
                string text = AsString(io);
                // A non-text item ends the scan at once; the lines already collected are dropped,
                // because the WAV route starts again from the raw inputs.
                if (text == null) { allText = false; break; }
                lines.Add(text);
            }
            // A single text input naming an existing .wav file is moved to the WAV route instead
            // of being written as a one-line CSV. The check needs exactly one gathered line, so
            // two WAV paths given as text still go to CSV.
            if (allText && lines.Count == 1 && File.Exists(lines[0]) &&
                lines[0].EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                allText = false;
            if (allText)
            {
                SaveCsv(DA, lines, folder, template, save);
                return;
            }

            // Each entry pairs a converted signal with its file name inside the folder. The set
            // holds the names already taken in this batch and compares them without regard to
            // case.
            var items = new List<(object item, string leaf)>(inputs.Count);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object io in inputs)
            {
                string problem;
                object sig = GhConvert.ToAudioSignal(io, out problem);
                if (sig == null)
                {
                    // Any input that cannot be converted aborts the whole batch before a file is
                    // written, and the converter's message becomes the warning.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, problem);
                    return;
                }
                if (normalize)
                    sig = sig is StereoSignal ss ? (object)ss.Normalized(0.95f) : ((Signal)sig).Normalized(0.95f);

                string leaf = sig is StereoSignal s2
                    ? SignalFileName.Resolve(template, s2)
                    : SignalFileName.Resolve(template, (Signal)sig);
                // The .wav extension is appended before deduplication, so the stem below comes
                // from the final name.
                if (!leaf.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) leaf += ".wav";
                string stem = Path.GetFileNameWithoutExtension(leaf);
                int n = 2;
                while (!used.Add(leaf)) leaf = stem + "_" + (n++) + ".wav";
                items.Add((sig, leaf));
            }

            var planned = new List<string>(items.Count);
            foreach (var it in items) planned.Add(Path.Combine(folder, it.leaf));

            // With Save False the planned paths and names are output, and nothing is created on
            // disk, not even the folder.
            if (!save)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Save is False; nothing was written (set True to write).");
                DA.SetDataList(0, planned);
                DA.SetData(1, "Not saved / " + items.Count + " planned files:\n  " +
                              string.Join("\n  ", items.ConvertAll(it => it.leaf)));
                return;
            }

            try
            {
                Directory.CreateDirectory(folder);
                // Files are written in input order. If one write throws, the files written before
                // it stay on disk while both outputs stay empty.
                foreach (var it in items)
                {
                    string path = Path.Combine(folder, it.leaf);
                    if (it.item is StereoSignal ss) ss.WriteWav(path);
                    else ((Signal)it.item).WriteWav(path);
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Writing failed: " + ex.Message);
                return;
            }
            DA.SetDataList(0, planned);
            DA.SetData(1, "Written: " + items.Count + " files" + (normalize ? " (normalized to 0.95)" : "") +
                          "\n  " + string.Join("\n  ", items.ConvertAll(it => it.leaf)));
        }

        /// <summary>
        /// Writes the collected lines as one UTF-8 CSV with a byte-order mark. The template is the
        /// file name only when it is non-blank and has no '#': "rooms" gives "rooms.csv", while
        /// "#NAME" or the default template gives "indexTable.csv". While Save is False it only
        /// outputs the planned path.
        /// </summary>
        private void SaveCsv(IGH_DataAccess DA, List<string> lines, string folder, string template, bool save)
        {
            string file = !string.IsNullOrWhiteSpace(template) && template.IndexOf('#') < 0
                ? template.Trim() : "indexTable";
            if (!file.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) file += ".csv";
            string path = Path.Combine(folder, file);
            if (!save)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Save is False; nothing was written (set True to write).");
                DA.SetDataList(0, new[] { path });
                DA.SetData(1, "Not saved / planned: " + file + " (CSV, " + lines.Count + " lines)");
                return;
            }
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Writing the CSV failed: " + ex.Message);
                return;
            }
            DA.SetDataList(0, new[] { path });
            DA.SetData(1, "CSV written: " + file + " (" + lines.Count + " lines)");
        }

        /// <summary>
        /// Returns the text of a plain string or of a Grasshopper string wrapper, and null for
        /// anything else. Numbers, points and signals therefore count as non-text and send the
        /// inputs to the WAV route.
        /// </summary>
        private static string AsString(object o)
        {
            if (o is string s) return s;
            if (o is Grasshopper.Kernel.Types.GH_String gs) return gs.Value;
            return null;
        }
    }
}
