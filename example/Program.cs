/*
 * Builds a small Grasshopper setup outside Rhino's interface. Main first checks the plug-in's
 * priority load and counts its concrete component types. It then builds the example document,
 * presses Run, and prints each component's message, runtime messages and outputs. Last, it renders
 * the canvas to a PNG and returns an exit code. ExampleDocument places components with Add, feeds
 * inputs with Set (replace the persistent data, then expire the component) and connects them with
 * Wire. Build must create the instance before PressRun or RenderCanvas use its Document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Orca.GH;
using Orca.GH.Components;
using Rhino;
using Rhino.Geometry;

namespace OrcaExample
{
    /// <summary>
    /// Does the host's part: loads the plug-in as Grasshopper would, builds one document from the
    /// real components (a 10 x 8 x 3 m box room), presses Run, solves, prints every component's
    /// outputs and runtime messages, and renders the canvas to canvas.png.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument, or "out" under the current directory, is made absolute, so the
            // Report input receives a full path.
            string outFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "out");
            Directory.CreateDirectory(outFolder);

            var info = new OrcaInfo();
            Console.WriteLine($"Loading {info.Name}: {info.Description}");
            // Any loading instruction other than Proceed ends the run with exit code 1, before any
            // document exists.
            if (new OrcaPriority().PriorityLoad() != GH_LoadingInstruction.Proceed) return 1;
            // The concrete GH_Component subclasses in the plug-in's assembly are only counted and
            // printed here.
            var componentTypes = typeof(OrcaInfo).Assembly.GetTypes()
                .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            Console.WriteLine($"{componentTypes.Count} components");

            var example = ExampleDocument.Build(outFolder);
            example.PressRun();
            foreach (var obj in example.Document.Objects.OfType<GH_Component>())
            {
                // The component's message appears in brackets only when it is non-empty.
                Console.WriteLine($"== {obj.Name}" + (string.IsNullOrEmpty(obj.Message) ? "" : $" [{obj.Message}]"));
                // For each component, errors print first, then warnings, then remarks.
                foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                    foreach (string message in obj.RuntimeMessages(level))
                        Console.WriteLine($"  {level}: {message}");
                // Every branch is flattened, with true passed to skip null items. Multi-line
                // ToString output is indented under the output's name.
                foreach (var output in obj.Params.Output)
                    foreach (var goo in output.VolatileData.AllData(true))
                        Console.WriteLine($"  {output.Name}: " + goo.ToString().Replace("\n", "\n    "));
            }

            string png = Path.Combine(outFolder, "canvas.png");
            example.RenderCanvas(png);
            Console.WriteLine("Canvas: " + png);
            // Exit code 2 means at least one component ended at Error level; warnings and remarks
            // still give 0.
            return example.Document.Objects.OfType<GH_Component>()
                .Any(c => c.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error) ? 2 : 0;
        }
    }

    /// <summary>The example's document, with the components it holds.</summary>
    public sealed class ExampleDocument
    {
        public GH_Document Document { get; } = new GH_Document();
        public Orca_MaterialComponent Material { get; private set; }
        public Orca_RoomComponent Room { get; private set; }
        public Orca_SourceComponent Source { get; private set; }
        public Orca_SettingsComponent Settings { get; private set; }
        public Orca_SolverComponent Solver { get; private set; }
        public Orca_ReceiverSphereComponent Receiver { get; private set; }
        public Orca_IRComponent Ir { get; private set; }
        public Orca_ReverbTimeComponent ReverbTime { get; private set; }
        public Orca_ReportComponent Report { get; private set; }

        public static ExampleDocument Build(string outFolder)
        {
            RhinoDoc.ActiveDoc = new RhinoDoc();
            var d = new ExampleDocument();
            d.Material = d.Add(new Orca_MaterialComponent(), 0, 0);
            Set(d.Material, 0, new GH_Number(0.15));

            d.Room = d.Add(new Orca_RoomComponent(), 0, 1);
            var box = Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 8, 3)));
            Set(d.Room, 0, new GH_Brep(box));
            // The box fills Room's input 0, and Material's output 0 arrives on input 1.
            Wire(d.Material, 0, d.Room, 1);

            d.Source = d.Add(new Orca_SourceComponent(), 0, 2);
            Set(d.Source, 0, new GH_Point(new Point3d(2.5, 2.0, 1.5)));
            // Only Source inputs 0 and 2 are set; input 1 keeps its default.
            Set(d.Source, 2, new GH_Number(90.0));

            // Settings gets no values and no wires, so it keeps its defaults and feeds nothing.
            d.Settings = d.Add(new Orca_SettingsComponent(), 0, 3);

            d.Solver = d.Add(new Orca_SolverComponent(), 1, 1);
            Wire(d.Room, 0, d.Solver, 0);
            Wire(d.Source, 0, d.Solver, 1);
            // Solver input 3 is left alone here, because PressRun toggles it.
            Set(d.Solver, 2, new GH_Integer(20000));

            d.Receiver = d.Add(new Orca_ReceiverSphereComponent(), 1, 3);
            Set(d.Receiver, 0, new GH_Point(new Point3d(7.0, 5.5, 1.2)));

            d.Ir = d.Add(new Orca_IRComponent(), 2, 1);
            Wire(d.Solver, 0, d.Ir, 0);
            Wire(d.Receiver, 0, d.Ir, 1);

            d.ReverbTime = d.Add(new Orca_ReverbTimeComponent(), 2, 0);
            Wire(d.Room, 0, d.ReverbTime, 0);
            // (5, 4, 1.5) is the box's centre: half of 10, 8 and 3.
            Set(d.ReverbTime, 1, new GH_Point(new Point3d(5, 4, 1.5)));

            d.Report = d.Add(new Orca_ReportComponent(), 4, 1);
            Wire(d.Ir, 0, d.Report, 0);
            Set(d.Report, 1, new GH_String(outFolder));
            Set(d.Report, 3, new GH_Boolean(true));
            return d;
        }

        /// <summary>
        /// A button press on the Solver, in a document solved up to then: Run is true for one
        /// solution, then false again.
        /// </summary>
        public void PressRun()
        {
            // The first solve settles the document with Run at its default. The second sees Run
            // true once. The third, after Run is reset, leaves the document resting with Run
            // false.
            Document.NewSolution(false);
            Set(Solver, 3, new GH_Boolean(true));
            Document.NewSolution(false);
            Set(Solver, 3, new GH_Boolean(false));
            Document.NewSolution(false);
        }

        public T Add<T>(T component, int column, int row) where T : GH_Component
        {
            Document.AddObject(component, false);
            // Columns sit 260 px apart and rows 190 px apart, after a 40 px margin. For example,
            // Report at column 4, row 1 lands at (1080, 230).
            component.Attributes.Pivot = new PointF(40 + 260 * column, 40 + 190 * row);
            return component;
        }

        /// <summary>Replaces an input's persistent data, as typing a value into it does.</summary>
        public static void Set(GH_Component component, int input, params IGH_Goo[] values)
        {
            // An input whose type matches no case is left unchanged but is still expired.
            switch (component.Params.Input[input])
            {
                case Param_Number p: Fill(p, values); break;
                case Param_Integer p: Fill(p, values); break;
                case Param_Boolean p: Fill(p, values); break;
                case Param_String p: Fill(p, values); break;
                case Param_Point p: Fill(p, values); break;
                case Param_Vector p: Fill(p, values); break;
                case Param_Mesh p: Fill(p, values); break;
                case Param_Geometry p: Fill(p, values); break;
                case Param_GenericObject p: Fill(p, values); break;
            }
            // ExpireSolution(false) only marks the component. The next NewSolution recomputes it.
            component.ExpireSolution(false);
        }

        static void Fill<T>(GH_PersistentParam<T> param, IGH_Goo[] values) where T : class, IGH_Goo
        {
            // Clearing first makes the values replace the input's data rather than add to it.
            param.PersistentData.Clear();
            // The cast throws InvalidCastException when a value's type does not match the
            // parameter, e.g. a GH_Integer given to a Param_Number input.
            foreach (var v in values) param.PersistentData.Append((T)v);
        }

        public static void Wire(GH_Component from, int output, GH_Component to, int input)
            => to.Params.Input[input].AddSource(from.Params.Output[output]);

        public void RenderCanvas(string pngPath)
        {
            // The bitmap takes the canvas's 1400 x 800 size. The using blocks dispose the
            // graphics, bitmap and canvas in that order.
            using (var canvas = new GH_Canvas { Document = Document, Width = 1400, Height = 800 })
            using (var bitmap = new Bitmap(canvas.Width, canvas.Height))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // The canvas becomes Grasshopper's active canvas before rendering and stays set
                // afterwards.
                Instances.ActiveCanvas = canvas;
                canvas.Render(graphics);
                bitmap.Save(pngPath, ImageFormat.Png);
            }
        }
    }
}
