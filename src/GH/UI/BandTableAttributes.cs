using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Orca.GH.UI
{
    /// <summary>One row of a canvas band table.</summary>
    internal sealed class BandTableRow
    {
        /// <summary>Row label text (empty draws the label blank, keeping the grid).</summary>
        public string Label = "";
        /// <summary>
        /// Null or shorter than the band count: the missing cells draw as a dash.
        /// </summary>
        public double[] Values;

        /// <summary>Numeric string format of the cells (e.g. "0.00", "0.0").</summary>
        public string Format = "0.00";

        /// <summary>Color of the row label text.</summary>
        public Color LabelColor = Color.FromArgb(85, 90, 98);
    }

    /// <summary>
    /// Component attributes drawing a small spreadsheet-style table on the canvas:
    /// an optional title, a header row of bands, then one row per metric. The output
    /// slots slide right to make room; the table stays vertically centred on the component.
    /// </summary>
    internal sealed class BandTableAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Fixed width; output slots are shifted right by exactly this amount on every layout.
        /// </summary>
        const float HeaderGap = 300f;  // canvas width reserved for the table
        const float HeaderRowH = 12f;
        const float DataRowH = 16f;
        const float TitleH = 13f;      // table-title strip above the header row (0 = no strip)
        static readonly Color GridColor = Color.FromArgb(220, 223, 228);
        static readonly Color LabelColor = Color.FromArgb(85, 90, 98);

        readonly string _title;
        readonly Func<IReadOnlyList<string>> _bandLabels;  // current column header texts
        readonly Func<IReadOnlyList<BandTableRow>> _rows;
        readonly float _labelColW;

        RectangleF _table;        // table area, component-centred
        RectangleF _titleRect;    // table-title strip at the table's top (height 0 = none)
        public BandTableAttributes(GH_Component owner,
                                    Func<IReadOnlyList<string>> bandLabels,
                                    Func<IReadOnlyList<BandTableRow>> rows,
                                    float labelColumnWidth = 56f,
                                    string title = null)
            : base(owner)
        {
            _bandLabels = bandLabels;
            _rows = rows;
            _labelColW = labelColumnWidth;
            _title = title;
        }

        /// <summary>
        /// The slot edge must be read before the slots move, or the table would start past them.
        /// </summary>
        protected override void Layout()
        {
            base.Layout();
            RectangleF b = Bounds;
            float top = b.Y, bottom = b.Bottom, rightmost = b.Right;

            // The table starts at the output slots' left edge (taken before they slide).
            foreach (var o in Owner.Params.Output)
                if (o.Attributes != null)
                    rightmost = Math.Min(rightmost, o.Attributes.Bounds.Left);

            // Slide the output slots right by the reserved width and widen the block.
            float extra = HeaderGap;
            foreach (var o in Owner.Params.Output)
                if (o.Attributes != null)
                {
                    o.Attributes.Pivot = new PointF(o.Attributes.Pivot.X + extra, o.Attributes.Pivot.Y);
                    RectangleF ob = o.Attributes.Bounds;
                    ob.X += extra;
                    o.Attributes.Bounds = ob;
                }
            b.Width += extra;

            // Centre the table on the component height. The table's own height =
            // optional title + header row + one per data row, clamped to the component.
            const float SideInset = 4f;   // gap kept on both sides of the table
            float titleH = string.IsNullOrEmpty(_title) ? 0f : TitleH;
            // Example: title, header and 3 rows give 13 + 12 + 48 = 73 px.
            float wantH = titleH + HeaderRowH + DataRowH * _rows().Count;
            // Clamped to the component height minus 4 px; with many rows the rows are drawn
            // lower than DataRowH to fit.
            wantH = Math.Min(wantH, bottom - top - 4f);
            // Centred vertically: a 73 px table on a 100 px component starts 13.5 px below the
            // top.
            float tl = top + (bottom - top - wantH) / 2f;
            _titleRect = new RectangleF(rightmost + SideInset, tl,
                                         extra - 2f * SideInset, titleH);
            _table = new RectangleF(rightmost + SideInset, tl + titleH,
                                     extra - 2f * SideInset, wantH - titleH);

            Bounds = b;
        }

        protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
        {
            base.Render(canvas, g, channel);
            if (channel != GH_CanvasChannel.Objects) return;

            IReadOnlyList<string> bands = _bandLabels();
            IReadOnlyList<BandTableRow> rows = _rows();
            int nCol = bands.Count;
            // Without bands there is nothing to divide the width by; returning here also avoids a
            // zero column width.
            if (nCol == 0) return;

            // Table title above the header row (no title or no reserved strip draws nothing).
            if (!string.IsNullOrEmpty(_title) && _titleRect.Height > 1f)
            using (var titleFont = new Font("Segoe UI", 6.5f, FontStyle.Bold))
            using (var titleBrush = new SolidBrush(LabelColor))
            {
                SizeF ts = g.MeasureString(_title, titleFont);
                g.DrawString(_title, titleFont, titleBrush,
                             _titleRect.X + 1f, _titleRect.Y + (_titleRect.Height - ts.Height) / 2f);
            }

            // Label column first; the bands share the rest equally.
            float labelColW = _labelColW;
            // Example: 292 px table, 56 px labels, 6 bands give 39.33 px per band.
            float colW = (_table.Width - labelColW) / nCol;
            float dataTop = _table.Y + HeaderRowH;
            // Rows share what the clamped table height leaves under the header.
            float rowH = rows.Count == 0 ? DataRowH
                : Math.Min(DataRowH, (_table.Bottom - dataTop) / rows.Count);

            using (var pen = new Pen(GridColor))
            using (var headerFont = new Font("Segoe UI", 6f, FontStyle.Bold))
            using (var cellFont = new Font("Segoe UI", 6f))
            using (var labelBrush = new SolidBrush(LabelColor))
            {
                // Grid: outer border, horizontal rule under the header and each row,
                // and a divider between the row labels and the band columns.
                g.DrawRectangle(pen, _table.X, _table.Y, _table.Width, _table.Height);
                // A rule is drawn at the top of each data row; the first sits under the header.
                for (int r = 0; r < rows.Count; r++)
                    g.DrawLine(pen, _table.X, dataTop + r * rowH, _table.Right, dataTop + r * rowH);
                g.DrawLine(pen, _table.X + labelColW, _table.Y, _table.X + labelColW, _table.Bottom);

                // Band column headers (the bands).
                for (int c = 0; c < nCol; c++)
                    DrawCell(g, bands[c], headerFont, labelBrush,
                             _table.X + labelColW + c * colW, _table.Y, colW, HeaderRowH);

                // Rows: row label, then one value per band.
                for (int r = 0; r < rows.Count; r++)
                {
                    BandTableRow row = rows[r];
                    float y = dataTop + r * rowH;

                    SizeF ls = g.MeasureString(row.Label, headerFont);
                    using (var rowBrush = new SolidBrush(row.LabelColor))
                        g.DrawString(row.Label, headerFont, rowBrush, _table.X + 3f, y + (rowH - ls.Height) / 2f);

                    for (int c = 0; c < nCol; c++)
                    {
                        double v = row.Values != null && c < row.Values.Length ? row.Values[c] : double.NaN;
                        // NaN and infinities print as a dash instead of the format's text for
                        // them.
                        string text = double.IsNaN(v) || double.IsInfinity(v) ? "—" : v.ToString(row.Format);
                        DrawCell(g, text, cellFont, labelBrush, _table.X + labelColW + c * colW, y, colW, rowH);
                    }
                }
            }
        }

        /// <summary>Centres text in one table cell.</summary>
        static void DrawCell(Graphics g, string text, Font font, Brush brush, float x, float y, float w, float h)
        {
            SizeF s = g.MeasureString(text, font);
            g.DrawString(text, font, brush, x + (w - s.Width) / 2f, y + (h - s.Height) / 2f);
        }
    }
}
