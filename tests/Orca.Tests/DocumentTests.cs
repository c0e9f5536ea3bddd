/*
 * Holds the shared test support and the tests that run against the example document. SolvedBoxRoom
 * builds the example with 8000 rays and presses Run once. As the xunit collection fixture of
 * Document, that one instance reaches every test class in the collection through its constructor,
 * so DocumentTests read finished outputs without solving again. Canvas collects the helpers that
 * unwrap component outputs, click context-menu items and send a mouse-down to a laid-out
 * component. SolverRunTests build their own documents, because they rewire inputs and change
 * settings between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Compute;
using Orca.Core.Field;
using Orca.Core.Scenes;
using Orca.Core.Solver;
using Orca.GH;
using Orca.GH.Components;
using OrcaExample;
using Xunit;

namespace Orca.Tests
{
    /// <summary>The example's box-room document, solved once with Run pressed.</summary>
    public sealed class SolvedBoxRoom
    {
        public ExampleDocument Example { get; }

        public SolvedBoxRoom()
        {
            // Runs once per test collection, since xunit creates a collection fixture a single
            // time and disposes of it after the collection's last test.
            Example = ExampleDocument.Build(Canvas.NewFolder());
            ExampleDocument.Set(Example.Solver, 2, new GH_Integer(8000));
            Example.PressRun();
        }
    }

    /// <summary>What the tests read from and do to components on the canvas.</summary>
    static class Canvas
    {
        /// <summary>A fresh, empty folder under the temp path.</summary>
        public static string NewFolder()
            => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "orca-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>The output's items, unwrapped from their goo.</summary>
        public static List<T> Outs<T>(GH_Component c, int output)
            => c.Params.Output[output].VolatileData.AllData(true).Select(g => (T)g.ScriptVariable()).ToList();

        /// <summary>The output's first item of type T, or the default when it has none.</summary>
        public static T Out<T>(GH_Component c, int output) => Outs<object>(c, output).OfType<T>().FirstOrDefault();

        /// <summary>The output's single item as text.</summary>
        public static string Text(GH_Component c, int output) => Outs<object>(c, output).Single().ToString();

        /// <summary>Clicks the right-click menu item that starts with the label.</summary>
        public static void ClickMenu(GH_DocumentObject obj, string label)
        {
            // A fresh strip is filled as the canvas would fill it; First throws when no item's
            // text starts with the label.
            var menu = new ContextMenuStrip();
            obj.AppendMenuItems(menu);
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(label)).PerformClick();
        }

        /// <summary>A left mouse-down at a fraction of the laid-out object's width, a distance above its bottom edge.</summary>
        public static GH_ObjectResponse Click(IGH_DocumentObject obj, float xFraction, float aboveBottom)
        {
            // The layout is expired and redone so that Bounds reflect the component's current
            // inputs and outputs before the click position is worked out.
            obj.Attributes.ExpireLayout();
            obj.Attributes.PerformLayout();
            var b = obj.Attributes.Bounds;
            // For bounds at X = 100 with width 80, an xFraction of 0.5 gives x = 140; both
            // coordinates are rounded to whole pixels.
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(b.X + xFraction * b.Width), (int)Math.Round(b.Bottom - aboveBottom), 0);
            // No canvas is passed, so the attributes must respond from the event alone.
            return obj.Attributes.RespondToMouseDown(null, new GH_CanvasMouseEvent(e));
        }
    }

    /// <summary>
    /// Tests that use the stand-in's global state (active document and canvas) run one at a time,
    /// sharing the solved box room.
    /// </summary>
    [CollectionDefinition("Document")]
    public sealed class DocumentCollection : ICollectionFixture<SolvedBoxRoom> { }

    [Collection("Document")]
    public class DocumentTests
    {
        readonly ExampleDocument _d;

        /// <summary>
        /// Every test in this class only reads _d, so the shared solution stays the same whatever
        /// order the tests run in.
        /// </summary>
        public DocumentTests(SolvedBoxRoom room) { _d = room.Example; }

        [Fact]
        public void MaterialPresetFromTheMenuFeedsTheRoom()
        {
            // A separate document is built here, so the preset click does not change the shared
            // solved room.
            var doc = ExampleDocument.Build(Path.GetTempPath());
            var preset = MaterialPresets.All[1];
            Canvas.ClickMenu(doc.Material, preset.Name);
            doc.Document.NewSolution(false);
            var material = Canvas.Out<Material>(doc.Material, 0);
            Assert.Equal(preset.Absorption, material.Absorption);
            var room = Canvas.Out<RoomElement>(doc.Room, 0);
            // Same checks reference identity, so the room element holds the very material the
            // Material component produced.
            Assert.Same(material, room.Material);
            // The Brep box is meshed into its six faces, all facing the same way round.
            Assert.True(room.Mesh.Faces.Count >= 6);

            // The absorption bar graph shows on its white panel under the component body.
            string png = Path.Combine(Canvas.NewFolder(), "material.png");
            doc.RenderCanvas(png);
            var b = doc.Material.Attributes.Bounds;
            using (var bitmap = new System.Drawing.Bitmap(png))
            {
                int white = 0, total = 0;
                // Scans a band from 80 to 10 pixels above the component's bottom edge, inset 10
                // pixels on each side; with a width of 200 that is 180 × 70 = 12600 pixels, so
                // more than 4200 must be near white.
                for (int y = (int)b.Bottom - 80; y < (int)b.Bottom - 10; y++)
                    for (int x = (int)b.Left + 10; x < (int)b.Right - 10; x++, total++)
                        if (bitmap.GetPixel(x, y).GetBrightness() > 0.95f) white++;
                Assert.True(white > total / 3);
            }
            File.Delete(png);
        }

        [Fact]
        public void SourceAndReceiverCarryTheirInputs()
        {
            var source = Canvas.Out<object>(_d.Source, 0);
            Assert.Contains("90dB", source.ToString());
            Assert.Contains("r=auto", Canvas.Out<object>(_d.Receiver, 0).ToString());
        }

        [Fact]
        public void SolverTracesTheBoxRoomAndMapsItsField()
        {
            var trace = Canvas.Out<TraceResult>(_d.Solver, 0);
            // The 8000 rays come from the count SolvedBoxRoom set on Solver input 2.
            Assert.Equal(8000, trace.RayCount);
            Assert.Equal(0, trace.EscapedRays);
            // The estimated volume must lie within 10% of 240 m3.
            Assert.InRange(trace.EffectiveVolumeM3, 240 * 0.9, 240 * 1.1);
            Assert.Equal(new[] { "RO1" }, trace.ElementNames);
            Assert.InRange(trace.MinReceiverRadius, 0.1, 2.0);
            var field = Canvas.Out<AcousticField>(_d.Solver, 1);
            Assert.Equal(90.0, field.SourcePowerDb);
            Assert.Contains("r_min", Canvas.Out<string>(_d.Solver, 2));
        }

        [Fact]
        public void IrReverberationIsNearTheSolversSabine()
        {
            var trace = Canvas.Out<TraceResult>(_d.Solver, 0);
            var table = Canvas.Out<IndexTable>(_d.Ir, 2);
            // The 1000 Hz index is looked up separately in the table's band list and in the
            // trace's band list, so the test does not assume both list their bands in the same
            // order.
            int k = Array.IndexOf(table.BandHz, 1000.0);
            double sabine = trace.SabineReverberationTime[Array.IndexOf(trace.Bands.CenterFrequencies, 1000.0)];
            // Allows 25% either way, for example 0.75 to 1.25 s around a Sabine value of 1.0 s.
            Assert.InRange(table.T30[k], 0.75 * sabine, 1.25 * sabine);
            Assert.Empty(_d.Ir.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ReverbTimeAgreesWithTheSolver()
        {
            var trace = Canvas.Out<TraceResult>(_d.Solver, 0);
            var sabine = Canvas.Outs<double>(_d.ReverbTime, 0);
            Assert.Equal(6, sabine.Count);
            for (int b = 0; b < 6; b++)
                Assert.InRange(sabine[b], 0.9 * trace.SabineReverberationTime[b], 1.1 * trace.SabineReverberationTime[b]);
            // At band 3, ReverbTime's second output must be lower than the first output's Sabine
            // value.
            Assert.True(Canvas.Outs<double>(_d.ReverbTime, 1)[3] < sabine[3]);
        }
    }

    public class SolverRunTests
    {
        [Fact]
        public void EmptyOrForeignRoomInputStopsTheSolver()
        {
            var d = ExampleDocument.Build(Path.GetTempPath());
            // With its sources removed, the Room input is empty, which gives a warning and no
            // trace instead of an error.
            d.Solver.Params.Input[0].RemoveAllSources();
            d.PressRun();
            Assert.NotEmpty(d.Solver.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Null(Canvas.Out<TraceResult>(d.Solver, 0));

            // Source output wired into the Room input is data of the wrong kind, which gives the
            // error below and still no trace.
            ExampleDocument.Wire(d.Source, 0, d.Solver, 0);
            d.PressRun();
            Assert.Contains("The Room input contains data that is not an Orca Room output.",
                d.Solver.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Null(Canvas.Out<TraceResult>(d.Solver, 0));
        }

        [Fact]
        public void PanelsApplyWithoutWiresAndAChangeNeedsANewRun()
        {
            var d = ExampleDocument.Build(Path.GetTempPath());
            ExampleDocument.Set(d.Solver, 2, new GH_Integer(2000));
            // Only the Solver is watched here.
            d.Document.RemoveObject(d.Ir, false);
            d.Document.RemoveObject(d.ReverbTime, false);
            // A solution without Run only warns; the trace happens only when Run is pressed.
            d.Document.NewSolution(false);
            Assert.Contains("Press Run to trace the rays.", d.Solver.RuntimeMessages(GH_RuntimeMessageLevel.Warning));

            var air = d.Add(new Orca_AirAbsorptionComponent(), 3, 0);
            ExampleDocument.Set(air, 3, new GH_Number(0.01));
            var gpu = d.Add(new Orca_GpuComponent(), 3, 2);
            ExampleDocument.Set(gpu, 0, new GH_Boolean(true));
            ExampleDocument.Set(d.Settings, 0, new GH_Number(340.0));
            d.Document.NewSolution(false);
            d.PressRun();
            var first = Canvas.Out<TraceResult>(d.Solver, 0);
            Assert.Equal(340.0, first.SpeedOfSoundUnits);
            // The air absorption component's input 3 value shows up at index 3 of the per-unit
            // attenuation.
            Assert.Equal(0.01, first.AirAttenuationPerUnit[3]);
            Assert.True(GpuAcceleration.Enabled);
            Assert.Equal("CPU", gpu.Message);

            // A settings change expires the Solver through the panel; it keeps no stale result.
            ExampleDocument.Set(d.Settings, 0, new GH_Number(330.0));
            d.Document.NewSolution(false);
            Assert.Equal("Run required", d.Solver.Message);
            Assert.Null(Canvas.Out<TraceResult>(d.Solver, 0));
            d.PressRun();
            Assert.Equal(330.0, Canvas.Out<TraceResult>(d.Solver, 0).SpeedOfSoundUnits);
            Assert.NotEqual(first.ContentRevision, Canvas.Out<TraceResult>(d.Solver, 0).ContentRevision);
            // GpuAcceleration.Enabled is static state, so it is switched back off to keep later
            // tests from inheriting it.
            ExampleDocument.Set(gpu, 0, new GH_Boolean(false));
            d.Document.NewSolution(false);
        }
    }
}
