/*
 * Reads one file chosen by its extension. A .csv path is read as text lines and rebuilt into an
 * IndexTable on the third output; any other path is decoded with Signal.FromWav onto the first
 * output. A signal kind picked from the right-click menu is kept in a field. It is stamped onto
 * each signal read, shown as the component message and saved with the document.
 */
using System;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;
using Orca.Core.Signal;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    /// <summary>
    /// Reads a WAV file into an Orca signal (PCM 16/24/32-bit and IEEE
    /// float; multichannel is mixed down to mono by Signal.FromWav). The
    /// signal kind defaults to the dry source and can be changed through
    /// the component's right-click menu (saved with the document).
    /// </summary>
    public class Orca_SignalImportComponent : GH_Component
    {
        /// <summary>
        /// Selected kind; it survives saving and reopening through Write and Read. It stays
        /// DrySource for new components and for documents without a stored value.
        /// </summary>
        private SignalKind _kind = SignalKind.DrySource;

        public Orca_SignalImportComponent()
            : base("Orca Signal In", "OrcaSigIn",
                   "Reads a signal from a file. WAV by default (PCM 16/24/32-bit and IEEE float; multichannel is mixed down to mono). A .csv path (as Orca Signal Out writes it) is read back as an indexTable. Pick the signal kind via right-click (default: dry source). The name defaults to the file name.",
                   "Orca", "06_Utility")
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("d2b7f4a1-6c39-4e58-9a03-1f7b5c2e8d20"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.SignalImport; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "Path", "Path of the file to read (.wav = signal / .csv = indexTable).", GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "Name", "Signal name (defaults to the file name).",
                GH_ParamAccess.item);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Signal", "Signal", "The signal read (for .wav).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Signal info.", GH_ParamAccess.item);
            pManager.AddGenericParameter("indexTable", "Table", "The table read (for .csv; the indexTable of Orca IR as Orca Signal Out wrote it).", GH_ParamAccess.item);
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // Adds one checkable item per kind, with the current kind ticked. Picking one stores
            // it, updates the message and expires the solution, so the file is read again with the
            // new kind.
            foreach (SignalKind k in new[] { SignalKind.DrySource, SignalKind.Recording, SignalKind.Sweep,
                                             SignalKind.ImpulseResponse, SignalKind.Generic })
            {
                var kind = k;
                Menu_AppendItem(menu, "Kind: " + k, (s, e) =>
                {
                    _kind = kind;
                    Message = kind.ToString();
                    ExpireSolution(true);
                }, true, _kind == k);
            }
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The kind is stored as its integer value under the key "Kind", which Read looks for.
            writer.SetInt32("Kind", (int)_kind);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            int k = 0;
            // If the key is missing the current kind is kept. The message is set here so a
            // reopened document shows the kind before the first solve.
            if (reader.TryGetInt32("Kind", ref k)) _kind = (SignalKind)k;
            Message = _kind.ToString();
            return base.Read(reader);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Resetting the message on each solve replaces the "CSV" label left by an earlier CSV
            // read.
            Message = _kind.ToString();
            string path = null;
            if (!DA.GetData(0, ref path) || string.IsNullOrWhiteSpace(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect a file path.");
                return;
            }
            if (!File.Exists(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "File not found: " + path);
                return;
            }
            string name = null;
            DA.GetData(1, ref name);
            // The extension test ignores case. On this route the Name input is unused and the
            // Signal output stays empty.
            if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                string[] lines;
                try { lines = File.ReadAllLines(path); }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Reading the CSV failed: " + ex.Message);
                    return;
                }
                Message = "CSV";
                DA.SetData(2, IndexTable.FromCsvLines(lines));
                DA.SetData(1, Path.GetFileName(path) + "\nCSV: " + lines.Length + " lines (indexTable output)");
                return;
            }

            Signal sig;
            try { sig = Signal.FromWav(path); }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Reading failed: " + ex.Message);
                return;
            }
            // The menu kind overrides whatever kind FromWav set, on every solve. The name is
            // replaced only when a non-blank Name is given; otherwise it keeps the value FromWav
            // assigned.
            sig.Metadata.Kind = _kind;
            if (name != null && !string.IsNullOrWhiteSpace(name)) sig.Metadata.Name = name;
            DA.SetData(0, sig);
            DA.SetData(1, Path.GetFileName(path) + "\n" + sig.ToString());
        }
    }
}
