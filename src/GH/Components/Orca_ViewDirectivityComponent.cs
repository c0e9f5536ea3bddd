using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Solver;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    /// <summary>
    /// Shows the directivity of a source / receiver at its position as a spherical surface.
    /// Directivities are extracted from an Orca Receiver / Orca Source, a receiver response or a raw
    /// Directivity (drawn at the origin). Each receiver / source is drawn as a small 3D lobe at its position.
    /// The lobe is a procedurally generated spherical mesh: the spherical topology is fixed once, and each
    /// vertex radius follows the pressure gain, vertex-colored by the chosen type.
    /// </summary>
    public class Orca_ViewDirectivityComponent : GH_Component
    {
        // ---- procedural sphere mesh ----
        private const int NLat = 46;                // polar divisions 0..pi
        private const int NLon = 80;                // azimuth divisions 0..2pi
        private const double LevelRangeDb = 40.0;   // level mode: ref(max) -40 dB .. 0 dB mapped to 0..1
        private const int LobeAlpha = 60;           // mesh transparency (60/255)

        private readonly List<Mesh> _lobes = new();

        public Orca_ViewDirectivityComponent()
            : base("Orca View Directivity", "OrcaViewDir",
                "Displays directivities in 3D at the source / receiver positions. Connect one or more " +
                "receiver/source objects (Orca Receiver / Orca Source) or Directivity, and every contained directivity " +
                "(receiver and source) is extracted and drawn at its position as a spherical mesh (polar grid of about " +
                "3600 points, vertices scaled by the directivity radius, edges shown faintly). " +
                "Type switches between linear(pressure) / linear(power) / level(power).",
                "Orca", "03_Solver")
        { }

        public override Guid ComponentGuid => new("a7d1e9c3-4b58-42f6-8e91-3c5b7d2a6f04");

        protected override Bitmap Icon => Icons.ViewDirectivity;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Objects", "Obj",
                "One or more receiver/source objects (Orca Receiver / Orca Source) or Directivity. " +
                "Every contained directivity (receiver and source) is extracted and displayed at its position.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Radius", "Radius",
                "Display radius [m] (in meters). Default 0.5.", GH_ParamAccess.item, 0.5);
            pManager.AddParameter(new UI.OrcaChoiceParam("Type", "Type",
                "Display type: linear(pressure) = signed pressure / linear(power) = g^2 / level(power) = dB. " +
                "Default linear(pressure). Right-click the pin to pick.",
                new[] { "linear(pressure)", "linear(power)", "level(power)" }, "linear(pressure)"));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Lobe",
                "Directivity lobe meshes (vertex colored, one per extracted directivity).", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Display info.", GH_ParamAccess.item);
        }

        public override bool IsPreviewCapable => true;

        public override BoundingBox ClippingBox
        {
            get
            {
                BoundingBox bb = BoundingBox.Empty;
                foreach (Mesh m in _lobes) bb.Union(m.GetBoundingBox(false));
                return bb.IsValid ? bb : base.ClippingBox;
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (Hidden || Locked) return;
            foreach (var lobe in _lobes) args.Display.DrawMeshFalseColors(lobe);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden || Locked) return;
            foreach (var lobe in _lobes) args.Display.DrawMeshWires(lobe, WireColor);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            _lobes.Clear();

            var objects = new List<object>();
            if (!DA.GetDataList(0, objects) || objects.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect receiver/source objects (Orca Receiver / Orca Source) or Directivity.");
                return;
            }

            // extract receiver / source directivities from all inputs
            var collected = new List<Entry>();
            foreach (object o in objects) Extract(o, collected);

            // the same object fed in more than once must only be drawn once
            // -> de-duplicate by the (label, position, directivity reference) triple.
            var seen = new List<Entry>(collected.Count);
            foreach (Entry e in collected)
            {
                bool dup = false;
                foreach (Entry s in seen)
                    if (s.Label == e.Label && s.Position == e.Position && ReferenceEquals(s.Directivity, e.Directivity)) { dup = true; break; }
                if (!dup) seen.Add(e);
            }

            // no extractable directivity (e.g. only an IR is connected) -> warning & out
            if (seen.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No directivity could be extracted from the inputs (Orca Receiver / Orca Source / Directivity).");
                return;
            }

            // display radius [m]; default 0.5 m when blank or not positive
            double r = 0.5;
            DA.GetData(1, ref r);
            // The negated test also catches NaN, which a plain "r <= 0" would let through.
            if (!(r > 0)) r = 0.5;

            string typeS = "linear(pressure)";
            DA.GetData(2, ref typeS);

            ViewType viewType = ParseType(typeS);
            // Example: r = 0.5 m with 0.001 m per unit gives rUnits = 500, so the lobe keeps its
            // metric size whatever the document units.
            double rUnits = r / GhConvert.MetersPerUnit();   // display length -> model units

            var lobes = new List<Mesh>(seen.Count);
            var info = new System.Text.StringBuilder();
            info.Append($"{seen.Count} directivities / type {TypeLabel(viewType)} / display radius {r:g3} m\n");

            foreach (Entry e in seen)
            {
                // A null directivity is drawn as a monopole so that a bare position still shows as
                // a sphere. The axis argument does not matter for that pattern.
                Directivity dir = e.Directivity ?? new Directivity(DirectivityPattern.Monopole, new Vec3(1, 0, 0), 8); // position only -> sphere
                Mesh lobe = BuildLobe(e.Position, dir, viewType, rUnits);
                lobes.Add(lobe);
                info.Append($"  {e.Label}: {dir.Pattern}{(e.Directivity == null ? " (omni)" : "")} ");
                info.Append($"@({e.Position.X:g3}, {e.Position.Y:g3}, {e.Position.Z:g3})\n");
            }

            // The same shared topology sizes every lobe, so the counts in the info line hold for
            // each mesh.
            var topo = SphereTopology.Value;
            info.Append($"Mesh: polar grid theta x phi = {NLat}x{NLon} ({topo.Vertices.Length:n0} vertices / {topo.Faces.Length / 3:n0} triangles)");

            // The preview list is filled only after every lobe has been built, and it was cleared
            // at the start, so an early return leaves nothing stale on screen.
            _lobes.AddRange(lobes);
            DA.SetDataList(0, lobes);
            DA.SetData(1, info.ToString().TrimEnd());
        }

        // ==================== pin extraction ====================

        private readonly struct Entry
        {
            public readonly Point3d Position;     // world units = already in model length
            public readonly Directivity Directivity;   // may be null (position only)
            public readonly string Label;

            public Entry(Point3d position, Directivity directivity, string label)
            { Position = position; Directivity = directivity; Label = label; }
        }

        /// <summary>Extract the subject(s) from one input object.</summary>
        private void Extract(object obj, List<Entry> sink)
        {
            // receiver response -> receiver directivity + source directivity
            ReceiverResponse response = GhConvert.Unwrap<ReceiverResponse>(obj);
            // Responses are tried first. The branches return on the first type that unwraps, so an
            // object matching several types is taken by the earliest one.
            if (response != null)
            {
                sink.Add(new Entry(GhConvert.ToPoint3d(response.Center), response.ReceiverDirectivity, "receiver"));
                // A response without a source position adds only the receiver entry.
                if (response.SourcePosition != null)
                    sink.Add(new Entry(GhConvert.ToPoint3d(response.SourcePosition.Value), response.SourceDirectivity, "source"));
                return;
            }

            Orca_ReceiverSpec rs = GhConvert.Unwrap<Orca_ReceiverSpec>(obj);
            if (rs != null)
            {
                Directivity d = null;
                // Only the first non-null directivity of a receiver is shown. An empty or all-null
                // list falls back to the omni sphere.
                if (rs.Directivities != null) foreach (Directivity x in rs.Directivities) if (x != null) { d = x; break; }
                sink.Add(new Entry(rs.Center, d, "receiver"));
                return;
            }

            Orca_SourceSpec ss = GhConvert.Unwrap<Orca_SourceSpec>(obj);
            if (ss != null)
            {
                sink.Add(new Entry(ss.Position, ss.Directivity, "source"));
                return;
            }

            // raw Directivity -> no position, draw it at the origin (with a notice)
            Directivity rawDirectivity = GhConvert.Unwrap<Directivity>(obj);
            if (rawDirectivity != null)
            {
                sink.Add(new Entry(Point3d.Origin, rawDirectivity, "origin"));
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "A standalone Directivity has no position, so it is shown at the origin.");
                // An object that unwraps to none of the four types adds nothing, so unsupported
                // inputs drop out silently and surface only as the empty-result warning.
                return;
            }
        }

        // ==================== procedural sphere mesh ====================

        /// <summary>Fixed full-sphere topology in <b>unit</b> space (radius 1, origin-centered; scaling/translation at the mesh-building stage).
        /// The polar grid is fixed, so it is built once and shared.</summary>
        private static (Vec3[] Vertices, int[] Faces) BuildSphereTopology()
        {
            // vertices: V[0]=north pole, V[1..last-1]=interior rings, V[last]=south pole
            var v = new Vec3[2 + (NLat - 1) * NLon];
            v[0] = new Vec3(0, 0, 1);
            for (int il = 1; il < NLat; il++)
            {
                // Ring indices run from 1 to NLat-1, so no interior ring lands on a pole. The
                // poles are single vertices, which keeps the caps free of degenerate triangles.
                double th = System.Math.PI * il / NLat;                // polar angle 0..pi
                double sn = System.Math.Sin(th), cs = System.Math.Cos(th);
                for (int jl = 0; jl < NLon; jl++)
                {
                    double ph = 2.0 * System.Math.PI * jl / NLon;      // azimuth 0..2pi
                    v[1 + (il - 1) * NLon + jl] = new Vec3(sn * System.Math.Cos(ph), sn * System.Math.Sin(ph), cs);
                }
            }
            int south = v.Length - 1;
            v[south] = new Vec3(0, 0, -1);

            // The modulo wraps iPhi = NLon back to 0, which closes the seam at 2pi without a
            // duplicate column.
            int Interior(int iTheta, int iPhi) => 1 + (iTheta - 1) * NLon + (iPhi % NLon);

            // The capacity is exact: NLon triangles per cap plus 2*NLon per band over NLat-2 bands
            // is 2*NLon*(NLat-1) triangles, or 6*NLon*(NLat-1) indices. That is 7200 triangles for
            // 46 x 80.
            var tri = new List<int>(6 * NLon * (NLat - 1));
            for (int jl = 0; jl < NLon; jl++)                         // north cap (i=0)
            { tri.Add(0); tri.Add(Interior(1, jl + 1)); tri.Add(Interior(1, jl)); }
            for (int il = 1; il < NLat - 1; il++)                      // interior rings (i=1..nLat-2)
                for (int jl = 0; jl < NLon; jl++)
                {
                    int a = Interior(il, jl), b = Interior(il, jl + 1), c = Interior(il + 1, jl + 1), d = Interior(il + 1, jl);
                    tri.Add(a); tri.Add(b); tri.Add(c);
                    tri.Add(a); tri.Add(c); tri.Add(d);
                }
            for (int jl = 0; jl < NLon; jl++)                          // south cap (i=nLat-1)
            { tri.Add(south); tri.Add(Interior(NLat - 1, jl)); tri.Add(Interior(NLat - 1, jl + 1)); }

            return (v, tri.ToArray());
        }

        /// <summary>Build one directivity lobe mesh from the shared unit-sphere topology: each vertex is scaled by the
        /// gain relative to the directivity axis and translated to the origin. <paramref name="rUnits"/> is the radius in model length units.</summary>
        private static Mesh BuildLobe(Point3d origin, Directivity dir, ViewType type, double rUnits)
        {
            var topo = SphereTopology.Value;
            Vec3[] vt = topo.Vertices;
            int[] tri = topo.Faces;

            Vec3 ax = dir.Axis;
            var mesh = new Mesh();
            // Vertices are added in topology order, so the face indices from the shared topology
            // stay valid. They must not be filtered or reordered.
            foreach (Vec3 u in vt) AddVertex(mesh, origin, u, ax, dir, type, rUnits);
            for (int t = 0; t < tri.Length; t += 3) mesh.Faces.AddFace(tri[t], tri[t + 1], tri[t + 2]);
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        private static void AddVertex(Mesh mesh, Point3d origin, Vec3 u, Vec3 ax, Directivity dir, ViewType type, double rUnits)
        {
            // u is a unit vector. The dot product equals the cosine only when the axis is also
            // unit length.
            double cosPhi = Vec3.Dot(u, ax);                         // angle between direction and axis
            double pressureGain = dir.SignedPressureGain(cosPhi);    // signed pressure g(phi)
            double mag = System.Math.Abs(pressureGain);              // |g| = normalized pressure-gain magnitude 0..1+

            double radiusScale, nv;
            Color col;
            switch (type)
            {
                default:        // linear(pressure): signed pressure g — red positive / blue negative
                    // Linear pressure draws the magnitude as the radius, so a negative lobe folds
                    // onto the positive side and only the colour shows the sign.
                    radiusScale = mag; nv = mag; col = pressureGain >= 0 ? PosColor : NegColor;
                    break;
                case ViewType.LinearPower:   // linear(power): pressure gain squared g^2 (jet)
                    // Squaring shrinks side lobes, for example g = 0.5 gives 0.25 of the radius.
                    radiusScale = mag * mag; nv = radiusScale; col = ColorMaps.Jet(nv);
                    break;
                case ViewType.LevelPower:    // level(power): dB of the gain, mapped to 0..1 (jet)
                    {
                        // The 1e-9 floor keeps Log10 finite at nulls, giving -180 dB, which then
                        // clamps to 0.
                        double db = 20.0 * System.Math.Log10(System.Math.Max(mag, 1e-9));
                        // Example: -40 dB or less maps to 0, -20 dB to 0.5, and 0 dB to 1. Gains
                        // above 1 clamp to full radius.
                        nv = System.Math.Max(0.0, System.Math.Min(1.0, (db + LevelRangeDb) / LevelRangeDb));
                        radiusScale = nv; col = ColorMaps.Jet(nv);
                    }
                    break;
            }

            // radius = mode value × rUnits (model length units)
            Point3d pt = origin + new Vector3d(u.X, u.Y, u.Z) * (rUnits * radiusScale);
            mesh.Vertices.Add(pt);
            mesh.VertexColors.Add(Color.FromArgb(LobeAlpha, col));   // fixed transparency
        }

        // ==================== types / convenience ====================

        private enum ViewType { LinearPressure, LinearPower, LevelPower }

        private static ViewType ParseType(string s)
        {
            string t = (s ?? "").Trim().ToLowerInvariant();
            // "level" is tested before "pow" because "level(power)" contains both.
            if (t.Contains("level")) return ViewType.LevelPower;
            if (t.Contains("pow")) return ViewType.LinearPower;
            return ViewType.LinearPressure;                           // linear(pressure) / default
        }

        private static string TypeLabel(ViewType t)
            => t switch
            {
                ViewType.LevelPower => "level(power) [dB]",
                ViewType.LinearPower => "linear(power) g^2",
                _ => "linear(pressure) signed",
            };

        private static readonly Color WireColor = Color.FromArgb(35, 90, 95, 105);   // faint wire
        private static readonly Color PosColor = Color.FromArgb(210, 70, 70);        // linear(pressure): positive radiation direction (red)
        private static readonly Color NegColor = Color.FromArgb(70, 110, 200);       // linear(pressure): negative radiation direction (blue)

        /// <summary>
        /// Lazy makes sure the shared topology is built once, on first use, and thread-safely.
        /// </summary>
        private static readonly Lazy<(Vec3[] Vertices, int[] Faces)> SphereTopology = new(BuildSphereTopology);
    }
}
