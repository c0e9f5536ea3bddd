using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using System;
using System.Drawing;

namespace Orca.GH.UI
{
    /// <summary>Plot data for a magnitude spectrum. Default = empty: no curve is drawn.</summary>
    internal sealed class FftPlotData
    {
        /// <summary>
        /// Freq and Mag are read in pairs, so Mag must be at least as long as Freq when two or more
        /// points are drawn.
        /// </summary>
        public double[] Freq = Array.Empty<double>();
        public double[] Mag = Array.Empty<double>();
        public bool Db;          // magnitude unit for the title
        public double Nyquist;   // x-axis range upper bound [Hz]; 0 = unknown
    }

    /// <summary>
    /// Component attributes drawing a small magnitude-spectrum plot below the
    /// component. X = linear frequency (0 Hz - Nyquist); Y = linear magnitude
    /// (snapped headroom) or an 80 dB range below the snapped peak.
    /// NaN/Inf magnitudes are coerced to the floor.
    /// </summary>
    internal sealed class FftPlotAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// PlotWidth is not used by Layout; the block width comes from Block below.
        /// </summary>
        const float PlotWidth = 300f;
        const float PlotHeight = 150f;
        const float LeftInset = 42f;   // y-axis label column
        const float RightInset = 8f;
        const float TopInset = 8f;
        const float BottomInset = 16f; // x-axis label strip
        const float TitleH = 14f;      // title strip above the panel
        const float SidePad = 3f;      // panel inset from the block sides
        const float BottomPad = 4f;    // padding below the panel
        static readonly Color AxisColor = Color.FromArgb(150, 155, 162);
        static readonly Color GridColor = Color.FromArgb(222, 225, 230);
        static readonly Color CurveColor = Color.FromArgb(45, 110, 190);
        static readonly Color LabelColor = Color.FromArgb(80, 85, 92);

        readonly Func<FftPlotData> _data;
        RectangleF _panel;

        public FftPlotAttributes(GH_Component owner, Func<FftPlotData> data) : base(owner)
        {
            _data = data;
        }

        protected override void Layout()
        {
            base.Layout();
            RectangleF b = Bounds;

            // Widen the block to at least the plot's width, sliding the outputs right.
            const float Block = 306f;
            // Only widens, never shrinks; a component already 306 px wide or more keeps its width
            // and slot positions.
            float growWidth = Math.Max(0f, Block - b.Width);
            if (growWidth > 0f)
            {
                foreach (var o in Owner.Params.Output)
                    if (o.Attributes != null)
                    {
                        o.Attributes.Pivot = new PointF(o.Attributes.Pivot.X + growWidth, o.Attributes.Pivot.Y);
                        RectangleF ob = o.Attributes.Bounds;
                        ob.X += growWidth;
                        o.Attributes.Bounds = ob;
                    }
                b.Width += growWidth;
            }

            // Panel below the component, after the title strip.
            _panel = new RectangleF(b.X + SidePad, b.Bottom + TitleH,
                                    b.Width - 2f * SidePad, PlotHeight);

            // The block grows to include the title strip, the panel and padding so the plot falls
            // inside the component's hit area.
            b.Height += TitleH + PlotHeight + BottomPad;
            Bounds = b;
        }

        /// <summary>Inner data area (left/bottom label insets).</summary>
        RectangleF PlotArea() => new RectangleF(
            _panel.X + LeftInset, _panel.Y + TopInset,
            _panel.Width - LeftInset - RightInset,
            _panel.Height - TopInset - BottomInset);

        protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
        {
            base.Render(canvas, g, channel);
            if (channel != GH_CanvasChannel.Objects) return;

            FftPlotData data = _data();
            RectangleF plot = PlotArea();

            // Frame.
            using (GH_Capsule cap = GH_Capsule.CreateCapsule(_panel, GH_Palette.White, 3, 0))
                cap.Render(g, Selected, Owner.Locked, false);

            // Title (kind + unit) above the panel.
            using (var tf = new Font("Segoe UI", 6.5f, FontStyle.Bold))
            using (var lb = new SolidBrush(LabelColor))
                g.DrawString(data == null ? "Spectrum" : data.Db ? "Magnitude [dB]" : "Magnitude",
                    tf, lb, _panel.X + LeftInset, _panel.Y - TitleH + 1f);

            // An unknown Nyquist falls back to 1 so the frequency division never divides by zero.
            double nyq = data != null && data.Nyquist > 0 ? data.Nyquist : 1.0;
            double yMin, yMax;
            if (data == null || data.Mag.Length == 0)
            {
                yMin = 0.0; yMax = 1.0;
            }
            else if (data.Db)
            {
                double mx = double.NegativeInfinity;
                for (int k = 0; k < data.Mag.Length; k++)
                    if (!double.IsNaN(data.Mag[k]) && data.Mag[k] > mx) mx = data.Mag[k];
                // Snapped ceiling: a negative peak rounds up to the next 10 dB, e.g. -3.2 dB gives
                // 0 to -80 dB.
                yMax = mx > 0 ? NiceCeil(mx) : Math.Ceiling(mx / 10.0) * 10.0;
                yMin = yMax - 80.0;    // fixed 80dB visible range
            }
            else
            {
                // Negative magnitudes never raise the peak; all-nonpositive data uses a 0 to 1
                // range.
                double mx = 0.0;
                for (int k = 0; k < data.Mag.Length; k++)
                    if (data.Mag[k] > mx) mx = data.Mag[k];
                yMax = mx > 0 ? NiceCeil(mx) : 1.0;
                yMin = 0.0;
            }
            // Guards against a zero or inverted span before the division in the point mapping.
            if (yMax <= yMin) yMax = yMin + 1.0;

            DrawAxesAndGrid(g, plot, nyq, yMin, yMax);

            // Needs at least two points because DrawLines rejects fewer.
            if (data != null && data.Freq.Length >= 2)
            {
                var pts = new PointF[data.Freq.Length];
                for (int k = 0; k < data.Freq.Length; k++)
                {
                    float x = plot.Left + (float)(plot.Width * (data.Freq[k] / nyq));
                    double v = data.Mag[k];
                    if (double.IsNaN(v) || double.IsInfinity(v)) v = yMin;  // coerce to the floor
                    double frac = (v - yMin) / (yMax - yMin);
                    if (frac < 0.0) frac = 0.0;
                    if (frac > 1.0) frac = 1.0;
                    float y = plot.Bottom - (float)(plot.Height * frac);
                    pts[k] = new PointF(x, y);
                }

                // Clip is saved and restored so the curve stays inside the plot without clipping
                // later drawing.
                var prev = g.Clip;
                g.SetClip(plot);
                using (var pen = new Pen(CurveColor, 1.1f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                    g.DrawLines(pen, pts);
                g.Clip = prev;
                prev.Dispose();
            }
        }

        void DrawAxesAndGrid(Graphics g, RectangleF plot,
            double nyq, double yMin, double yMax)
        {
            using (var axisPen = new Pen(AxisColor))
            using (var gridPen = new Pen(GridColor))
            using (var lf = new Font("Segoe UI", 5.5f))
            using (var lb = new SolidBrush(LabelColor))
            {
                g.DrawLine(axisPen, plot.Left, plot.Top, plot.Left, plot.Bottom);
                g.DrawLine(axisPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);

                // Y: labels at bottom, middle and top; gridline in the middle.
                foreach (double t in new[] { 0.0, 0.5, 1.0 })
                {
                    double v = yMin + (yMax - yMin) * t;
                    float y = plot.Bottom - (float)(plot.Height * t);
                    if (t > 0.0 && t < 1.0) g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                    string lab = Math.Abs(v) >= 100 ? v.ToString("0") : v.ToString("0.##");
                    SizeF s = g.MeasureString(lab, lf);
                    g.DrawString(lab, lf, lb, plot.Left - 2f - s.Width, y - s.Height / 2f);
                }

                // X = linear frequency: ~6 "nice" steps from 0 to Nyquist.
                double step = NiceStep(nyq, 6);
                // The small tolerance keeps the Nyquist tick when repeated step additions land
                // just above it.
                for (double fq = 0.0; fq <= nyq + step * 1e-6; fq += step)
                {
                    float x = plot.Left + (float)(plot.Width * (fq / nyq));
                    g.DrawLine(axisPen, x, plot.Bottom, x, plot.Bottom + 3f);
                    if (fq > 0.0) g.DrawLine(gridPen, x, plot.Top, x, plot.Bottom);
                    string lab = FreqLabel(fq);
                    SizeF s = g.MeasureString(lab, lf);
                    // Label at 0 Hz is left-aligned and the last one right-aligned so neither
                    // overhangs the plot edge.
                    float lx = fq <= 0.0 ? x : fq >= nyq - step * 1e-6 ? x - s.Width : x - s.Width / 2f;  // edge labels shift inward
                    g.DrawString(lab, lf, lb, lx, plot.Bottom + 2f);
                }
                SizeF us = g.MeasureString("Hz", lf);  // unit at the top-right corner
                g.DrawString("Hz", lf, lb, plot.Right - us.Width, plot.Top - us.Height - 1f);
            }
        }

        static string FreqLabel(double hz)
            => hz >= 1000.0
                ? (hz / 1000.0 is double k && k == Math.Floor(k) ? k.ToString("0") : k.ToString("0.#")) + "k"
                : hz.ToString("0");  // <1 kHz: plain Hz

        /// <summary>A 1/2/5/10 step splitting the range into about <paramref name="target"/> parts.</summary>
        static double NiceStep(double range, int target)
        {
            if (range <= 0) return 1.0;
            double raw = range / target;
            // Example: range 24000 split into 6 gives raw 4000, p 1000, c 4, so the step is 5000.
            double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double c = raw / p;
            return (c < 1.5 ? 1.0 : c < 3.0 ? 2.0 : c < 7.0 ? 5.0 : 10.0) * p;
        }

        /// <summary>The next 1/2/5/10 value at or above <paramref name="v"/>.</summary>
        static double NiceCeil(double v)
        {
            // Non-positive values return 1; a dB plot snaps its non-positive peaks itself.
            if (v <= 0) return 1.0;
            double p = Math.Pow(10, Math.Floor(Math.Log10(v)));
            double c = v / p;
            // Example: 0.37 gives p 0.1, c 3.7, so the ceiling is 0.5.
            return (c <= 1.0 ? 1.0 : c <= 2.0 ? 2.0 : c <= 5.0 ? 5.0 : 10.0) * p;
        }
    }
}
