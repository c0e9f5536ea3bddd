/*
 * Builds a Directivity from a pattern chosen in the context menu, an Axis vector and a direction
 * count, and outputs it together with a text summary. The pattern is stored as an index into
 * Patterns; it is set by the menu, saved and restored through Write/Read, and shown in Message,
 * and any menu choice re-runs the solve. SolveInstance falls back to +X for a near-zero axis and
 * rejects direction counts outside 1..100000 with an error and no output. The summary reports the
 * axis read back from the Directivity and the squared pressure gain at the front, side and back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Orca.Core.Geometry;
using Orca.Core.Scenes;

namespace Orca.GH.Components
{
    /// <summary>
    /// 指向性パターン（軸対称な圧力ゲイン）を作る部品。
    /// 右クリックメニューでパターン（Monopole/Dipole/Cardioid）を選び、軸と方位数を入力して
    /// Orca Receiver（受音パターン）/ Orca Source（音源パターン）の Directivity 入力へ渡す。
    /// パターンはメニュー選択を永続化してコンポーネントの Message に表示する。
    /// </summary>
    public class Orca_DirectivityComponent : GH_Component
    {
        /// <summary>メニュー表示名とパターン値の対応。</summary>
        private static readonly (string label, DirectivityPattern pattern)[] Patterns =
        {
            ("Monopole (omnidirectional)", DirectivityPattern.Monopole),
            ("Dipole (figure-of-eight)", DirectivityPattern.Dipole),
            ("Cardioid (unidirectional)", DirectivityPattern.Cardioid),
        };

        /// <summary>編集中のパターン（Patterns への添字; 既定は Cardioid）。</summary>
        private int _patternIndex = 2;

        public Orca_DirectivityComponent()
            : base("Orca Directivity", "OrcaDir",
                   "Creates a directivity. Pick the pattern from the right-click menu (Monopole = omnidirectional / Dipole = figure-of-eight / Cardioid = unidirectional) and set the facing direction with Axis. The pressure gain g(theta) is evaluated analytically and g^2 is applied to energy (theta is the angle between the arrival direction and Axis). Connect the output to the Directivity input of Orca Receiver or Orca Source.",
                   "Orca", "02_Property") { }

        public override Guid ComponentGuid => new Guid("f8d3a1c5-6b92-4e07-a4d1-8c5f2e9b3d0a");

        protected override Bitmap Icon => Icons.Directivity;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddVectorParameter("Axis", "Axis", "Main-axis (facing) vector [-] (normalized before use; default +X).", GH_ParamAccess.item, new Rhino.Geometry.Vector3d(1, 0, 0));
            pManager.AddIntegerParameter("DirectionCount", "NDir", "Representative direction count [-] (Fibonacci sphere; table resolution for display/export only, weights are evaluated analytically; default 256).", GH_ParamAccess.item, 256);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Directivity", "Dir", "Directivity (to the Directivity input of Orca Receiver / Orca Source).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Directivity contents (pattern, axis, representative weights).", GH_ParamAccess.item);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // 現在選択のパターンにチェックを付けた排他ラジオ項目。
            for (int i = 0; i < Patterns.Length; i++)
            {
                // Copying the index gives each handler its own value; capturing the shared loop
                // variable would make every handler see the value after the loop ends, 3, which is
                // out of range for Patterns.
                int index = i;
                // The last argument checks only the entry whose index equals _patternIndex.
                Menu_AppendItem(menu, Patterns[i].label, (s, e) => SelectPattern(index), true, _patternIndex == i);
            }
        }

        /// <summary>メニューから選んだパターンを反映してソルバーを走らせる。</summary>
        private void SelectPattern(int index)
        {
            _patternIndex = index;
            // Message is refreshed before the solve runs, so the label changes immediately.
            UpdateMessage();
            // Passing true starts a new solution at once, so the output reflects the chosen
            // pattern.
            ExpireSolution(true);
        }

        /// <summary>現在のパターン名をコンポーネントの Message に反映する。</summary>
        private void UpdateMessage()
        {
            Message = Patterns[_patternIndex].pattern.ToString();
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("PatternIndex", _patternIndex);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The Cardioid index is set first so that it remains when no stored value is read.
            _patternIndex = 2;
            reader.TryGetInt32("PatternIndex", ref _patternIndex);
            // Any stored index outside 0..2 also falls back to Cardioid, so
            // Patterns[_patternIndex] cannot go out of range later.
            if (_patternIndex < 0 || _patternIndex >= Patterns.Length) _patternIndex = 2;
            UpdateMessage();
            return base.Read(reader);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Refreshing on every solve keeps the label in sync even when the index was changed
            // through Read.
            UpdateMessage();

            Rhino.Geometry.Vector3d axis = new Rhino.Geometry.Vector3d(1, 0, 0);
            DA.GetData(0, ref axis);
            // Axes shorter than 1e-9 count as zero; the solve continues with +X and only a
            // warning.
            if (axis.Length < 1e-9)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Axis is a zero vector; using +X.");
                axis = new Rhino.Geometry.Vector3d(1, 0, 0);
            }
            int n = 256;
            DA.GetData(1, ref n);
            // The error return leaves both outputs empty for this solve.
            if (n < 1 || n > 100000)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "DirectionCount must be between 1 and 100000.");
                return;
            }

            DirectivityPattern pattern = Patterns[_patternIndex].pattern;
            var directivity = new Directivity(pattern, new Vec3(axis.X, axis.Y, axis.Z), n);

            // エネルギー重み g^2。
            double EnergyWeight(double cosTheta)
            {
                double g = directivity.PressureGain(cosTheta);
                return g * g;
            }

            Vec3 axisNorm = directivity.Axis;
            // n0 inserts thousands separators in the current culture, so 100000 prints as
            // "100,000" in English locales.
            string info = "Pattern: " + Patterns[_patternIndex].label + "\n" +
                          $"Axis: ({axisNorm.X:f2}, {axisNorm.Y:f2}, {axisNorm.Z:f2}) / directions {n:n0}\n" +
                          $"Energy weight g^2: front {EnergyWeight(1.0):f2} / side {EnergyWeight(0.0):f2} / back {EnergyWeight(-1.0):f2}";

            DA.SetData(0, directivity);
            DA.SetData(1, info);
        }
    }
}
