/*
 * Collects the Brep, Mesh, Surface and Extrusion objects on a chosen Rhino layer and all of its
 * sublayers into one Grasshopper geometry list. The layer is picked from a right-click menu built
 * from the live layer table. The pick is held as a full path string, saved by Write and restored
 * by Read, and shown as the component message. Each solve reads Load; only while it is True does
 * Reload rescan the document and replace the cached list. SolveInstance outputs that cache
 * whenever it is non-empty. SelectLayer empties the cache and expires the solution, so a new pick
 * never outputs the old layer's geometry.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    public class Orca_LayerGeometryComponent : GH_Component
    {
        /// <summary>
        /// Full layer path as given by Layer.FullPath, for example "Parent::Child"; an empty string
        /// means no layer is picked. It is always compared ordinally.
        /// </summary>
        private string _selectedLayerPath = "";
        /// <summary>
        /// Result of the last Reload. It is output on every solve while non-empty, including after
        /// Load goes back to False.
        /// </summary>
        private List<IGH_GeometricGoo> _cached = new List<IGH_GeometricGoo>();
        /// <summary>
        /// Message shown while the cache holds geometry: the layer path on one line and the object
        /// count on the next.
        /// </summary>
        private string _cachedInfo = "";

        public Orca_LayerGeometryComponent()
            : base("Orca Layer Geometry", "OrcaLayerGeo",
                "Collects all Brep / Mesh / Surface / Extrusion geometry on a Rhino layer (including every sublayer) into one list for the Geometry input of Orca Room. Right-click to pick the layer; the list is rebuilt live from the document, so newly created layers appear. " +
                "Hidden layers are included. Geometry is loaded only while Load is True (use a Toggle or a Button). The selected layer name is shown under the component.",
                "Orca", "01_Object")
        {
            // Hidden = true starts the component with its viewport preview switched off.
            Hidden = true;
        }

        public override Guid ComponentGuid => new Guid("d8f1a3c6-72b4-4e59-a0d7-1c6b9e3f2a48");
        protected override System.Drawing.Bitmap Icon => Icons.LayerGeometry;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Load", "Load",
                "Set True to read the selected layer's geometry from the Rhino document (a Toggle for always-on, or a Button to load on demand). While False the output is empty.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "Geo",
                "Referenced geometry on the selected layer and its sublayers (to the Geometry input of Orca Room).",
                GH_ParamAccess.list);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);

            // "(no layer)" clears the pick.
            Menu_AppendItem(menu, "(no layer)", (s, e) => SelectLayer(""),
                enabled: true, isChecked: string.IsNullOrEmpty(_selectedLayerPath));
            Menu_AppendSeparator(menu);

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Without an active document there is no layer table, so only a disabled notice is
            // added.
            if (doc == null) { Menu_AppendItem(menu, "No active Rhino document", null, false); return; }

            // Snapshot the document tree (panel-style: indented subtree).
            List<Layer> layers = new List<Layer>();
            // Gives LayerDepth a direct lookup from parent id to layer, so walking up the tree
            // does not rescan the layer list.
            var layersById = new Dictionary<Guid, Layer>();
            foreach (var layer in doc.Layers)
            {
                // Deleted layers are skipped, so they neither appear in the menu nor count as
                // parents in LayerDepth.
                if (layer == null || layer.IsDeleted) continue;
                layers.Add(layer);
                layersById[layer.Id] = layer;
            }
            if (layers.Count == 0)
            { Menu_AppendItem(menu, "No layers in the document", null, false); return; }
            // Sorting gives a stable menu order that does not depend on enumeration order.
            layers.Sort(PanelOrder);

            foreach (var layer in layers)
            {
                int depth = LayerDepth(layer);
                // Four spaces per nesting level; for example, a layer two levels below a root gets
                // eight leading spaces.
                string label = new string(' ', depth * 4) + layer.Name;
                // Copied into a loop-local variable so each menu lambda captures its own layer
                // path.
                string path = layer.FullPath;
                Menu_AppendItem(menu, label, (s, e) => SelectLayer(path), enabled: true,
                    isChecked: string.Equals(_selectedLayerPath, path, StringComparison.Ordinal));
            }

            // Nesting depth via the parent pointer (cycle-safe).
            int LayerDepth(Layer layer)
            {
                int depth = 0;
                Guid parentId = layer.ParentLayerId;
                var seen = new HashSet<Guid>();
                // The seen set ends the walk if a parent chain loops back on itself. A parent
                // missing from layersById, such as a deleted one, also ends the walk, so depth
                // counts only live ancestors.
                while (parentId != Guid.Empty && seen.Add(parentId) && layersById.TryGetValue(parentId, out Layer parent))
                {
                    depth++;
                    parentId = parent.ParentLayerId;
                }
                return depth;
            }
        }

        /// <summary>
        /// Comparison for List.Sort. It orders by SortIndex and falls back to the table Index when
        /// two layers share a SortIndex.
        /// </summary>
        private static int PanelOrder(Layer a, Layer b)
        {
            int c = a.SortIndex.CompareTo(b.SortIndex);
            return c != 0 ? c : a.Index.CompareTo(b.Index);
        }

        private void SelectLayer(string fullPath)
        {
            // Picking the already selected layer records no undo step and triggers no recompute.
            if (string.Equals(_selectedLayerPath, fullPath, StringComparison.Ordinal)) return;
            // The undo event is recorded before the path changes, so undo can restore the previous
            // pick.
            RecordUndoEvent("Orca Layer Geometry: select layer");
            _selectedLayerPath = fullPath ?? "";
            _cached = new List<IGH_GeometricGoo>();
            _cachedInfo = "";          // a stale count must not show under the new layer name
            UpdateMessage();
            // Recomputes right away. With Load False the cache was just emptied, so the output
            // becomes empty.
            ExpireSolution(true);
        }

        private void UpdateMessage()
        {
            // The "::" separators are shown as "_"; for example, "Walls::Inner" displays as
            // "Walls_Inner".
            Message = string.IsNullOrEmpty(_selectedLayerPath) ? null : _selectedLayerPath.Replace("::", "_");
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("SelectedLayerPath", _selectedLayerPath);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Reset first so that a file without the key loads with no layer picked rather than
            // keeping the current value.
            _selectedLayerPath = "";
            reader.TryGetString("SelectedLayerPath", ref _selectedLayerPath);
            UpdateMessage();
            return base.Read(reader);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            UpdateMessage();
            bool load = false;
            DA.GetData(0, ref load);

            if (load) Reload();

            // A non-empty cache takes priority over the plain path message. It is output even when
            // Load is False, because only Reload replaces it.
            if (_cached.Count > 0)
            {
                Message = _cachedInfo;
                DA.SetDataList(0, _cached);
                return;
            }

            Message = string.IsNullOrEmpty(_selectedLayerPath) ? null : _selectedLayerPath.Replace("::", "_");
            if (!load) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                "Set Load to True (a Button works) to read the selected layer's geometry.");
        }

        private void Reload()
        {
            if (string.IsNullOrEmpty(_selectedLayerPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Right-click the component and pick a layer.");
                return;
            }
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document."); return; }

            // Layers are resolved LIVE at solve time: the layer + its sublayers, as they
            // exist now; anything created later is picked up on the next solve.
            var layersWanted = new HashSet<int>();
            foreach (var layer in doc.Layers)
            {
                if (layer == null || layer.IsDeleted) continue;
                string full = layer.FullPath;
                // The "::" suffix on the prefix test keeps "Room" from matching a sibling named
                // "Room2" while still matching "Room::Floor".
                if (full == _selectedLayerPath
                    || full.StartsWith(_selectedLayerPath + "::", StringComparison.Ordinal))
                    layersWanted.Add(layer.Index);
            }
            if (layersWanted.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Layer '{_selectedLayerPath.Replace("::", "_")}' no longer exists. Right-click and pick a layer.");
                // The cache is cleared, so the gone layer's geometry is not output any more.
                _cached = new List<IGH_GeometricGoo>();
                return;
            }

            // All visible, hidden and locked objects, not reference - so a stored hide/lock
            // state does not silently shrink the source list.
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true, LockedObjects = true, HiddenObjects = true, ActiveObjects = true,
                ReferenceObjects = false, IdefObjects = false, DeletedObjects = false,
                IncludeLights = false, IncludeGrips = false, IncludePhantoms = false,
            };

            var list = new List<IGH_GeometricGoo>();
            int skipped = 0;
            foreach (var o in doc.Objects.GetObjectList(settings))
            {
                // Layer membership is checked by table index, which was collected above for the
                // picked layer and every sublayer.
                if (o == null || o.IsDeleted || !layersWanted.Contains(o.Attributes.LayerIndex)) continue;

                GeometryBase g = o.Geometry;
                if (!(g is Brep || g is Mesh || g is Surface || g is Extrusion)) { skipped++; continue; }

                // Geometry that cannot be converted is counted as skipped instead of silently dropped
                IGH_GeometricGoo goo = Grasshopper.Kernel.GH_Convert.ToGeometricGoo(g);
                if (goo == null) { skipped++; continue; }

                // Stable source reference (document object GUID)
                goo.ReferenceID = o.Id;
                list.Add(goo);
            }
            // The whole list is replaced, so objects removed from the layer since the last load
            // drop out of the output.
            _cached = list;
            // For example, 12 objects found under "A::B" give the message "A_B" followed by "12
            // object(s)" on a second line.
            _cachedInfo = $"{_selectedLayerPath.Replace("::", "_")}\n{list.Count} object(s)";

            // An empty result leaves the cache empty, so SolveInstance falls back to showing only
            // the layer path.
            if (list.Count == 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "No Brep / Mesh / Surface / Extrusion geometry found on the selected layer or its sublayers.");
            if (skipped > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"{skipped} object(s) on the layer were skipped (not Brep/Mesh/Surface/Extrusion).");
        }
    }
}
