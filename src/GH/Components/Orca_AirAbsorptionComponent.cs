/*
 * Holds one air attenuation coefficient per octave band, edited on a canvas panel, and hands them
 * to solvers that find the panel on the same canvas. Each solve reads one optional number input
 * per band, clamps negatives to zero, stores the result in the shared _air array and writes a text
 * summary. Solvers locate the panel through FindIn and read the values via AirAttenuation or
 * ToBandDefinition. When the comma-joined coefficients differ from the previous solve, a solution
 * is scheduled that expires every Orca_SolverComponent in the document so each one re-runs with
 * the new values.
 */
using System;
using System.Text;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;

namespace Orca.GH.Components
{
    /// <summary>
    /// Air absorption settings component. Outputs m [1/m] for octave bands 125 to 4000 Hz.
    /// Energy decays as exp(-m·x) over the distance x [m]. Placed on the canvas without any wiring,
    /// it is applied automatically to every Orca Solver on the canvas (defaults when absent).
    /// </summary>
    public class Orca_AirAbsorptionComponent : GH_Component
    {
        /// <summary>
        /// Band centres and default coefficients come from the same OctaveBands125To4k definition,
        /// so index i in both arrays, and input parameter i, all refer to the same band.
        /// </summary>
        private static readonly double[] DefaultBands = BandDefinition.OctaveBands125To4k().CenterFrequencies;
        private static readonly double[] DefaultM = BandDefinition.OctaveBands125To4k().AirAttenuation;
        // 変更検出＝パネル値の署名
        private readonly double[] _air = (double[])DefaultM.Clone();
        /// <summary>
        /// Holds the joined _air values from the previous solve; SolveInstance compares against it
        /// to decide whether downstream solvers must be expired.
        /// </summary>
        private string _lastSignature = "";

        /// <summary>Current air absorption coefficients m [1/m] for each octave band.</summary>
        public double[] AirAttenuation
        {
            // Returns a clone so callers cannot alter the panel's stored coefficients.
            get { return (double[])_air.Clone(); }
        }

        /// <summary>Build the octave band definition used by downstream Orca solvers.</summary>
        public BandDefinition ToBandDefinition()
        {
            // Pairs the fixed default band centres with the current coefficients, so only the m
            // values vary and the band layout stays the same.
            return new BandDefinition(DefaultBands, _air);
        }

        public Orca_AirAbsorptionComponent()
            : base("Orca Air Absorption", "OrcaAir",
                   "Settings panel for the air absorption coefficient m [1/m]. Place it on the canvas and it applies without wiring to the solver. " +
                   "Energy decays as exp(-m*x) over the distance x [m], configurable per octave band (125 to 4000 Hz). " +
                   "Without the panel the defaults are used. Changing a value marks Orca Solver as needing a new Run.",
                   "Orca", "02_Property")
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("c1e7a4b9-3d62-45f8-9a10-7b2e6d5c4f21"); }
        }

        protected override System.Drawing.Bitmap Icon => Icons.AirAbsorption;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are registered in band order, and SolveInstance relies on input index i being
            // band i. Label example: 125 gives "125", 2000 gives "2k" (2000/1000 with format 0.#),
            // and a 1500 centre would give "1.5k".
            for (int i = 0; i < DefaultBands.Length; i++)
            {
                string bandName = DefaultBands[i] >= 1000.0
                    ? string.Format("{0:0.#}k", DefaultBands[i] / 1000.0)
                    : string.Format("{0:0}", DefaultBands[i]);
                int idx = pManager.AddNumberParameter(
                    "m " + bandName + "Hz",
                    "m" + bandName,
                    string.Format("Air absorption coefficient m [1/m] at {0:0} Hz (exp(-m*x), x = distance [m]). Default {1:g3}.", DefaultBands[i], DefaultM[i]),
                    GH_ParamAccess.item, DefaultM[i]);
                // Optional with a registered default, so an unconnected input yields DefaultM[i].
                pManager[idx].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "Summary of the configured values.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var sb = new StringBuilder("Air absorption coefficient m [1/m] (exp(-m*x)):\n");
            bool clamped = false;

            for (int i = 0; i < DefaultBands.Length; i++)
            {
                // Seeded with the default so mValue keeps it when GetData supplies nothing.
                double mValue = DefaultM[i];
                DA.GetData(i, ref mValue);
                if (mValue < 0.0)
                {
                    mValue = 0.0;
                    clamped = true;    // m は非負
                }
                _air[i] = mValue;

                string bandName = DefaultBands[i] >= 1000.0
                    ? string.Format("{0:0.#}k", DefaultBands[i] / 1000.0)
                    : string.Format("{0:0}", DefaultBands[i]);
                // The "(default)" tag uses exact equality, so a typed value that equals the
                // default is also labelled as default.
                sb.Append(string.Format("  {0,4} Hz: {1:g4}{2}\n",
                          bandName, mValue, mValue == DefaultM[i] ? " (default)" : ""));
            }
            // A single remark is raised for all clamped bands rather than one per band.
            if (clamped) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Negative m values were clamped to 0.");

            sb.Append("Note: this panel applies to every Orca Solver on the canvas without wiring (defaults when absent).");
            DA.SetData(0, sb.ToString().TrimEnd());

            // 変更検出＝パネル値の署名が変わっていれば下流ソルバーを再実行
            string signature = string.Join(",", _air);
            if (signature != _lastSignature)
            {
                _lastSignature = signature;
                // Solve中は1ミリ秒後に通知
                OnPingDocument()?.ScheduleSolution(1, d =>
                {
                    // ExpireSolution(false) only marks each solver as needing recomputation; the
                    // scheduled solution is what actually runs them.
                    foreach (var obj in d.Objects)
                        if (obj is Orca_SolverComponent s) s.ExpireSolution(false);
                });
            }
        }

        /// <summary>キャンバス上の空気吸収パネル（Orca Solver の既定値源・全ソルバー共通）</summary>
        public static Orca_AirAbsorptionComponent FindIn(Grasshopper.Kernel.GH_Document document)
        {
            if (document == null) return null;
            // Returns the first unlocked panel in document order. Further panels are ignored, and
            // a locked panel is treated as absent, so solvers then fall back to the defaults.
            foreach (var obj in document.Objects)
                if (obj is Orca_AirAbsorptionComponent a && !a.Locked)
                    return a;
            return null;
        }
    }
}
