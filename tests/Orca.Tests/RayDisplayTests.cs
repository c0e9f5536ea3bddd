/*
 * Checks the components that display a solved ray trace: Ray Animation with Ray Style, the Probe
 * colouring an observation plane, the Color Range panel, and the directivity and view-directivity
 * components. Most tests share one SolvedRoom document with 3000 rays. They add their own
 * components and remove them in finally blocks, so later tests see the document unchanged. Tests
 * that change the source, or that need reverb mapping, build a document of their own. Components
 * are added, wired and set through ExampleDocument helpers, NewSolution(false) recomputes, and
 * outputs and info text are read back through Canvas.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Scenes;
using Orca.GH.Components;
using OrcaExample;
using Rhino.Geometry;
using Xunit;
using static OrcaExample.ExampleDocument;

namespace Orca.Tests
{
    /// <summary>The components that show what the Solver computed, fed from a solved box-room document.</summary>
    [Collection("Document")]
    public class RayDisplayTests : IClassFixture<RayDisplayTests.SolvedRoom>
    {
        /// <summary>The example's document with 3000 rays, solved once; each test removes what it adds.</summary>
        public sealed class SolvedRoom
        {
            /// <summary>
            /// Built once for the class, and its Solver output feeds each component the tests add.
            /// </summary>
            public readonly ExampleDocument D = Solved(false);
        }

        readonly ExampleDocument _d;
        public RayDisplayTests(SolvedRoom room) { _d = room.D; }

        /// <summary>
        /// Builds the example in a new folder and sets the ray count to 3000. When mapReverb is
        /// true it also sets input 3 of Settings to true, and PressRun then solves the document.
        /// </summary>
        static ExampleDocument Solved(bool mapReverb)
        {
            var d = Build(Canvas.NewFolder());
            Set(d.Solver, 2, new GH_Integer(3000));
            if (mapReverb) Set(d.Settings, 3, new GH_Boolean(true));
            d.PressRun();
            return d;
        }

        // The player under the body: the button row's middle 37 px above the bottom, then the time
        // text and the seek bar 8 px above the bottom.
        static void ClickButton(GH_Component anim, int button) => Canvas.Click(anim, (2 * button + 1) / 6f, 37);
        /// <summary>
        /// ClickButton maps buttons 0, 1 and 2 to 1/6, 1/2 and 5/6 of the width, that is Play, Stop
        /// and Reset. ClickSeek clicks the given fraction across the bar, which the tests read back
        /// as the same fraction of MaxTime.
        /// </summary>
        static void ClickSeek(GH_Component anim, float fraction) => Canvas.Click(anim, fraction, 8);

        [Fact]
        public void RayAnimShowsAStillFrameAndPlaysFromThePlayer()
        {
            // Placed at column 2, row 3, and removed in finally so the shared document stays as it
            // was for the other tests.
            var anim = _d.Add(new Orca_RayAnimationComponent(), 2, 3);
            try
            {
                Wire(_d.Solver, 0, anim, 0);
                // Input 2 set to 10 asks for a still frame at 10 ms instead of playback.
                Set(anim, 2, new GH_Number(10));
                _d.Document.NewSolution(false);
                string info = Canvas.Text(anim, 0);
                // The default style caps drawing at 2,000 of the 3,000 traced rays.
                Assert.Contains("drawing up to 2,000 of 3,000", info);
                Assert.Contains("still frame at t = 10 ms", info);
                Assert.Equal("Still t=10 ms", anim.Message);
                // CurrentTime is in seconds, so 10 ms reads as 0.010.
                Assert.Equal(0.010, anim.CurrentTime, 9);
                // Auto Tmax is the trace's latest end time in whole ms, written back as the default.
                var trace = Canvas.Outs<Orca.Core.Solver.TraceResult>(_d.Solver, 0).Single();
                // Worked example: a latest end time of 0.8473 s becomes ceil(847.3) / 1000 = 0.848
                // s, so input 1's nickname reads "Tmax 848ms".
                Assert.Equal(Math.Ceiling(trace.MaxEndTime * 1000.0) / 1000.0, anim.MaxTime, 9);
                Assert.Equal($"Tmax {anim.MaxTime * 1000:0}ms", anim.Params.Input[1].NickName);
                // The still frame's rays are cached once the solution ends: they stay in the room.
                BoundingBox clip = anim.ClippingBox;
                // The box must fit inside a room 10 m long on X and 3 m high, with 1e-6 slack for
                // rounding, and only those bounds are checked.
                Assert.True(clip.IsValid && clip.Min.X > -1e-6 && clip.Max.X < 10 + 1e-6 && clip.Max.Z < 3 + 1e-6);

                // A still frame's player is disabled.
                ClickButton(anim, 0);
                Assert.False(anim.IsPlaying);

                // Setting input 2 with no value clears the still time, so the next solution
                // switches the animation to playback.
                Set(anim, 2);
                _d.Document.NewSolution(false);
                Assert.False(anim.IsStatic);
                _d.RenderCanvas(Path.Combine(Canvas.NewFolder(), "anim.png"));
                ClickButton(anim, 0);
                Assert.True(anim.IsPlaying);
                // A re-solve while playing drops the rays; the next frame builds them again.
                anim.ExpireSolution(true);
                Assert.False(anim.ClippingBox.IsValid);
                double t0 = anim.CurrentTime;
                // The host's message loop runs the player's timer.
                for (int i = 0; i < 50 && anim.CurrentTime == t0; i++) { Thread.Sleep(20); Application.DoEvents(); }
                // Once time has moved, a frame has rebuilt the rays, so the clipping box is valid
                // again.
                Assert.True(anim.CurrentTime > t0 && anim.ClippingBox.IsValid);
                ClickSeek(anim, 0.75f);
                // A seek while playing lands near 75 %, and the ±3 % window allows for timer ticks
                // between the click and the read.
                Assert.InRange(anim.CurrentTime / anim.MaxTime, 0.72, 0.78);
                ClickButton(anim, 1);
                Assert.False(anim.IsPlaying);
                // Stop keeps the position the seek reached.
                Assert.InRange(anim.CurrentTime / anim.MaxTime, 0.72, 0.78);
                ClickButton(anim, 2);
                // Reset returns to exactly zero.
                Assert.Equal(0.0, anim.CurrentTime);
            }
            finally { _d.Document.RemoveObject(anim, false); }
        }

        [Fact]
        public void RayStyleChangesHowRayAnimDraws()
        {
            var anim = _d.Add(new Orca_RayAnimationComponent(), 2, 3);
            var style = _d.Add(new Orca_RayStyleComponent(), 1, 4);
            try
            {
                Wire(_d.Solver, 0, anim, 0);
                _d.Document.NewSolution(false);
                // With no style wired in, the info text reports the default style field by field.
                Assert.Contains("Style: RayStyle(Tail, size 3, tail 0.5ms, Order/jet, speed x0.005, max 2000 rays)", Canvas.Text(anim, 0));

                // Style output 0 feeds animation input 3.
                Wire(style, 0, anim, 3);
                // Style inputs: 0 is the draw mode, 3 the colour mode, 4 the colour map, 6 the
                // speed and 7 the ray cap. Each reappears in the style string checked below, while
                // size and tail keep their defaults.
                Set(style, 0, new GH_String("point"));
                Set(style, 3, new GH_String("mono"));
                Set(style, 4, new GH_String("gray"));
                Set(style, 6, new GH_Number(0.02));
                Set(style, 7, new GH_Integer(100));
                _d.Document.NewSolution(false);
                string info = Canvas.Text(anim, 0);
                // The cap of 100 replaces the default 2,000 in the count line.
                Assert.Contains("drawing up to 100 of 3,000", info);
                Assert.Contains("playback (speed x0.02)", info);
                Assert.Contains("Style: RayStyle(Point, size 3, tail 0.5ms, Mono/gray, speed x0.02, max 100 rays)", info);

                // Something other than a style falls back to the default with a warning.
                anim.Params.Input[3].RemoveAllSources();
                Set(anim, 3, new GH_String("jet"));
                _d.Document.NewSolution(false);
                Assert.Contains("Orca Ray Style", anim.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
                // After the warning, the default Order/jet colouring applies again.
                Assert.Contains("Order/jet", Canvas.Text(anim, 0));
            }
            finally
            {
                _d.Document.RemoveObject(style, false);
                _d.Document.RemoveObject(anim, false);
            }
        }

        /// <summary>A horizontal observation plane at 1.2 m over the room, as a Brep the stand-in meshes.</summary>
        static GH_Brep Floor() => new GH_Brep(Brep.CreateFromSurface(new PlaneSurface(
            new Plane(new Point3d(0, 0, 1.2), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)), new Interval(0.5, 9.5), new Interval(0.5, 7.5))));

        /// <summary>
        /// Adds a Probe fed from Solver output 1, with the floor plane on input 1 and the metric
        /// name on input 2, then solves. Callers remove the probe themselves.
        /// </summary>
        Orca_ProbeComponent AddProbe(ExampleDocument d, string metric)
        {
            var probe = d.Add(new Orca_ProbeComponent(), 2, 3);
            Wire(d.Solver, 1, probe, 0);
            Set(probe, 1, Floor());
            Set(probe, 2, new GH_String(metric));
            d.Document.NewSolution(false);
            return probe;
        }

        [Fact]
        public void ProbeColoursASurfaceWithTheSplField()
        {
            var probe = AddProbe(_d, "SPL");
            try
            {
                // The single plane yields one mesh, with one value and one colour per vertex.
                var mesh = Canvas.Outs<Mesh>(probe, 0).Single();
                double[] values = Canvas.Outs<double>(probe, 1).ToArray();
                Assert.Equal(mesh.Vertices.Count, values.Length);
                Assert.Equal(mesh.Vertices.Count, mesh.VertexColors.Count);
                // 90 dB in a box with 15 % absorption: about 79 dB diffuse, more near the source.
                Assert.All(values, v => Assert.InRange(v, 70, 100));
                // near and far index the loudest and quietest vertices, and Array.IndexOf takes
                // the first one on ties.
                int near = Array.IndexOf(values, values.Max()), far = Array.IndexOf(values, values.Min());
                // The loudest vertex must lie within 1.5 m of the source at (2.5, 2, 1.5).
                Assert.True(mesh.Vertices[near].DistanceTo(new Point3d(2.5, 2, 1.5)) < 1.5);
                Assert.True(values.Max() > values.Min() + 5);
                // Jet: red at the loud end, blue at the quiet end.
                Color hot = mesh.VertexColors[near], cold = mesh.VertexColors[far];
                Assert.True(hot.R > hot.B && cold.B > cold.R, $"{hot} / {cold}");
                // Output 3 holds the contours, and at least one must exist.
                Assert.NotEmpty(Canvas.Outs<object>(probe, 3));
                string info = Canvas.Text(probe, 2);
                Assert.StartsWith("SPL @ 1000 Hz", info);
                // With no panel and no Min or Max inputs, both ends of the range are labelled
                // auto.
                Assert.Matches(@"Range \S+ \(auto\) to \S+ \(auto\)", info);
                Assert.Contains($"Valid vertices {values.Length}/{values.Length}", info);

                // Two surfaces solve twice; each outputs its own contours only.
                int contours = Canvas.Outs<object>(probe, 3).Count;
                // Two values on input 1 feed two identical planes. For example, 7 contours for one
                // plane must become 14, not the running total of 21.
                Set(probe, 1, Floor(), Floor());
                _d.Document.NewSolution(false);
                Assert.Equal(2 * contours, Canvas.Outs<object>(probe, 3).Count);
            }
            finally { _d.Document.RemoveObject(probe, false); }
        }

        [Fact]
        public void ReverbMetricsNeedReverbMapping()
        {
            // A second document, solved with reverb mapping on, is built once and used for every
            // metric, while the shared one keeps mapping off.
            var mapped = Solved(true);
            foreach (string metric in new[] { "T20", "T30", "EDT", "Ts" })
            {
                // On the unmapped document the probe gives no values and exactly one error naming
                // the metric in upper case.
                var probe = AddProbe(_d, metric);
                try
                {
                    Assert.Empty(Canvas.Outs<object>(probe, 1));
                    Assert.Contains($"{metric.ToUpperInvariant()} needs reverberation-time mapping",
                        probe.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
                }
                finally { _d.Document.RemoveObject(probe, false); }

                // This probe goes into the mapped document, which only this test uses.
                double[] values = Canvas.Outs<double>(AddProbe(mapped, metric), 1).ToArray();
                Assert.NotEmpty(values);
                // Sabine: 0.161 V / A = 0.161 * 240 / (268 * 0.15) = 0.96 s; Ts is a fraction of it.
                Array.Sort(values);
                // Reverberation times must fall within 0.5 to 1.5 s around the 0.96 s Sabine
                // value, and Ts, being a fraction of it, within 0.01 to 0.3 s.
                Assert.InRange(values[values.Length / 2], metric == "Ts" ? 0.01 : 0.5, metric == "Ts" ? 0.3 : 1.5);
            }
        }

        [Fact]
        public void ColorRangePanelFixesTheProbesRange()
        {
            var probe = AddProbe(_d, "SPL");
            var panel = _d.Add(new Orca_ColorRangeComponent(), 3, 3);
            try
            {
                // The mesh from before the panel applies is kept so colours can be compared at the
                // same vertex.
                var before = Canvas.Outs<Mesh>(probe, 0).Single();
                // Panel inputs 0 and 1 set the SPL min and max, and input 15 sets the T30 max, as
                // the panel's text confirms below.
                Set(panel, 0, new GH_Number(60));
                Set(panel, 1, new GH_Number(100));
                Set(panel, 15, new GH_Number(2));
                _d.Document.NewSolution(false);
                // Carriage returns are stripped so the comparison holds with either line ending.
                Assert.Equal("Fixed color ranges:\n  SPL: 60 to 100\n  T30: auto to 2", Canvas.Text(panel, 0).Replace("\r", ""));
                Assert.Contains("Range 60 (panel) to 100 (panel)", Canvas.Text(probe, 2));
                double[] values = Canvas.Outs<double>(probe, 1).ToArray();
                var after = Canvas.Outs<Mesh>(probe, 0).Single();
                // The quietest vertex (about 78 dB) sits low in the auto range (blue) and mid-way in 60..100 (green).
                int i = Array.IndexOf(values, values.Min());
                // At that vertex, green must rise by more than 100 of 255 once the range widens to
                // 60 to 100.
                Assert.True(after.VertexColors[i].G > before.VertexColors[i].G + 100, $"{before.VertexColors[i]} / {after.VertexColors[i]}");
                _d.RenderCanvas(Path.Combine(Canvas.NewFolder(), "range.png"));

                // The probe's own Max input wins over the panel on its side; an inverted pair is ignored.
                Set(probe, 5, new GH_Number(95));
                Set(panel, 1, new GH_Number(50));
                _d.Document.NewSolution(false);
                // A panel max of 50 below the min of 60 drops the whole SPL pair with one warning.
                // The probe's min then falls back to auto, and its own input 5 sets the max to 95.
                Assert.Contains("SPL: Max (50) must be greater than Min (60); ignored.", panel.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
                Assert.Matches(@"Range \S+ \(auto\) to 95 \(input\)", Canvas.Text(probe, 2));
            }
            finally
            {
                _d.Document.RemoveObject(panel, false);
                _d.Document.RemoveObject(probe, false);
            }
        }

        [Fact]
        public void CardioidAimedAwayFromTheReceiverLowersTheIrLevel()
        {
            // Builds its own document because it rewires the Source's directivity input, which
            // would change the shared one.
            var d = Build(Canvas.NewFolder());
            Set(d.Solver, 2, new GH_Integer(3000));
            var directivity = d.Add(new Orca_DirectivityComponent(), 3, 3);
            // From the receiver (7, 5.5, 1.2) to the source (2.5, 2, 1.5): the source faces away.
            Set(directivity, 0, new GH_Vector(new Vector3d(-4.5, -3.5, 0.3)));
            Wire(directivity, 0, d.Source, 1);
            d.Document.NewSolution(false);

            // Pattern weights as directivity's info text at index 1 ends them: the cardioid keeps
            // a quarter of the level at the sides and nothing behind.
            string[] weights = { "front 1.00 / side 1.00 / back 1.00", "front 1.00 / side 0.00 / back 1.00", "front 1.00 / side 0.25 / back 0.00" };
            string[] names = { "Monopole", "Dipole", "Cardioid" };
            for (int i = 0; i < 3; i++)
            {
                // Picking a pattern from the menu must update the message, the output pattern and
                // the weight line together.
                Canvas.ClickMenu(directivity, names[i]);
                Assert.Equal(names[i], directivity.Message);
                Assert.Equal(names[i], Canvas.Outs<Directivity>(directivity, 0).Single().Pattern.ToString());
                Assert.EndsWith(weights[i], Canvas.Text(directivity, 1));
            }

            // Re-solves with PressRun and returns the IR energy in dB as the sum of squared
            // samples. For example, samples 0.1 and 0.2 give 10·log10(0.05) ≈ -13.0 dB.
            double Level()
            {
                d.PressRun();
                var ir = Canvas.Outs<ImpulseResponse>(d.Ir, 0).Single();
                return 10 * Math.Log10(ir.Samples.Sum(v => (double)v * v));
            }
            // Cardioid is still selected from the last loop pass, and the IR's text at index 3
            // names it.
            double cardioid = Level();
            Assert.Contains("source directivity: Cardioid", Canvas.Text(d.Ir, 3));
            Canvas.ClickMenu(directivity, "Monopole");
            double omni = Level();
            // The direct sound is gone and the rays carry a third of the omni power on average.
            Assert.True(cardioid < omni - 3, $"IR energy {cardioid - omni:f1} dB vs omni");
        }

        [Fact]
        public void ViewDirectivityDrawsLobesAtTheSourceAndReceiver()
        {
            // A fresh document: the default directivity feeds the Source, and both Source and
            // Receiver feed the view's input 0.
            var d = Build(Canvas.NewFolder());
            var directivity = d.Add(new Orca_DirectivityComponent(), 3, 3);
            Wire(directivity, 0, d.Source, 1);
            var view = d.Add(new Orca_ViewDirectivityComponent(), 3, 4);
            Wire(d.Source, 0, view, 0);
            Wire(d.Receiver, 0, view, 0);
            d.Document.NewSolution(false);

            // lobes[0] belongs to the source and lobes[1] to the receiver, matching the order in
            // which they were wired.
            Mesh[] lobes = Canvas.Outs<Mesh>(view, 0).ToArray();
            Assert.Equal(2, lobes.Length);
            var source = new Point3d(2.5, 2, 1.5);
            var receiver = new Point3d(7, 5.5, 1.2);
            // The default Cardioid faces +X: 0.5 m in front, nothing behind.
            double[] r = lobes[0].Vertices.Select(v => v.DistanceTo(source)).ToArray();
            // The lobe radius is 0.5 m times the pattern weight, so a weight of 1 in front gives
            // 0.5 m and a weight of 0 behind gives under 0.01 m.
            Assert.Equal(0.5, r.Max(), 6);
            // The farthest vertex must lie on the +X side, within 0.01 m of the front tip.
            Assert.True(lobes[0].Vertices[Array.IndexOf(r, r.Max())].X > source.X + 0.49);
            Assert.True(r.Min() < 0.01);
            // The receiver has no directivity: a 0.5 m sphere.
            Assert.All(lobes[1].Vertices, v => Assert.Equal(0.5, v.DistanceTo(receiver), 6));
            string info = Canvas.Text(view, 1);
            Assert.Contains("source: Cardioid @(2.5, 2, 1.5)", info);
            Assert.Contains("receiver: Monopole (omni) @(7, 5.5, 1.2)", info);
        }
    }
}
