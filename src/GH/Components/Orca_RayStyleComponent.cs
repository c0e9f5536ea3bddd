/*
 * Collects eight style inputs into a RayStyle, clamping the numbers and mapping the choice strings
 * to enum values or fixed names, and outputs it for the ray animation component's Param input.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Orca.GH.UI;

namespace Orca.GH.Components
{
    /// <summary>
    /// 音線ビジュアライゼーションの表示スタイルを構成するコンポーネント。
    /// 点/線・点の大きさ・尾の長さ・配色方式・カラーマップ・パワー表示範囲・
    /// 再生速度・最大描画本数を 1 か所にまとめる。
    /// 出力の RayStyle を <c>Orca Ray Anim</c> の Param 入力へ渡す。
    /// </summary>
    public class Orca_RayStyleComponent : GH_Component
    {
        public Orca_RayStyleComponent()
            : base("Orca Ray Style", "OrcaRayStyle",
                   "Configures the ray-animation display style (connect to the Param input of Orca Ray Anim). " +
                   "Style (point = dot at the wavefront / tail = trailing line), size [px], tail length [ms], coloring (power / order / mono), color map (jet / gray) and the maximum number of drawn rays.",
                   "Orca", "03_Solver")
        { }

        public override Guid ComponentGuid =>
            new Guid("d2f8b6a4-5e17-49c3-8b02-1a7e3c6d5b40");

        protected override System.Drawing.Bitmap Icon => Icons.RayStyle;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads these inputs by index 0 to 7, so the registration order must
            // stay in step with it.
            pManager.AddParameter(new OrcaChoiceParam(
                "Style", "Style",
                "Display style: point (dot at the wavefront) / tail (trailing line). Default tail. Right-click the pin to pick.",
                new[] { "point", "tail" }, "tail"));
            pManager.AddNumberParameter(
                "Size", "Size",
                "Size [px] (point = dot radius / tail = line width). Default 3.",
                GH_ParamAccess.item, 3.0);
            pManager.AddNumberParameter(
                "TailLength", "TailLen",
                "Tail length [ms] (tail style only). Default 0.5.",
                GH_ParamAccess.item, 0.5);
            pManager.AddParameter(new OrcaChoiceParam(
                "ColorBy", "ColorBy",
                "Coloring: power (power level [dB]) / order (reflection order) / mono (single color). Default power. Right-click the pin to pick.",
                new[] { "power", "order", "mono" }, "power"));
            pManager.AddParameter(new OrcaChoiceParam(
                "ColorMap", "ColorMap",
                "Color map: jet / gray. Default jet. Right-click the pin to pick.",
                new[] { "jet", "gray" }, "jet"));
            pManager.AddNumberParameter(
                "PowerRange", "dBRange",
                "Range for power coloring [dB] (maps 0 to -this value). Default 60.",
                GH_ParamAccess.item, 60.0);
            pManager.AddNumberParameter(
                "Speed", "Speed",
                "Playback speed (real-time factor). Default 1/200 = 0.005 (about 1.7 m per second).",
                GH_ParamAccess.item, 1.0 / 200.0);
            pManager.AddIntegerParameter(
                "MaxRays", "MaxRays",
                "Maximum number of drawn rays (excess rays are thinned out). Default 2000.",
                GH_ParamAccess.item, 2000);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Style", "Style",
                "Ray display style (connect to the Param input of Orca Ray Anim).",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var style = new RayStyle();

            // These locals mirror the input defaults; each one is kept whenever DA.GetData finds
            // no data for its input.
            string s = "tail";
            string cb = "power";
            string cm = "jet";
            double size = 3.0;
            double tail = 0.5;
            double range = 60.0;
            double speed = 1.0 / 200.0;
            int maxRays = 2000;

            DA.GetData(0, ref s);
            DA.GetData(1, ref size);
            DA.GetData(2, ref tail);
            DA.GetData(3, ref cb);
            DA.GetData(4, ref cm);
            DA.GetData(5, ref range);
            DA.GetData(6, ref speed);
            DA.GetData(7, ref maxRays);

            // Any text starting with "p", after trimming and case folding, selects point;
            // everything else selects tail.
            style.Style = s.Trim().ToLowerInvariant().StartsWith("p")
                ? RayDrawStyle.Point
                : RayDrawStyle.Tail;
            style.Size = Math.Max(0.5, size);
            // Milliseconds are converted to seconds, e.g. 0.5 ms gives 0.0005 s; negative values
            // become 0.
            style.TailSeconds = Math.Max(0.0, tail) / 1000.0;
            style.ColorBy = ParseColorBy(cb);
            // Every value other than "gray" falls back to "jet".
            style.ColorMap = string.Equals(cm.Trim(), "gray", StringComparison.OrdinalIgnoreCase)
                ? "gray"
                : "jet";
            // A floor of 1 dB keeps the division by PowerRangeDb in the power coloring finite.
            style.PowerRangeDb = Math.Max(1.0, range);
            style.PlaybackSpeed = Math.Max(1e-4, speed);
            // At least one ray is always drawn.
            style.MaxRays = Math.Max(1, maxRays);

            DA.SetData(0, style);
        }

        private static RayColorMode ParseColorBy(string s)
        {
            // Unknown text, including "power", falls back to power coloring.
            switch (s.Trim().ToLowerInvariant())
            {
                case "order": return RayColorMode.Order;
                case "mono":  return RayColorMode.Mono;
                default:      return RayColorMode.Power;
            }
        }
    }
}
