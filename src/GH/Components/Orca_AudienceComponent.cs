/*
 * Turns seating-block meshes into up to two acoustic room elements and a text breakdown. Each face
 * goes to an effective mesh when its normal, after a whole-mesh orientation correction, points
 * within 45 degrees of straight up, and to an ineffective mesh otherwise; only effective faces add
 * to the area. Seat and person counts are turned into an added absorption area per band from fixed
 * tables, then divided by the effective area in m2 to give the effective faces' absorption
 * coefficient, capped at 1. Auto mode for the seat count survives later solves because the
 * recommendation is written into the input's stored default and remembered in a field saved with
 * the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Scenes;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    /// <summary>
    /// Creates an added-absorption object from a seating block mesh: up faces within 45 degrees of vertical
    /// become the effective faces (absorption = total added absorption area / effective area). While in auto mode
    /// the seat count defaults to ceil(effective area / 0.6 m2); SeatType=None means standing persons only.
    /// </summary>
    public class Orca_AudienceComponent : GH_Component
    {
        // Hard-wired per the specification: scattering fixed.
        private const double ScatteringCoef = 0.2;
        // 45 deg: faces with normal.z at or above this are effective.
        private const double CosLimit = 0.70710678;
        // Auto seat count: ceil(effective area / this).
        private const double AreaPerSeatM2 = 0.6;

        // Added-absorption area per seat / per person [m2], octave bands 125 Hz-4 kHz.
        private static readonly double[] WoodSeat = { 0.02, 0.02, 0.02, 0.04, 0.04, 0.03 };
        private static readonly double[] UpholsteredSeat = { 0.13, 0.22, 0.28, 0.30, 0.30, 0.30 };
        private static readonly double[] SeatedOnWoodPerson = { 0.08, 0.17, 0.30, 0.34, 0.34, 0.33 };
        private static readonly double[] SeatedOnUpholsteredPerson = { 0.12, 0.12, 0.13, 0.13, 0.12, 0.11 };
        private static readonly double[] StandingPerson = { 0.23, 0.32, 0.39, 0.43, 0.47, 0.47 };

        private enum SeatType { None, Wood, Upholstered }

        /// <summary>
        /// Last seat count this component wrote into the SeatCount input's stored default while in
        /// auto mode; 0 means no auto value is held. It lets a later solve tell its own written
        /// value apart from one the user typed, and it is saved and restored with the document.
        /// </summary>
        private int _autoSeatCount;

        public Orca_AudienceComponent()
          : base(
              "Orca Audience",
              "OrcaAud",
              "Creates an added-absorption object (seating / audience). From the geometry (e.g. a seating block mesh) it extracts the faces pointing within 45 degrees of vertical (top faces, with inward/outward normal orientation corrected) as effective faces and assigns them absorption = added absorption area [m^2] / effective area. SeatCount defaults dynamically to ceil(effective area / 0.6 m2) while left in auto mode; type a positive value to override it, or 0 to return to auto. With seat type None, standing persons are assumed; persons exceeding the seat count are treated as standing. Connect the Room output to Orca Solver / Orca Reverb Time (combinable with other Orca Rooms).",
              "Orca", "01_Object")
        { }

        public override Guid ComponentGuid
        {
            get { return new Guid("a3c6e8d2-5b19-4f74-9c05-7e2a4d8b6f15"); }
        }

        protected override Bitmap Icon
        {
            get { return Icons.Audience; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Geometry", "Geo", "Seating block geometry (meshes, multiple allowed; Breps are meshed automatically).", GH_ParamAccess.list);
            // The choice arrives in SolveInstance as text and is parsed by ParseSeatType, so the
            // default "None" maps to standing persons.
            pManager.AddParameter(new Orca.GH.UI.OrcaChoiceParam("SeatType", "Seat",
              "Seat type: None / Wood / Upholstered. Right-click the pin to pick. None = standing persons.",
              new[] { "None", "Wood", "Upholstered" }, "None"));
            // The default of 0 starts in auto mode; SolveInstance later replaces this stored
            // default with the recommended count.
            pManager.AddIntegerParameter("SeatCount", "NSeat",
              "Seat count (ignored when the seat type is None). 0 or less = auto: ceil(effective area / 0.6 m2). While auto, the recommendation is written into the input's default and tracks geometry changes; typing a different positive value pins it manually.",
              GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("PersonCount", "NPers", "Person count (seated up to the seat count; the excess is treated as standing).", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Holds at most two elements: the ineffective one is added only when some face failed
            // the 45 degree test.
            pManager.AddGenericParameter("Room", "RO", "Acoustic elements (effective + ineffective faces, two elements; to Orca Solver / Orca Reverb Time).", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Breakdown of effective area, absorption power and coefficients.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var meshes = new List<Mesh>();
            // Null meshes inside a non-empty list are not rejected here; the loop below skips
            // them.
            if (!DA.GetDataList(0, meshes) || meshes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect geometry (meshes).");
                return;
            }
            string seatText = "None";
            DA.GetData(1, ref seatText);
            // Null means the text matched none of the accepted spellings; an empty or whitespace
            // string counts as None.
            SeatType? seat = ParseSeatType(seatText);
            if (seat == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unknown seat type '" + seatText + "'. Use Wood / Upholstered / None.");
                return;
            }
            int seatsInput = 0;
            int personCount = 0;
            DA.GetData(2, ref seatsInput);
            DA.GetData(3, ref personCount);
            // A negative seat input is allowed because it means auto. A negative person count is
            // rejected, since it would make the standing count negative and subtract absorption.
            if (personCount < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Person count must be 0 or more.");
                return;
            }

            // Faces are copied into these two meshes, each with its own new vertices, so vertices
            // shared in the source mesh are duplicated here.
            var effective = new Mesh();
            var ineffective = new Mesh();
            // Summed in model units squared and converted to m2 once, after the loop.
            double effectiveAreaUnits2 = 0.0;

            foreach (Mesh raw in meshes)
            {
                if (raw == null || raw.Faces.Count == 0) continue;
                // SolidOrientation works from the signed volume (needs a closed mesh), so orient at the whole-mesh level
                // and classify each face by its own normal.
                int globalFlip = raw.SolidOrientation() == -1 ? -1 : 1;
                // globalFlip is -1 only when Rhino reports a closed mesh as inward-facing. Open
                // meshes, with orientation 0, and outward meshes keep their face normals as
                // stored.
                Point3d[] verts = raw.Vertices.ToPoint3dArray();
                foreach (MeshFace face in raw.Faces)
                {
                    Point3d p0 = verts[face.A];
                    Point3d p1 = verts[face.B];
                    Point3d p2 = verts[face.C];
                    // The cross product of the first triangle gives both the normal direction and
                    // twice that triangle's area, so one vector serves both the classification and
                    // the area.
                    Vector3d cross = Vector3d.CrossProduct(p1 - p0, p2 - p0);
                    double crossLength = cross.Length;
                    // Degenerate faces with collinear or coincident corners have no usable normal
                    // and are left out of both meshes and the area.
                    if (crossLength < 1e-12) continue;
                    // Compares the flipped normal's z component with cos 45 deg. For example, a
                    // face tilted 30 degrees gives 0.866 and is effective, while one tilted 60
                    // degrees gives 0.5 and is ineffective. For a quad only triangle A-B-C decides
                    // the class.
                    bool isEffective = globalFlip * cross.Z / crossLength >= CosLimit;
                    // Quad area split into two triangles; the total is the same.
                    double areaUnits2 = 0.5 * crossLength;
                    if (face.IsQuad)
                    {
                        Point3d p3 = verts[face.D];
                        // Adds the area of the quad's second half, triangle A-C-D, to that of
                        // A-B-C.
                        areaUnits2 += 0.5 * Vector3d.CrossProduct(p2 - p0, p3 - p0).Length;
                    }

                    Mesh target = isEffective ? effective : ineffective;
                    if (isEffective) effectiveAreaUnits2 += areaUnits2;

                    // New vertices go after the target's existing ones, so the face indices are
                    // offset by the vertex count before adding.
                    int baseIndex = target.Vertices.Count;
                    target.Vertices.Add(p0);
                    target.Vertices.Add(p1);
                    target.Vertices.Add(p2);
                    if (face.IsQuad)
                    {
                        target.Vertices.Add(verts[face.D]);
                        target.Faces.AddFace(baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 3);
                    }
                    else
                    {
                        target.Faces.AddFace(baseIndex, baseIndex + 1, baseIndex + 2);
                    }
                }
            }

            // Area scales with the square of the length factor; for example, with a factor of
            // 0.001, 2,000,000 units2 becomes 2 m2.
            double metersPerUnit = GhConvert.MetersPerUnit();
            double effectiveAreaM2 = effectiveAreaUnits2 * metersPerUnit * metersPerUnit;
            // The effective area divides the added absorption below, so a zero or near-zero area
            // stops the solve.
            if (effective.Faces.Count == 0 || effectiveAreaM2 <= 1e-9)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No effective faces (pointing within 45 degrees of vertical). Check the normal orientation of the geometry.");
                return;
            }

            // Gives at least one seat even for tiny areas; for example, 10 m2 / 0.6 = 16.67, which
            // rounds up to 17 seats.
            int autoSeats = Math.Max(1, (int)Math.Ceiling(effectiveAreaM2 / AreaPerSeatM2));
            // A typed value equal to the remembered auto count still counts as auto, so the
            // written default can follow geometry changes.
            bool autoSeat = IsAutoSeatInput(seatsInput);
            int seats = autoSeat ? autoSeats : seatsInput;
            // Writes the recommendation into the input's stored default so it shows on the canvas.
            // SetIntegerDefault returns 0 when the input is wired, which clears the remembered
            // auto count.
            if (autoSeat) _autoSeatCount = SetIntegerDefault(2, seats);
            // In auto mode the pin label carries the count, for example "NSeat 17", and goes back
            // to "NSeat" once a count is pinned.
            SetInputNickname(2, autoSeat ? "NSeat " + seats.ToString("n0") : "NSeat");
            switch (seat)
            {
                case SeatType.Wood:
                case SeatType.Upholstered:
                    break;
                case SeatType.None:
                    // Only a typed count earns the remark; an auto count under None is simply
                    // unused.
                    if (seats > 0 && !autoSeat)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Seat type is None, so the seat count is ignored (everyone standing).");
                    break;
            }

            // With seat type None everyone stands. Otherwise people fill the seats first: 17 seats
            // and 25 persons give 17 seated and 8 standing.
            int effectiveSeats = seat == SeatType.None ? 0 : seats;
            int seated = Math.Min(personCount, effectiveSeats);
            int standing = personCount - seated;

            // For None these pick the upholstered tables, but they are never read, because
            // effectiveSeats is 0 and every use is guarded.
            double[] seatBase = seat == SeatType.Wood ? WoodSeat : UpholsteredSeat;
            double[] seatedPerson = seat == SeatType.Wood ? SeatedOnWoodPerson : SeatedOnUpholsteredPerson;

            int bandCount = BandDefinition.OctaveBands125To4k().Count;
            double[] totalAdded = new double[bandCount];   // added absorption power A [m2]
            double[] effectiveAbsorption = new double[bandCount];

            bool clamped = false;
            // Each band adds standing persons and, when there are seats, every seat's base value
            // plus the seated persons; each fixed table is read at every index below bandCount.
            // Example: Wood, 17 seats, 10 persons at 125 Hz gives 17*0.02 + 10*0.08 = 1.14 m2, and
            // on 10 m2 that is a = 0.114.
            for (int band = 0; band < bandCount; band++)
            {
                double added = standing * StandingPerson[band];
                if (effectiveSeats > 0)
                    added += effectiveSeats * seatBase[band] + seated * seatedPerson[band];
                totalAdded[band] = added;

                double a = added / effectiveAreaM2;
                // An added area larger than the effective area would give a > 1. For example, 30
                // standing persons on 10 m2 at 4 kHz give 14.1 m2, so a is capped at 1.0, while
                // totalAdded keeps the uncapped 14.1.
                if (a > 1.0) { a = 1.0; clamped = true; }
                effectiveAbsorption[band] = a;
            }
            if (clamped)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                  "The added absorption power exceeds the effective area in some bands; the absorption coefficient was clamped to 1.0. Enlarge the effective faces or review seat/person counts.");

            var effectiveMaterial = new Material(effectiveAbsorption, Uniform(bandCount, ScatteringCoef), Uniform(bandCount, 0.0));
            // Ineffective faces get zero absorption and the same fixed scattering as effective
            // faces.
            var ineffectiveMaterial = new Material(Uniform(bandCount, 0.0), Uniform(bandCount, ScatteringCoef), Uniform(bandCount, 0.0));

            // Total seat / person added-absorption area [m2], one value per band (for component parameter recording).
            var seatAbsorptionAreaM2 = new double[bandCount];
            var personAbsorptionAreaM2 = new double[bandCount];
            // The seat share and the person share are recomputed separately so they can be
            // recorded apart; per band, their sum equals the uncapped totalAdded.
            for (int band = 0; band < bandCount; band++)
            {
                seatAbsorptionAreaM2[band] = effectiveSeats > 0 ? effectiveSeats * seatBase[band] : 0.0;
                personAbsorptionAreaM2[band] = standing * StandingPerson[band] +
                  (effectiveSeats > 0 ? seated * seatedPerson[band] : 0.0);
            }
            // The counts and split areas are attached only to the effective element.
            var info = new AudienceInfo(effectiveSeats, personCount, seatAbsorptionAreaM2, personAbsorptionAreaM2);

            var results = new List<RoomElement>();
            results.Add(new RoomElement(effective, effectiveMaterial, "Audience", info));
            // When every face was effective, no side element is emitted, so consumers receive one
            // element or two.
            if (ineffective.Faces.Count > 0)
                results.Add(new RoomElement(ineffective, ineffectiveMaterial, "Audience_sides"));

            string seatLabel = seat == SeatType.Wood ? "Wood" : (seat == SeatType.Upholstered ? "Upholstered" : "None (standing)");
            // Under None the label shows the ignored input, and the auto recommendation when in
            // auto mode, so the user can see why the count had no effect.
            string seatCountLabel = seat == SeatType.None
              ? "0 (ignored; NSeat input " + seats.ToString("n0") + (autoSeat ? ", auto ceil(area/0.6)=" + autoSeats.ToString("n0") : "") + ")"
              : seats.ToString("n0") + (autoSeat ? " (auto, ceil(area/0.6)=" + autoSeats.ToString("n0") + ")" : "");
            string breakdown =
              "Seats: " + seatLabel + " / seat count " + seatCountLabel + " / seated " + seated.ToString("n0") + " / standing " + standing.ToString("n0") + "\n" +
              "Effective faces: " + effective.Faces.Count.ToString("n0") + ", " + effectiveAreaM2.ToString("n1") + " m2 (within 45 deg of vertical) / ineffective: " + ineffective.Faces.Count.ToString("n0") + "\n" +
              "Added absorption power A [m2]: " + string.Join(" / ", Array.ConvertAll(totalAdded, v => v.ToString("f1"))) + "\n" +
              "Effective-face absorption a: " + string.Join(" / ", Array.ConvertAll(effectiveAbsorption, v => v.ToString("f2"))) + "\n" +
              "Scattering: " + ScatteringCoef.ToString("f1") + " (both effective and ineffective)";

            DA.SetDataList(0, results);
            DA.SetData(1, breakdown);
        }

        /// <summary>
        /// Accepts the English names case-insensitively and a few non-ASCII substrings; null or
        /// empty maps to None. The tests run in the order None, Wood, Upholstered, so text that
        /// matches several substrings takes the first match.
        /// </summary>
        private static SeatType? ParseSeatType(string s)
        {
            string value = (s ?? "").Trim();
            if (value.Length == 0 || value.Equals("none", StringComparison.OrdinalIgnoreCase) || value.Contains("なし")) return SeatType.None;
            if (value.Equals("wood", StringComparison.OrdinalIgnoreCase) || value.Contains("木")) return SeatType.Wood;
            if (value.Equals("upholstered", StringComparison.OrdinalIgnoreCase) || value.Equals("moquette", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("モケット") || value.Contains("布") || value.Contains("張り")) return SeatType.Upholstered;
            return null;
        }

        private bool IsAutoSeatInput(int value)
        {
            if (value <= 0) return true; // 0 or less = auto
            // A positive value counts as auto only when it equals the remembered auto count and
            // nothing is wired, meaning it is the default this component wrote. Example: auto
            // wrote 17, the geometry grows and the input still reads 17, so auto recomputes 20;
            // typing 25 pins 25.
            return _autoSeatCount > 0 && Params.Input[2].SourceCount == 0 && value == _autoSeatCount;
        }

        private int SetIntegerDefault(int index, int value)
        {
            var p = Params.Input[index] as Param_Integer;
            // A wired input, or a parameter of another type, leaves the stored data alone and
            // returns 0, which turns off the auto match in IsAutoSeatInput.
            if (p == null || p.SourceCount > 0) return 0;
            GH_Integer current = p.PersistentData.FirstItem(false);
            // The stored data is rewritten only when the recommendation differs from the current
            // first item.
            if (current == null || current.Value != value)
            {
                p.PersistentData.Clear();
                p.PersistentData.Append(new GH_Integer(value));
            }
            return value;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Saved so that after reopening, a stored default equal to this count is still
            // recognised as auto rather than as a typed pin.
            writer.SetInt32("AutoSeatCount", _autoSeatCount);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Reset first so that no earlier count carries over if the entry is not read.
            _autoSeatCount = 0;
            reader.TryGetInt32("AutoSeatCount", ref _autoSeatCount);
            return base.Read(reader);
        }

        private void SetInputNickname(int index, string nickname)
        {
            IGH_Param p = Params.Input[index];
            // Returning early avoids a layout refresh on every solve when the label has not
            // changed.
            if (p.NickName == nickname) return;
            p.NickName = nickname;
            // A new nickname changes the pin label's width, so the component layout is refreshed.
            p.Attributes?.ExpireLayout();
        }

        /// <summary>
        /// Returns count copies of value; used for the constant per-band scattering and for
        /// all-zero arrays.
        /// </summary>
        private static double[] Uniform(int count, double value)
        {
            double[] v = new double[count];
            for (int i = 0; i < count; i++) v[i] = value;
            return v;
        }
    }
}
