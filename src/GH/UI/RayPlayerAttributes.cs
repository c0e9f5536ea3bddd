using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Orca.GH.Components;

namespace Orca.GH.UI
{
    /// <summary>
    /// Orca Ray Anim's player under the component body: Play / Stop / Reset buttons in one row and
    /// a seek bar below them that shows the current time against Tmax.
    /// </summary>
    internal sealed class RayPlayerAttributes : GH_ComponentAttributes
    {
        private const float ButtonHeight = 20f;
        private const float SeekHeight = 16f;
        private const float Gap = 3f;

        private static readonly Color ActiveGlyph = Color.FromArgb(235, 150, 45);
        private static readonly Color DisabledGlyph = Color.FromArgb(125, 128, 134);
        private static readonly Color TextColor = Color.FromArgb(85, 90, 98);

        private readonly Orca_RayAnimationComponent _owner;
        private RectangleF _play;
        private RectangleF _stop;
        private RectangleF _reset;
        private RectangleF _seek;

        public RayPlayerAttributes(Orca_RayAnimationComponent owner) : base(owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Playback controls do nothing in still-frame mode (the Time input sets the time) or
        /// before a trace has given Tmax, so they are drawn and hit-tested as disabled then.
        /// </summary>
        private bool Ready => !_owner.IsStatic && _owner.MaxTime > 0 && !Owner.Locked;

        /// <summary>
        /// Grows the base bounds by a button row and a seek-bar row; the three buttons share the
        /// width equally with 3 px gaps.
        /// </summary>
        protected override void Layout()
        {
            base.Layout();

            RectangleF b = Bounds;
            float top = b.Bottom + Gap;
            b.Height += ButtonHeight + SeekHeight + 3f * Gap;
            Bounds = b;

            float w = (b.Width - 4f * Gap) / 3f;
            _play = new RectangleF(b.X + Gap, top, w, ButtonHeight);
            _stop = new RectangleF(_play.Right + Gap, top, w, ButtonHeight);
            _reset = new RectangleF(_stop.Right + Gap, top, w, ButtonHeight);
            _seek = new RectangleF(b.X + Gap, top + ButtonHeight + Gap, b.Width - 2f * Gap, SeekHeight);
        }

        /// <summary>Drawn only on the Objects channel, like the other Orca attribute panels.</summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;

            bool ready = Ready;
            // The Play button turns dark while playing, so the state shows without the viewport.
            RenderButton(graphics, _play, ready ? (_owner.IsPlaying ? GH_Palette.Black : GH_Palette.Grey) : GH_Palette.White);
            RenderButton(graphics, _stop, ready ? GH_Palette.Grey : GH_Palette.White);
            RenderButton(graphics, _reset, ready ? GH_Palette.Grey : GH_Palette.White);

            using (var brush = new SolidBrush(ready ? ActiveGlyph : DisabledGlyph))
            {
                // ▶ play, ■ stop, |◀ reset; each glyph about 10 px, centred on its button.
                PointF c = Centre(_play);
                graphics.FillPolygon(brush, new[]
                {
                    new PointF(c.X - 4f, c.Y - 5f), new PointF(c.X - 4f, c.Y + 5f), new PointF(c.X + 5f, c.Y),
                });
                c = Centre(_stop);
                graphics.FillRectangle(brush, c.X - 4f, c.Y - 4f, 8f, 8f);
                c = Centre(_reset);
                graphics.FillRectangle(brush, c.X - 5f, c.Y - 5f, 2f, 10f);
                graphics.FillPolygon(brush, new[]
                {
                    new PointF(c.X + 5f, c.Y - 5f), new PointF(c.X + 5f, c.Y + 5f), new PointF(c.X - 3f, c.Y),
                });
            }

            RenderSeekBar(graphics, ready);
        }

        private void RenderButton(Graphics graphics, RectangleF box, GH_Palette palette)
        {
            using (var capsule = GH_Capsule.CreateTextCapsule(box, box, palette, string.Empty, 2, 0))
                capsule.Render(graphics, Selected, Owner.Locked, false);
        }

        /// <summary>
        /// The track fills up to CurrentTime / MaxTime with a thumb line at that point, and the
        /// time text sits on top: "t / T ms" for playback, "still t ms" for a still frame.
        /// </summary>
        private void RenderSeekBar(Graphics graphics, bool ready)
        {
            using (var capsule = GH_Capsule.CreateCapsule(_seek, GH_Palette.White, 2, 0))
                capsule.Render(graphics, Selected, Owner.Locked, false);

            double fraction = _owner.MaxTime > 0 ? Math.Max(0.0, Math.Min(1.0, _owner.CurrentTime / _owner.MaxTime)) : 0.0;
            float x = _seek.X + (float)(fraction * _seek.Width);
            Color glyph = ready ? ActiveGlyph : DisabledGlyph;
            using (var fill = new SolidBrush(Color.FromArgb(90, glyph)))
                graphics.FillRectangle(fill, _seek.X + 1f, _seek.Y + 1f, Math.Max(0f, x - _seek.X - 1f), _seek.Height - 2f);
            using (var thumb = new Pen(glyph, 2f))
                graphics.DrawLine(thumb, x, _seek.Top + 1f, x, _seek.Bottom - 1f);

            string text = _owner.IsStatic
                ? $"still {_owner.CurrentTime * 1000.0:0} ms"
                : $"{_owner.CurrentTime * 1000.0:0} / {_owner.MaxTime * 1000.0:0} ms";
            using (var font = new Font("Segoe UI", 6f))
            using (var brush = new SolidBrush(TextColor))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(text, font, brush, _seek, format);
        }

        private static PointF Centre(RectangleF r) => new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);

        /// <summary>
        /// A left click on a button calls its player method; on the seek bar it seeks to the
        /// clicked fraction of Tmax. Clicks elsewhere fall through to selection and dragging.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button == MouseButtons.Left && Ready)
            {
                PointF p = e.CanvasLocation;
                if (_play.Contains(p)) { _owner.Play(); return GH_ObjectResponse.Handled; }
                if (_stop.Contains(p)) { _owner.StopPlayback(); return GH_ObjectResponse.Handled; }
                if (_reset.Contains(p)) { _owner.ResetPlayback(); return GH_ObjectResponse.Handled; }
                if (_seek.Contains(p))
                {
                    _owner.SeekFraction((p.X - _seek.X) / _seek.Width);
                    return GH_ObjectResponse.Handled;
                }
            }
            return base.RespondToMouseDown(sender, e);
        }
    }
}
