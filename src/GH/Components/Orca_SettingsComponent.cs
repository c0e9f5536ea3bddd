/*
 * Collects global solver settings from optional inputs and validates each one. The results are
 * published as public properties that other components read after locating the panel through
 * FindIn. A null property means unset, leaving the reader to apply its own default. Every solve
 * writes a text summary of the effective values. It then compares a signature of all settings with
 * the previous one and, only when it changed, schedules a solution that expires the solver, IR,
 * binaural, receiver sphere and room components so they pick up the new values.
 */
using System;
using System.Drawing;
using System.Text;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;

namespace Orca.GH.Components
{
    /// <summary>
    /// Global solver settings shown as an explicit panel on the canvas. It
    /// exposes the speed of sound, the per-pipeline time resolutions,
    /// reverberation-time mapping, the Field memory limit, the sampling
    /// frequency, the room meshing angle and the default receiver radius.
    /// Unset inputs fall back to their defaults. When a setting changes, the
    /// dependent components on the canvas are recomputed.
    /// </summary>
    public class Orca_SettingsComponent : GH_Component
    {
        /// <summary>
        /// Null means the input was missing or not positive; readers fall back to their own
        /// defaults.
        /// </summary>
        public double? SpeedOfSound { get; private set; }
        public double? TimeStepRays { get; private set; }
        public double? TimeStepField { get; private set; }
        /// <summary>
        /// Unlike the others this is a plain bool, false when the input is missing.
        /// </summary>
        public bool MapReverbTime { get; private set; }
        public double? MaxFieldMemoryGb { get; private set; }
        public int? SampleRate { get; private set; }
        public double? ReceiverRadiusM { get; private set; }

        /// <summary>
        /// Starts empty so the first solve always differs and triggers recomputation of the
        /// dependent components.
        /// </summary>
        private string _lastSignature = "";

        /// <summary>
        /// Holds 3 degrees until the first solve, and again whenever an input is rejected.
        /// </summary>
        public double RoomMeshAngleDegrees { get; private set; } = 3.0;

        public Orca_SettingsComponent()
            : base("Orca Settings", "OrcaSettings",
                "Global solver settings panel. Place it on the canvas and Orca Solver applies it without any wiring: speed of sound c, the time " +
                "resolutions dt for the Rays and Field pipelines, whether to map " +
                "reverberation time, and the Field memory limit. Color ranges are " +
                "configured in the separate Orca Color Range panel. " +
                "RoomMeshAngle controls Brep/Surface meshing in every Orca Room " +
                "without wiring.",
                "Orca", "02_Property")
        {
        }

        public override Guid ComponentGuid => new Guid("a9c3e5f1-2d87-4b60-9f14-8e2a6c0d4b07");
        protected override Bitmap Icon => Icons.Settings;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            int i = pManager.AddNumberParameter("SpeedOfSound", "Cs",
                "Speed of sound c [m/s] (default 343). Applied to the solver and the ray-count recommendations.",
                GH_ParamAccess.item);
            // Every input is optional, so an unwired panel still solves and reports its values.
            pManager[i].Optional = true;

            i = pManager.AddNumberParameter("TimeStepRays", "dtRay",
                "Time resolution dt [s] for the Rays pipeline (default 0.001). Used by the Rays ray-count recommendation and r_min.",
                GH_ParamAccess.item);
            pManager[i].Optional = true;

            i = pManager.AddNumberParameter("TimeStepField", "dtField",
                "Time resolution dt [s] for the Field pipeline (default 0.01). Used by the grid ray-count recommendation.",
                GH_ParamAccess.item);
            pManager[i].Optional = true;

            i = pManager.AddBooleanParameter("MapReverbTime", "Reverb",
                "Map reverberation time (T20 / T30 / EDT / Ts) in the Field (default false). When off, only SPL / C50 / C80 / D50 / Arrival are computed, using far less time and memory. Turn on to color an observation surface by T20/T30/EDT/Ts.",
                GH_ParamAccess.item, false);
            pManager[i].Optional = true;

            i = pManager.AddNumberParameter("MaxFieldMemoryGb", "MemGB",
                "Memory limit [GB] for the Field's temporary histogram (default 4). " +
                "Raise it to allow finer grids or reverberation mapping in large/low-absorption rooms; the solver reports the required GB when it exceeds this.",
                GH_ParamAccess.item, 4.0);
            pManager[i].Optional = true;

            i = pManager.AddIntegerParameter("SampleRate", "fs",
                "Default sampling frequency [Hz] for IR synthesis and receiving "
                + "(default 48000). Orca Receiver uses it unless its own fs input is set.",
                GH_ParamAccess.item, 48000);
            pManager[i].Optional = true;

            i = pManager.AddNumberParameter("RoomMeshAngle", "MeshDeg",
                "Angular refinement threshold [degrees] for Brep/Surface meshing in every Orca Room (default 3). Smaller values create finer meshes. Existing Mesh inputs are used as-is.",
                GH_ParamAccess.item, 3.0);
            pManager[i].Optional = true;

