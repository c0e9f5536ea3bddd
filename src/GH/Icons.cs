/*
 * Builds the plugin's icons at run time as small transparent ARGB bitmaps, drawn with GDI+ vector
 * calls rather than loaded from image files. Each public property follows the same pattern. A
 * private static field starts null, and the getter's ?? operator calls Create once with a lambda
 * of drawing calls, stores the result and returns that same Bitmap on every later read. Shared
 * helpers supply repeated geometry: Layer for stacked rhombi, Sine for the wave glyphs, DrawGpuFan
 * for the card fans and DrawOrca for the whale. Inside each lambda, later calls paint over earlier
 * ones, so fills mostly come before outlines and small markers come last.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Orca.GH
{
    /// <summary>
    /// Hand-drawn, flat-style icons for the Orca component shelf.
    /// Each icon is generated lazily once and cached for the lifetime of the Grasshopper process.
    /// </summary>
    internal static class Icons
    {
        // palette -------------------------------------------------------
        static readonly Color Outline = Color.FromArgb(70, 74, 82);
        /// <summary>
        /// Fill colours shared by many glyphs; Outline above is the common stroke colour, and the
        /// mid-grey rails, axes and grid lines are built inline with FromArgb(150, 156, 165)
        /// wherever they appear.
        /// </summary>
        static readonly Color Blue = Color.FromArgb(66, 110, 180);
        static readonly Color LightBlue = Color.FromArgb(168, 196, 232);
        static readonly Color PaleBlue = Color.FromArgb(214, 227, 243);
        static readonly Color Orange = Color.FromArgb(235, 150, 45);
        static readonly Color Teal = Color.FromArgb(62, 160, 150);
        static readonly Color Red = Color.FromArgb(205, 80, 60);
        /// <summary>
        /// Near-black body colour used only by DrawOrca for the tail, fin and body.
        /// </summary>
        static readonly Color OrcaBlack = Color.FromArgb(35, 38, 45);

        // ===================================================================
        // Drawing primitives
        // ===================================================================

        /// <summary>Creates an anti-aliased transparent bitmap of the given size and draws into it.</summary>
        static Bitmap Create(int size, Action<Graphics> draw)
        {
            // A square canvas of the requested size; every icon except Category16 asks for 24 px.
            // In Format32bppArgb the pixels that no call paints stay transparent, so the icon sits
            // on whatever background shows it.
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            // The Graphics lives only inside the using block and is disposed before the bitmap is
            // returned. The Bitmap itself is not disposed here; the caller owns it, and each
            // property keeps it in its cache field.
            using (var g = Graphics.FromImage(bmp))
            {
                // Anti-aliasing smooths the diagonal and curved edges and the fractional
                // coordinates used throughout. Without it, half-pixel offsets such as 2.5f would
                // snap to whole pixels.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                draw(g);
            }
            return bmp;
        }

        /// <summary>One rhombus layer of the exploded layer stack at a vertical offset.</summary>
        static Point[] Layer(int dy)
        {
            // The four corners run left, top, right and bottom, and dy shifts the whole shape
            // down. For example, Layer(5) gives (6,11), (14,8), (21,12) and (13,15). Each rhombus
            // spans 7 px of height, so offsets 5 apart overlap by 2 px.
            return new[] { new Point(6, 6 + dy), new Point(14, 3 + dy), new Point(21, 7 + dy), new Point(13, 10 + dy) };
        }

        // ===================================================================
        // Icons
        // ===================================================================

        static Bitmap _material;
        /// <summary>Sheet-material sandwich — orange, teal and blue bands in one outlined block.</summary>
        public static Bitmap Material
        {
            // The first read builds the bitmap; ?? then returns the cached instance on every later
            // read, so the lambda runs at most once per field while it stays non-null.
            get { return _material ?? (_material = Create(24, g =>
            {
                // The block rectangle covers y 4 to 20, exactly the three stacked bands below
                // (4–10, 10–15, 15–20), so the outline frames them with no gap.
                var block = new Rectangle(3, 4, 18, 16);
                using (var b = new SolidBrush(Orange)) g.FillRectangle(b, 3, 4, 18, 6);
                using (var b = new SolidBrush(Teal)) g.FillRectangle(b, 3, 10, 18, 5);
                using (var b = new SolidBrush(Blue)) g.FillRectangle(b, 3, 15, 18, 5);
                using (var p = new Pen(Outline, 1.6f)) g.DrawRectangle(p, block);
                // A half-transparent white pen marks the two band seams at y 10 and y 15. It runs
                // from x 4 to 20, inside the outline's x 3 to 21, so it does not cross the frame.
                using (var p = new Pen(Color.FromArgb(120, 255, 255, 255), 1f))
                {
                    g.DrawLine(p, 4, 10, 20, 10);
                    g.DrawLine(p, 4, 15, 20, 15);
                }
            })); }
        }

        static Bitmap _room;
        /// <summary>Isometric room box — pale top, light front, blue side.</summary>
        public static Bitmap Room
        {
            get { return _room ?? (_room = Create(24, g =>
            {
                // The three faces share edges: top and front meet along y 9, front and side meet
                // along x 15, and top and side meet on the line from (15,9) to (21,3).
                var top = new[] { new Point(4, 9), new Point(10, 3), new Point(21, 3), new Point(15, 9) };
                var front = new[] { new Point(4, 9), new Point(15, 9), new Point(15, 21), new Point(4, 21) };
                var side = new[] { new Point(15, 9), new Point(21, 3), new Point(21, 15), new Point(15, 21) };
                using (var b = new SolidBrush(PaleBlue)) g.FillPolygon(b, top);
                using (var b = new SolidBrush(LightBlue)) g.FillPolygon(b, front);
                using (var b = new SolidBrush(Blue)) g.FillPolygon(b, side);
                // All outlines are stroked after all three fills, so no later fill can paint over
                // half of a shared edge line.
                using (var p = new Pen(Outline, 1.5f))
                {
                    g.DrawPolygon(p, top);
                    g.DrawPolygon(p, front);
                    g.DrawPolygon(p, side);
                }
            })); }
        }

        static Bitmap _layerGeometry;
        /// <summary>Exploded layer stack — three rhombus layers from pale to blue.</summary>
        public static Bitmap LayerGeometry
        {
            get { return _layerGeometry ?? (_layerGeometry = Create(24, g =>
            {
                using (var pale = new SolidBrush(PaleBlue))
                using (var light = new SolidBrush(LightBlue))
                using (var blue = new SolidBrush(Blue))
                using (var outl = new Pen(Outline, 1.3f))
                {
                    // The layers are drawn top to bottom, so each lower layer overlaps the one
                    // above it by 2 px. Each fill is outlined before the next layer is filled, so
                    // the lower layer's fill partly covers the outline beneath it and the stack
                    // reads as separate sheets.
                    var l0 = Layer(0);
                    var l1 = Layer(5);
                    var l2 = Layer(10);
                    g.FillPolygon(pale, l0);
                    g.DrawPolygon(outl, l0);
                    g.FillPolygon(light, l1);
                    g.DrawPolygon(outl, l1);
                    g.FillPolygon(blue, l2);
                    g.DrawPolygon(outl, l2);
                }
            })); }
        }

        static Bitmap _settings;
        /// <summary>Settings sliders — three horizontal rails with offset knobs.</summary>
        public static Bitmap Settings
        {
            get { return _settings ?? (_settings = Create(24, g =>
            {
                using (var p = new Pen(Color.FromArgb(150, 156, 165), 2f))
                using (var b = new SolidBrush(Blue))
                using (var pen = new Pen(Outline, 1.2f))
                {
                    // y holds the rail heights and knob holds each knob's x centre, pairing by
                    // index; the knobs sit at x 15, 8 and 17 so they don't line up.
                    int[] y = { 6, 12, 18 };
                    int[] knob = { 15, 8, 17 };
                    for (int i = 0; i < 3; i++)
                    {
                        g.DrawLine(p, 3, y[i], 21, y[i]);
                        // A 6×6 box offset by 3 on each axis centres the knob on (knob[i], y[i]);
                        // for the first rail that is the box (12,3)–(18,9).
                        var kr = new Rectangle(knob[i] - 3, y[i] - 3, 6, 6);
                        g.FillEllipse(b, kr);
                        g.DrawEllipse(pen, kr);
                    }
                }
            })); }
        }

        static Bitmap _gpu;
        /// <summary>GPU card glyph: teal board with a bracket, an orange memory strip and two fans.</summary>
        public static Bitmap Gpu
        {
            get { return _gpu ?? (_gpu = Create(24, g =>
            {
                // Float coordinates on half pixels put the 1.4 px outline on pixel centres, so it
                // renders crisply under anti-aliasing.
                var plate = new RectangleF(2.5f, 4.5f, 19.5f, 13.5f);
                using (var pb = new SolidBrush(Teal)) g.FillRectangle(pb, plate);
                // A translucent pale line just inside the top edge of the board acts as a
                // highlight.
                using (var fp = new Pen(Color.FromArgb(150, 230, 247, 242), 1.0f)) g.DrawLine(fp, 4, 6, 20.5f, 6);
                using (var op = new Pen(Outline, 1.4f)) g.DrawRectangle(op, plate.X, plate.Y, plate.Width, plate.Height);

                using (var pb = new SolidBrush(Color.FromArgb(185, 191, 199)))
                using (var pen = new Pen(Outline, 1.1f))
                {
                    // The grey bracket, from x 1 to 3.5, overlaps the board's left edge. It is
                    // drawn after the board, so it covers that edge. The two short stubs at x 0.2
                    // to 1 suggest the bracket's tabs.
                    g.FillRectangle(pb, 1f, 3f, 2.5f, 17f);
                    g.DrawRectangle(pen, 1f, 3f, 2.5f, 17f);
                    g.DrawLine(pen, 1f, 6.5f, .2f, 6.5f);
                    g.DrawLine(pen, 1f, 17f, .2f, 17f);
                }

                using (var ob = new SolidBrush(Orange))
                using (var olp = new Pen(Outline, .9f))
                {
                    var mem = new RectangleF(8f, 18f, 11f, 2.5f);
                    g.FillRectangle(ob, mem);
                    g.DrawRectangle(olp, mem.X, mem.Y, mem.Width, mem.Height);
                    // Ridge lines at gx 10, 12, 14, 16 and 18 divide the 11 px memory strip; the
                    // loop stops before 19, so there are five ridges.
                    for (float gx = 10f; gx < 19f; gx += 2f) g.DrawLine(olp, gx, 18.4f, gx, 20.4f);
                }

                // Each fan spans cx − 4 to cx + 4, so centres 7.7 and 16.7 cover x 3.7–11.7 and
                // 12.7–20.7. That leaves a 1 px gap between the fans, inside the board. The fans
                // are drawn last so they sit on top of the board and its highlight.
                DrawGpuFan(g, 7.7f);
                DrawGpuFan(g, 16.7f);
            })); }
        }

        /// <summary>
        /// The fan circle, the hub and the blade origin all centre on (cx, 11): the 8 px circle
        /// starts at y 7 and the 2.4 px hub starts at y 9.8. Only the horizontal position varies
        /// between calls.
        /// </summary>
        static void DrawGpuFan(Graphics g, float cx)
        {
            using (var fanBody = new SolidBrush(Color.FromArgb(54, 65, 73)))
            using (var fanRim = new Pen(Color.FromArgb(222, 231, 236), 1.1f))
            using (var blade = new Pen(LightBlue, 1.2f))
            using (var hub = new SolidBrush(PaleBlue))
            using (var hubEdge = new Pen(Outline, 0.8f))
            {
                g.FillEllipse(fanBody, cx - 4, 7, 8, 8);
                g.DrawEllipse(fanRim, cx - 4, 7, 8, 8);
                for (int i = 0; i < 5; i++)
                {
                    // Five blades spaced 72° apart start at −90°, so the first points straight up.
                    // GDI+ y grows downward, so a negative sine places a tip above the centre. The
                    // angles are −90°, −18°, 54°, 126° and 198°.
                    double th = -Math.PI / 2 + i * Math.PI * 2 / 5;
                    // Each blade tip lies 2.7 px from the centre, inside the 4 px fan radius, so
                    // blades never reach the rim.
                    PointF tip = new PointF(cx + 2.7f * (float)Math.Cos(th), 11 + 2.7f * (float)Math.Sin(th));
                    g.DrawLine(blade, cx, 11, tip.X, tip.Y);
                }
                g.FillEllipse(hub, cx - 1.2f, 9.8f, 2.4f, 2.4f);
                g.DrawEllipse(hubEdge, cx - 1.2f, 9.8f, 2.4f, 2.4f);
            }
        }

        static Bitmap _colorRange;
        /// <summary>Three Jet color-map ladders of differing extent.</summary>
        public static Bitmap ColorRange
        {
            get { return _colorRange ?? (_colorRange = Create(24, g =>
            {
                using (var p = new Pen(Outline, 1.2f))
                using (var dim = new Pen(Color.FromArgb(150, 156, 165), 1f))
                {
                    // The three arrays pair by index. Ladder li spans x0[li] to x1[li] at height
                    // y[li], giving widths 18, 12 and 15.
                    int[] y = { 4, 10, 16 };
                    float[] x0 = { 3f, 6f, 4.5f };
                    float[] x1 = { 21f, 18f, 19.5f };
                    for (int li = 0; li < 3; li++)
                    {
                        // Strips step 1 px but are 1.5 px wide, so neighbours overlap and
                        // anti-aliased edges leave no light seams. The last strip can run up to
                        // 0.5 px past x1, where the outline covers it.
                        for (float xx = x0[li]; xx < x1[li]; xx += 1f)
                        {
                            // The Jet argument is the strip's fraction along its own ladder. For
                            // ladder 1 (x 6 to 18), the strip at xx = 12 gets (12 − 6)/12 = 0.5.
                            // Each ladder therefore runs its own full colour sweep whatever its
                            // width.
                            using (var br = new SolidBrush(ColorMaps.Jet((xx - x0[li]) / (x1[li] - x0[li]))))
                                g.FillRectangle(br, xx, y[li], 1.5f, 4f);
                        }
                        g.DrawRectangle(p, x0[li], y[li], x1[li] - x0[li], 4);
                        // Divider lines sit 6.7 px below each ladder top, between ladders. li < 2
                        // skips the one that would fall under the last ladder.
                        if (li < 2) g.DrawLine(dim, 2f, y[li] + 6.7f, 22f, y[li] + 6.7f);
                    }
                }
            })); }
        }

        static Bitmap _solver;
        /// <summary>Sound paths radiating from a red source inside a frame.</summary>
        public static Bitmap Solver
        {
            get { return _solver ?? (_solver = Create(24, g =>
            {
                using (var p = new Pen(Outline, 1.5f)) g.DrawRectangle(p, 2, 2, 20, 20);
                // All six rays start at this point, inside the 2–22 frame, and run to tips near
                // the frame edges.
                var center = new PointF(8f, 15f);
                var tips = new[] { new PointF(20.5f, 3.5f), new PointF(21f, 9f), new PointF(21f, 16f), new PointF(16f, 21f), new PointF(8f, 3f), new PointF(3f, 6f) };
                using (var p = new Pen(Blue, 1.6f)) foreach (var t in tips) g.DrawLine(p, center, t);
                // The red disc is drawn after the rays, so it hides their common starting point
                // and they appear to leave the source.
                using (var br = new SolidBrush(Red)) g.FillEllipse(br, center.X - 3, center.Y - 3, 6f, 6f);
                using (var p = new Pen(Outline, 1.2f)) g.DrawEllipse(p, center.X - 3, center.Y - 3, 6f, 6f);
            })); }
        }

        static Bitmap _probe;
        /// <summary>5×5 grid of Jet-coloured cells in a frame — a sampled result map.</summary>
        public static Bitmap Probe
        {
            get { return _probe ?? (_probe = Create(24, g =>
            {
                // Cells step 3.8 px but are 4.3 px wide, so neighbours overlap by 0.5 px. The grid
                // runs from 2.5 to 2.5 + 4·3.8 + 4.3 = 22, meeting the frame drawn afterward.
                for (int cx = 0; cx < 5; cx++)
                    for (int cy = 0; cy < 5; cy++)
                        using (var cb = new SolidBrush(ColorMaps.Jet((cx + (4 - cy)) / 8d))) g.FillRectangle(cb, 2.5f + cx * 3.8f, 2.5f + cy * 3.8f, 4.3f, 4.3f);
                using (var p = new Pen(Outline, 1.5f)) g.DrawRectangle(p, 2, 2, 20, 20);
            })); }
        }

        static Bitmap _receiver;
        /// <summary>Orange receiver ball with two blue sound-wave arcs.</summary>
        public static Bitmap Receiver
        {
            get { return _receiver ?? (_receiver = Create(24, g =>
            {
                using (var p = new Pen(Blue, 1.8f))
                {
                    // DrawArc angles are measured clockwise from the +x axis, so −55 to +55 is a
                    // right-facing arc. The bounding boxes centre these arcs at (2,12) with radius
                    // 8 and at (3,12) with radius 5. The 16 px box starting at x −6 is partly
                    // off-canvas, but the visible right-hand arc stays inside.
                    g.DrawArc(p, -6, 4, 16, 16, -55, 110);
                    g.DrawArc(p, -2, 7, 10, 10, -55, 110);
                }
                // The ball is centred at (17,12), in line with the arc centres, so the waves point
                // at it.
                using (var b = new SolidBrush(Orange)) g.FillEllipse(b, 12, 7, 10, 10);
                using (var p = new Pen(Outline, 1.5f)) g.DrawEllipse(p, 12, 7, 10, 10);
                // A small translucent white spot on the upper left of the ball acts as a
                // highlight.
                using (var b = new SolidBrush(Color.FromArgb(130, 255, 255, 255))) g.FillEllipse(b, 14, 9, 3.5f, 3.5f);
            })); }
        }

        static Bitmap _ir;
        /// <summary>Impulse-response spikes on an axis with a red sound-source dot at the corner.</summary>
        public static Bitmap Ir
        {
            get { return _ir ?? (_ir = Create(24, g =>
            {
                using (var ax = new Pen(Color.FromArgb(150, 156, 165), 1.4f)) g.DrawLine(ax, 2, 19.5f, 22, 19.5f);
                // Each tuple is (x, height). Heights fall from 15 to 3 as x grows, so the spikes
                // shrink from left to right.
                var spikes = new[] { (5f, 15f), (8.5f, 10f), (12f, 7f), (15.5f, 4.5f), (19f, 3f) };
                using (var p = new Pen(Blue, 2f))
                    foreach (var s in spikes) g.DrawLine(p, s.Item1, 19.5f, s.Item1, 19.5f - s.Item2);
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, 3.5f, 3, 3f, 3f);
            })); }
        }

        static Bitmap _auralize;
        /// <summary>Loudspeaker with two orange sound-wave arcs.</summary>
        public static Bitmap Auralize
        {
            get { return _auralize ?? (_auralize = Create(24, g =>
            {
                // The cone widens from the 6 px box edge at x 8 (y 9–15) to a full-height mouth at
                // x 14 (y 3–21).
                var cone = new[] { new Point(8, 9), new Point(14, 3), new Point(14, 21), new Point(8, 15) };
                using (var b = new SolidBrush(Blue)) g.FillRectangle(b, 3, 9, 5, 6);
                using (var b = new SolidBrush(LightBlue)) g.FillPolygon(b, cone);
                using (var p = new Pen(Outline, 1.5f))
                {
                    g.DrawRectangle(p, 3, 9, 5, 6);
                    g.DrawPolygon(p, cone);
                }
                using (var p = new Pen(Orange, 1.8f))
                {
                    // Both arcs sweep −50° to +50° around the +x axis, to the right of the cone.
                    // Their box centres are (17,12) with radius 5 and (22,12) with radius 9. Both
                    // centres lie on the speaker's y 12 axis.
                    g.DrawArc(p, 12f, 7f, 10f, 10f, -50f, 100f);
                    g.DrawArc(p, 13f, 3f, 18f, 18f, -50f, 100f);
                }
            })); }
        }

        static Bitmap _binaural;
        /// <summary>Listener head seen from above with a nose, a blue left ear and a red right ear.</summary>
        public static Bitmap Binaural
        {
            get { return _binaural ?? (_binaural = Create(24, g =>
            {
                // The head circle is centred at (12,13) with radius 6; the nose base at y 7.5
                // overlaps its top edge at y 7.
                using (var b = new SolidBrush(PaleBlue)) g.FillEllipse(b, 6f, 7f, 12f, 12f);
                using (var p = new Pen(Outline, 1.5f)) g.DrawEllipse(p, 6f, 7f, 12f, 12f);
                var nose = new[] { new PointF(10.5f, 7.5f), new PointF(12f, 4f), new PointF(13.5f, 7.5f) };
                using (var b = new SolidBrush(PaleBlue)) g.FillPolygon(b, nose);
                // DrawLines, not DrawPolygon, leaves the nose base unstroked, so the nose merges
                // into the head outline instead of being closed off by a line across it.
                using (var p = new Pen(Outline, 1.5f)) g.DrawLines(p, nose);
                // The ears (x 2.5–7.5 and 16.5–21.5) overlap the head's sides at x 6 and 18. They
                // are drawn after the head, so they cover those edges.
                using (var b = new SolidBrush(Blue)) g.FillEllipse(b, 2.5f, 10f, 5f, 6f);
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, 16.5f, 10f, 5f, 6f);
                using (var p = new Pen(Outline, 1.2f))
                {
                    g.DrawEllipse(p, 2.5f, 10f, 5f, 6f);
                    g.DrawEllipse(p, 16.5f, 10f, 5f, 6f);
                }
            })); }
        }

        static Bitmap _audience;
        /// <summary>Two rows of three seats and a red dot — the seated-room silhouette.</summary>
        public static Bitmap Audience
        {
            get { return _audience ?? (_audience = Create(24, g =>
            {
                using (var b = new SolidBrush(Blue))
                using (var b2 = new SolidBrush(LightBlue))
                using (var p = new Pen(Outline, 1.2f))
                {
                    for (int row = 0; row < 2; row++)
                    {
                        // Rows start at y 6 and y 15, and seats at x 3, 10 and 17. Each seat is
                        // 5×6: a light back half over a blue seat half, outlined as one box.
                        float y = 6f + row * 9f;
                        for (int seat = 0; seat < 3; seat++)
                        {
                            float x = 3f + seat * 7f;
                            g.FillRectangle(b2, x, y, 5, 3);
                            g.FillRectangle(b, x, y + 3, 5, 3);
                            g.DrawRectangle(p, x, y, 5, 6);
                        }
                    }
                    // The red dot in the top-right corner sits above the last seat of the first
                    // row.
                    using (var b3 = new SolidBrush(Red)) g.FillEllipse(b3, 19.5f, 2f, 3f, 3f);
                }
            })); }
        }

        static Bitmap _reverbTime;
        /// <summary>Decay curve on axes with a "T" letter accent.</summary>
        public static Bitmap ReverbTime
        {
            get { return _reverbTime ?? (_reverbTime = Create(24, g =>
            {
                using (var ax = new Pen(Color.FromArgb(150, 156, 165), 1.4f))
                {
                    g.DrawLine(ax, 3, 3, 3, 20.5f);
                    g.DrawLine(ax, 3, 20.5f, 21.5f, 20.5f);
                }
                // Sixteen samples trace the curve; DrawLines joins them with straight segments.
                var pts = new PointF[16];
                for (int i = 0; i < pts.Length; i++)
                {
                    // t runs evenly from 0 to 1 across the samples; the divisor is Length − 1 so
                    // the last sample lands exactly on t = 1.
                    double t = i / (double)(pts.Length - 1);
                    // Screen y grows downward, so y rising from 4 toward 19.5 draws a falling
                    // decay. At t = 0, y = 4. At t = 1, y = 4 + (1 − e^−2.2)·15.5 ≈ 17.8, just
                    // above the x axis at 20.5. x spans 3.5 to 21.
                    pts[i] = new PointF(3.5f + (float)(t * 17.5), 4f + (float)((1 - Math.Exp(-2.2 * t)) * 15.5));
                }
                using (var p = new Pen(Blue, 1.8f)) g.DrawLines(p, pts);
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, 2.2f, 2.6f, 3f, 3f);
                // The Font is created and disposed inside the drawing lambda; the "T" is placed by
                // its top-left corner at (12.5, 4.5), above the curve's tail.
                using (var f = new Font("Segoe UI", 8f, FontStyle.Bold))
                using (var b = new SolidBrush(Outline))
                    g.DrawString("T", f, b, 12.5f, 4.5f);
            })); }
        }

        static Bitmap _directivity;
        /// <summary>Cardioid polar diagram with on-axis arrow and red source marker.</summary>
        public static Bitmap Directivity
        {
            get { return _directivity ?? (_directivity = Create(24, g =>
            {
                // 73 points over 0 to 2π inclusive make the last point equal the first, so the
                // outline closes with no gap.
                var card = new PointF[73];
                for (int i = 0; i <= 72; i++)
                {
                    double th = 2 * Math.PI * i / 72;
                    // A cardioid: r = 4.75·(1 + cos θ) is 9.5 at θ = 0 and 0 at θ = π. With the
                    // centre at (9,12), the lobe reaches x 18.5 on the right and pinches to the
                    // cusp at (9,12).
                    double r = 4.75 * (1 + Math.Cos(th));
                    card[i] = new PointF(9 + (float)(r * Math.Cos(th)), 12 + (float)(r * Math.Sin(th)));
                }
                using (var b = new SolidBrush(LightBlue)) g.FillPolygon(b, card);
                using (var p = new Pen(Blue, 1.6f)) g.DrawPolygon(p, card);
                // The arrow shaft starts at the cusp and runs past the lobe tip at 18.5 to 21.5,
                // where the head polygon's point sits.
                using (var p = new Pen(Outline, 1.4f)) g.DrawLine(p, 9, 12, 21.5f, 12);
                var head = new[] { new PointF(21.5f, 12), new PointF(18f, 10f), new PointF(18f, 14f) };
                using (var b = new SolidBrush(Outline)) g.FillPolygon(b, head);
                // The red marker's 3.6 px box is offset by 1.8, centring it on the cusp (9,12).
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, 7.2f, 10.2f, 3.6f, 3.6f);
            })); }
        }

        static Bitmap _assembly;
        /// <summary>Pale disc with the orca and two sound-wave arcs — the assembly icon.</summary>
        public static Bitmap Assembly24
        {
            get { return _assembly ?? (_assembly = Create(24, g =>
            {
                using (var fill = new SolidBrush(PaleBlue))
                using (var q = new Pen(Blue, 1.2f))
                {
                    // The 0.5 inset and 23 px diameter keep the 1.2 px rim stroke inside the 24 px
                    // canvas.
                    g.FillEllipse(fill, 0.5f, 0.5f, 23f, 23f);
                    g.DrawEllipse(q, 0.5f, 0.5f, 23, 23);
                }
                // The whale fills x 2 to 17 and y 8 to 18, left of the arcs that follow.
                DrawOrca(g, new RectangleF(2f, 8f, 15f, 10f));
                using (var p = new Pen(Blue, 1.5f))
                {
                    // These arcs are drawn after DrawOrca restores the previous clip; if the body
                    // clip were left in place, they would be cut away.
                    g.DrawArc(p, 15.5f, 8f, 6f, 8f, -55f, 100f);
                    g.DrawArc(p, 17f, 5.5f, 9f, 13f, -55f, 100f);
                }
            })); }
        }

        // One period of a sine wave between x0 and x1, used by the signal glyphs.
        static PointF[] Sine(float x0, float x1, float midY, float amp, int n)
        {
            // The result has n + 1 points so both ends are included; callers pass n from 24 to 48,
            // which keeps the wave smooth at icon size.
            var pts = new PointF[n + 1];
            for (int i = 0; i <= n; i++)
            {
                // Float division so t takes fractional steps from 0 to 1; integer i / n would be 0
                // for every point but the last.
                float t = (float)i / n;
                // Subtracting the sine makes the first half-period bulge upward on screen. For
                // Sine(2, 22, 13, 6, 48), i = 12 gives t = 0.25, x = 7 and y = 7, the crest.
                pts[i] = new PointF(x0 + (x1 - x0) * t, midY - amp * (float)Math.Sin(2 * Math.PI * t));
            }
            return pts;
        }

        static Bitmap _signalMath;
        /// <summary>Signal Math glyph — one-period sine wave with a plus and a minus mark.</summary>
        public static Bitmap SignalMath
        {
            get { return _signalMath ?? (_signalMath = Create(24, g =>
            {
                // The wave spans almost the full width around y 13, with amplitude 6; the plus
                // sign at top-right and the minus sign at bottom-right sit in its corners.
                using (var p = new Pen(Blue, 1.8f)) g.DrawLines(p, Sine(2, 22, 13, 6.0f, 48));
                using (var p = new Pen(Outline, 1.8f))
                {
                    g.DrawLine(p, 15f, 4f, 21f, 4f);
                    g.DrawLine(p, 18f, 1f, 18f, 7f);
                    g.DrawLine(p, 15f, 21f, 21f, 21f);
                }
            })); }
        }

        static Bitmap _convolution;
        /// <summary>Convolution glyph — two input waves, a convolution star and a red output wave.</summary>
        public static Bitmap Convolution
        {
            get { return _convolution ?? (_convolution = Create(24, g =>
            {
                // Two short waves stacked at y 8 and 18 fill the left half (x 2–11) as the inputs.
                using (var p = new Pen(Blue, 1.6f)) g.DrawLines(p, Sine(2, 11, 8, 4.0f, 32));
                using (var p = new Pen(Teal, 1.6f)) g.DrawLines(p, Sine(2, 11, 18, 4.0f, 32));
                using (var p = new Pen(Outline, 1.6f))
                {
                    // Four strokes crossing at (15,13) form an asterisk: one horizontal, one
                    // vertical and two diagonals.
                    g.DrawLine(p, 13f, 13, 17f, 13);
                    g.DrawLine(p, 15f, 11, 15f, 15);
                    g.DrawLine(p, 13.5f, 11.5f, 16.5f, 14.5f);
                    g.DrawLine(p, 16.5f, 11.5f, 13.5f, 14.5f);
                }
                // The output wave runs from x 17 to 23 at the same y 13 as the star's centre.
                using (var p = new Pen(Red, 1.8f)) g.DrawLines(p, Sine(17, 23, 13, 3.0f, 24));
            })); }
        }

        static Bitmap _stereoSignal;
        /// <summary>Stereo Signal glyph — two stacked sine waves feeding an orange output node.</summary>
        public static Bitmap StereoSignal
        {
            get { return _stereoSignal ?? (_stereoSignal = Create(24, g =>
            {
                using (var p = new Pen(Blue, 1.7f)) g.DrawLines(p, Sine(2, 15, 7, 3.5f, 32));
                using (var p = new Pen(Teal, 1.7f)) g.DrawLines(p, Sine(2, 15, 17, 3.5f, 32));
                using (var p = new Pen(Outline, 1.6f))
                {
                    // The two stubs from each wave end meet a vertical bar at x 19, and a single
                    // line then leads at y 12 to the node, whose 4 px circle is centred at
                    // (22,12).
                    g.DrawLine(p, 16f, 7, 19f, 7);
                    g.DrawLine(p, 16f, 17, 19f, 17);
                    g.DrawLine(p, 19f, 7, 19f, 17);
                    g.DrawLine(p, 19f, 12, 22f, 12);
                }
                using (var b = new SolidBrush(Orange)) g.FillEllipse(b, 20, 10, 4f, 4f);
            })); }
        }

        static Bitmap _ambisonics;
        /// <summary>Ambisonics glyph — a sphere with four axis arrows and an orange core.</summary>
        public static Bitmap Ambisonics
        {
            get { return _ambisonics ?? (_ambisonics = Create(24, g =>
            {
                using (var sph = new SolidBrush(PaleBlue)) g.FillEllipse(sph, 4f, 4f, 16f, 16f);
                using (var edge = new Pen(Outline, 1.2f)) g.DrawEllipse(edge, 4f, 4f, 16f, 16f);
                using (var lobe = new Pen(Blue, 1.8f))
                {
                    // The four unit directions give one arrow each: right, left, down and up.
                    foreach (var (dx, dy) in new[] { (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f) })
                    {
                        // Each tip lies 10.5 px from the centre (12,12), past the 8 px sphere
                        // radius. For (1,0), the tip is (22.5, 12).
                        float tx = 12f + dx * 10.5f, ty = 12f + dy * 10.5f;
                        g.DrawLine(lobe, 12f, 12f, tx, ty);
                        // (px, py) is the direction rotated 90°. The two head strokes step 2.4
                        // back along the axis and 2 to either side. For (1,0), they end at (20.1,
                        // 14) and (20.1, 10).
                        float px = -dy, py = dx;
                        g.DrawLine(lobe, tx, ty, tx - dx * 2.4f + px * 2f, ty - dy * 2.4f + py * 2f);
                        g.DrawLine(lobe, tx, ty, tx - dx * 2.4f - px * 2f, ty - dy * 2.4f - py * 2f);
                    }
                }
                // The core is drawn after the arrows, so it hides where the four shafts meet at
                // the centre.
                using (var core = new SolidBrush(Orange)) g.FillEllipse(core, 9.6f, 9.6f, 4.8f, 4.8f);
                using (var cedge = new Pen(Outline, 1.0f)) g.DrawEllipse(cedge, 9.6f, 9.6f, 4.8f, 4.8f);
            })); }
        }

        static Bitmap _signalPlayer;
        /// <summary>Signal Player glyph — a sine wave over a transport panel with play and pause marks.</summary>
        public static Bitmap SignalPlayer
        {
            get { return _signalPlayer ?? (_signalPlayer = Create(24, g =>
            {
                // The wave occupies the upper half, around y 8, and the transport panel below
                // spans y 14 to 22.
                using (var p = new Pen(Blue, 1.7f)) g.DrawLines(p, Sine(2, 22, 8, 4.0f, 48));
                using (var p = new Pen(Outline, 1.2f)) g.DrawRectangle(p, 3, 14, 18, 8);
                // The play triangle points right with its tip at (14,18); the two teal bars to its
                // right form a pause mark.
                var play = new[] { new PointF(9, 15.5f), new PointF(9, 20.5f), new PointF(14, 18) };
                using (var b = new SolidBrush(Orange)) g.FillPolygon(b, play);
                using (var b = new SolidBrush(Teal))
                {
                    g.FillRectangle(b, 16, 15.5f, 1.8f, 5f);
                    g.FillRectangle(b, 19, 15.5f, 1.8f, 5f);
                }
            })); }
        }

        static Bitmap _fft;
        /// <summary>FFT glyph — a six-bar magnitude spectrum on an axis.</summary>
        public static Bitmap Fft
        {
            get { return _fft ?? (_fft = Create(24, g =>
            {
                using (var p = new Pen(Outline, 1.4f)) g.DrawLine(p, 3, 20, 21, 20);
                // Bar heights in pixels; the array length sets the bar count, six here.
                var bars = new[] { 4f, 9f, 15f, 11f, 6f, 3f };
                using (var b = new SolidBrush(Blue))
                    for (int i = 0; i < bars.Length; i++)
                        g.FillRectangle(b, 4 + i * 3f, 20 - bars[i], 2.2f, bars[i]);
            })); }
        }

        static Bitmap _signalImport;
        /// <summary>Signal Import glyph — a sine wave with a down arrow into it.</summary>
        public static Bitmap SignalImport
        {
            get { return _signalImport ?? (_signalImport = Create(24, g =>
            {
                // The wave sits low, around y 16 with amplitude 5, leaving room above for the
                // arrow.
                using (var p = new Pen(Blue, 1.8f)) g.DrawLines(p, Sine(2, 22, 16, 5.0f, 48));
                using (var p = new Pen(Teal, 2f)) g.DrawLine(p, 12, 2, 12, 9);
                // The head's point at (12,11) is below its base at y 6.5, so the arrow points down
                // into the wave; the shaft ends at y 9 inside the head.
                var head = new[] { new PointF(12, 11), new PointF(8.5f, 6.5f), new PointF(15.5f, 6.5f) };
                using (var b = new SolidBrush(Teal)) g.FillPolygon(b, head);
            })); }
        }

        static Bitmap _signalExport;
        /// <summary>Signal Export glyph — a sine wave with an up arrow out of it.</summary>
        public static Bitmap SignalExport
        {
            get { return _signalExport ?? (_signalExport = Create(24, g =>
            {
                using (var p = new Pen(Blue, 1.8f)) g.DrawLines(p, Sine(2, 22, 16, 5.0f, 48));
                using (var p = new Pen(Orange, 2f)) g.DrawLine(p, 12, 2, 12, 9);
                // The same shape as the import arrow with the point at y 1 above the base, so it
                // points up and away from the wave.
                var head = new[] { new PointF(12, 1), new PointF(8.5f, 5.5f), new PointF(15.5f, 5.5f) };
                using (var b = new SolidBrush(Orange)) g.FillPolygon(b, head);
            })); }
        }

        static Bitmap _signalInfo;
        /// <summary>Signal Info glyph — a sine wave beside an information tag.</summary>
        public static Bitmap SignalInfo
        {
            get { return _signalInfo ?? (_signalInfo = Create(24, g =>
            {
                using (var p = new Pen(Blue, 1.6f)) g.DrawLines(p, Sine(2, 15, 16, 4.0f, 32));
                // A five-sided tag with its pointed corner at the bottom (16,11); the white dot
                // drawn last is its hole.
                var tag = new[] { new PointF(13, 3), new PointF(21, 3), new PointF(21, 9), new PointF(16, 11), new PointF(13, 8) };
                using (var b = new SolidBrush(Orange)) g.FillPolygon(b, tag);
                using (var p = new Pen(Outline, 1.3f)) g.DrawPolygon(p, tag);
                using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, 14.5f, 5f, 2.2f, 2.2f);
            })); }
        }

        static Bitmap _airAbsorption;
        /// <summary>Air Absorption glyph — fading sound waves from a source with absorbing particles.</summary>
        public static Bitmap AirAbsorption
        {
            get { return _airAbsorption ?? (_airAbsorption = Create(24, g =>
            {
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, 3, 10, 5f, 5f);
                using (var p = new Pen(Outline, 1.1f)) g.DrawEllipse(p, 3, 10, 5f, 5f);
                // Three arcs widen outward from the red source and their alpha drops from 210 to
                // 150 to 80, so each successive wave is fainter.
                using (var p = new Pen(Color.FromArgb(210, Blue), 1.8f)) g.DrawArc(p, 2, 6, 12f, 12f, -70, 78);
                using (var p = new Pen(Color.FromArgb(150, Blue), 1.6f)) g.DrawArc(p, 1, 3, 20f, 18f, -66, 72);
                // The widest arc's 28×22 box reaches past the canvas edge; its start and sweep
                // angles keep the drawn part mostly on the visible right side.
                using (var p = new Pen(Color.FromArgb(80, Blue), 1.4f)) g.DrawArc(p, 0, 1, 28f, 22f, -60, 66);
                using (var b = new SolidBrush(Teal))
                {
                    // Three teal dots scattered among the arcs stand for the absorbing particles.
                    g.FillEllipse(b, 15, 5, 2.4f, 2.4f);
                    g.FillEllipse(b, 18, 12, 2.4f, 2.4f);
                    g.FillEllipse(b, 16, 17, 2.4f, 2.4f);
                }
            })); }
        }

        static Bitmap _rayAnim;
        /// <summary>Ray Animation glyph — a source dot with fanned rays and a play triangle.</summary>
        public static Bitmap RayAnim
        {
            get { return _rayAnim ?? (_rayAnim = Create(24, g =>
            {
                using (var frame = new Pen(Outline, 1.5f)) g.DrawRectangle(frame, 2, 2, 20, 20);
                var o = new PointF(6, 12);
                var tips = new[] { new PointF(20, 4), new PointF(21, 11), new PointF(19, 19) };
                // Ray colours pair with tips by index, so the three rays are blue, teal and red
                // from top to bottom.
                var rc = new[] { Blue, Teal, Red };
                for (int i = 0; i < tips.Length; i++)
                    using (var p = new Pen(rc[i], 1.7f)) g.DrawLine(p, o, tips[i]);
                // The source dot is drawn after the rays, covering where they meet at (6,12).
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, o.X - 2.6f, o.Y - 2.6f, 5.2f, 5.2f);
                var play = new[] { new PointF(9, 15), new PointF(9, 21), new PointF(14, 18) };
                // The play triangle is drawn last, with alpha 230 over the rays, so it stays
                // readable where it crosses them.
                using (var b = new SolidBrush(Color.FromArgb(230, Outline))) g.FillPolygon(b, play);
            })); }
        }

        static Bitmap _rayStyle;
        /// <summary>Ray Style glyph — a ray line, coloured dots and a Jet colour ladder.</summary>
        public static Bitmap RayStyle
        {
            get { return _rayStyle ?? (_rayStyle = Create(24, g =>
            {
                // The ray ends under the blue dot at (14.5, 7), which is drawn next to cap it.
                using (var p = new Pen(LightBlue, 2.4f)) g.DrawLine(p, 3, 7, 13, 7);
                using (var b = new SolidBrush(Blue)) g.FillEllipse(b, 12.5f, 5, 4f, 4f);
                using (var b = new SolidBrush(Orange)) g.FillEllipse(b, 5, 12, 3.2f, 3.2f);
                using (var b = new SolidBrush(Teal)) g.FillEllipse(b, 11, 12.5f, 3.2f, 3.2f);
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, 17, 12, 3.2f, 3.2f);
                // i / 17.0 runs from 0 to exactly 1 over 18 strips, so the ladder shows both ends
                // of the Jet map. Strips are 1.2 px wide on 1 px steps, so they overlap slightly.
                for (int i = 0; i < 18; i++)
                    using (var b = new SolidBrush(ColorMaps.Jet(i / 17.0)))
                        g.FillRectangle(b, 3 + i, 18, 1.2f, 3.5f);
                using (var p = new Pen(Outline, 1f)) g.DrawRectangle(p, 3, 18, 18, 3);
            })); }
        }

        static Bitmap _viewDirectivity;
        /// <summary>View Directivity glyph — a directivity lobe over a faint equator ellipse.</summary>
        public static Bitmap ViewDirectivity
        {
            get { return _viewDirectivity ?? (_viewDirectivity = Create(24, g =>
            {
                // The same cardioid as Directivity, shifted 1 px right so its cusp sits at
                // (10,12).
                var lobe = new PointF[73];
                for (int i = 0; i <= 72; i++)
                {
                    double th = 2 * Math.PI * i / 72;
                    double r = 4.75 * (1 + Math.Cos(th));
                    lobe[i] = new PointF(10 + (float)(r * Math.Cos(th)), 12 + (float)(r * Math.Sin(th)));
                }
                // The lobe fill is translucent so the equator ellipse drawn next still shows
                // through it.
                using (var b = new SolidBrush(Color.FromArgb(150, LightBlue))) g.FillPolygon(b, lobe);
                using (var p = new Pen(Blue, 1.4f)) g.DrawPolygon(p, lobe);
                // The flat ellipse is centred at (10,12), the lobe's cusp, so it reads as a
                // horizontal ring through the source.
                using (var p = new Pen(Color.FromArgb(120, Outline), 1.2f)) g.DrawEllipse(p, 1.5f, 9.5f, 17f, 5f);
                // The red dot is centred on (10,12), where the lobe, the ring and the source meet.
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, 8, 10, 4f, 4f);
            })); }
        }

        static Bitmap _source;
        /// <summary>Source glyph — concentric circles with a beam arrow.</summary>
        public static Bitmap Source
        {
            get { return _source ?? (_source = Create(24, g =>
            {
                using (var p = new Pen(Color.FromArgb(200, Blue), 1.7f))
                {
                    // A 0–360° DrawArc traces a full circle; the two rings are centred at (12,12)
                    // with radii 8 and 4.
                    g.DrawArc(p, 4, 4, 16, 16, 0, 360);
                    g.DrawArc(p, 8, 8, 8, 8, 0, 360);
                }
                var o = new PointF(12, 12);
                using (var b = new SolidBrush(Red)) g.FillEllipse(b, o.X - 3f, o.Y - 3f, 6f, 6f);
                using (var p = new Pen(Outline, 1.2f)) g.DrawEllipse(p, o.X - 3f, o.Y - 3f, 6f, 6f);
                // The beam starts at the source centre and ends at (22,12), the head's point. The
                // red disc, drawn earlier, sits under the beam's start.
                using (var p = new Pen(Orange, 1.8f)) g.DrawLine(p, o.X, o.Y, 22, 12);
                var head = new[] { new PointF(22, 12), new PointF(18.5f, 10f), new PointF(18.5f, 14f) };
                using (var b = new SolidBrush(Orange)) g.FillPolygon(b, head);
            })); }
        }

        static Bitmap _receiverSphere;
        /// <summary>Receiver Sphere glyph — a translucent circle with a highlight and a center cross.</summary>
        public static Bitmap ReceiverSphere
        {
            get { return _receiverSphere ?? (_receiverSphere = Create(24, g =>
            {
                // The translucent fill lets the teal rim and the cross read as the sphere's
                // outline and centre.
                using (var b = new SolidBrush(Color.FromArgb(150, LightBlue))) g.FillEllipse(b, 4, 4, 16f, 16f);
                using (var p = new Pen(Teal, 1.8f)) g.DrawEllipse(p, 4, 4, 16f, 16f);
                using (var b = new SolidBrush(Color.FromArgb(140, Color.White))) g.FillEllipse(b, 7, 7, 4.5f, 4.5f);
                // The cross is centred at (12,12) and spans 7 px each way, inside the 16 px
                // circle.
                using (var p = new Pen(Outline, 1.3f)) { g.DrawLine(p, 12, 8.5f, 12, 15.5f); g.DrawLine(p, 8.5f, 12, 15.5f, 12); }
            })); }
        }

        static Bitmap _totalizeIndices;
        /// <summary>Totalize Indices glyph — a 3x3 ledger grid with a blue header and an orange total.</summary>
        public static Bitmap TotalizeIndices
        {
            get { return _totalizeIndices ?? (_totalizeIndices = Create(24, g =>
            {
                // The frame spans x 3–21 and y 4–19. The lines below split it into three columns
                // (at x 9 and 15) and three rows (at y 9 and 14).
                using (var p = new Pen(Outline, 1.3f)) g.DrawRectangle(p, 3, 4, 18, 15);
                using (var p = new Pen(Color.FromArgb(150, 156, 165), 1f))
                {
                    g.DrawLine(p, 3, 9, 21, 9);
                    g.DrawLine(p, 3, 14, 21, 14);
                    g.DrawLine(p, 9, 4, 9, 19);
                    g.DrawLine(p, 15, 4, 15, 19);
                }
                // The translucent blue fill sits inside the top row, and the orange fill sits
                // inside the bottom-right cell (x 15–21, y 14–19), marking the total.
                using (var b = new SolidBrush(Color.FromArgb(90, Blue))) g.FillRectangle(b, 4, 5, 16, 3);
                using (var b = new SolidBrush(Orange)) g.FillRectangle(b, 16, 15, 4, 3);
            })); }
        }

        static Bitmap _exportTable;
        /// <summary>Export Table glyph — a ledger grid with a teal title bar and an up arrow beside it.</summary>
        public static Bitmap ExportTable
        {
            get { return _exportTable ?? (_exportTable = Create(24, g =>
            {
                // A smaller grid, x 3–17 and y 3–16, leaves room on the right for the arrow. It
                // has two columns split at x 10 and three rows split at y 7 and 11.
                using (var p = new Pen(Outline, 1.3f)) g.DrawRectangle(p, 3, 3, 14, 13);
                using (var p = new Pen(Color.FromArgb(150, 156, 165), 1f))
                {
                    g.DrawLine(p, 3, 7, 17, 7);
                    g.DrawLine(p, 3, 11, 17, 11);
                    g.DrawLine(p, 10, 3, 10, 16);
                }
                using (var b = new SolidBrush(Color.FromArgb(90, Teal))) g.FillRectangle(b, 4, 4, 12, 2.5f);
                // The shaft runs up from y 17 to 9 and the head's point sits at (20,5). The head's
                // base at y 9.5 overlaps the shaft's top, so the arrow reads as one piece.
                using (var p = new Pen(Orange, 2f)) g.DrawLine(p, 20f, 17, 20f, 9);
                var head = new[] { new PointF(20, 5f), new PointF(16.5f, 9.5f), new PointF(23.5f, 9.5f) };
                using (var b = new SolidBrush(Orange)) g.FillPolygon(b, head);
            })); }
        }

        static Bitmap _report;
        /// <summary>Report page: a dog-eared sheet with title lines and a small chart.</summary>
        public static Bitmap Report
        {
            get { return _report ?? (_report = Create(24, g =>
            {
                // Page outline with the top-right corner cut off.
                var page = new[] {
                    new PointF(4, 2),
                    new PointF(15, 2),
                    new PointF(20, 7),
                    new PointF(20, 21),
                    new PointF(4, 21)
                };
                // A near-white fill keeps the page visible on both light and dark canvases, and
                // the outline drawn next follows the same five points.
                using (var fill = new SolidBrush(Color.FromArgb(248, 250, 252))) g.FillPolygon(fill, page);
                // Round joins keep the cut corner's angles from spiking out at this stroke width.
                using (var p = new Pen(Outline, 1.35f) { LineJoin = LineJoin.Round }) g.DrawPolygon(p, page);

                // Folded corner.
                var fold = new[] {
                    new PointF(15, 2.5f),
                    new PointF(15, 7),
                    new PointF(19.5f, 7)
                };
                // The fold triangle lies just inside the cut corner; its hypotenuse matches the
                // page outline's diagonal from (15,2) to (20,7).
                using (var fillFold = new SolidBrush(PaleBlue)) g.FillPolygon(fillFold, fold);
                // DrawLines strokes only the two inner edges of the fold; the diagonal is left to
                // the page outline already drawn.
                using (var pFold = new Pen(Color.FromArgb(115, 125, 138), .9f)) g.DrawLines(pFold, fold);

                // Title lines.
                using (var p = new Pen(Color.FromArgb(145, 151, 160), 1f))
                {
                    g.DrawLine(p, 7, 6, 12.5f, 6);
                    g.DrawLine(p, 7, 8.5f, 12.5f, 8.5f);
                }

                // Body: simple line chart.
                using (var p = new Pen(Blue, 1.55f) { LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[] {
                        new PointF(7, 17),
                        new PointF(10, 13),
                        new PointF(13, 15),
                        new PointF(17, 10.5f)
                    });
                // The dots are centred on the chart's endpoints: 5.4 + 1.6 = 7 and 15.4 + 1.6 = 17
                // put the orange dot at (7,17), and the teal dot at (17,10.5).
                using (var bP = new SolidBrush(Orange)) g.FillEllipse(bP, 5.4f, 15.4f, 3.2f, 3.2f);
                using (var bS = new SolidBrush(Teal)) g.FillEllipse(bS, 15.4f, 8.9f, 3.2f, 3.2f);
            })); }
        }

        static Bitmap _category;
        /// <summary>Category glyph: 16px orca with two sound-wave arcs.</summary>
        public static Bitmap Category16
        {
            // This is the only icon drawn on a 16 px canvas; all coordinates below are scaled for
            // that size.
            get { return _category ?? (_category = Create(16, g =>
            {
                // At this size the whale gets an 11×7.5 box starting at x 0, and the arcs start
                // just right of it.
                DrawOrca(g, new RectangleF(0, 5, 11, 7.5f));
                using (var p = new Pen(Blue, 1.2f))
                {
                    g.DrawArc(p, 10.5f, 5.5f, 4f, 6f, -55f, 100f);
                    g.DrawArc(p, 11.5f, 3.5f, 6.5f, 10f, -55f, 100f);
                }
            })); }
        }

        /// <summary>Orca silhouette (tail, dorsal fin, body) with white patches, fitted into the given rectangle.</summary>
        static void DrawOrca(Graphics g, RectangleF r)
        {
            // The local functions map fractions 0–1 into the target rectangle, so all shapes below
            // scale with r. With r = (2, 8, 15, 10), X(.5) = 9.5 and Y(.5) = 13.
            float X(float t) { return r.X + r.Width * t; }
            float Y(float t) { return r.Y + r.Height * t; }
            using (var path = new GraphicsPath())
            {
                using (var black = new SolidBrush(OrcaBlack))
                {
                    // The tail is a four-point notch on the left edge, and the three-point dorsal
                    // fin reaches r's top at Y(0). Both are filled before the body, so the body
                    // covers their bases.
                    g.FillPolygon(black, new[] {
                        new PointF(X(.14f), Y(.50f)), new PointF(X(0f), Y(.18f)),
                        new PointF(X(.06f), Y(.52f)), new PointF(X(0f), Y(.86f))
                    });
                    g.FillPolygon(black, new[] {
                        new PointF(X(.40f), Y(.34f)), new PointF(X(.47f), Y(0f)),
                        new PointF(X(.57f), Y(.32f))
                    });
                    // AddClosedCurve fits a smooth closed cardinal spline through the eight
                    // points; tension 0.5 rounds the body without the strong overshoot of higher
                    // values.
                    path.AddClosedCurve(new[] {
                        new PointF(X(.06f), Y(.44f)), new PointF(X(.32f), Y(.28f)),
                        new PointF(X(.64f), Y(.24f)), new PointF(X(.92f), Y(.36f)),
                        new PointF(X(.99f), Y(.56f)), new PointF(X(.74f), Y(.76f)),
                        new PointF(X(.40f), Y(.82f)), new PointF(X(.12f), Y(.68f))
                    }, .50f);
                    g.FillPath(black, path);

                    // The current clip is saved before clipping to the body, so the white patches
                    // cannot spill outside the silhouette.
                    var saved = g.Clip;
                    g.SetClip(path);
                    using (var white = new SolidBrush(Color.White))
                    {
                        // The small ellipse near the upper front and the large one along the lower
                        // half are cut by the clip to the body's shape.
                        g.FillEllipse(white, X(.72f), Y(.30f), r.Width * .15f, r.Height * .14f);
                        g.FillEllipse(white, X(.26f), Y(.62f), r.Width * .60f, r.Height * .45f);
                    }
                    // Restoring the saved clip matters to callers: Assembly24 and Category16 draw
                    // arcs after this call, outside the body, and those arcs would be clipped away
                    // otherwise.
                    g.Clip = saved;
                }
            }
        }
    }
}
