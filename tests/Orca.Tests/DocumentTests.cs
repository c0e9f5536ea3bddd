using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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
            string folder = Path.Combine(Path.GetTempPath(), "orca-tests-" + Guid.NewGuid().ToString("N"));
            Example = ExampleDocument.Build(folder);
            ExampleDocument.Set(Example.Solver, 2, new GH_Integer(8000));
            Example.PressRun();
        }

        public static T Out<T>(GH_Component component, int output) where T : class
            => component.Params.Output[output].VolatileData.AllData(true)
                .Select(g => g is GH_ObjectWrapper w ? w.Value : g.ScriptVariable()).OfType<T>().FirstOrDefault();

        public static List<double> Numbers(GH_Component component, int output)
            => component.Params.Output[output].VolatileData.AllData(true).Select(g => ((GH_Number)g).Value).ToList();

        public static void ClickMenu(GH_DocumentObject obj, string text)
        {
            var menu = new ContextMenuStrip();
            obj.AppendMenuItems(menu);
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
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

        public DocumentTests(SolvedBoxRoom room) { _d = room.Example; }

        [Fact]
        public void MaterialPresetFromTheMenuFeedsTheRoom()
        {
            var doc = ExampleDocument.Build(Path.GetTempPath());
            var preset = MaterialPresets.All[1];
            SolvedBoxRoom.ClickMenu(doc.Material, preset.Name);
            doc.Document.NewSolution(false);
            var material = SolvedBoxRoom.Out<Material>(doc.Material, 0);
            Assert.Equal(preset.Absorption, material.Absorption);
            var room = SolvedBoxRoom.Out<RoomElement>(doc.Room, 0);
            Assert.Same(material, room.Material);
            // The Brep box is meshed into its six faces, all facing the same way round.
            Assert.True(room.Mesh.Faces.Count >= 6);

            // The absorption bar graph shows on its white panel under the component body.
            string png = Path.Combine(Path.GetTempPath(), "orca-material-" + Guid.NewGuid().ToString("N") + ".png");
            doc.RenderCanvas(png);
            var b = doc.Material.Attributes.Bounds;
            using (var bitmap = new System.Drawing.Bitmap(png))
            {
                int white = 0, total = 0;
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
            var source = SolvedBoxRoom.Out<object>(_d.Source, 0);
            Assert.Contains("90dB", source.ToString());
            Assert.Contains("r=auto", SolvedBoxRoom.Out<object>(_d.Receiver, 0).ToString());
        }

        [Fact]
        public void SolverTracesTheBoxRoomAndMapsItsField()
        {
            var trace = SolvedBoxRoom.Out<TraceResult>(_d.Solver, 0);
            Assert.Equal(8000, trace.RayCount);
            Assert.Equal(0, trace.EscapedRays);
            Assert.InRange(trace.EffectiveVolumeM3, 240 * 0.9, 240 * 1.1);
            Assert.Equal(new[] { "RO1" }, trace.ElementNames);
            Assert.InRange(trace.MinReceiverRadius, 0.1, 2.0);
            var field = SolvedBoxRoom.Out<AcousticField>(_d.Solver, 1);
            Assert.Equal(90.0, field.SourcePowerDb);
            Assert.Contains("r_min", SolvedBoxRoom.Out<string>(_d.Solver, 2));
        }

        [Fact]
        public void IrReverberationIsNearTheSolversSabine()
        {
            var trace = SolvedBoxRoom.Out<TraceResult>(_d.Solver, 0);
            var table = SolvedBoxRoom.Out<IndexTable>(_d.Ir, 2);
            int k = Array.IndexOf(table.BandHz, 1000.0);
            double sabine = trace.SabineReverberationTime[Array.IndexOf(trace.Bands.CenterFrequencies, 1000.0)];
            Assert.InRange(table.T30[k], 0.75 * sabine, 1.25 * sabine);
            Assert.Empty(_d.Ir.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ReverbTimeAgreesWithTheSolver()
        {
            var trace = SolvedBoxRoom.Out<TraceResult>(_d.Solver, 0);
            var sabine = SolvedBoxRoom.Numbers(_d.ReverbTime, 0);
            Assert.Equal(6, sabine.Count);
            for (int b = 0; b < 6; b++)
                Assert.InRange(sabine[b], 0.9 * trace.SabineReverberationTime[b], 1.1 * trace.SabineReverberationTime[b]);
            Assert.True(SolvedBoxRoom.Numbers(_d.ReverbTime, 1)[3] < sabine[3]);
        }
    }

    public class SolverRunTests
    {
        [Fact]
        public void EmptyOrForeignRoomInputStopsTheSolver()
        {
            var d = ExampleDocument.Build(Path.GetTempPath());
            d.Solver.Params.Input[0].RemoveAllSources();
            d.PressRun();
            Assert.NotEmpty(d.Solver.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Null(SolvedBoxRoom.Out<TraceResult>(d.Solver, 0));

            ExampleDocument.Wire(d.Source, 0, d.Solver, 0);
            d.PressRun();
            Assert.Contains("The Room input contains data that is not an Orca Room output.",
                d.Solver.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Null(SolvedBoxRoom.Out<TraceResult>(d.Solver, 0));
        }

        [Fact]
        public void PanelsApplyWithoutWiresAndAChangeNeedsANewRun()
        {
            var d = ExampleDocument.Build(Path.GetTempPath());
            ExampleDocument.Set(d.Solver, 2, new GH_Integer(2000));
            // Only the Solver is watched here.
            d.Document.RemoveObject(d.Ir, false);
            d.Document.RemoveObject(d.ReverbTime, false);
            d.Document.NewSolution(false);
            Assert.Contains("Press Run to trace the rays.", d.Solver.RuntimeMessages(GH_RuntimeMessageLevel.Warning));

            var air = d.Add(new Orca_AirAbsorptionComponent(), 3, 0);
            ExampleDocument.Set(air, 3, new GH_Number(0.01));
            var gpu = d.Add(new Orca_GpuComponent(), 3, 2);
            ExampleDocument.Set(gpu, 0, new GH_Boolean(true));
            ExampleDocument.Set(d.Settings, 0, new GH_Number(340.0));
            d.Document.NewSolution(false);
            d.PressRun();
            var first = SolvedBoxRoom.Out<TraceResult>(d.Solver, 0);
            Assert.Equal(340.0, first.SpeedOfSoundUnits);
            Assert.Equal(0.01, first.AirAttenuationPerUnit[3]);
            Assert.True(GpuAcceleration.Enabled);
            Assert.Equal("CPU", gpu.Message);

            // A settings change expires the Solver through the panel; it keeps no stale result.
            ExampleDocument.Set(d.Settings, 0, new GH_Number(330.0));
            d.Document.NewSolution(false);
            Assert.Equal("Run required", d.Solver.Message);
            Assert.Null(SolvedBoxRoom.Out<TraceResult>(d.Solver, 0));
            d.PressRun();
            Assert.Equal(330.0, SolvedBoxRoom.Out<TraceResult>(d.Solver, 0).SpeedOfSoundUnits);
            Assert.NotEqual(first.ContentRevision, SolvedBoxRoom.Out<TraceResult>(d.Solver, 0).ContentRevision);
            ExampleDocument.Set(gpu, 0, new GH_Boolean(false));
            d.Document.NewSolution(false);
        }
    }
}
