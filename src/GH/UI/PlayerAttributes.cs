using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Orca.GH.UI
{
    /// <summary>The playback calls and state a player component offers its attributes.</summary>
    internal interface IPlayerOwner
    {
        bool IsPlaying { get; }
        double CurrentTime { get; }
        double MaxTime { get; }
        void Play();
        void StopPlayback();
        void ResetPlayback();
        void SeekFraction(double fraction);
    }

    /// <summary>
    /// A player under the component body: a row of Play, Stop and Reset buttons, the time text and
    /// a seek bar. Clicks go to the component, which owns the playback; the drawing only reads its
    /// state. Subclasses say when the controls are enabled and what the time text reads.
    /// </summary>
    internal abstract class PlayerAttributes : GH_ComponentAttributes
    {
        private const float ButtonHeight = 20f;
        private const float ButtonGap = 3f;
        private const float TimeTextHeight = 12f;
        private const float SeekHeight = 10f;
        /// <summary>The seek track is drawn thinner than its click area, centred in it.</summary>
        private const float TrackHeight = 4f;
        private static readonly Color LabelColor = Color.FromArgb(85, 90, 98);
        private static readonly Color ActiveColor = Color.FromArgb(235, 150, 45);
        private static readonly Color InactiveColor = Color.FromArgb(125, 128, 134);
        private static readonly Color TrackColor = Color.FromArgb(220, 223, 228);

        private readonly IPlayerOwner _player;
        private RectangleF _play;
        private RectangleF _stop;
        private RectangleF _reset;
        private RectangleF _time;
        private RectangleF _seek;

        protected PlayerAttributes(GH_Component owner, IPlayerOwner player)
            : base(owner)
        {
            _player = player;
        }

        /// <summary>
        /// Whether the controls respond; read both when drawing and at click time, so a grey
        /// control never responds.
        /// </summary>
        protected abstract bool Enabled { get; }

        /// <summary>The text above the seek bar.</summary>
        protected abstract string TimeText { get; }

        /// <summary>Whether the Stop glyph is lit; by default whenever the controls are enabled.</summary>
        protected virtual bool StopLit => Enabled;

        /// <summary>The seek position, CurrentTime / MaxTime clamped to [0, 1], or 0 without a length.</summary>
        protected virtual double Fraction =>
            _player.MaxTime > 0.0 ? Math.Max(0.0, Math.Min(1.0, _player.CurrentTime / _player.MaxTime)) : 0.0;

        /// <summary>Called after a click on the seek bar has moved the position.</summary>
        protected virtual void OnSeeked() { }

        /// <summary>
        /// Grows the base bounds downward for the button row, the time text and the seek bar, each
        /// 3 px in from the sides.
        /// </summary>
        protected override void Layout()
        {
            base.Layout();
            RectangleF b = Bounds;
            float left = b.X + 3f;
            float width = b.Width - 6f;
            float buttonW = (width - 2f * ButtonGap) / 3f;
            float y = b.Bottom + 2f;
            _play = new RectangleF(left, y, buttonW, ButtonHeight);
            _stop = new RectangleF(left + buttonW + ButtonGap, y, buttonW, ButtonHeight);
            _reset = new RectangleF(left + 2f * (buttonW + ButtonGap), y, buttonW, ButtonHeight);
            _time = new RectangleF(left, _play.Bottom + 2f, width, TimeTextHeight);
            _seek = new RectangleF(left, _time.Bottom, width, SeekHeight);

            b.Height = _seek.Bottom + 3f - b.Y;
            Bounds = b;
        }

        /// <summary>Drawn only on the Objects channel, like the other Orca attribute panels.</summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;

            bool enabled = Enabled;
            bool playing = enabled && _player.IsPlaying;

            // The Play button turns dark while playing, so the state shows without the viewport.
            RenderButton(graphics, _play, playing ? GH_Palette.Black : enabled ? GH_Palette.Grey : GH_Palette.White);
            RenderButton(graphics, _stop, enabled ? GH_Palette.Grey : GH_Palette.White);
            RenderButton(graphics, _reset, enabled ? GH_Palette.Grey : GH_Palette.White);

            using (var brush = new SolidBrush(enabled ? ActiveColor : InactiveColor))
            {
                // Play: a triangle 9 px wide and 10 px tall.
                PointF c = Centre(_play);
                graphics.FillPolygon(brush, new[]
                {
                    new PointF(c.X - 4f, c.Y - 5f),
                    new PointF(c.X - 4f, c.Y + 5f),
                    new PointF(c.X + 5f, c.Y),
                });
                // Reset: a bar and a triangle pointing back to the start.
                c = Centre(_reset);
                graphics.FillRectangle(brush, c.X - 5f, c.Y - 5f, 2f, 10f);
                graphics.FillPolygon(brush, new[]
                {
                    new PointF(c.X + 5f, c.Y - 5f),
                    new PointF(c.X + 5f, c.Y + 5f),
                    new PointF(c.X - 3f, c.Y),
                });
            }
            using (var brush = new SolidBrush(StopLit ? ActiveColor : InactiveColor))
            {
                // Stop: an 8 px square.
                PointF c = Centre(_stop);
                graphics.FillRectangle(brush, c.X - 4f, c.Y - 4f, 8f, 8f);
            }

            using (var font = new Font("Segoe UI", 6f))
            using (var brush = new SolidBrush(LabelColor))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.DrawString(TimeText, font, brush, _time, format);
            }

            // The track with the played part filled and a handle at the position.
            float fraction = (float)Fraction;
            var track = new RectangleF(_seek.X, _seek.Y + (_seek.Height - TrackHeight) / 2f, _seek.Width, TrackHeight);
            using (GH_Capsule capsule = GH_Capsule.CreateCapsule(track, GH_Palette.White, 2, 0))
            {
                capsule.Render(graphics, false, Owner.Locked, false);
            }
            using (var brush = new SolidBrush(enabled ? ActiveColor : TrackColor))
            {
                if (fraction > 0f) graphics.FillRectangle(brush, track.X, track.Y, track.Width * fraction, track.Height);
                float hx = track.X + track.Width * fraction;
                graphics.FillEllipse(brush, hx - 4f, _seek.Y + _seek.Height / 2f - 4f, 8f, 8f);
            }
        }

        /// <summary>
        /// A left click on a button calls its player method; on the seek bar it seeks to the
        /// clicked fraction of the length. Clicks elsewhere fall through to selection and dragging.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button == MouseButtons.Left && Enabled)
            {
                PointF p = e.CanvasLocation;
                if (_play.Contains(p)) { _player.Play(); return GH_ObjectResponse.Handled; }
                if (_stop.Contains(p)) { _player.StopPlayback(); return GH_ObjectResponse.Handled; }
                if (_reset.Contains(p)) { _player.ResetPlayback(); return GH_ObjectResponse.Handled; }
                if (_seek.Contains(p))
                {
                    // The click's place along the bar, e.g. a quarter of the way seeks to 25 %.
                    _player.SeekFraction((p.X - _seek.X) / _seek.Width);
                    OnSeeked();
                    return GH_ObjectResponse.Handled;
                }
            }
            return base.RespondToMouseDown(sender, e);
        }

        private void RenderButton(Graphics graphics, RectangleF box, GH_Palette palette)
        {
            using (GH_Capsule capsule = GH_Capsule.CreateTextCapsule(box, box, palette, string.Empty, 2, 0))
            {
                capsule.Render(graphics, Selected, Owner.Locked, false);
            }
        }

        private static PointF Centre(RectangleF r) => new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
    }
}
