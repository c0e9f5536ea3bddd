/*
 * Looks up the layer stack recorded for a material preset and paints it as horizontal bands
 * filling a rectangle, first layer at the top. TryGet returns the stack for a name. Draw then
 * splits the area's height among the layers in proportion to a weight per kind from Style, paints
 * each band through DrawLayer and centres its label on a pale box. DrawLayer picks one of three
 * looks: a dashed outline for air, openings and custom kinds; a wavy strip from DrawPleats for
 * curtains with waves; or a plain or hatched fill, with sash frames or holes added for two kinds.
 * DrawCustom stands in for a material with no stack, and nothing is kept between calls except the
 * read-only colours and the preset table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Orca.GH.UI
{
    /// <summary>
    /// Cross-section of a material preset's construction, drawn beside the absorption bar graph:
    /// one band per layer, the room-facing finish on top and the backing at the bottom, so the
    /// air spaces and porous layers that explain the absorption curve can be seen at a glance.
    /// </summary>
    internal static class MaterialLayerDiagram
    {
        /// <summary>
        /// Shared by band outlines, dashed outlines, the custom frame and the pleat outline.
        /// </summary>
        private static readonly Color OutlineColor = Color.FromArgb(110, 115, 122);
        private static readonly Color LabelColor = Color.FromArgb(60, 64, 70);
        /// <summary>
        /// The alpha of 190 leaves the label box partly see-through, so the fill still shows around
        /// the text.
        /// </summary>
        private static readonly Color LabelBackColor = Color.FromArgb(190, 255, 255, 255);
        /// <summary>
        /// Used only for the side members of a GlassSash layer.
        /// </summary>
        private static readonly Color FrameColor = Color.FromArgb(150, 105, 60);

        /// <summary>
        /// Layers from the room side down to the backing, keyed by the names in
        /// MaterialPresets.All; a preset missing here draws no diagram.
        /// </summary>
        private static readonly Dictionary<string, MaterialLayerSpec[]> Presets = new Dictionary<string, MaterialLayerSpec[]>
        {
            ["Exposed concrete"] = new[] { L(MaterialLayerKind.Concrete, "Concrete") },
            ["Mortar / plaster / tile / marble finish"] = new[] { L(MaterialLayerKind.Plaster, "Plaster / tile"), Backing() },
            ["Wall cloth on concrete"] = new[] { L(MaterialLayerKind.Cloth, "Wall cloth"), Backing() },
            ["Wood joist / stage floor"] = new[] { L(MaterialLayerKind.WoodFloor, "Wood floor"), L(MaterialLayerKind.Air, "Joist space"), Backing() },
            ["Gypsum board 9-12 mm + 45 mm air"] = new[] { L(MaterialLayerKind.Gypsum, "Gypsum 9-12 mm"), L(MaterialLayerKind.Air, "Air 45 mm"), Backing() },
            ["Lauan plywood 6-9 mm + 45 mm air"] = new[] { L(MaterialLayerKind.WoodBoard, "Plywood 6-9 mm"), L(MaterialLayerKind.Air, "Air 45 mm"), Backing() },
            ["Glass window, wood sash"] = new[] { L(MaterialLayerKind.GlassSash, "Glass, wood sash") },
            ["Needle-punch carpet"] = new[] { L(MaterialLayerKind.CarpetNeedle, "Needle-punch carpet"), Backing() },
            ["Pile carpet 10 mm"] = new[] { L(MaterialLayerKind.CarpetPile, "Pile carpet 10 mm"), Backing() },
            ["Velvet curtain, flat"] = new[] { L(MaterialLayerKind.Curtain, "Velvet, flat") },
            ["Velvet curtain, 2x pleats + 100 mm air"] = new[] { L(MaterialLayerKind.Curtain, "Velvet, 2x pleats", 4), L(MaterialLayerKind.Air, "Air 100 mm"), Backing() },
            ["Glass wool 50 mm, no air space"] = new[] { L(MaterialLayerKind.GlassWool, "Glass wool 50 mm"), Backing() },
            ["Rock wool 50 mm, no air space"] = new[] { L(MaterialLayerKind.RockWool, "Rock wool 50 mm"), Backing() },
            ["Sprayed rock wool 25 mm"] = new[] { L(MaterialLayerKind.SprayedRockWool, "Sprayed rock wool 25 mm"), Backing() },
            ["Wood-wool cement board 25 mm"] = new[] { L(MaterialLayerKind.WoodWoolCement, "Wood-wool cement 25 mm"), Backing() },
            ["Perforated board 13% + glass wool 50 mm + 45 mm air"] = new[]
            {
                L(MaterialLayerKind.PerforatedBoard, "Perforated 13%"), L(MaterialLayerKind.GlassWool, "Glass wool 50 mm"),
                L(MaterialLayerKind.Air, "Air 45 mm"), Backing()
            },
            ["P-tile floor on concrete"] = new[] { L(MaterialLayerKind.VinylTile, "P-tile"), Backing() },
            ["Glass window 10 mm, no sash"] = new[] { L(MaterialLayerKind.Glass, "Glass 10 mm") },
            ["Stage reflector panel"] = new[] { L(MaterialLayerKind.WoodBoard, "Reflector panel") },
            ["Proscenium opening"] = new[] { L(MaterialLayerKind.Opening, "Opening") },
            ["Rock wool acoustic board 12 mm + 300 mm air"] = new[]
            {
                L(MaterialLayerKind.RockWool, "Rock wool board 12 mm"), L(MaterialLayerKind.Air, "Air 300 mm"), Backing()
            },
            ["Perforated board 6% + 45 mm air (no infill)"] = new[]
            {
                L(MaterialLayerKind.PerforatedBoard, "Perforated 6%"), L(MaterialLayerKind.Air, "Air 45 mm"), Backing()
            },
            ["Perforated board 6% + rock wool 25 mm + 300 mm air"] = new[]
            {
                L(MaterialLayerKind.PerforatedBoard, "Perforated 6%"), L(MaterialLayerKind.RockWool, "Rock wool 25 mm"),
                L(MaterialLayerKind.Air, "Air 300 mm"), Backing()
            },
        };

        /// <summary>
        /// A waveCount of 0 means a flat layer; only a Curtain with a count above 0 is drawn as
        /// pleats.
        /// </summary>
        private static MaterialLayerSpec L(MaterialLayerKind kind, string label, int waveCount = 0)
            => new MaterialLayerSpec(kind, label, waveCount);

        /// <summary>
        /// The concrete band at the bottom of stacked presets; entries without it, such as the
        /// windows, flat curtain, opening and reflector panel, show a single freestanding layer.
        /// </summary>
        private static MaterialLayerSpec Backing() => L(MaterialLayerKind.Concrete, "Concrete");

        /// <summary>False for names that are not presets, including null.</summary>
        public static bool TryGet(string presetName, out MaterialLayerSpec[] layers)
        {
            // The out parameter has to be assigned before returning; a null name stops at the null
            // check, because Dictionary.TryGetValue throws on a null key, so the method returns
            // false with layers null.
            layers = null;
            return presetName != null && Presets.TryGetValue(presetName, out layers);
        }

        /// <summary>
        /// Band heights follow a nominal thickness per kind rather than the real one, so a thin
        /// finish stays readable next to a 300 mm air space.
        /// </summary>
        public static void Draw(Graphics g, RectangleF area, MaterialLayerSpec[] layers)
        {
            // Nothing is drawn for a missing or empty stack or an area under 8 px in either
            // direction; with at least one layer, total is above zero because every Style weight
            // is positive.
            if (layers == null || layers.Length == 0 || area.Width < 8f || area.Height < 8f)
                return;

            // Sum of the weights of all layers, e.g. gypsum + air + backing = 0.8 + 1.3 + 1.6 =
            // 3.7.
            float total = 0f;
            foreach (MaterialLayerSpec layer in layers)
                total += Style(layer.Kind).Weight;

            float y = area.Top;
            using (Font font = new Font("Segoe UI", 5.5f))
            using (SolidBrush labelBrush = new SolidBrush(LabelColor))
            using (SolidBrush labelBack = new SolidBrush(LabelBackColor))
            {
                foreach (MaterialLayerSpec layer in layers)
                {
                    // Each band gets its share of the height, so the bands together fill the area;
                    // in a 74 px area the gypsum stack above gives 74 × 0.8 / 3.7 = 16 px, 26 px
                    // of air and 32 px of concrete.
                    float h = area.Height * Style(layer.Kind).Weight / total;
                    RectangleF band = new RectangleF(area.X, y, area.Width, h);
                    DrawLayer(g, band, layer);

                    if (!string.IsNullOrEmpty(layer.Label))
                    {
                        // The measured height centres the label vertically in its band, and the
                        // measured width sizes the backing box, which is capped at the band's
                        // inner width.
                        SizeF size = g.MeasureString(layer.Label, font);
                        float ly = band.Y + (band.Height - size.Height) / 2f;
                        // A pale backing keeps the label readable on dark or hatched fills.
                        g.FillRectangle(labelBack, band.X + 2f, ly, Math.Min(size.Width, band.Width - 4f), size.Height);
                        // The layout rectangle is 2 px in from each side and one measured line
                        // tall, so the text stays inside the band's width.
                        g.DrawString(layer.Label, font, labelBrush, new RectangleF(band.X + 2f, ly, band.Width - 4f, size.Height));
                    }
                    // The next band starts where this one ends, so array order is top-to-bottom
                    // order.
                    y += h;
                }
            }
        }

        /// <summary>A custom material has no known construction: a dashed frame marked "Custom".</summary>
        public static void DrawCustom(Graphics g, RectangleF area)
        {
            // Same minimum size as Draw, so a tiny area draws nothing.
            if (area.Width < 8f || area.Height < 8f)
                return;

            using (Pen dashed = new Pen(OutlineColor) { DashStyle = DashStyle.Dash })
            using (Font font = new Font("Segoe UI", 6.5f, FontStyle.Bold))
            using (SolidBrush labelBrush = new SolidBrush(LabelColor))
            using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The dashed frame covers the whole area, and the StringFormat centres the word
                // both ways inside it.
                g.DrawRectangle(dashed, area.X, area.Y, area.Width, area.Height);
                g.DrawString("Custom", font, labelBrush, area, centre);
            }
        }

        private static void DrawLayer(Graphics g, RectangleF band, MaterialLayerSpec layer)
        {
            // Looked up once; its Fill serves both the pleat strip and the normal fill below.
            var style = Style(layer.Kind);
            using (Pen outline = new Pen(OutlineColor))
            using (Pen dashed = new Pen(OutlineColor) { DashStyle = DashStyle.Dash })
            {
                switch (layer.Kind)
                {
                    // These kinds skip the solid fill, the extra details and the solid outline,
                    // because the return leaves before the shared path.
                    case MaterialLayerKind.Air:
                    case MaterialLayerKind.Opening:
                    case MaterialLayerKind.Custom:
                        // Nothing solid: only a dashed outline, filled white for an air space.
                        if (layer.Kind == MaterialLayerKind.Air)
                            g.FillRectangle(Brushes.White, band);
                        g.DrawRectangle(dashed, band.X, band.Y, band.Width, band.Height);
                        return;

                    // Only a curtain with waves takes this case; a flat curtain (WaveCount 0)
                    // falls through to the plain fill like the other kinds.
                    case MaterialLayerKind.Curtain when layer.WaveCount > 0:
                        DrawPleats(g, band, layer.WaveCount, style.Fill, outline);
                        return;
                }

                // For hatched kinds the hatch lines are the fill colour darkened to two-thirds per
                // channel over the fill itself, e.g. concrete 175,175,170 gives 116,116,113 with
                // integer truncation.
                using (Brush fill = style.Hatch.HasValue
                    ? (Brush)new HatchBrush(style.Hatch.Value,
                        Color.FromArgb(style.Fill.R * 2 / 3, style.Fill.G * 2 / 3, style.Fill.B * 2 / 3), style.Fill)
                    : new SolidBrush(style.Fill))
                    g.FillRectangle(fill, band);

                // The frames and holes are painted after the fill so they sit on top of the hatch
                // or colour.
                if (layer.Kind == MaterialLayerKind.GlassSash)
                {
                    // Wooden frame members at both ends of the glazing.
                    using (SolidBrush frame = new SolidBrush(FrameColor))
                    {
                        // Each frame member is 12 % of the band width, capped at 10 px: a 60 px
                        // band gets 7.2 px, a 120 px band 10 px.
                        float w = Math.Min(band.Width * 0.12f, 10f);
                        g.FillRectangle(frame, band.X, band.Y, w, band.Height);
                        g.FillRectangle(frame, band.Right - w, band.Y, w, band.Height);
                    }
                }
                else if (layer.Kind == MaterialLayerKind.PerforatedBoard)
                {
                    // A row of holes through the board.
                    float d = Math.Max(1.5f, Math.Min(band.Height * 0.45f, 3f));
                    // Holes start 4 px in and are spaced three diameters apart, stopping before
                    // the last 2 px; the diameter is 45 % of band height clamped to 1.5 to 3 px,
                    // so a 10 px band gives 3 px holes every 9 px.
                    for (float x = band.X + 4f; x + d < band.Right - 2f; x += 3f * d)
                        g.FillEllipse(Brushes.White, x, band.Y + (band.Height - d) / 2f, d, d);
                }
                // The outline is drawn last so it stays visible over the fill, frames and holes.
                g.DrawRectangle(outline, band.X, band.Y, band.Width, band.Height);
            }
        }

        /// <summary>A pleated curtain: a wavy strip with waveCount full waves across the band.</summary>
        private static void DrawPleats(Graphics g, RectangleF band, int waveCount, Color fill, Pen outline)
        {
            // Each edge has Steps + 1 points, so the closed strip holds 2 × 49 = 98 points.
            const int Steps = 48;
            // The amplitude takes what the strip's thickness leaves, so the wave stays inside the
            // band: a 20 px band gives thickness 7 and amplitude 6.5, and the top edge reaches
            // exactly the band top at a crest.
            float thickness = band.Height * 0.35f;
            float amplitude = (band.Height - thickness) / 2f;
            float mid = band.Y + band.Height / 2f;
            PointF[] strip = new PointF[2 * (Steps + 1)];
            for (int i = 0; i <= Steps; i++)
            {
                float x = band.X + band.Width * i / Steps;
                // The phase runs from 0 to 2π × waveCount across the band, so a count of 4 gives
                // four full waves that start and end on the centre line.
                float wave = amplitude * (float)Math.Sin(2.0 * Math.PI * waveCount * i / Steps);
                // The upper edge fills the first half of the array left to right.
                strip[i] = new PointF(x, mid + wave - thickness / 2f);
                // The lower edge runs back from right to left so the points form one closed outline.
                strip[2 * Steps + 1 - i] = new PointF(x, mid + wave + thickness / 2f);
            }
            // The strip is filled first and then outlined with the caller's pen so the edge stays
            // crisp.
            using (SolidBrush brush = new SolidBrush(fill))
                g.FillPolygon(brush, strip);
            g.DrawPolygon(outline, strip);
        }

        /// <summary>Fill colour, optional hatch and nominal thickness share of each layer kind.</summary>
        private static (Color Fill, HatchStyle? Hatch, float Weight) Style(MaterialLayerKind kind)
        {
            // Weights only matter relative to each other within one stack; Draw divides each by
            // their sum.
            switch (kind)
            {
                case MaterialLayerKind.Concrete: return (Color.FromArgb(175, 175, 170), HatchStyle.Percent20, 1.6f);
                case MaterialLayerKind.Plaster: return (Color.FromArgb(232, 228, 218), null, 0.7f);
                case MaterialLayerKind.Cloth: return (Color.FromArgb(205, 130, 115), null, 0.5f);
                case MaterialLayerKind.WoodBoard: return (Color.FromArgb(200, 155, 100), HatchStyle.DashedHorizontal, 0.8f);
                case MaterialLayerKind.WoodFloor: return (Color.FromArgb(180, 128, 72), HatchStyle.DashedHorizontal, 1.0f);
                case MaterialLayerKind.Gypsum: return (Color.FromArgb(238, 238, 232), HatchStyle.Percent05, 0.8f);
                case MaterialLayerKind.Glass: return (Color.FromArgb(190, 220, 235), HatchStyle.WideUpwardDiagonal, 1.0f);
                case MaterialLayerKind.GlassSash: return (Color.FromArgb(190, 220, 235), HatchStyle.WideUpwardDiagonal, 2.0f);
                case MaterialLayerKind.VinylTile: return (Color.FromArgb(150, 160, 175), null, 0.5f);
                case MaterialLayerKind.CarpetNeedle: return (Color.FromArgb(120, 135, 160), HatchStyle.Percent30, 0.7f);
                case MaterialLayerKind.CarpetPile: return (Color.FromArgb(155, 100, 115), HatchStyle.LightVertical, 0.9f);
                case MaterialLayerKind.Curtain: return (Color.FromArgb(150, 45, 65), null, 1.2f);
                case MaterialLayerKind.GlassWool: return (Color.FromArgb(240, 215, 120), HatchStyle.Wave, 1.4f);
                case MaterialLayerKind.RockWool: return (Color.FromArgb(205, 185, 150), HatchStyle.Wave, 1.4f);
                case MaterialLayerKind.SprayedRockWool: return (Color.FromArgb(215, 200, 175), HatchStyle.Percent25, 1.2f);
                case MaterialLayerKind.WoodWoolCement: return (Color.FromArgb(185, 165, 130), HatchStyle.DiagonalCross, 1.2f);
                case MaterialLayerKind.PerforatedBoard: return (Color.FromArgb(210, 190, 160), null, 0.8f);
                case MaterialLayerKind.Air: return (Color.White, null, 1.3f);
                // Opening, Custom and any kind not listed get white and the largest weight, 3.0,
                // so such a layer takes the biggest share of a stack.
                default: return (Color.White, null, 3.0f);  // Opening, Custom
            }
        }
    }
}
