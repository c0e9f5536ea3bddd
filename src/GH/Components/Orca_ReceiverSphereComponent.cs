#nullable disable
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Orca.Core.Scenes;
using Rhino.Display;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    /// <summary>
    /// Defines a receiver sphere object (center, radius, receiver directivity). Connected
    /// to the Receiver input of Orca IR.
    /// </summary>
    public class Orca_ReceiverSphereComponent : GH_Component
    {
        // GH-side fallback for the automatic radius (settings-free use): applied here when Orca
        // Settings gives no ReceiverRadius; the detection side still resolves r_min (the receiver
        // radius of Orca Solver).
        private const double FallbackRadiusM = 0.3;

        /// <summary>
        /// Both the directivity count check and the allowed per-band list length depend on this
        /// value.
        /// </summary>
        private const int BandCount = 6;     // 6 octave bands, 125 Hz .. 4 kHz

        // last applied automatic value; detection treats "still at this value, not
        // connected" as automatic (same mechanism as the material absorption default)
        private double _autoRadiusM;
        private bool _pendingAutoWrite;
        private double _pendingRadiusM;
        private readonly List<Mesh> _previewMeshes = new List<Mesh>();

        public Orca_ReceiverSphereComponent()
            : base("Orca Receiver", "OrcaRec",
                   "Defines a receiver sphere object (center, radius [m], receiver directivity). " +
                   "Connect the Receiver output to the Receiver input of Orca IR. " +
                   "Radius 0 or less = automatic (r_min, i.e. the receiver radius of Orca Solver, or the " +
                   "Orca Settings default; resolved on the detection side).",
                   "Orca", "01_Object")
        { }

        public override Guid ComponentGuid => new Guid("c9f5d3b2-7e48-41a6-8b13-4f2d6c7e5a91");
        protected override System.Drawing.Bitmap Icon => Icons.ReceiverSphere;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Center", "Pos",
                "Center of the receiver sphere.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Radius", "Radius",
                "Receiver sphere radius [m] (in meters). 0 or less = automatic: the field is then filled with the applied value (the Orca Settings default receiver radius, else 0.3 m) and the detection side still resolves r_min (the receiver radius of Orca Solver). Type a positive value to pin a fixed radius.",
                GH_ParamAccess.item, 0.0);
            int dirIndex = pManager.AddGenericParameter("Directivity", "Dir",
                "Receiver directivity (output of Orca Directivity). Give 1 for all bands, or 6 (one per octave band 125-4k Hz); omitted = omnidirectional.",
                GH_ParamAccess.list);
            pManager[dirIndex].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Receiver", "RCV",
                "Receiver sphere object (to the Receiver input of Orca IR).",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Clearing here runs before each solve, so preview meshes do not pile up across solves.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            _previewMeshes.Clear();
            _pendingAutoWrite = false;
            base.BeforeSolveInstance();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d center = Point3d.Unset;
            if (!DA.GetData(0, ref center))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect the receiver sphere center (Center).");
                return;
            }

            double radius = 0.0;
            DA.GetData(1, ref radius);

            // Automatic = 0 (or less), or still at the last applied default (settings-free)
            bool automatic = IsAutoRadius(radius);
            // Uses the settings component's radius when one is found in the document, else 0.3 m.
            double defaultM = Orca_SettingsComponent.FindIn(OnPingDocument())?.ReceiverRadiusM ?? FallbackRadiusM;
            double radiusForSolve = automatic ? defaultM : radius;
            // Writing the default back into the input is held until AfterSolveInstance, since the
            // persistent data is not changed mid-solve.
            if (automatic) { _pendingAutoWrite = true; _pendingRadiusM = radiusForSolve; }

            // Preview the sphere at the radius used for the solve
            Mesh mesh = Mesh.CreateFromSphere(
                new Sphere(center, radiusForSolve / GhConvert.MetersPerUnit()), 24, 16);
            if (mesh != null) _previewMeshes.Add(mesh);

            // ---- Receiver directivity (same semantics as on the source object) ----
            var dirInputs = new List<object>();
            DA.GetDataList(2, dirInputs);
            Directivity[] dirs = null;
            if (dirInputs.Count > 0)
            {
                // Any count other than 1 or 6 is rejected before conversion, so 2 to 5 or 7 or
                // more inputs are errors.
                if (dirInputs.Count != 1 && dirInputs.Count != BandCount)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Directivity must be 1 (shared across bands) or {BandCount} (one per octave band); got {dirInputs.Count}.");
                    return;
                }
                dirs = new Directivity[dirInputs.Count];
                for (int k = 0; k < dirInputs.Count; k++)
                {
                    Directivity d = GhConvert.Unwrap<Directivity>(dirInputs[k]);
                    // A single item that cannot be unwrapped fails the whole solve, with no
                    // partial list.
                    if (d == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            "Each Directivity input must be the output of Orca Directivity.");
                        return;
                    }
                    dirs[k] = d;
                }
            }

            // Output carries the original radius semantics: 0/<=0 = automatic (resolved
            // on the detection side), and the applied default is just a visible fill
            DA.SetData(0, new Orca_ReceiverSpec
            {
                Center = center,
                RadiusMeters = automatic ? 0.0 : radius,
                Directivities = dirs,
            });
        }

        protected override void AfterSolveInstance()
        {
            if (_pendingAutoWrite)
                _autoRadiusM = SetNumberDefault(1, _pendingRadiusM);
            base.AfterSolveInstance();
        }

        private bool IsAutoRadius(double value)
        {
            if (value <= 0.0) return true;
            // A typed value equal to the last filled default still counts as automatic, but only
            // while nothing is wired into the input.
            return _autoRadiusM > 0.0
                && Params.Input[1].SourceCount == 0       // an actual number stays a real connection
                && value == _autoRadiusM;                 // still at the applied default
        }

        /// <summary>Sets a fillable, unconnected Number input's persistent data to the
        /// applied value.</summary>
        private double SetNumberDefault(int index, double value)
        {
            if (!(Params.Input[index] is Param_Number np) || np.SourceCount > 0) return 0.0;
            GH_Number current = np.PersistentData.FirstItem(false);
            // Writes only when the value differs, so an unchanged default does not rewrite the
            // input's persistent data.
            if (current == null || current.Value != value)
            {
                np.PersistentData.Clear();
                np.PersistentData.Append(new GH_Number(value));
            }
            return value;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetDouble("AutoRadiusM", _autoRadiusM);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            _autoRadiusM = 0.0;
            reader.TryGetDouble("AutoRadiusM", ref _autoRadiusM);
            return base.Read(reader);
        }

        // --- Viewport preview (lit, translucent so facing surfaces stay visible) ---

        public override bool IsPreviewCapable => true;

        public override BoundingBox ClippingBox
        {
            get
            {
                var bbox = BoundingBox.Empty;
                foreach (Mesh mesh in _previewMeshes) bbox.Union(mesh.GetBoundingBox(false));
                // Falls back to the base box when there is no mesh, because an empty union is not
                // valid.
                return bbox.IsValid ? bbox : base.ClippingBox;
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (Hidden || Locked) return;
            foreach (Mesh mesh in _previewMeshes)
                args.Display.DrawMeshShaded(mesh, PreviewMat);
        }

        private static readonly DisplayMaterial PreviewMat =
            new DisplayMaterial(System.Drawing.Color.FromArgb(60, 100, 205), 0.4);
    }
}
