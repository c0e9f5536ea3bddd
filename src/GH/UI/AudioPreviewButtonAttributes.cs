/*
 * Adds a play-button strip under a Grasshopper component and turns left clicks on it into the play
 * callback. Layout enlarges the bounds and stores the button rectangle that Render and
 * RespondToMouseDown both use. Readiness is asked again through the canPlay callback on every
 * redraw and every click, so the button follows the owner's state without extra notifications.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Orca.GH.UI
{
    /// <summary>
    /// Component attributes adding a play button under the component: one
    /// click invokes the play callback when playback is possible.
    /// </summary>
    internal sealed class AudioPreviewButtonAttributes : GH_ComponentAttributes
    {
        const float ButtonHeight = 20f;

        readonly Func<bool> _canPlay;
        readonly Action _play;
        RectangleF _button;

        public AudioPreviewButtonAttributes(GH_Component owner, Func<bool> canPlay, Action play)
            : base(owner)
        {
            _canPlay = canPlay;
            _play = play;
        }

        protected override void Layout()
        {
            base.Layout();

            RectangleF b = Bounds;
            // The height grows by 24 px. The 20 px button sits 2 px above the new bottom edge,
            // which leaves a 2 px gap under the original body.
            b.Height += ButtonHeight + 4f;
            Bounds = b;
            _button = new RectangleF(b.X + 3f, b.Bottom - ButtonHeight - 2f,
                                     b.Width - 6f, ButtonHeight);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            // Only the Objects channel draws the button, so it is not repainted for wires or other
            // layers.
            if (channel != GH_CanvasChannel.Objects) return;

            bool ready = _canPlay() && !Owner.Locked;
            using (var capsule = GH_Capsule.CreateTextCapsule(
                _button, _button,
                ready ? GH_Palette.Grey : GH_Palette.White,
                string.Empty, 2, 0))
            {
                capsule.Render(graphics, Selected, Owner.Locked, false);
            }

            // A right-pointing play triangle is centred on the button: 9 px wide and 10 px tall.
            float cx = _button.X + _button.Width / 2f;
            float cy = _button.Y + _button.Height / 2f;
            using (var brush = new SolidBrush(
                ready ? Color.FromArgb(235, 150, 45) : Color.FromArgb(125, 128, 134)))
            {
                graphics.FillPolygon(brush, new[]
                {
                    new PointF(cx - 4f, cy - 5f),
                    new PointF(cx - 4f, cy + 5f),
                    new PointF(cx + 5f, cy),
                });
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // These are the same readiness conditions that Render uses, so a greyed-out button
            // never fires. Any other click falls through to the base handling.
            if (e.Button == System.Windows.Forms.MouseButtons.Left
                && !Owner.Locked
                && _canPlay()
                && _button.Contains(e.CanvasLocation))
            {
                _play();
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDown(sender, e);
        }
    }
}
