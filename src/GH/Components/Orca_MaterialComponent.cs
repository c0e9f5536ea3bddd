/*
 * Turns absorption, scattering and transmission lists into a Material; each list is either
 * expanded from one value to all octave bands or taken as is when it has exactly the band count. A
 * preset chosen from the context menu is stored as an index into MaterialPresets.All (-1 means
 * manual) and written into the persistent data of the Absorption and Scattering pins, while a
 * wired pin still delivers its wire's data. The index is saved by Write/Read and shown in Message,
 * and the bar graph reads the absorption of the last Material built. An invalid list length or a
 * failing Material constructor reports an error and returns with no output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Scenes;

namespace Orca.GH.Components
{
    /// <summary>
    /// 材質を作る部品。右クリックメニューでプリセットを選ぶと
    /// Absorption/Scattering 入力の既定値にプリセット値を書き込む（配線済みの入力は
    /// そのワイヤを優先して素通し）。プリセットを「なし」に戻せば手入力の値をそのまま使う。
    /// 選択中のプリセット名はコンポーネントの Message に表示する。
    /// </summary>
    public class Orca_MaterialComponent : GH_Component
    {
        /// <summary>編集中のプリセット（MaterialPresets.All への添字; -1=手入力）。</summary>
        private int _presetIndex = -1;

        /// <summary>バーグラフ表示用の吸音率。</summary>
        private double[] _plotAbsorption = { 0.1, 0.1, 0.1, 0.1, 0.1, 0.1 };

        public Orca_MaterialComponent()
            : base("Orca Material", "OrcaMat",
                   "Creates a material. Pick a preset from the right-click menu to write its absorption and scattering defaults into the input pins, or connect values to override them. Preset scattering is always 0.1. Inputs accept either 1 value (replicated to all bands) or 6 octave-band values from 125 Hz to 4 kHz.",
                   "Orca", "02_Property") { }

        public override Guid ComponentGuid => new Guid("a1f3d9b2-4c86-4e0f-8f21-9d6b3a5c7e01");

        protected override Bitmap Icon => Icons.Material;

        /// <summary>
        /// The bounds check also treats a stored index beyond the current preset count as manual,
        /// since Read does not validate it.
        /// </summary>
        private bool HasSelectedPreset => _presetIndex >= 0 && _presetIndex < MaterialPresets.All.Count;
        /// <summary>
        /// Absorption counts as custom as soon as its pin has any wire.
        /// </summary>
        private bool HasCustomAbsorption => Params.Input.Count > 0 && Params.Input[0].SourceCount > 0;
        /// <summary>
        /// For example, with a preset selected and Absorption wired, the material is treated as
        /// custom and Message shows "Manual input".
        /// </summary>
        private bool IsCustomMaterial => !HasSelectedPreset || HasCustomAbsorption;

        /// <summary>吸音率のバーグラフ＋選択プリセット名つきビューを使う。</summary>
        public override void CreateAttributes()
        {
            // Delegates are passed so the view reads the current plot data, preset name and wiring
            // state each time it draws, not once at creation.
            m_attributes = new Orca.GH.UI.MaterialBarGraphAttributes(
                this,
                () => _plotAbsorption,
                () => HasSelectedPreset ? MaterialPresets.All[_presetIndex].Name : null,
                () => HasCustomAbsorption);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // A single default of 0.1 is replicated to every band by Expand.
            pManager.AddNumberParameter("Absorption", "Abs", "Absorption coefficient alpha [0-1] (1 or 6 values; presets write default values here).",
                                             GH_ParamAccess.list, 0.1);
            pManager.AddNumberParameter("Scattering", "Sct", "Scattering coefficient s [0-1] (1 or 6 values; presets write 0.1 here).",
                                             GH_ParamAccess.list, 0.1);
            pManager.AddNumberParameter("Transmission", "Trn", "Transmission coefficient tau [0-1] (1 or 6 values).",
                                             GH_ParamAccess.list, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Material", "Mat", "Material (to Orca Room).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Material contents (per-band values).", GH_ParamAccess.item);
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // Choosing manual input does not touch the pins, so the last preset's values stay as
            // the editable starting values.
            Menu_AppendItem(menu, "Manual input (clear preset)", (s, e) => SelectPreset(-1), true, _presetIndex < 0);
            Menu_AppendSeparator(menu);
            // 現在の選択プリセットのみにチェックを付ける排他ラジオ項目（パターン部品と同方式）。
            for (int i = 0; i < MaterialPresets.All.Count; i++)
            {
                int index = i;
                // The index is copied per iteration for the same reason as in the directivity
                // menu: each handler must capture its own value.
                Menu_AppendItem(menu, MaterialPresets.All[i].Name, (s, e) => SelectPreset(index), true, _presetIndex == i);
            }
        }

        /// <summary>メニューから選んだプリセットの属性値を入力ピンへ反映してソルバーを走らせる。</summary>
        private void SelectPreset(int index)
        {
            _presetIndex = index;
            if (HasSelectedPreset)
            {
                // onlyUnwired false overwrites persistent data even on wired pins, and
                // expireInputs true marks those pins as expired so they pick up the new values.
                ApplyPresetDefaults(MaterialPresets.All[_presetIndex], onlyUnwired: false, expireInputs: true);
            }
            UpdateMessage();
            ExpireSolution(true);
        }

        private void UpdateMessage()
        {
            if (IsCustomMaterial)
            {
                Message = "Manual input";
                return;
            }
            Message = MaterialPresets.All[_presetIndex].Name;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("PresetIndex", _presetIndex);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            _presetIndex = -1;
            reader.TryGetInt32("PresetIndex", ref _presetIndex);
            UpdateMessage();
            return base.Read(reader);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            UpdateMessage();

            if (HasSelectedPreset)
            {
                // While a preset is selected, each solve rewrites the defaults of unwired pins, so
                // hand edits to those pins are replaced. No input expiry is raised from inside the
                // running solve.
                ApplyPresetDefaults(MaterialPresets.All[_presetIndex], onlyUnwired: true, expireInputs: false);
            }

            var absIn = new List<double>();
            var sctIn = new List<double>();
            var trnIn = new List<double>();
            DA.GetDataList(0, absIn);
            DA.GetDataList(1, sctIn);
            DA.GetDataList(2, trnIn);

            // Band count comes from the band definition, so Expand and the error text follow it
            // rather than a fixed number.
            int bands = BandDefinition.OctaveBands125To4k().Count;
            double[] absorption = Expand(absIn, bands, "Absorption");
            double[] scattering = Expand(sctIn, bands, "Scattering");
            double[] transmission = Expand(trnIn, bands, "Transmission");
            // Each Expand posts its own error first, so all three faulty inputs can be reported
            // before the return.
            if (absorption == null || scattering == null || transmission == null) return;

            Material material;
            try
            {
                // Values the Material constructor rejects surface as the exception message in an
                // error.
                material = new Material(absorption, scattering, transmission);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            // バーグラフ用：配線後の吸音率。
            _plotAbsorption = (double[])material.Absorption.Clone();

            // Infoテキスト
            string info = IsCustomMaterial
                ? "Manual input"
                : $"Input defaults from preset: {MaterialPresets.All[_presetIndex].Name}";
            // f2 gives two decimals in the current culture, for example 0.35 prints as "0.35".
            info += "\nabs: " + string.Join(", ", Array.ConvertAll(material.Absorption, v => v.ToString("f2")));
            info += "\nsct: " + string.Join(", ", Array.ConvertAll(material.Scattering, v => v.ToString("f2")));
            info += "\ntrn: " + string.Join(", ", Array.ConvertAll(material.Transmission, v => v.ToString("f2")));

            DA.SetData(0, material);
            DA.SetData(1, info);
        }

        private void ApplyPresetDefaults(MaterialPreset preset, bool onlyUnwired, bool expireInputs)
        {
            SetNumberDefaults(0, preset.Absorption, onlyUnwired, expireInputs);
            // Preset scattering is a flat 0.1 with as many entries as the preset's absorption
            // array.
            SetNumberDefaults(1, Uniform(preset.Absorption.Length, 0.1), onlyUnwired, expireInputs);
        }

        private void SetNumberDefaults(int index, double[] values, bool onlyUnwired, bool expireInputs)
        {
            // Only a number parameter is written to; any other parameter type at that index is
            // left untouched.
            if (!(Params.Input[index] is Param_Number number)) return;
            // Skips wired pins when asked, so a solve-time refresh does not overwrite the
            // persistent data behind a wire.
            if (onlyUnwired && number.SourceCount > 0) return;

            // Clearing first makes this a replacement, so a 6-value preset never stacks onto the
            // old values.
            number.PersistentData.Clear();
            foreach (double value in values)
                number.PersistentData.Append(new GH_Number(value));
            if (expireInputs) number.ExpireSolution(false);
        }

        /// <summary>
        /// 1値→全帯域へ複製／6値→そのまま／それ以外→エラーメッセージで案内したうえでnull返却。
        /// 入力取りまとめの責務のため、部品側へ置く。
        /// </summary>
        private double[] Expand(System.Collections.Generic.List<double> values, int bands, string name)
        {
            // For example, [0.3] with 6 bands gives six copies of 0.3, six values pass through
            // unchanged, and [0.1, 0.2] posts "must have 1 or 6 values (band count); currently 2."
            // and returns null.
            if (values.Count == 1)
            {
                double[] arr = new double[bands];
                for (int i = 0; i < bands; i++) arr[i] = values[0];
                return arr;
            }
            if (values.Count == bands)
            {
                return values.ToArray();
            }
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} must have 1 or {bands} values (band count); currently {values.Count}.");
            return null;
        }

        private static double[] Uniform(int count, double value)
        {
            double[] array = new double[count];
            for (int i = 0; i < count; i++) array[i] = value;
            return array;
        }
    }
}
