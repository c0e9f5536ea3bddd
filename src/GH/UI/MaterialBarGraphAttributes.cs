/*
 * Draws an absorption bar chart and a material layer diagram on a Grasshopper component. Layout
 * widens the component to at least 256 units, shifting the output parameters right, and places a
 * diagram strip between the inner body and the outputs. It also reserves a plot panel under the
 * original body and grows Bounds to hold it. Render draws the base component, then fills the panel
 * with axes and bars and the strip with layers. Layout must run before Render, since Render draws
 * into the rectangles Layout stores. The three callbacks are read on every render, so the drawing
 * follows the owner's current state.
 */
using System;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Orca.GH.UI
{
    /// <summary>
    /// Component attributes that render a small octave-band absorption bar
    /// graph (125 Hz - 4 kHz) in an extra panel beneath the component.
    /// </summary>
    internal sealed class MaterialBarGraphAttributes : GH_ComponentAttributes
    {
        private const float PlotWidth = 250f;
        private const float PlotHeight = 93f;
        private const float LeftInset = 28f;  // space for y-axis tick labels
        private const float RightInset = 8f;
        private const float TopInset = 14f;   // space above the plot area
        private const float BottomInset = 20f; // space for x-axis band labels

        private const float SidePad = 3f;
        private const float BottomPad = 4f;

        /// <summary>
        /// Sets both the x-axis labels and the number of bar slots, so only the first six
        /// absorption values are plotted.
        /// </summary>
        private static readonly string[] BandLabels = { "125", "250", "500", "1000", "2000", "4000" };
        private static readonly Color AxisColor = Color.FromArgb(150, 155, 162);
        private static readonly Color GridColor = Color.FromArgb(222, 225, 230);
        private static readonly Color BarColor = Color.FromArgb(66, 110, 180);
        private static readonly Color LabelColor = Color.FromArgb(80, 85, 92);

        /// <summary>
        /// These callbacks are invoked on every Render and their results are never cached here.
        /// </summary>
        private readonly Func<double[]> _absorption;
        private readonly Func<string> _presetName;
        private readonly Func<bool> _hasCustomAbsorption;

        /// <summary>
        /// Set in Layout: the panel sits just below the component's original bottom edge.
        /// </summary>
        private RectangleF _panel;

        // Material layer diagram drawn alongside the bar chart.
        private RectangleF _diagram;

        public MaterialBarGraphAttributes(
            GH_Component owner,
            Func<double[]> absorption,
            Func<string> presetName,
            Func<bool> hasCustomAbsorption) : base(owner)
        {
            _absorption = absorption;
            _presetName = presetName;
            _hasCustomAbsorption = hasCustomAbsorption;
        }

        protected override void Layout()
        {
            base.Layout();

            RectangleF box = Bounds;
            float contentTop = box.Y;
            float contentHeight = box.Height;

            // Widen the component to a minimum width, shifting the outputs to the right.
            const float minComponentWidth = 256f;
            // With a 180-wide box, growWidth is 76 and both the outputs and the box move by that
            // much; a box 300 wide gives 0 and nothing changes.
            float growWidth = Math.Max(0f, minComponentWidth - box.Width);

            if (growWidth > 0f)
            {
                foreach (IGH_Param output in Owner.Params.Output)
                {
                    if (output.Attributes == null) continue;
                    output.Attributes.Pivot = new PointF(
                        output.Attributes.Pivot.X + growWidth,
                        output.Attributes.Pivot.Y);
                    RectangleF outputBounds = output.Attributes.Bounds;
                    outputBounds.X += growWidth;
                    output.Attributes.Bounds = outputBounds;
                }
                box.Width += growWidth;
            }

            // Starts at box.Right so that, with no outputs, the diagram can reach the component's
            // right edge.
            float outputLeft = box.Right;
            foreach (IGH_Param output in Owner.Params.Output)
                if (output.Attributes != null)
                    outputLeft = Math.Min(outputLeft, output.Attributes.Bounds.Left);

            // The diagram fills the gap between the inner body and the leftmost output, with a
            // 4-unit margin on each side; its width drops to zero if they overlap.
            float diagramLeft = m_innerBounds.Right + 4f;
            _diagram = new RectangleF(
                diagramLeft,
                contentTop + 2f,
                Math.Max(0f, outputLeft - diagramLeft - 4f),
                contentHeight - 4f);

            // The panel is placed before Bounds grows, so box.Bottom is still the original body's
            // bottom edge.
            _panel = new RectangleF(
                box.X + SidePad,
                box.Bottom,
                box.Width - SidePad * 2f,
                PlotHeight);

            // The extra BottomPad leaves a 4-unit margin between the panel and the new bottom
            // edge.
            box.Height += PlotHeight + BottomPad;
            Bounds = box;
        }

        protected override void Render(
            GH_Canvas canvas,
            Graphics g,
            GH_CanvasChannel channel)
        {
            base.Render(canvas, g, channel);

            // Drawn on the Objects channel, after the base call, so the panel and diagram sit on
            // top of the component body that base.Render drew on that channel.
            if (channel != GH_CanvasChannel.Objects)
                return;

            using (GH_Capsule capsule = GH_Capsule.CreateCapsule(_panel, GH_Palette.White, 3, 0))
                capsule.Render(g, Selected, Owner.Locked, false);

            // For a 256-wide component the panel is 250 wide, giving a plot of 214 by 59 after the
            // insets.
            RectangleF plot = new RectangleF(
                _panel.X + LeftInset,
                _panel.Y + TopInset,
                _panel.Width - LeftInset - RightInset,
                _panel.Height - TopInset - BottomInset);

            DrawAxes(g, plot);
            DrawBars(g, plot, _absorption());

            // Without a preset or with custom absorption the layering is drawn as custom.
            string preset = _presetName();
            // If a named preset has no entry in TryGet, no diagram is drawn at all.
            if (preset == null || _hasCustomAbsorption())
                MaterialLayerDiagram.DrawCustom(g, _diagram);
            else if (MaterialLayerDiagram.TryGet(preset, out MaterialLayerSpec[] layers))
                MaterialLayerDiagram.Draw(g, _diagram, layers);
        }

        private static void DrawAxes(Graphics g, RectangleF plot)
        {
            using (Pen axisPen = new Pen(AxisColor))
            using (Pen gridPen = new Pen(GridColor))
            using (Font tickFont = new Font("Segoe UI", 5.5f))
            using (Font titleFont = new Font("Segoe UI", 6.5f, FontStyle.Bold))
            using (SolidBrush labelBrush = new SolidBrush(LabelColor))
            {
                g.DrawString("Absorption Coef.", titleFont, labelBrush, plot.Left, plot.Top - 13f);

                g.DrawLine(axisPen, plot.Left, plot.Top, plot.Left, plot.Bottom);
                g.DrawLine(axisPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);

                foreach (double tick in new[] { 0.0, 0.5, 1.0 })
                {
                    // Ticks map linearly from the bottom edge; in a 59-high plot, 0.5 lands 29.5
                    // units above plot.Bottom.
                    float y = plot.Bottom - (float)(plot.Height * tick);
                    // Omit the solid-looking line along the bottom (0.0) axis.
                    if (tick > 0.0)
                        g.DrawLine(gridPen, plot.Left, y, plot.Right, y);

                    string label = tick.ToString("0.0");
                    SizeF size = g.MeasureString(label, tickFont);
                    // Labels are right-aligned 3 units left of the axis and vertically centred on
                    // their tick.
                    g.DrawString(label, tickFont, labelBrush, plot.Left - 3f - size.Width, y - size.Height / 2f);
                }

                // Each band gets an equal slot, about 35.7 units in a 214-wide plot, and its label
                // is centred in that slot.
                float slot = plot.Width / BandLabels.Length;
                for (int i = 0; i < BandLabels.Length; i++)
                {
                    float centerX = plot.Left + slot * (i + 0.5f);
                    SizeF size = g.MeasureString(BandLabels[i], tickFont);
                    g.DrawString(BandLabels[i], tickFont, labelBrush, centerX - size.Width / 2f, plot.Bottom + 3f);
                }

                // Placed near the right edge on the same baseline as the band labels, so it can
                // overlap the last label in a narrow plot.
                g.DrawString("Hz", tickFont, labelBrush, plot.Right - 12f, plot.Bottom + 3f);
            }
        }

        private static void DrawBars(Graphics g, RectangleF plot, double[] absorption)
        {
            float slot = plot.Width / BandLabels.Length;
            // Bars take 54% of their slot and are centred in it; in a 35.7-wide slot that is about
            // 19.3 wide with 8.2 units on each side.
            float barWidth = slot * 0.54f;

            using (SolidBrush barBrush = new SolidBrush(BarColor))
            using (Pen barPen = new Pen(Color.FromArgb(55, 70, 95)))
            using (Font labelFont = new Font("Segoe UI", 5.5f))
            using (SolidBrush labelBrush = new SolidBrush(LabelColor))
            {
                for (int i = 0; i < BandLabels.Length; i++)
                {
                    // A null array or a short one leaves the missing bands at zero. NaN and
                    // infinity also become zero, and other values are clamped to 0..1, so the
                    // printed label shows the clamped value.
                    double value = absorption != null && i < absorption.Length ? absorption[i] : 0.0;
                    if (double.IsNaN(value) || double.IsInfinity(value))
                        value = 0.0;
                    if (value < 0.0) value = 0.0;
                    if (value > 1.0) value = 1.0;

                    float barHeight = (float)(plot.Height * value);
                    float x = plot.Left + slot * i + (slot - barWidth) / 2f;
                    RectangleF barRect = new RectangleF(x, plot.Bottom - barHeight, barWidth, barHeight);
                    g.FillRectangle(barBrush, barRect);
                    g.DrawRectangle(barPen, barRect.X, barRect.Y, barRect.Width, barRect.Height);

                    string label = value.ToString("0.00");
                    SizeF size = g.MeasureString(label, labelFont);
                    // For a full-height bar the label would sit above the plot, so it is pinned to
                    // plot.Top and overlaps the bar's top instead.
                    float labelY = Math.Max(plot.Top, barRect.Y - size.Height - 1f);
                    g.DrawString(label, labelFont, labelBrush, x + (barWidth - size.Width) / 2f, labelY);
                }
            }
        }
    }
}
