/*
 * Collects optional Min/Max numbers for nine field metrics into a dictionary of fixed color
 * ranges, outputs a text summary, and draws the same ranges as a table under the component body.
 * Each solve rebuilds the dictionary from scratch. A metric is dropped when Max is not above Min
 * or when neither bound is given; a one-sided bound is kept with the other side null (auto). A
 * signature string of the dictionary is compared with the previous one, and only on a change is a
 * document solution scheduled that expires every Orca_ProbeComponent. FindIn lets callers locate
 * the first unlocked instance in a document without any wiring.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Orca.Core.Field;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    /// <summary>
    /// 壁掛け式の色レンジ設定計算機。キャンバスに 1 個置くだけで、Probe の接続なしに
    /// 全 Probe（外部から使われる同一アセンブリを含む）へ適用される。指標ごとに
    /// Min/Max の計 18 ピン（すべて任意入力）を持ち、
    /// 内部状態として保持した辞書を ScheduleSolution で Probe へ配布する。
    /// </summary>
    public class Orca_ColorRangeComponent : GH_Component
    {
        /// <summary>現在の固定レンジ辞書（指標→(Min?, Max?)）。Probe 側から参照される。</summary>
        public IReadOnlyDictionary<FieldMetric, (double? min, double? max)> Ranges => _ranges;

        /// <summary>指標の表示名と列挙値の対応（入力ピン対・ビュー・署名の走査順）。</summary>
        internal static readonly (string name, FieldMetric metric)[] Entries =
        {
            ("SPL", FieldMetric.Spl),
            ("C50", FieldMetric.C50),
            ("C80", FieldMetric.C80),
            ("D50", FieldMetric.D50),
            ("Ts", FieldMetric.Ts),
            ("EDT", FieldMetric.Edt),
            ("T20", FieldMetric.T20),
            ("T30", FieldMetric.T30),
            ("Arrival", FieldMetric.ArrivalTime),
        };

        /// <summary>
        /// Holds only metrics that have at least one bound, so an absent key means the automatic
        /// range. It is exposed read-only through Ranges and read directly by the table view.
        /// </summary>
        private readonly Dictionary<FieldMetric, (double? min, double? max)> _ranges
            = new Dictionary<FieldMetric, (double? min, double? max)>();
        /// <summary>
        /// Starts empty, and an empty dictionary also yields an empty signature, so a first solve
        /// with no ranges schedules nothing, while a first solve with any range triggers a probe
        /// refresh.
        /// </summary>
        private string _lastSignature = "";

        public Orca_ColorRangeComponent()
            : base("Orca Color Range", "OrcaRange",
                   "Color-range settings panel. Place it on the canvas and every Orca Probe applies it " +
                   "without any wiring. Feed Min/Max per metric to fix its color range; leave inputs empty " +
                   "to keep the automatic range. Changing a value refreshes all probes.",
                   "Orca", "02_Property") { }

        public override Guid ComponentGuid => new Guid("b7d4f2a9-3e58-46c1-9a27-5c8e1d6b4f18");

        protected override Bitmap Icon => Icons.ColorRange;

        public override void CreateAttributes()
        {
            // Swaps in the table view so that the ranges are drawn beneath the normal component
            // box.
            m_attributes = new RangeTableAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Pins are added in pairs in Entries order, so metric k has Min at index 2k and Max at
            // 2k+1, which is the indexing SolveInstance reads; for example, C80 (k=2) uses pins 4
            // and 5.
            foreach (var entry in Entries)
            {
                int minIndex = pManager.AddNumberParameter(
                    entry.name + " Min", entry.name + "min",
                    $"Lower bound of the {entry.name} color range (leave empty for auto).",
                    GH_ParamAccess.item);
                // Optional, so an empty pin does not block the solve; it simply leaves that bound
                // as auto.
                pManager[minIndex].Optional = true;

                int maxIndex = pManager.AddNumberParameter(
                    entry.name + " Max", entry.name + "max",
                    $"Upper bound of the {entry.name} color range (leave empty for auto).",
                    GH_ParamAccess.item);
                pManager[maxIndex].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "Summary of the configured ranges.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Cleared first so that a bound removed from an input does not linger from the
            // previous solve.
            _ranges.Clear();
            StringBuilder sb = new StringBuilder("Fixed color ranges:\n");
            bool any = false;

            for (int k = 0; k < Entries.Length; k++)
            {
                double v = 0;
                double? min = null, max = null;
                // GetData returns false for an empty pin, so min stays null and that side stays
                // auto.
                if (DA.GetData(2 * k, ref v)) min = v;
                v = 0;
                if (DA.GetData(2 * k + 1, ref v)) max = v;

                // Max <= Min は警告して無視し、片側だけの指定はそのまま採用する（もう片側は auto）。
                if (min.HasValue && max.HasValue && max.Value <= min.Value)
                {
                    // The whole metric is skipped, not just one side: Min 80 with Max 60, or Min
                    // 70 with Max 70, leaves both sides auto.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"{Entries[k].name}: Max ({max.Value}) must be greater than Min ({min.Value}); ignored.");
                    continue;
                }
                // Leaving the metric out of the dictionary is what makes the table show "auto" and
                // keeps it out of the signature.
                if (!min.HasValue && !max.HasValue) continue;

                _ranges[Entries[k].metric] = (min, max);
                // For example, SPL Min 60 with an empty Max prints "SPL: 60 to auto".
                sb.AppendLine($"  {Entries[k].name}: {FormatValue(min)} to {FormatValue(max)}");
                any = true;
            }
            // any stays false when every metric was skipped, including those rejected by the Max
            // <= Min check.
            if (!any) sb.AppendLine("  (none: all metrics use the automatic range)");
            // TrimEnd drops the trailing newline left by the last AppendLine.
            DA.SetData(0, sb.ToString().TrimEnd());

            // レンジの実質内容が変わったときだけ Probe を再評価する（自身の再計算は署名で抑止）。
            string signature = BuildSignature();
            // For example, changing SPL Max from 90 to 95 changes the signature and refreshes the
            // probes, while re-solving with the same values yields the same string and schedules
            // nothing.
            if (signature != _lastSignature)
            {
                _lastSignature = signature;
                // The callback runs before the scheduled solution starts, and
                // ExpireSolution(false) only marks each probe, so the probes are recomputed in
                // that next solution rather than inside this one. Without a document, no refresh
                // is scheduled.
                OnPingDocument()?.ScheduleSolution(1, d =>
                {
                    foreach (IGH_DocumentObject obj in d.Objects)
                        if (obj is Orca_ProbeComponent probe) probe.ExpireSolution(false);
                });
            }
        }

        /// <summary>
        /// Uses up to four significant digits in invariant culture: 0.123456 prints "0.1235",
        /// 123456 prints "1.235E+05", and null prints "auto".
        /// </summary>
        internal static string FormatValue(double? v) =>
            v.HasValue ? v.Value.ToString("g4", CultureInfo.InvariantCulture) : "auto";

        /// <summary>文書内から有効（未ロック）な Orca Color Range 計算機を探す（なしはnull、複数は先頭）。</summary>
        public static Orca_ColorRangeComponent FindIn(GH_Document document)
        {
            // A null document yields null rather than throwing.
            if (document == null) return null;
            foreach (IGH_DocumentObject obj in document.Objects)
            {
                // Locked instances are passed over; with several unlocked ones, the first in the
                // document's object order wins.
                if (obj is Orca_ColorRangeComponent comp && !comp.Locked) return comp;
            }
            return null;
        }

        private string BuildSignature()
        {
            StringBuilder sb = new StringBuilder();
            // A null bound appends nothing, so an SPL range of Min 60 with no Max contributes
            // "Spl:60,;", which differs from Min 60 with Max 90 ("Spl:60,90;").
            foreach (var kv in _ranges) sb.Append(kv.Key).Append(':')
                .Append(kv.Value.min).Append(',').Append(kv.Value.max).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// 表形式ビュー。本体の下に canvas カプセルの表を足し、
        /// 9 指標の固定レンジ（指定なしは auto）を 1 枚に見せる。
        /// </summary>
        private sealed class RangeTableAttributes : GH_ComponentAttributes
        {
            private const float RowH = 13f;   // 1行あたり高さ [px]
            private const float PadY = 4f;    // 表の上下余白 [px]
            private const float PadX = 6f;    // 表の水平余白 [px]

            private static readonly Color LabelColor = Color.FromArgb(85, 90, 98);
            private static readonly Color ValueColor = Color.FromArgb(50, 80, 140);
            private static readonly Color AutoColor = Color.FromArgb(150, 155, 162);
            private static readonly Color RuleColor = Color.FromArgb(220, 223, 228);

            /// <summary>
            /// Table rectangle set in Layout and used by Render; it sits directly below the base
            /// component box.
            /// </summary>
            private RectangleF _panel;

            public RangeTableAttributes(Orca_ColorRangeComponent owner) : base(owner) { }

            /// <summary>本体の下に表の枠を足して境界を再計算する。</summary>
            protected override void Layout()
            {
                // Base layout first sizes the normal box; the table then adds 4*2 + 13*9 = 125 px,
                // and Bounds grows by 127 px so that the component's bounds include the table plus
                // a 2 px gap.
                base.Layout();
                RectangleF bounds = Bounds;
                float height = PadY * 2f + RowH * Orca_ColorRangeComponent.Entries.Length;
                _panel = new RectangleF(bounds.X, bounds.Bottom, bounds.Width, height);
                bounds.Height += height + 2f;
                Bounds = bounds;
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                // Only the Objects channel draws the table; the other channels are left to the
                // base renderer.
                if (channel != GH_CanvasChannel.Objects) return;

                // Passing Selected and Owner.Locked lets the table take the same selected and
                // disabled styling as the component body.
                using (GH_Capsule capsule = GH_Capsule.CreateCapsule(_panel, GH_Palette.White, 3, 0))
                    capsule.Render(graphics, Selected, Owner.Locked, false);

                var owner = (Orca_ColorRangeComponent)Owner;
                // The fonts, brushes and pen are created on each render and disposed by the using
                // blocks.
                using (var labelFont = new Font("Segoe UI", 6.0f, FontStyle.Bold))
                using (var valueFont = new Font("Segoe UI", 6.0f))
                using (var labelBrush = new SolidBrush(LabelColor))
                using (var valueBrush = new SolidBrush(ValueColor))
                using (var autoBrush = new SolidBrush(AutoColor))
                using (var rulePen = new Pen(RuleColor))
                {
                    for (int i = 0; i < Orca_ColorRangeComponent.Entries.Length; i++)
                    {
                        // For example, row 2 starts at _panel.Y + 4 + 26.
                        float top = _panel.Y + PadY + i * RowH;
                        // A separator is drawn above every row except the first, inset by half of
                        // the horizontal padding on each side.
                        if (i > 0)
                            graphics.DrawLine(rulePen, _panel.X + PadX * 0.5f, top,
                                              _panel.Right - PadX * 0.5f, top);
                        var (name, metric) = Orca_ColorRangeComponent.Entries[i];
                        graphics.DrawString(name, labelFont, labelBrush, _panel.X + PadX - 2f, top + 1.5f);

                        // Reads the owner's private dictionary directly, so the table always
                        // matches the last solve; metrics without an entry are shown as "auto"
                        // with the grey brush.
                        bool hasRange = owner._ranges.TryGetValue(metric, out var range);
                        string text = hasRange
                            ? $"{Orca_ColorRangeComponent.FormatValue(range.min)} - {Orca_ColorRangeComponent.FormatValue(range.max)}"
                            : "auto";
                        // Measuring the text lets the value be right-aligned against the panel's
                        // right edge minus the padding.
                        SizeF size = graphics.MeasureString(text, valueFont);
                        graphics.DrawString(text, valueFont, hasRange ? valueBrush : autoBrush,
                                            _panel.Right - PadX - size.Width + 2f, top + 1.5f);
                    }
                }
            }
        }
    }
}
