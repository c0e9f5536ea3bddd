/*
 * Custom Grasshopper component attributes widen the component body to make room for a band metric
 * table left of the output parameters, and add waveform, energy decay curve and play-button panels
 * below the body. Layout shifts the outputs right by the added width, computes every panel
 * rectangle in canvas coordinates, and grows Bounds to enclose them. Render draws custom content
 * only on the Objects channel and fetches fresh plot data from the supplied delegate on every
 * call. Render and RespondToMouseDown both read rectangles set by Layout, so Layout must run
 * first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Orca.Core.Acoustics;

namespace Orca.GH.UI
{
    /// <summary>
    /// Orca IR in canvas form factor: band metric table beside the output parameters,
    /// waveform + EDC graphs below the component body, and a play control at the bottom.
    /// </summary>
    internal sealed class IrGraphAttributes : GH_ComponentAttributes
    {
        // ---- layout -------------------------------------------------------
        private const float HeaderGap = 300f;  // extra body width that holds the table
        /// <summary>
        /// Outer panel heights; the plotted region inside is smaller by TopInset and BottomInset,
        /// e.g. 132 - 8 - 17 = 107 for the waveform.
        /// </summary>
        private const float WaveHeight = 132f;
        private const float EdcHeight = 140f;
        private const float TitleTextH = 12f;
        private const float GapTitleToGraph = 2f;
        private const float GapGraphToTitle = 10f;
        private const float BodyToTitle = 3f;
        /// <summary>
        /// Margins between a panel and its PlotArea; the left margin holds the rotated Y axis title
        /// and the tick numbers, and the bottom margin holds the time labels.
        /// </summary>
        private const float LeftInset = 30f;
        private const float RightInset = 8f;
        private const float TopInset = 8f;
        private const float BottomInset = 17f;
        private const float BottomPad = 4f;

        // table (rows + column dividers; no interior grid)
        private const float HeaderRowH = 12f;
        /// <summary>
        /// Row pitch used by every table row; row r starts at dataTop + r × 16.
        /// </summary>
        private const float DataRowH = 16f;
        private const int TableRowCount = 5;             // T20 T30 C50 MTI STI
        private const float TableHeight = 92f;          // 12 + 5×16

        // bottom play button
        private const float PlayButtonH = 20f;
        /// <summary>
        /// Also the width of the table's label column, so the two line up.
        /// </summary>
        private const float PlayButtonW = 56f;
        private const float PlayButtonGap = 5f;

        /// <summary>
        /// Bottom of the EDC axis: DbToY maps 0 dB to the plot top and -60 dB to the bottom, and
        /// clamps anything outside that range.
        /// </summary>
        private const double FloorDb = -60.0;

        // Colors.
        private static readonly Color AxisColor = Color.FromArgb(150, 155, 162);
        private static readonly Color GridColor = Color.FromArgb(220, 223, 228);
        private static readonly Color WaveColor = Color.FromArgb(60, 90, 150);
        private static readonly Color LabelColor = Color.FromArgb(85, 90, 98);
        private static readonly Color T20LineColor = Color.FromArgb(228, 55, 145);   // pink
        private static readonly Color T30LineColor = Color.FromArgb(150, 195, 40);   // green
        private static readonly Color EdcBlack = Color.FromArgb(30, 30, 30);

        /// <summary>
        /// These three arrays are indexed in parallel by band 0..5; FreqMode and the
        /// BandMetrics/BandEdc lookups use the same index.
        /// </summary>
        private static readonly string[] BandLabels = { "125", "250", "500", "1k", "2k", "4k" };
        private static readonly string[] BandHz = { "125", "250", "500", "1000", "2000", "4000" };
        private static readonly Color[] BandColors =
        {
            Color.FromArgb(200, 60, 60),    // 125
            Color.FromArgb(230, 140, 40),   // 250
            Color.FromArgb(165, 170, 45),   // 500
            Color.FromArgb(60, 160, 85),    // 1k
            Color.FromArgb(45, 150, 195),   // 2k
            Color.FromArgb(140, 80, 180)    // 4k
        };

        /// <summary>
        /// The delegates are read on every render or click, so panels and the button reflect the
        /// owner's current state without a new layout.
        /// </summary>
        private readonly Func<IrPlotData> _data;
        private readonly Func<bool> _canPlay;
        private readonly Action _play;
        /// <summary>
        /// Bottom of the component body before the panels are added; the graph stack is positioned
        /// from here.
        /// </summary>
        private float _bodyBottom;

        // Panel rects in canvas coordinates (set in Layout).
        private RectangleF _wave;
        private RectangleF _edc;
        private RectangleF _table;
        private RectangleF _playButton;

        public IrGraphAttributes(GH_Component owner, Func<IrPlotData> data, Func<bool> canPlay, Action play)
            : base(owner)
        {
            _data = data;
            _canPlay = canPlay;
            _play = play;
        }

        /// <summary>
        /// Called by Grasshopper before drawing; base.Layout sizes the body and parameters, and
        /// this override then widens and lengthens the result.
        /// </summary>
        protected override void Layout()
        {
            base.Layout();
            RectangleF bounds = Bounds;
            float bodyTop = bounds.Y;
            float bodyBottom = bounds.Bottom;
            float paramsRight = bounds.Right;
            // paramsRight starts at the body's right edge and shrinks to the leftmost output's
            // left edge, read before the shift so the table begins where the outputs used to
            // start.
            foreach (IGH_Param output in Owner.Params.Output)
            {
                if (output.Attributes != null) paramsRight = Math.Min(paramsRight, output.Attributes.Bounds.Left);
            }

            float addedWidth = HeaderGap;
            foreach (IGH_Param output in Owner.Params.Output)
            {
                if (output.Attributes == null) continue;
                // Both pivot and bounds move by the added width so the output grips and their
                // wires follow the shifted parameters.
                output.Attributes.Pivot = new PointF(output.Attributes.Pivot.X + addedWidth, output.Attributes.Pivot.Y);
                RectangleF b = output.Attributes.Bounds;
                b.X += addedWidth;
                output.Attributes.Bounds = b;
            }
            bounds.Width += addedWidth;

            _bodyBottom = bodyBottom;

            // --- Top table: fixed 5 rows in the added width, vertically centered
            // over the body.
            float tableW = addedWidth - 8f;
            // The table is capped to the body height minus 4, so a body shorter than 96 gets a
            // shorter table rectangle.
            float tableH = Math.Min(TableHeight, (bodyBottom - bodyTop - 4f));
            // Vertical centering: with a 60 tall body, tableH = min(92, 56) = 56 and the table
            // starts 2 below the body top.
            float tableTop = bodyTop + (bodyBottom - bodyTop - tableH) / 2f;
            _table = new RectangleF(paramsRight + 4f, tableTop, tableW, tableH);

            // --- Graphs below the body. ---
            // Waveform and EDC share the same plot span so their x-time axes match exactly.
            float gfxLeft = bounds.X + 2f;
            float gfxW = bounds.Width - 4f;
            // The gap 3 + 12 + 2 = 17 below the body leaves room for the title that DrawTitle
            // places above the panel.
            float waveY = _bodyBottom + BodyToTitle + TitleTextH + GapTitleToGraph;
            _wave = new RectangleF(gfxLeft, waveY, gfxW, WaveHeight);
            // The EDC panel starts 10 + 12 + 2 = 24 below the waveform, again leaving space for
            // its title.
            float edcTop = _wave.Bottom + GapGraphToTitle + TitleTextH + GapTitleToGraph;
            _edc = new RectangleF(gfxLeft, edcTop, gfxW, EdcHeight);

            // --- Bottom play button. ---
            float playTop = _edc.Bottom + PlayButtonGap;
            // The button is centered horizontally on the widened bounds.
            _playButton = new RectangleF(bounds.X + (bounds.Width - PlayButtonW) / 2f, playTop, PlayButtonW, PlayButtonH);

            // Height grows by the whole stack below the body: 17 + 132 + 24 + 140 + 5 + 20 + 4 =
            // 342.
            bounds.Height += _playButton.Bottom + BottomPad - _bodyBottom;
            Bounds = bounds;
        }

        private RectangleF PlotArea(RectangleF panel)
        {
            // Shrinks the panel by the insets on each side; with a 300 wide panel the plot is 300
            // - 30 - 8 = 262 wide.
            return new RectangleF(panel.X + LeftInset, panel.Y + TopInset, panel.Width - LeftInset - RightInset, panel.Height - TopInset - BottomInset);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // The base draws the body, wires and parameters first so the custom panels are painted
            // over them.
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;

            IrPlotData d = _data();
            RenderWave(graphics, d);
            RenderEdc(graphics, d);
            RenderTable(graphics, d);
            RenderPlayButton(graphics);
        }

        private void RenderPlayButton(Graphics graphics)
        {
            // The same two conditions gate the click in RespondToMouseDown, so the drawn state
            // matches the behaviour.
            bool enabled = _canPlay() && !Owner.Locked;
            using (GH_Capsule capsule = GH_Capsule.CreateTextCapsule(
                _playButton, _playButton,
                enabled ? GH_Palette.Black : GH_Palette.Grey,
                string.Empty,           // no text: we draw our own glyph
                2, 0))
            {
                // Passing Selected and Locked lets the capsule shade itself consistently with the
                // rest of the component.
                capsule.Render(graphics, Selected, Owner.Locked, false);
            }

            // ▶ glyph drawn ourselves, centered.
            float cx = _playButton.X + _playButton.Width / 2f;
            float cy = _playButton.Y + _playButton.Height / 2f;
            using (SolidBrush brush = new SolidBrush(enabled ? Color.FromArgb(235, 150, 45) : Color.FromArgb(125, 128, 134)))
            {
                // A right-pointing triangle 9 wide and 10 tall around the button center.
                graphics.FillPolygon(brush, new[]
                {
                    new PointF(cx - 4f, cy - 5f),
                    new PointF(cx - 4f, cy + 5f),
                    new PointF(cx + 5f, cy)
                });
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A click is consumed only when all of these hold; anything else goes to the base
            // handler so selection and dragging keep working.
            if (e.Button == MouseButtons.Left && !Owner.Locked && _canPlay() &&
                _playButton.Contains(e.CanvasLocation))
            {
                _play();
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDown(sender, e);
        }

        // ------------------------------------------------------------------
        // Waveform panel
        // ------------------------------------------------------------------
        private void RenderWave(Graphics g, IrPlotData d)
        {
            RectangleF plot = PlotArea(_wave);
            DrawTitle(g, "IR Waveform", _wave);

            using (GH_Capsule capsule = GH_Capsule.CreateCapsule(_wave, GH_Palette.White, 3, 0))
            {
                capsule.Render(g, Selected, Owner.Locked, false);
            }

            // Amplitude 0 sits at the vertical center, +1 at the plot top and -1 at the bottom.
            float zeroY = plot.Y + plot.Height / 2f;
            float half = plot.Height / 2f;

            using (Pen axis = new Pen(AxisColor))
            {
                g.DrawLine(axis, plot.Left, zeroY, plot.Right, zeroY);
            }

            // Y axis title (vertical) + numeric ticks ±1 / 0.
            DrawYAxisTitle(g, _wave, plot, "Amplitude");
            using (Font numFont = new Font("Segoe UI", 5.5f))
            using (SolidBrush numBrush = new SolidBrush(LabelColor))
            {
                DrawYNumber(g, "1", numFont, numBrush, plot.Left, plot.Top);
                DrawYNumber(g, "0", numFont, numBrush, plot.Left, zeroY);
                DrawYNumber(g, "-1", numFont, numBrush, plot.Left, plot.Bottom);
            }

            // With no data the duration is 0, so no curve is drawn, but the time axis still draws
            // using a 1000 ms default range; the 1e-6 floor keeps TimeToX from dividing by zero.
            double dur = d?.DurationSeconds ?? 0.0;
            double maxSec = Math.Max(1e-6, (d?.TimeRangeMs ?? 1000.0) / 1000.0);
            float[] line = d?.WaveLine;
            if (line != null && line.Length >= 2 && dur > 0.0)
            {
                // Use the plot width + a full-height amplitude axis.
                PointF[] pts = new PointF[line.Length];
                for (int i = 0; i < line.Length; i++)
                {
                    // Samples are spread evenly over the duration, e.g. 101 points over 0.5 s puts
                    // i = 50 at t = 0.25 s; points beyond maxSec fall right of the plot and are
                    // clipped.
                    double t = i / (double)(line.Length - 1) * dur;
                    float x = TimeToX(plot, t, maxSec);
                    // Values beyond ±1 leave the plot vertically and are cut off by the clip
                    // below.
                    float y = zeroY - line[i] * half;
                    pts[i] = new PointF(x, y);
                }

                // The previous clip is saved and restored after drawing, and the saved region is
                // disposed once it has been restored.
                Region oldClip = g.Clip;
                g.SetClip(plot);
                using (Pen pen = new Pen(WaveColor, 0.6f) { LineJoin = LineJoin.Round })
                {
                    g.DrawLines(pen, pts);
                }
                g.Clip = oldClip;
                oldClip.Dispose();
            }

            DrawTimeAxis(g, plot, maxSec);
        }

        // ------------------------------------------------------------------
        // EDC panel (dB + T20/T30 regression lines + regression time labels)
        // ------------------------------------------------------------------
        private void RenderEdc(Graphics g, IrPlotData d)
        {
            // A negative FreqMode means all bands; otherwise it indexes BandHz, e.g. 2 gives "
            // (500 Hz)".
            string modeLabel = d == null ? "" : (d.FreqMode < 0 ? " (all band)" : " (" + BandHz[d.FreqMode] + " Hz)");
            RectangleF plot = PlotArea(_edc);
            DrawTitle(g, "Energy Decay Curve [dB]" + modeLabel, _edc);

            using (GH_Capsule capsule = GH_Capsule.CreateCapsule(_edc, GH_Palette.White, 3, 0))
            {
                capsule.Render(g, Selected, Owner.Locked, false);
            }
            DrawYAxisTitle(g, _edc, plot, "Level [dB]");
            using (Pen grid = new Pen(GridColor))
            using (Font numFont = new Font("Segoe UI", 5.5f))
            using (SolidBrush numBrush = new SolidBrush(LabelColor))
            {
                // Grid lines and labels at 0, -20, -40 and -60 dB.
                for (int v = 0; v >= (int)FloorDb; v -= 20)
                {
                    float fy = DbToY(plot, v);
                    g.DrawLine(grid, plot.Left, fy, plot.Right, fy);
                    DrawYNumber(g, v.ToString(), numFont, numBrush, plot.Left, fy);
                }
            }

            double dur = d?.DurationSeconds ?? 0.0;
            double maxSec = Math.Max(1e-6, (d?.TimeRangeMs ?? 1000.0) / 1000.0);
            if (d != null && dur > 0.0)
            {
                Region oldClip = g.Clip;
                g.SetClip(plot);
                // All-band mode draws six colored curves plus a legend; single-band mode draws one
                // black curve with its T20 and T30 regression lines.
                if (d.FreqMode < 0)
                {
                    for (int b = 0; b < 6; b++)
                    {
                        DrawEdcCurve(g, d.BandEdc[b], BandColors[b], plot, dur, maxSec);
                    }
                    g.Clip = oldClip;
                    DrawLegend(g, plot);
                }
                else
                {
                    int b = d.FreqMode;
                    DrawEdcCurve(g, d.BandEdc[b], EdcBlack, plot, dur, maxSec);
                    // A band with no metrics passes null lines through m?., which DrawRegression
                    // skips.
                    IrMetrics m = d.BandMetrics[b];
                    DrawRegression(g, m?.T20Line, T20LineColor, plot, maxSec);
                    DrawRegression(g, m?.T30Line, T30LineColor, plot, maxSec);
                    g.Clip = oldClip;
                }
                oldClip.Dispose();
            }
            DrawTimeAxis(g, plot, maxSec);
        }

        /// <summary>
        /// Maps each EDC sample to time over the duration and to level through DbToY; arrays that
        /// are null or have fewer than two points draw nothing.
        /// </summary>
        private void DrawEdcCurve(Graphics g, float[] edc, Color color, RectangleF plot, double dur, double maxSec)
        {
            if (edc == null || edc.Length < 2) return;
            PointF[] pts = new PointF[edc.Length];
            for (int i = 0; i < edc.Length; i++)
            {
                double t = i / (double)(edc.Length - 1) * dur;
                // Levels below -60 dB are pinned to the bottom edge and levels above 0 dB to the
                // top.
                pts[i] = new PointF(TimeToX(plot, t, maxSec), DbToY(plot, edc[i]));
            }
            using (Pen pen = new Pen(color, 1.3f) { LineJoin = LineJoin.Round })
            {
                g.DrawLines(pen, pts);
            }
        }

        private void DrawLegend(Graphics g, RectangleF plot)
        {
            using (Font font = new Font("Segoe UI", 5.5f))
            {
                // Legend sits in the top-right corner of the plot: six entries 9 apart, 54 tall in
                // total.
                float x = plot.Right - 34f;
                float y = plot.Top + 2f;
                for (int b = 0; b < 6; b++)
                {
                    using (Pen pen = new Pen(BandColors[b], 2f))
                    {
                        g.DrawLine(pen, x, y + 4f, x + 9f, y + 4f);
                    }
                    using (SolidBrush brush = new SolidBrush(LabelColor))
                    {
                        g.DrawString(BandLabels[b], font, brush, x + 11f, y);
                    }
                    y += 9f;
                }
            }
        }

        /// <summary>
        /// Draws one regression segment from its two endpoints (seconds and dB) using the same
        /// mapping as the curve, with a dot at each end.
        /// </summary>
        private void DrawRegression(Graphics g, DecayRegressionLine line, Color color, RectangleF plot, double maxSec)
        {
            if (line == null) return;
            PointF a = new PointF(TimeToX(plot, line.TimeA, maxSec), DbToY(plot, line.DbA));
            PointF b = new PointF(TimeToX(plot, line.TimeB, maxSec), DbToY(plot, line.DbB));
            using (Pen pen = new Pen(color, 2.2f) { LineJoin = LineJoin.Round })
            {
                g.DrawLine(pen, a, b);
            }
            using (SolidBrush dot = new SolidBrush(color))
            {
                g.FillEllipse(dot, a.X - 2f, a.Y - 2f, 4f, 4f);
                g.FillEllipse(dot, b.X - 2f, b.Y - 2f, 4f, 4f);
            }
        }

        // ------------------------------------------------------------------
        // Band table (frequency header + metric rows)
        // ------------------------------------------------------------------
        private void RenderTable(Graphics g, IrPlotData d)
        {
            // With the 292 wide table, each of the six frequency columns gets (292 - 56) / 6 ≈
            // 39.3.
            float labelColW = PlayButtonW;             // first column as wide as the Play button
            float freqColW = (_table.Width - labelColW) / 6f;
            float dataTop = _table.Y + HeaderRowH;      // data cells; header drawn separately

            using (Pen grid = new Pen(GridColor))
            using (Font headFont = new Font("Segoe UI", 6.0f, FontStyle.Bold))
            using (Font cellFont = new Font("Segoe UI", 6.0f))
            using (SolidBrush textBrush = new SolidBrush(LabelColor))
            {
                // Outer border + one line above each data row.
                g.DrawRectangle(grid, _table.X, _table.Y, _table.Width, _table.Height);
                // Lines at dataTop + r × 16 for r = 0..4; the first one separates the header row.
                for (int r = 0; r < TableRowCount; r++)
                {
                    g.DrawLine(grid, _table.X, dataTop + r * DataRowH, _table.Right, dataTop + r * DataRowH);
                }
                // Vertical divider after the label column.
                g.DrawLine(grid, _table.X + labelColW, _table.Y, _table.X + labelColW, _table.Bottom);
                for (int b = 0; b < 6; b++)
                {
                    DrawCell(g, BandLabels[b], headFont, textBrush, _table.X + labelColW + b * freqColW, _table.Y, freqColW, HeaderRowH, centerText: true);
                }

                // Row indices 0..4 fix the vertical order T20, T30, C50, MTI, STI; the T20 and T30
                // labels use the colors of their regression lines in the graph.
                DrawRow(g, d, 0, "T20 [s]", headFont, cellFont, T20LineColor, labelColW, freqColW, dataTop, m => m.T20, "0.00");
                DrawRow(g, d, 1, "T30 [s]", headFont, cellFont, T30LineColor, labelColW, freqColW, dataTop, m => m.T30, "0.00");
                DrawRow(g, d, 2, "C50 [dB]", headFont, cellFont, LabelColor, labelColW, freqColW, dataTop, m => m.C50, "0.0");
                // MTI is one value per band; a null array or a shorter array leaves dashes.
                DrawArrayRow(g, d?.Mti, 3, "MTI [-]", headFont, cellFont, LabelColor, labelColW, freqColW, dataTop, "0.00");
                // STI is a single value drawn in one cell spanning all six frequency columns.
                DrawScalarRow(g, d != null ? d.Sti : double.NaN, 4, "STI [-]", headFont, cellFont, LabelColor,
                    labelColW, dataTop, "0.00");
            }
        }

        /// <summary>
        /// Draws one per-band metric row: the label on the left, then pick applied to each band's
        /// metrics, or a dash when data or that band's metrics are null.
        /// </summary>
        private void DrawRow(Graphics g, IrPlotData d, int rowIndex, string label, Font labelFont, Font font, Color labelColor,
            float labelColW, float freqColW, float dataTop, Func<IrMetrics, double> pick, string fmt)
        {
            float y = dataTop + rowIndex * DataRowH;
            SizeF ls = g.MeasureString(label, labelFont);
            using (SolidBrush lb = new SolidBrush(labelColor))
            {
                g.DrawString(label, labelFont, lb, _table.X + 3f, y + (DataRowH - ls.Height) / 2f);
            }
            using (SolidBrush textBrush = new SolidBrush(LabelColor))
            {
                for (int b = 0; b < 6; b++)
                {
                    IrMetrics m = d?.BandMetrics[b];
                    // Missing metrics and NaN or infinite values both end up as a dash.
                    string txt = m != null ? Fmt(pick(m), fmt) : "—";
                    DrawCell(g, txt, font, textBrush, _table.X + labelColW + b * freqColW, y, freqColW, DataRowH, centerText: true);
                }
            }
        }

        /// <summary>
        /// Like DrawRow but reads per-band values straight from an array instead of the metrics
        /// objects.
        /// </summary>
        private void DrawArrayRow(Graphics g, double[] values, int rowIndex, string label, Font labelFont, Font font,
            Color labelColor, float labelColW, float freqColW, float dataTop, string format)
        {
            float y = dataTop + rowIndex * DataRowH;
            SizeF ls = g.MeasureString(label, labelFont);
            using (SolidBrush lb = new SolidBrush(labelColor))
            {
                g.DrawString(label, labelFont, lb, _table.X + 3f, y + (DataRowH - ls.Height) / 2f);
            }
            using (SolidBrush textBrush = new SolidBrush(LabelColor))
            {
                for (int b = 0; b < 6; b++)
                {
                    double v = values != null && b < values.Length ? values[b] : double.NaN;
                    DrawCell(g, Fmt(v, format), font, textBrush, _table.X + labelColW + b * freqColW, y, freqColW, DataRowH, centerText: true);
                }
            }
        }

        /// <summary>
        /// Like DrawRow but with a single value centered across the full width right of the label
        /// column.
        /// </summary>
        private void DrawScalarRow(Graphics g, double value, int rowIndex, string label, Font labelFont, Font font,
            Color labelColor, float labelColW, float dataTop, string format)
        {
            float y = dataTop + rowIndex * DataRowH;
            SizeF ls = g.MeasureString(label, labelFont);
            using (SolidBrush lb = new SolidBrush(labelColor))
            {
                g.DrawString(label, labelFont, lb, _table.X + 3f, y + (DataRowH - ls.Height) / 2f);
            }
            using (SolidBrush textBrush = new SolidBrush(LabelColor))
            {
                DrawCell(g, Fmt(value, format), font, textBrush, _table.X + labelColW, y, _table.Width - labelColW, DataRowH, centerText: true);
            }
        }

        private static void DrawCell(Graphics g, string text, Font font, Brush brush, float x, float y, float w, float h, bool centerText)
        {
            SizeF ts = g.MeasureString(text, font);
            // Centered text can be wider than the cell and then spills equally to both sides; the
            // non-centered branch left-aligns with a 2 px pad.
            float tx = centerText ? x + (w - ts.Width) / 2f : x + 2f;
            g.DrawString(text, font, brush, tx, y + (h - ts.Height) / 2f);
        }

        private static string Fmt(double v, string fmt)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
            // ToString with a format and no provider uses the current culture, so the decimal
            // separator follows the user's locale.
            return v.ToString(fmt);
        }

        /// <summary>
        /// Draws the baseline, tick marks and millisecond labels shared by both panels, so both
        /// time axes match.
        /// </summary>
        private void DrawTimeAxis(Graphics g, RectangleF plot, double maxSec)
        {
            double maxMs = maxSec * 1000.0;
            // For a 1000 ms range: raw = 200, mag = 100, norm = 2, so the step is 200 ms and ticks
            // fall at 0, 200, …, 1000.
            double step = NiceStep(maxMs, 5);
            using (Pen pen = new Pen(AxisColor))
            using (Font font = new Font("Segoe UI", 5.5f))
            using (SolidBrush brush = new SolidBrush(LabelColor))
            {
                g.DrawLine(pen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                // The small tolerance keeps the last tick when repeated addition lands just above
                // maxMs.
                for (double tMs = 0; tMs <= maxMs + step * 1e-6; tMs += step)
                {
                    float x = TimeToX(plot, tMs / 1000.0, maxSec);
                    g.DrawLine(pen, x, plot.Bottom, x, plot.Bottom + 3f);
                    string label = ((int)Math.Round(tMs)).ToString();
                    SizeF ls = g.MeasureString(label, font);
                    float lx;
                    // The first label is left-aligned and the last right-aligned so both stay
                    // within the plot width; the others are centered on their tick.
                    if (tMs <= 0) lx = x;
                    else if (tMs >= maxMs - step * 1e-6) lx = x - ls.Width;
                    else lx = x - ls.Width / 2f;
                    g.DrawString(label, font, brush, lx, plot.Bottom + 2f);
                }
                SizeF msL = g.MeasureString("ms", font);
                // Unit label placed just above the axis at the right end.
                g.DrawString("ms", font, brush, plot.Right - msL.Width, plot.Bottom - msL.Height - 1f);
            }
        }

        /// <summary>
        /// Picks a step of 1, 2, 5 or 10 times a power of ten that yields roughly target intervals
        /// over range; zero or negative ranges give 1.
        /// </summary>
        private static double NiceStep(double range, int target)
        {
            if (range <= 0) return 1.0;
            double raw = range / target;
            double mag = Math.Pow(10.0, Math.Floor(Math.Log10(raw)));
            double norm = raw / mag;
            // Normalized value bands: below 1.5 gives 1, below 3 gives 2, below 7 gives 5,
            // otherwise 10; e.g. norm 4 gives 5.
            double nice = norm < 1.5 ? 1 : norm < 3 ? 2 : norm < 7 ? 5 : 10;
            return nice * mag;
        }

        private static float TimeToX(RectangleF plot, double timeSec, double maxSec)
        {
            // Linear mapping of 0..maxSec onto the plot width; times past maxSec land right of
            // plot.Right.
            double frac = timeSec / maxSec;
            return plot.Left + (float)(plot.Width * frac);
        }

        private static float DbToY(RectangleF plot, double db)
        {
            // Example: -30 dB gives frac 0.5, halfway down; positive levels give a negative frac
            // and are clamped to the top.
            double frac = db / FloorDb;
            if (frac < 0) frac = 0;
            if (frac > 1) frac = 1;
            return plot.Top + (float)(frac * plot.Height);
        }

        private void DrawTitle(Graphics g, string text, RectangleF panel)
        {
            using (Font font = new Font("Segoe UI", 6.5f, FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(LabelColor))
            {
                float h = g.MeasureString(text, font).Height;
                // Titles sit above the panel rectangle, aligned with the plot's left edge, inside
                // the gap Layout reserved.
                g.DrawString(text, font, brush, panel.X + LeftInset, panel.Y - GapTitleToGraph - h);
            }
        }

        private void DrawYAxisTitle(Graphics g, RectangleF panel, RectangleF plot, string text)
        {
            using (Font font = new Font("Segoe UI", 6f))
            using (SolidBrush brush = new SolidBrush(LabelColor))
            {
                SizeF ts = g.MeasureString(text, font);
                GraphicsState state = g.Save();
                // Rotates around a point 8 from the panel's left edge at the plot's vertical
                // middle, so the text reads bottom to top and is centered there.
                g.TranslateTransform(panel.X + 8f, (plot.Top + plot.Bottom) / 2f);
                g.RotateTransform(-90f);
                g.DrawString(text, font, brush, -ts.Width / 2f, -ts.Height / 2f);
                g.Restore(state);
            }
        }

        private static void DrawYNumber(Graphics g, string text, Font font, Brush brush, float plotLeft, float y)
        {
            SizeF ts = g.MeasureString(text, font);
            // Right-aligned 2 px left of the plot and vertically centered on y.
            g.DrawString(text, font, brush, plotLeft - 2f - ts.Width, y - ts.Height / 2f);
        }
    }
}
