/*
 * Packages a source position, optional directivity and optional power level into an
 * Orca_SourceSpec for the solver, and draws a small sphere at the position as a viewport preview.
 * SolveInstance clears the preview first and rebuilds it only after a position is read. A solve
 * without a position therefore draws nothing, while a directivity error still leaves the sphere
 * visible. ClippingBox and DrawViewportMeshes both read the _previewMesh field written by
 * SolveInstance.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Orca.Core.Scenes;
using Rhino.Display;
using Rhino.Geometry;
using Directivity = Orca.Core.Scenes.Directivity;

namespace Orca.GH.Components
{
    /// <summary>
    /// Source settings component. Position, directivity and optional power are edited here.
    /// Outputs a Source for Solver; a small sphere is drawn at the position as preview only.
    /// </summary>
    public class Orca_SourceComponent : GH_Component
    {
        /// <summary>
        /// The radius is in metres and is divided by MetersPerUnit when the sphere is built; e.g.
        /// if MetersPerUnit returns 0.001, the radius becomes 150 model units.
        /// </summary>
        private const double PreviewRadiusM = 0.15;

        /// <summary>
        /// Shared by all instances. The second argument is the material transparency.
        /// </summary>
        private static readonly DisplayMaterial PreviewMat = new DisplayMaterial(Color.FromArgb(205, 60, 50), 0.4);
        private Mesh _previewMesh;

        public Orca_SourceComponent()
            : base("Orca Source", "OrcaSource",
                   "Defines a source object (position, source directivity, power). Connect the Source output to the Source input of Orca Solver. " +
                   "The directivity is carried through the trace and applied to the impulse response at receiver detection " +
                   "(initial pressure g0^2 and sign).",
                   "Orca", "01_Object")
        {
        }

        public override Guid ComponentGuid => new Guid("b8e4c2a1-6d39-4f57-9a02-3e7c1b5d4a90");

        protected override System.Drawing.Bitmap Icon => Icons.Source;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Position", "Pos", "Source position.", GH_ParamAccess.item);
            int dir = pManager.AddGenericParameter("Directivity", "Dir", "Source directivity (output of Orca Directivity; omnidirectional when omitted).", GH_ParamAccess.item);
            pManager[dir].Optional = true;                       // 指向性はオプション（省略時は無指向）
            int power = pManager.AddNumberParameter("Power", "Power", "Source power level Lw [dB] (SPL reference; solver default 0 dB when omitted).", GH_ParamAccess.item);
            pManager[power].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Source", "SRC", "Source object (to the Source input of Orca Solver).", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Cleared first so an early return does not leave a sphere from an earlier position.
            _previewMesh = null;

            Point3d pos = Point3d.Unset;
            if (!DA.GetData(0, ref pos))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect the source position (Position).");
                return;
            }

            // 図形描画用の単純な球メッシュ（ソルバーへは出力しない）
            _previewMesh = Rhino.Geometry.Mesh.CreateFromSphere(
                new Rhino.Geometry.Sphere(pos, PreviewRadiusM / GhConvert.MetersPerUnit()), 24, 16);

            object dirObj = null;
            DA.GetData(1, ref dirObj);
            Directivity directivity = GhConvert.Unwrap<Directivity>(dirObj);
            // A connected value that is not a Directivity is an error, while an empty input leaves
            // directivity null, which means omnidirectional.
            if (dirObj != null && directivity == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect the output of Orca Directivity to Directivity.");
                return;
            }

            double powerDb = 0.0;
            // hasPower tells an absent input apart from an explicit 0 dB. A null PowerDb lets the
            // solver apply its own default.
            bool hasPower = DA.GetData(2, ref powerDb);

            DA.SetData(0, new Orca_SourceSpec
            {
                Position = pos,
                Directivity = directivity,
                PowerDb = hasPower ? powerDb : (double?)null
            });
        }

        public override bool IsPreviewCapable => true;

        public override BoundingBox ClippingBox
        {
            // Falls back to the base box when there is no preview, so an unset source does not
            // enlarge the viewport bounds.
            get { return _previewMesh != null ? _previewMesh.GetBoundingBox(false) : base.ClippingBox; }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // Hidden or locked components draw nothing, even when a preview mesh exists.
            if (Hidden || Locked || _previewMesh == null) return;
            args.Display.DrawMeshShaded(_previewMesh, PreviewMat);
        }
    }
}
