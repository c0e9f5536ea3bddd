// Stand-in for RhinoCommon (not the real SDK): the document, units, layers, objects and a display
// pipeline that draws nothing, with only the members the Orca plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>
    /// Has only nine of RhinoCommon's unit systems, so units such as Microinches, Mils, Angstroms,
    /// Yards or custom units cannot be set here.
    /// </summary>
    public enum UnitSystem { None, Microns, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet, Miles }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>Factor that converts a length in <paramref name="from"/> units to <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);

        static double MetersPer(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Kilometers: return 1e3;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Miles: return 1609.344;
                default: return 1.0;
            }
        }

        internal static bool IsValid(double v) => v != UnsetValue && !double.IsNaN(v) && !double.IsInfinity(v);
    }

    public static class RhinoApp
    {
        /// <summary>
        /// Nothing in this stub raises Closing, unlike Rhino, which raises it as the application
        /// shuts down.
        /// </summary>
        public static event EventHandler Closing;
    }

    /// <summary>A model: units, tolerance, layers, objects. The host sets <see cref="ActiveDoc"/>.</summary>
    public sealed class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        public RhinoDoc()
        {
            Layers = new LayerTable();
            Objects = new ObjectTable();
        }

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public LayerTable Layers { get; }
        public ObjectTable Objects { get; }
        public ViewTable Views { get; } = new ViewTable();
    }

    public sealed class ViewTable
    {
        /// <summary>Draws the viewports at once; what they show is Grasshopper's preview of its open documents.</summary>
        public void Redraw() => Grasshopper.Kernel.GH_Document.DrawPreviews(new Grasshopper.Kernel.GH_PreviewArgs());
    }
}

namespace Rhino.DocObjects
{
    public sealed class Layer
    {
        internal LayerTable Table;
        public string Name { get; set; } = "";
        public Guid Id { get; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; } = -1;
        public int SortIndex { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }

        /// <summary>Names from the root down, joined by "::"; a layer outside a table is its own name.</summary>
        public string FullPath
        {
            get
            {
                if (Table == null || ParentLayerId == Guid.Empty) return Name;
                foreach (var parent in Table)
                    if (parent.Id == ParentLayerId) return parent.FullPath + "::" + Name;
                return Name;
            }
        }
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> _layers = new List<Layer>();
        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];

        /// <summary>
        /// Appends with no check, so a layer whose name is already in use still gets the next
        /// index, where RhinoCommon returns -1 instead.
        /// </summary>
        public int Add(Layer layer)
        {
            layer.Table = this;
            layer.Index = layer.SortIndex = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ObjectAttributes
    {
        public int LayerIndex { get; set; }
    }

    public sealed class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public bool IsDeleted { get; internal set; }
    }

    public sealed class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool ActiveObjects { get; set; } = true;
        public bool ReferenceObjects { get; set; } = true;
        public bool IdefObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
    }

    public sealed class ObjectTable
    {
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        /// <summary>
        /// Keeps the very geometry and attributes instances it is given, so later changes to them
        /// show in the stored object; RhinoCommon stores its own copy of the geometry.
        /// </summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes = null)
        {
            var obj = new RhinoObject(geometry, attributes);
            _objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => _objects.Find(o => o.Id == id);

        /// <summary>Only the deleted-object setting filters here: the stand-in has no hidden, locked or reference objects.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
            => _objects.FindAll(o => settings.DeletedObjects || !o.IsDeleted);
    }
}

namespace Rhino.Display
{
    public enum PointStyle { X, RoundSimple }

    public sealed class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
            Transparency = transparency;
        }

        public Color Diffuse { get; }
        public double Transparency { get; }
    }

    public sealed class RhinoViewport
    {
        /// <summary>
        /// Stays 800 by 600 unless set, unlike a Rhino viewport, whose size follows its window.
        /// </summary>
        public Size Size { get; set; } = new Size(800, 600);
    }

    /// <summary>No renderer here: every draw call draws nothing.</summary>
    public sealed class DisplayPipeline
    {
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshFalseColors(Mesh mesh) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawSphere(Sphere sphere, Color color, int thickness) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void Draw2dLine(PointF from, PointF to, Color color, float thickness) { }
        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point2d screenPosition, bool middleJustified, int height) { }
    }
}
