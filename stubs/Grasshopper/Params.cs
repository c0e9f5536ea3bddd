// Stand-in for the Grasshopper SDK (not the real SDK): parameters, their data, goo wrappers and
// conversions, with only the members the Orca plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    /// <summary>
    /// Parameters hold goo values in a flat list. When a parameter collects data, it takes its
    /// persistent data if nothing is wired in; otherwise it solves each source and converts that
    /// source's items to its own goo type, logging an error for any item that fails to convert.
    /// GH_Convert wraps plain values in goo and converts numbers, text, points and Breps between
    /// types. Parameters write their persistent goo and source ids; on reading, they restore the
    /// goo and hold the source ids as pending.
    /// </summary>
    public interface IGH_Structure
    {
        int DataCount { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>A single flat branch of items; the stand-in has no data trees.</summary>
    public sealed class GH_Structure<T> : IGH_Structure where T : class, IGH_Goo
    {
        /// <summary>
        /// Items form one flat list with no branch paths, unlike Grasshopper's GH_Structure, which
        /// is a data tree; DataCount, FirstItem and AllData all walk this single list.
        /// </summary>
        internal readonly List<T> Items = new List<T>();
        public int DataCount => Items.Count;
        public void Append(T data) => Items.Add(data);
        public void Clear() => Items.Clear();
        public T FirstItem(bool filterNulls) => filterNulls ? Items.FirstOrDefault(i => i != null) : Items.FirstOrDefault();
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => skipNulls ? Items.Where(i => i != null) : Items;
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Only two levels exist here, whereas Grasshopper's GH_Conversion also has a Both member.
    /// </summary>
    public enum GH_Conversion { Primary, Secondary }

    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        int SourceCount { get; }
        IReadOnlyList<IGH_Param> Sources { get; }
        IReadOnlyList<IGH_Param> Recipients { get; }
        IGH_Structure VolatileData { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
    }

    /// <summary>What the solution needs of any parameter, whatever its goo type.</summary>
    internal interface IGH_ParamData
    {
        GH_Component Owner { get; set; }
        List<IGH_Param> RecipientList { get; }
        List<Guid> PendingSources { get; }
        IReadOnlyList<IGH_Goo> Data { get; }
        bool AddValue(object value);
        void CollectData();
        void ClearData();
    }

    /// <summary>
    /// A parameter: the persistent data is used when nothing is wired in; wired data is converted to the
    /// parameter's goo type on collection, as is every value a component sets on it.
    /// </summary>
    public abstract class GH_PersistentParam<T> : GH_ActiveObject, IGH_Param, IGH_ParamData where T : class, IGH_Goo
    {
        readonly List<IGH_Param> _sources = new List<IGH_Param>();
        readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        readonly List<Guid> _pendingSources = new List<Guid>();
        readonly GH_Structure<T> _data = new GH_Structure<T>();
        GH_Component _owner;

        protected GH_PersistentParam(string name, string nickname) : base(name, nickname, "", "Params", "Primitive")
        {
            CreateAttributes();
        }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        public IGH_Structure VolatileData => _data;
        public GH_ParamAccess Access { get; set; } = GH_ParamAccess.item;
        public bool Optional { get; set; }
        public int SourceCount => _sources.Count;
        public IReadOnlyList<IGH_Param> Sources => _sources;
        public IReadOnlyList<IGH_Param> Recipients => _recipients;

        public void AddSource(IGH_Param source)
        {
            if (_sources.Contains(source)) return;
            _sources.Add(source);
            ((IGH_ParamData)source).RecipientList.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (!_sources.Remove(source)) return;
            ((IGH_ParamData)source).RecipientList.Remove(this);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var s in _sources.ToList()) RemoveSource(s);
        }

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this);
        public override GH_Document OnPingDocument() => _owner?.OnPingDocument() ?? base.OnPingDocument();

        /// <summary>A parameter on a component expires its component.</summary>
        public override void ExpireSolution(bool recompute)
        {
            if (_owner != null) _owner.ExpireSolution(recompute);
            else base.ExpireSolution(recompute);
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalMenuItems(menu);
            return true;
        }

        /// <summary>
        /// Adds one disabled item with no action, whereas Grasshopper adds a Wire Display submenu
        /// for choosing how the input wires are drawn.
        /// </summary>
        public void Menu_AppendWireDisplay(ToolStripDropDown menu) => Menu_AppendItem(menu, "Wire Display", null, false);

        public void Menu_AppendDisconnectWires(ToolStripDropDown menu)
            => Menu_AppendItem(menu, "Disconnect", (s, e) => { RemoveAllSources(); ExpireSolution(true); }, SourceCount > 0);

        /// <summary>Converts goo of another type to this parameter's type; null when it cannot.</summary>
        protected abstract T Cast(IGH_Goo goo);

        T Convert(IGH_Goo goo)
        {
            var t = goo as T ?? Cast(goo);
            if (t == null)
                TopLevel(this).AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Data conversion failed from {goo.GetType().Name} to {typeof(T).Name} ({NickName})");
            return t;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("PersistentCount", PersistentData.DataCount);
            for (int k = 0; k < PersistentData.DataCount; k++)
            {
                var chunk = writer.CreateChunk("Persistent", k);
                chunk.SetString("TypeName", PersistentData.Items[k].GetType().FullName);
                PersistentData.Items[k].Write(chunk);
            }
            writer.SetInt32("SourceCount", _sources.Count);
            for (int i = 0; i < _sources.Count; i++) writer.SetString("Source" + i, _sources[i].InstanceGuid.ToString());
            return true;
        }

        /// <summary>Goo that cannot write itself (meshes, wrapped objects) is not restored.</summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int count = 0, sources = 0;
            if (reader.TryGetInt32("PersistentCount", ref count))
            {
                PersistentData.Clear();
                for (int k = 0; k < count; k++)
                {
                    var chunk = reader.FindChunk("Persistent", k);
                    string typeName = null;
                    if (chunk == null || !chunk.TryGetString("TypeName", ref typeName)) continue;
                    var goo = Activator.CreateInstance(typeof(IGH_Goo).Assembly.GetType(typeName)) as T;
                    if (goo != null && goo.Read(chunk)) PersistentData.Append(goo);
                }
            }
            reader.TryGetInt32("SourceCount", ref sources);
            for (int i = 0; i < sources; i++)
            {
                string id = null;
                if (reader.TryGetString("Source" + i, ref id)) _pendingSources.Add(new Guid(id));
            }
            return true;
        }

        internal override void ClearData() => _data.Clear();

        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            ((IGH_ParamData)this).CollectData();
        }

        internal override IEnumerable<GH_ActiveObject> Downstream() => _recipients.Select(TopLevel);

        GH_Component IGH_ParamData.Owner { get => _owner; set => _owner = value; }
        List<IGH_Param> IGH_ParamData.RecipientList => _recipients;
        List<Guid> IGH_ParamData.PendingSources => _pendingSources;
        IReadOnlyList<IGH_Goo> IGH_ParamData.Data => _data.Items;
        void IGH_ParamData.ClearData() => _data.Clear();

        bool IGH_ParamData.AddValue(object value)
        {
            var goo = value == null ? null : Convert(GH_Convert.ToGoo(value));
            if (value != null && goo == null) return false;
            _data.Append(goo);
            return true;
        }

        void IGH_ParamData.CollectData()
        {
            _data.Clear();
            if (_sources.Count == 0)
            {
                _data.Items.AddRange(PersistentData.Items);
                return;
            }
            foreach (var source in _sources)
            {
                TopLevel(source).SolveIfExpired();
                foreach (var goo in source.VolatileData.AllData(false)) _data.Append(goo == null ? null : Convert(goo));
            }
        }
    }

    public static class GH_Convert
    {
        /// <summary>Primary conversion takes numbers only; secondary also parses text.</summary>
        public static bool ToDouble(object data, out double destination, GH_Conversion conversion_level)
        {
            if (data is IGH_Goo goo) data = goo.ScriptVariable();
            destination = 0;
            return !(conversion_level == GH_Conversion.Primary && data is string) && TryConvert(data, out destination);
        }

        public static IGH_GeometricGoo ToGeometricGoo(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Mesh m: return new GH_Mesh(m);
                case Brep b: return new GH_Brep(b);
                case Surface s: return new GH_Surface(s);
                case Curve c: return new GH_Curve(c);
                default: return null;
            }
        }

        /// <summary>Wraps a value in its goo type; anything without one goes in a GH_ObjectWrapper.</summary>
        internal static IGH_Goo ToGoo(object value)
        {
            switch (value)
            {
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case GeometryBase g: return (IGH_Goo)ToGeometricGoo(g) ?? new GH_ObjectWrapper(g);
                default: return new GH_ObjectWrapper(value);
            }
        }

        internal static bool TryCast<T>(IGH_Goo goo, out T value)
        {
            if (goo is T t) { value = t; return true; }
            return TryConvert(goo.ScriptVariable(), out value);
        }

        /// <summary>number and integer both ways, text to and from numbers, point to vector, Brep or Surface to Mesh.</summary>
        static bool TryConvert<T>(object v, out T value)
        {
            object r = v is T ? v : Convert(v, typeof(T));
            value = r is T t ? t : default;
            return r is T;
        }

        static object Convert(object v, Type type)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(double))
                return v is int i ? (double)i : v is string s && double.TryParse(s, NumberStyles.Float, inv, out double d) ? d : (object)null;
            if (type == typeof(int))
                return v is double d2 ? (int)Math.Round(d2) : v is string s2 && int.TryParse(s2, NumberStyles.Integer, inv, out int i2) ? i2 : (object)null;
            if (type == typeof(bool))
                return v is int i3 ? i3 != 0 : v is double d3 ? d3 != 0 : v is string s3 && bool.TryParse(s3, out bool b) ? b : (object)null;
            if (type == typeof(string))
                return v is IConvertible c ? c.ToString(inv) : null;
            if (type == typeof(Vector3d) && v is Point3d p)
                return new Vector3d(p.X, p.Y, p.Z);
            if (type == typeof(Mesh) && (v is Brep || v is Surface))
            {
                var joined = new Mesh();
                foreach (var part in Mesh.CreateFromBrep(v as Brep ?? Brep.CreateFromSurface((Surface)v), new MeshingParameters()))
                    joined.Append(part);
                return joined;
            }
            return null;
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        Guid ReferenceID { get; set; }
        bool IsReferencedGeometry { get; }
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }

        public T Value { get; set; }
        public virtual object ScriptVariable() => Value;
        public virtual bool Write(GH_IWriter writer) => false;
        public virtual bool Read(GH_IReader reader) => false;
        public override string ToString() => Value?.ToString() ?? "<null>";
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetDouble("Value", Value); return true; }
        public override bool Read(GH_IReader reader) { double v = 0; bool ok = reader.TryGetDouble("Value", ref v); Value = v; return ok; }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetInt32("Value", Value); return true; }
        public override bool Read(GH_IReader reader) { int v = 0; bool ok = reader.TryGetInt32("Value", ref v); Value = v; return ok; }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetInt32("Value", Value ? 1 : 0); return true; }
        public override bool Read(GH_IReader reader) { int v = 0; bool ok = reader.TryGetInt32("Value", ref v); Value = v != 0; return ok; }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetString("Value", Value); return true; }
        public override bool Read(GH_IReader reader) { string v = null; bool ok = reader.TryGetString("Value", ref v); Value = v; return ok; }
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool Write(GH_IWriter writer) => WriteXyz(writer, Value.X, Value.Y, Value.Z);
        public override bool Read(GH_IReader reader) { bool ok = ReadXyz(reader, out var x, out var y, out var z); Value = new Point3d(x, y, z); return ok; }

        internal static bool WriteXyz(GH_IWriter writer, double x, double y, double z)
        {
            writer.SetDouble("X", x);
            writer.SetDouble("Y", y);
            writer.SetDouble("Z", z);
            return true;
        }

        internal static bool ReadXyz(GH_IReader reader, out double x, out double y, out double z)
        {
            x = y = z = 0;
            return reader.TryGetDouble("X", ref x) & reader.TryGetDouble("Y", ref y) & reader.TryGetDouble("Z", ref z);
        }
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool Write(GH_IWriter writer) => GH_Point.WriteXyz(writer, Value.X, Value.Y, Value.Z);
        public override bool Read(GH_IReader reader) { bool ok = GH_Point.ReadXyz(reader, out var x, out var y, out var z); Value = new Vector3d(x, y, z); return ok; }
    }

    /// <summary>
    /// None of the geometry goo types below override Write or Read, so they inherit the base
    /// behaviour that returns false, and such items in persistent data are dropped on Read;
    /// Grasshopper's geometry goo types serialize their geometry.
    /// </summary>
    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo where T : GeometryBase
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
        public Guid ReferenceID { get; set; }
        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
    }

    public class GH_Surface : GH_GeometricGoo<Surface>
    {
        public GH_Surface() { }
        public GH_Surface(Surface value) : base(value) { }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num") { }
        public override Guid ComponentGuid => new Guid("f461bc83-fa6b-4751-8cdb-15165280e462");
        protected override GH_Number Cast(IGH_Goo goo) => GH_Convert.TryCast(goo, out double v) ? new GH_Number(v) : null;
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int") { }
        public override Guid ComponentGuid => new Guid("39869389-b0b7-4e11-b257-0f862d1e3e41");
        protected override GH_Integer Cast(IGH_Goo goo) => GH_Convert.TryCast(goo, out int v) ? new GH_Integer(v) : null;
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool") { }
        public override Guid ComponentGuid => new Guid("c37be7e8-2862-4e2c-abd2-7b0cb44a0ce7");
        protected override GH_Boolean Cast(IGH_Goo goo) => GH_Convert.TryCast(goo, out bool v) ? new GH_Boolean(v) : null;
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt") { }
        public override Guid ComponentGuid => new Guid("105bc076-fa39-4bd7-bd91-e8162b345ebe");
        protected override GH_String Cast(IGH_Goo goo) => GH_Convert.TryCast(goo, out string v) ? new GH_String(v) : null;
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt") { }
        public override Guid ComponentGuid => new Guid("8fced4a9-f010-4eed-bee4-1b6923206a15");
        protected override GH_Point Cast(IGH_Goo goo) => GH_Convert.TryCast(goo, out Point3d v) ? new GH_Point(v) : null;
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec") { }
        public override Guid ComponentGuid => new Guid("2b6a172b-0355-4d35-927e-be8e03cad1af");
        protected override GH_Vector Cast(IGH_Goo goo) => GH_Convert.TryCast(goo, out Vector3d v) ? new GH_Vector(v) : null;
    }

    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Data", "D") { }
        public override Guid ComponentGuid => new Guid("87ff15f3-dfb6-41a8-b623-7e903a30fedc");
        protected override IGH_Goo Cast(IGH_Goo goo) => goo;
    }

    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base("Geometry", "Geo") { }
        public override Guid ComponentGuid => new Guid("4811032a-6727-4f2b-8a81-b0487fd35b4b");
        protected override IGH_GeometricGoo Cast(IGH_Goo goo) => goo.ScriptVariable() is GeometryBase g ? GH_Convert.ToGeometricGoo(g) : null;
    }

    public class Param_Mesh : GH_PersistentParam<GH_Mesh>
    {
        public Param_Mesh() : base("Mesh", "M") { }
        public override Guid ComponentGuid => new Guid("750a7dfc-99dc-47dd-903f-0c2e6ef387dd");
        protected override GH_Mesh Cast(IGH_Goo goo) => GH_Convert.TryCast(goo, out Mesh v) ? new GH_Mesh(v) : null;
    }

    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv") { }
        public override Guid ComponentGuid => new Guid("1b9f06d5-1f78-4e08-b101-98131d094b7d");
        protected override GH_Curve Cast(IGH_Goo goo) => goo.ScriptVariable() is Curve c ? new GH_Curve(c) : null;
    }
}