            i = pManager.AddNumberParameter("ReceiverRadius", "RecRadius",
                "Default receiver radius [m]. Applied to every automatic receiver radius: " +
                "the Orca Solver grid radius (cell circumscribed sphere), the Orca IR / Orca Binaural auto radii and the Orca Receiver " +
                "preview. When unset, the Solver derives it from the scene size (max edge / 50) " +
                "and the receiving side falls back to r_min or 0.3 m.",
                GH_ParamAccess.item);
            pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "Summary of the configured settings.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double v = 0;
            // Zero, negative or missing values all become null.
            SpeedOfSound = DA.GetData(0, ref v) && v > 0 ? (double?)v : null;
            v = 0;
            TimeStepRays = DA.GetData(1, ref v) && v > 0 ? (double?)v : null;
            v = 0;
            TimeStepField = DA.GetData(2, ref v) && v > 0 ? (double?)v : null;
            bool mapReverb = false;
            DA.GetData(3, ref mapReverb);
            MapReverbTime = mapReverb;
            v = 0; MaxFieldMemoryGb = DA.GetData(4, ref v) && v > 0 ? (double?)v : null;
            int fs = 0;
            // Rates outside 8,000 to 192,000 Hz are dropped to null rather than clamped, so 44,100
            // is kept while 4,000 becomes unset.
            SampleRate = DA.GetData(5, ref fs) && fs >= 8000 && fs <= 192000 ? (int?)fs : null;

            double meshDeg = 3.0;
            DA.GetData(6, ref meshDeg);
            // The negated comparison also catches NaN, which fails every comparison. Inputs of 0,
            // -5, NaN or 120 all fall back to 3 degrees with a warning, while a missing input
            // keeps the initial 3 silently.
            if (!(meshDeg > 0) || meshDeg > 90)
            {
                meshDeg = 3.0;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "RoomMeshAngle must be greater than 0 and at most 90 degrees; using 3 degrees.");
            }
            RoomMeshAngleDegrees = meshDeg;
            // Follows the same positive-or-null rule as the other numeric inputs; when null, the
            // summary shows auto.
            v = 0; ReceiverRadiusM = DA.GetData(7, ref v) && v > 0 ? (double?)v : null;

            var info = new StringBuilder();
            // Each line shows the effective value, substituting an AcousticConstants value or a
            // literal default and adding a default marker when the property is null.
            info.AppendLine($"c = {SpeedOfSound ?? AcousticConstants.SpeedOfSound:f1} m/s" +
                            (SpeedOfSound.HasValue ? "" : " (default)"));
            info.AppendLine($"dt (Rays) = {TimeStepRays ?? AcousticConstants.DefaultTimeStep:g3} s" +
                            (TimeStepRays.HasValue ? "" : " (default)"));
            info.AppendLine($"dt (Field) = {TimeStepField ?? AcousticConstants.DefaultTimeStepField:g3} s" +
                            (TimeStepField.HasValue ? "" : " (default)"));
            info.AppendLine("Reverb-time mapping (T20/T30/EDT/Ts) = " + (MapReverbTime ? "ON" : "OFF"));
            info.AppendLine($"Field memory limit = {MaxFieldMemoryGb ?? 4.0:g3} GB" +
                            (MaxFieldMemoryGb.HasValue ? "" : " (default)"));
            info.AppendLine($"Sampling frequency = {SampleRate ?? 48000:n0} Hz" +
                            (SampleRate.HasValue ? "" : " (default)"));
            info.AppendLine($"Room mesh angle = {RoomMeshAngleDegrees:g3} deg");
            info.Append("Receiver radius default = " +
                        (ReceiverRadiusM.HasValue ? $"{ReceiverRadiusM.Value:g3} m" : "auto"));
            DA.SetData(0, info.ToString());

            // The signature concatenates every property, so any change, including one to or from
            // null, produces a new string.
            string signature = $"c={SpeedOfSound};dtR={TimeStepRays};dtF={TimeStepField};" +
                               $"rev={MapReverbTime};mem={MaxFieldMemoryGb};fs={SampleRate};" +
                               $"meshDeg={RoomMeshAngleDegrees};rr={ReceiverRadiusM}";
            if (signature != _lastSignature)
            {
                _lastSignature = signature;
                // Expiring other objects is deferred to a scheduled solution, whose callback runs
                // before that solution starts 1 ms later. ExpireSolution(false) only marks each
                // dependent, so the scheduled solution recomputes them together.
                OnPingDocument()?.ScheduleSolution(1, d =>
                {
                    foreach (var o in d.Objects)
                    {
                        // Only these five component types are expired here.
                        if (o is Orca_SolverComponent s) s.ExpireSolution(false);
                        else if (o is Orca_IRComponent r) r.ExpireSolution(false);
                        else if (o is Orca_BinauralComponent b) b.ExpireSolution(false);
                        else if (o is Orca_ReceiverSphereComponent rs) rs.ExpireSolution(false);
                        else if (o is Orca_RoomComponent room) room.ExpireSolution(false);
                    }
                });
            }
        }

        /// <summary>The first non-locked settings panel in the document, or null.</summary>
        public static Orca_SettingsComponent FindIn(GH_Document document)
        {
            if (document == null) return null;
            // Panels are checked in document.Objects order, so when several are unlocked that
            // order decides which one is used.
            foreach (var o in document.Objects)
                if (o is Orca_SettingsComponent s && !s.Locked) return s;
            return null;
        }
    }
}
