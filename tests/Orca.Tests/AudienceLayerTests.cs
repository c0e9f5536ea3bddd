/*
 * Tests the audience seating and layer-geometry components inside the example Grasshopper
 * document. Build gives each test a fresh document with fewer rays and a lower sample rate, and
 * Block makes the seating box as one mesh, optionally with every face's corner order reversed. The
 * first test solves once without an audience and once with one wired into the Solver and
 * ReverbTime. It then compares the reverberation times and follows the seat and person figures
 * into the trace, the impulse-response metadata and the HTML report. The other two tests check
 * which face an inward-facing block yields and how a layer picked from the menu is loaded and
 * later lost.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Solver;
using Orca.GH.Components;
using OrcaExample;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Orca.Tests
{
    /// <summary>
    /// Joins the Document collection, so it never runs alongside other tests that use the active
    /// Rhino document and canvas.
    /// </summary>
    [Collection("Document")]
    public class AudienceLayerTests
    {
        static ExampleDocument Build(string folder)
        {
            var d = ExampleDocument.Build(folder);
            // Solver input 2 is the ray count, which SolverTracesTheBoxRoomAndMapsItsField reads
            // back as RayCount; 3000 is well below the shared room's 8000.
            ExampleDocument.Set(d.Solver, 2, new GH_Integer(3000));
            // A lower sample rate keeps the IR synthesis short.
            ExampleDocument.Set(d.Settings, 5, new GH_Integer(16000));
            return d;
        }

        /// <summary>A 6 x 4 x 0.5 m seating block on the floor, meshed from a Brep: 24 m2 of top face.</summary>
        static Mesh Block(bool inward)
        {
            // CreateFromBrep can return several meshes, so each part is appended into one mesh;
            // the 6 by 4 m top face gives the 24 m2 used below.
            var block = new Mesh();
            foreach (var part in Mesh.CreateFromBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(2, 2, 0), new Point3d(8, 6, 0.5))), new MeshingParameters()))
                block.Append(part);
            if (!inward) return block;
            // Vertices are copied unchanged, and listing each face's corners as A, D, C, B
            // reverses its order, so every normal points into the block.
            var flipped = new Mesh();
            foreach (var v in block.Vertices) flipped.Vertices.Add(v);
            foreach (var f in block.Faces) flipped.Faces.AddFace(f.A, f.D, f.C, f.B);
            return flipped;
        }

        [Fact]
        public void AudienceBlockLowersTheReverbTimeAndReachesTheIrMetadata()
        {
            string folder = Canvas.NewFolder();
            var d = Build(folder);
            d.Document.NewSolution(false);
            // Baseline reverberation times, taken before the audience is added, for the per-band
            // comparison below.
            double[] without = Canvas.Outs<double>(d.ReverbTime, 0).ToArray();

            var audience = d.Add(new Orca_AudienceComponent(), 1, 0);
            // Input 2, the seat count, is left empty so the component derives it from the area;
            // input 3 sets 30 persons.
            ExampleDocument.Set(audience, 0, new GH_Mesh(Block(false)));
            ExampleDocument.Set(audience, 1, new GH_String("Upholstered"));
            ExampleDocument.Set(audience, 3, new GH_Integer(30));
            // The same audience output feeds both the Solver room input and the ReverbTime input,
            // so both see the added absorption.
            ExampleDocument.Wire(audience, 0, d.Solver, 0);
            ExampleDocument.Wire(audience, 0, d.ReverbTime, 0);
            d.PressRun();

            // Auto seat count ceil(24 / 0.6) = 40, written back into the SeatCount input.
            Assert.Equal(40, ((Param_Integer)audience.Params.Input[2]).PersistentData.FirstItem(false).Value);
            Assert.Contains("24.0 m2", Canvas.Out<string>(audience, 1));
            double[] with = Canvas.Outs<double>(d.ReverbTime, 0).ToArray();
            Assert.Equal(6, with.Length);
            // Every one of the six bands must drop by more than 5%, for example from 2.00 s to
            // below 1.90 s.
            for (int b = 0; b < 6; b++) Assert.True(with[b] < 0.95 * without[b], $"band {b}: {with[b]:f2} vs {without[b]:f2} s");

            var trace = Canvas.Out<TraceResult>(d.Solver, 0);
            // The block's top face becomes Audience and its other faces Audience_sides, after the
            // example's own room element RO1.
            Assert.Equal(new[] { "RO1", "Audience", "Audience_sides" }, trace.ElementNames);
            var ir = Canvas.Out<ImpulseResponse>(d.Ir, 0);
            // 40 upholstered seats at 0.13 m2 and 30 seated persons at 0.12 m2 give a = 8.8 / 24 at 125 Hz.
            Assert.StartsWith("n=Audience;a=0.37/", ir.Metadata.Properties["Room2"]);
            // The seat areas are 40 times each per-seat value, so 5.2 = 40 × 0.13 at 125 Hz, and
            // the person areas are 30 times theirs, 3.6 = 30 × 0.12; together they give the 8.8
            // that, divided by 24, prints as 0.37.
            Assert.Contains(";seatN=40;seatA=5.2/8.8/11.2/12.0/12.0/12.0;persN=30;persA=3.6/3.6/3.9/3.9/3.6/3.3", ir.Metadata.Properties["Room2"]);
            Assert.DoesNotContain("seatN", ir.Metadata.Properties["Room1"]);

            // Report output 0 is a file path, and the test reads the written HTML from it.
            string html = File.ReadAllText(Canvas.Out<string>(d.Report, 0));
            Assert.Contains("<tr><td>Audience (seats)</td><td>40</td><td>5.2</td>", html);
            Assert.Contains("<tr><td>Audience (persons)</td><td>30</td><td>3.6</td>", html);
        }

        [Fact]
        public void InwardFacingBlockStillTakesItsTopFace()
        {
            // A bare Rhino and Grasshopper document holding only the component, because this check
            // needs no solver or Run press.
            RhinoDoc.ActiveDoc = new RhinoDoc();
            var document = new GH_Document();
            var audience = new Orca_AudienceComponent();
            document.AddObject(audience, false);
            ExampleDocument.Set(audience, 0, new GH_Mesh(Block(true)));
            document.NewSolution(false);
            // The top face, not the bottom one of the same size whose normal now points up.
            var effective = Canvas.Out<Orca.GH.RoomElement>(audience, 0);
            Assert.Equal("Audience", effective.Name);
            Assert.Equal(1, effective.Mesh.Faces.Count);
            // A single face with every vertex at z = 0.5 can only be the top of the block, which
            // runs from z = 0 to 0.5.
            Assert.All(effective.Mesh.Vertices, v => Assert.Equal(0.5, v.Z));
        }

        [Fact]
        public void LayerPickedFromTheMenuNamesTheRoomElement()
        {
            string folder = Canvas.NewFolder();
            var d = Build(folder);
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var hall = new Layer { Name = "Hall" };
            doc.Layers.Add(hall);
            // Walls is a child of Hall, so picking Hall must also gather objects on Walls.
            int walls = doc.Layers.Add(new Layer { Name = "Walls", ParentLayerId = hall.Id });
            // A sibling whose name starts alike is not part of the pick.
            int hall2 = doc.Layers.Add(new Layer { Name = "Hall2" });
            Guid id = doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 8, 3))),
                new ObjectAttributes { LayerIndex = walls });
            doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(4, 4, 1), new Point3d(5, 5, 2))),
                new ObjectAttributes { LayerIndex = hall2 });

            var layerGeometry = d.Add(new Orca_LayerGeometryComponent(), 0, 4);
            ExampleDocument.Set(layerGeometry, 0, new GH_Boolean(true));
            ExampleDocument.Wire(layerGeometry, 0, d.Room, 0);
            Canvas.ClickMenu(layerGeometry, "Hall");
            d.PressRun();

            // Single fails unless exactly one geometry is loaded; its reference ID being the Walls
            // box shows that the Hall2 box was left out.
            var goo = (IGH_GeometricGoo)layerGeometry.Params.Output[0].VolatileData.AllData(true).Single();
            Assert.Equal(id, goo.ReferenceID);
            Assert.Equal("Hall\n1 object(s)", layerGeometry.Message);
            // The element name joins the picked layer and its child layer with an underscore.
            Assert.Equal(new[] { "Hall_Walls" }, Canvas.Out<TraceResult>(d.Solver, 0).ElementNames);
            Assert.StartsWith("n=Hall_Walls;a=0.15/", Canvas.Out<ImpulseResponse>(d.Ir, 0).Metadata.Properties["Room1"]);

            // Once the picked layer is renamed, a new load outputs nothing.
            hall.Name = "Stage";
            // Expiring with recompute reloads from the renamed layer table, where no layer is
            // named Hall any more.
            layerGeometry.ExpireSolution(true);
            Assert.Empty(layerGeometry.Params.Output[0].VolatileData.AllData(true));
            Assert.Contains("no longer exists", layerGeometry.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
        }
    }
}
