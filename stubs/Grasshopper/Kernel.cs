// Stand-in for the Grasshopper SDK (not the real SDK): document objects, components, data access
// and the document's solution, with only the members the Orca plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list }
    public enum GH_Exposure { hidden, primary, secondary }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_LoadingInstruction { Proceed, Abort }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public sealed class GH_ComponentServer
    {
        readonly Dictionary<string, Bitmap> _icons = new Dictionary<string, Bitmap>();
        readonly Dictionary<string, char> _symbols = new Dictionary<string, char>();
        public void AddCategoryIcon(string category, Bitmap icon) => _icons[category] = icon;
        public void AddCategorySymbolName(string category, char symbol) => _symbols[category] = symbol;
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
        Color WireColour_Selected { get; }
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; }
        string SubCategory { get; }
        GH_Exposure Exposure { get; }
        Bitmap Icon_24x24 { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        bool AppendMenuItems(ToolStripDropDown menu);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
        void RemovedFromDocument(GH_Document document);
    }

    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; }
        IGH_Attributes GetTopLevel { get; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document Document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; }
        public string SubCategory { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public IGH_Attributes Attributes { get => m_attributes; set => m_attributes = value; }

        public abstract void CreateAttributes();
        public virtual GH_Document OnPingDocument() => Document;
        public abstract void ExpireSolution(bool recompute);

        /// <summary>No undo here: the event is not recorded.</summary>
        public void RecordUndoEvent(string undoName) { }

        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual bool AppendMenuItems(ToolStripDropDown menu) => false;

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled)
            => Menu_AppendItem(menu, text, click, enabled, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled, bool isChecked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = isChecked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static void Menu_AppendSeparator(ToolStripDropDown menu) => menu.Items.Add(new ToolStripSeparator());

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("InstanceGuid", InstanceGuid.ToString());
            writer.SetString("NickName", NickName);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            string guid = null, nickname = NickName;
            if (reader.TryGetString("InstanceGuid", ref guid)) InstanceGuid = new Guid(guid);
            reader.TryGetString("NickName", ref nickname);
            NickName = nickname;
            return true;
        }
    }

    /// <summary>An object that takes part in solutions: runtime messages, lock state, expiry.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();
        bool _locked, _solving, _expiring;
        internal bool Expired = true;

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Locked
        {
            get => _locked;
            set { if (_locked == value) return; _locked = value; Expire(); }
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Contains((level, text))) _messages.Add((level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
            => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        public GH_RuntimeMessageLevel RuntimeMessageLevel
            => _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);

        public void ClearRuntimeMessages() => _messages.Clear();

        /// <summary>Expires this object and everything downstream; recompute starts a new solution.</summary>
        public override void ExpireSolution(bool recompute)
        {
            Expire();
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal void Expire()
        {
            if (_expiring) return;
            _expiring = true;
            Expired = true;
            ClearData();
            foreach (var obj in Downstream().ToList()) obj.Expire();
            _expiring = false;
        }

        internal void SolveIfExpired()
        {
            if (!Expired || _solving) return;
            _solving = true;
            try { ComputeData(); }
            finally { _solving = false; Expired = false; }
        }

        internal abstract void ClearData();
        internal abstract void ComputeData();
        internal abstract IEnumerable<GH_ActiveObject> Downstream();

        internal static GH_ActiveObject TopLevel(IGH_Param param)
            => ((IGH_ParamData)param).Owner ?? (GH_ActiveObject)param;
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    /// <summary>Adds parameters to one side of a component, with optional persistent defaults.</summary>
    public abstract class GH_ParamManager
    {
        readonly GH_Component _owner;
        readonly List<IGH_Param> _list;

        internal GH_ParamManager(GH_Component owner, List<IGH_Param> list) { _owner = owner; _list = list; }

        public IGH_Param this[int index] => _list[index];

        public int AddParameter(IGH_Param parameter)
        {
            ((IGH_ParamData)parameter).Owner = _owner;
            _list.Add(parameter);
            return _list.Count - 1;
        }

        int Add<T>(GH_PersistentParam<T> p, string name, string nickname, string description, GH_ParamAccess access, T @default = null)
            where T : class, IGH_Goo
        {
            p.Name = name;
            p.NickName = nickname;
            p.Description = description;
            p.Access = access;
            if (@default != null) p.PersistentData.Append(@default);
            return AddParameter(p);
        }

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_Number(), name, nickname, description, access);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default)
            => Add(new Param_Number(), name, nickname, description, access, new GH_Number(@default));
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_Integer(), name, nickname, description, access);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
            => Add(new Param_Integer(), name, nickname, description, access, new GH_Integer(@default));
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
            => Add(new Param_Boolean(), name, nickname, description, access, new GH_Boolean(@default));
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_String(), name, nickname, description, access);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default)
            => Add(new Param_String(), name, nickname, description, access, new GH_String(@default));
        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_Point(), name, nickname, description, access);
        public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_Vector(), name, nickname, description, access);
        public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default)
            => Add(new Param_Vector(), name, nickname, description, access, new GH_Vector(@default));
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_GenericObject(), name, nickname, description, access);
        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_Geometry(), name, nickname, description, access);
        public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_Mesh(), name, nickname, description, access);
        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access)
            => Add(new Param_Curve(), name, nickname, description, access);
    }

    public abstract class GH_Component : GH_ActiveObject
    {
        string _message;

        /// <summary>Registers the inputs and outputs, then creates the attributes, as the host does on creation.</summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
            CreateAttributes();
        }

        public sealed class GH_InputParamManager : GH_ParamManager
        {
            public GH_InputParamManager(GH_Component component) : base(component, component.Params.Input) { }
        }

        public sealed class GH_OutputParamManager : GH_ParamManager
        {
            public GH_OutputParamManager(GH_Component component) : base(component, component.Params.Output) { }
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public bool Hidden { get; set; }

        public string Message
        {
            get => _message;
            set { _message = value; Attributes?.ExpireLayout(); }
        }

        public virtual bool IsPreviewCapable => false;
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public void ExpirePreview(bool redraw) { if (redraw) Rhino.RhinoDoc.ActiveDoc?.Views.Redraw(); }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Locked", Locked ? 1 : 0);
            writer.SetInt32("Hidden", Hidden ? 1 : 0);
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int locked = 0, hidden = Hidden ? 1 : 0;
            reader.TryGetInt32("Locked", ref locked);
            reader.TryGetInt32("Hidden", ref hidden);
            Locked = locked != 0;
            Hidden = hidden != 0;
            for (int i = 0; i < Params.Input.Count; i++)
                if (reader.FindChunk("param_input", i) is GH_IReader chunk) Params.Input[i].Read(chunk);
            for (int i = 0; i < Params.Output.Count; i++)
                if (reader.FindChunk("param_output", i) is GH_IReader chunk) Params.Output[i].Read(chunk);
            return true;
        }

        internal override void ClearData()
        {
            foreach (var p in Params.Input.Concat(Params.Output)) ((IGH_ParamData)p).ClearData();
        }

        internal override IEnumerable<GH_ActiveObject> Downstream()
            => Params.Output.SelectMany(p => p.Recipients).Select(TopLevel);

        /// <summary>
        /// Collects the inputs (solving upstream first); a required input without data skips the solve with a
        /// warning. Item inputs drive the iterations: the longest one sets the count, shorter ones repeat
        /// their last item.
        /// </summary>
        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            ClearData();
            if (Locked) return;
            foreach (var p in Params.Input) ((IGH_ParamData)p).CollectData();
            foreach (var p in Params.Input)
                if (!p.Optional && p.VolatileData.DataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                    return;
                }
            int iterations = Math.Max(1, Params.Input.Where(p => p.Access == GH_ParamAccess.item)
                                                      .Select(p => p.VolatileData.DataCount).DefaultIfEmpty(1).Max());
            try
            {
                BeforeSolveInstance();
                for (int i = 0; i < iterations; i++) SolveInstance(new GH_DataAccess(this, i));
                AfterSolveInstance();
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
            }
        }

        sealed class GH_DataAccess : IGH_DataAccess
        {
            readonly GH_Component _component;

            public GH_DataAccess(GH_Component component, int iteration) { _component = component; Iteration = iteration; }

            public int Iteration { get; }

            IReadOnlyList<IGH_Goo> Input(int index) => ((IGH_ParamData)_component.Params.Input[index]).Data;
            IGH_ParamData Output(int index) => (IGH_ParamData)_component.Params.Output[index];

            public bool GetData<T>(int index, ref T destination)
            {
                var data = Input(index);
                if (data.Count == 0) return false;
                var goo = data[Math.Min(Iteration, data.Count - 1)];
                if (goo == null || !GH_Convert.TryCast(goo, out T value)) return false;
                destination = value;
                return true;
            }

            public bool GetDataList<T>(int index, List<T> list)
            {
                var data = Input(index);
                foreach (var goo in data)
                    if (goo != null && GH_Convert.TryCast(goo, out T value)) list.Add(value);
                return data.Count > 0;
            }

            public bool SetData(int index, object data) => Output(index).AddValue(data);

            public bool SetDataList(int index, IEnumerable data)
            {
                bool ok = true;
                foreach (var item in data) ok &= Output(index).AddValue(item);
                return ok;
            }
        }
    }

    /// <summary>What the host hands to each preview: a display that draws nothing and an 800 x 600 viewport.</summary>
    public sealed class GH_PreviewArgs : IGH_PreviewArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
        public RhinoViewport Viewport { get; } = new RhinoViewport();
        public Color WireColour_Selected => Color.FromArgb(80, 200, 80);
    }

    public sealed class GH_SolutionEventArgs : EventArgs
    {
        internal GH_SolutionEventArgs(GH_Document document) { Document = document; }
        public GH_Document Document { get; }
    }

    /// <summary>
    /// Holds the objects and runs solutions: each expired object is solved after its sources. Callbacks
    /// given to ScheduleSolution run after the current solution, which then re-solves what they expired.
    /// </summary>
    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document document);

        /// <summary>The host's open documents: here a document is open while something holds it.</summary>
        static readonly List<WeakReference<GH_Document>> Open = new List<WeakReference<GH_Document>>();

        public GH_Document() { Open.Add(new WeakReference<GH_Document>(this)); }

        /// <summary>
        /// The preview part of a viewport redraw: meshes, then wires, of each preview-capable object that
        /// is neither hidden nor locked, in the open documents that are not solving.
        /// </summary>
        internal static void DrawPreviews(IGH_PreviewArgs args)
        {
            Open.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var weak in Open.ToList())
            {
                if (!weak.TryGetTarget(out var document) || document._solving) continue;
                var previews = document._objects.OfType<GH_Component>().Where(c => c.IsPreviewCapable && !c.Hidden && !c.Locked).ToList();
                foreach (var c in previews) c.DrawViewportMeshes(args);
                foreach (var c in previews) c.DrawViewportWires(args);
            }
        }

        readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();
        bool _solving, _again;

        public string FilePath { get; set; }
        public IReadOnlyList<IGH_DocumentObject> Objects => _objects;
        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public bool AddObject(IGH_DocumentObject docObject, bool update)
        {
            if (docObject.Attributes == null) docObject.CreateAttributes();
            ((GH_DocumentObject)docObject).Document = this;
            _objects.Add(docObject);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject docObject, bool update)
        {
            if (!_objects.Remove(docObject)) return false;
            foreach (var p in ParamsOf(docObject))
            {
                p.RemoveAllSources();
                foreach (var r in p.Recipients.ToList()) r.RemoveSource(p);
            }
            docObject.RemovedFromDocument(this);
            ((GH_DocumentObject)docObject).Document = null;
            return true;
        }

        public void NewSolution(bool expireAllObjects)
        {
            if (_solving) { _again = true; return; }
            _solving = true;
            try
            {
                if (expireAllObjects) foreach (var o in _objects.OfType<GH_ActiveObject>()) o.Expire();
                do
                {
                    _again = false;
                    foreach (var o in _objects.OfType<GH_ActiveObject>().ToList()) o.SolveIfExpired();
                    SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this));
                    var callbacks = _scheduled;
                    _scheduled = new List<GH_ScheduleDelegate>();
                    foreach (var callback in callbacks) { callback(this); _again = true; }
                } while (_again);
            }
            finally { _solving = false; }
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>Outside a solution the callback runs after an immediate one; the delay is not waited.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            _scheduled.Add(callback);
            if (!_solving) NewSolution(false);
        }

        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ObjectCount", _objects.Count);
            for (int i = 0; i < _objects.Count; i++)
            {
                var chunk = writer.CreateChunk("Object", i);
                chunk.SetString("TypeName", _objects[i].GetType().AssemblyQualifiedName);
                chunk.SetDouble("PivotX", _objects[i].Attributes?.Pivot.X ?? 0);
                chunk.SetDouble("PivotY", _objects[i].Attributes?.Pivot.Y ?? 0);
                _objects[i].Write(chunk);
            }
            return true;
        }

        /// <summary>Adds the written objects (created by type name) and restores their wires.</summary>
        public bool Read(GH_IReader reader)
        {
            int count = 0;
            reader.TryGetInt32("ObjectCount", ref count);
            for (int i = 0; i < count; i++)
            {
                var chunk = reader.FindChunk("Object", i);
                string typeName = null;
                double x = 0, y = 0;
                chunk.TryGetString("TypeName", ref typeName);
                chunk.TryGetDouble("PivotX", ref x);
                chunk.TryGetDouble("PivotY", ref y);
                var obj = (IGH_DocumentObject)Activator.CreateInstance(Type.GetType(typeName, true));
                obj.Read(chunk);
                AddObject(obj, false);
                obj.Attributes.Pivot = new PointF((float)x, (float)y);
            }
            var byId = _objects.SelectMany(ParamsOf).ToDictionary(p => p.InstanceGuid);
            foreach (var p in byId.Values)
            {
                var pending = ((IGH_ParamData)p).PendingSources;
                foreach (var id in pending)
                    if (byId.TryGetValue(id, out var source)) p.AddSource(source);
                pending.Clear();
            }
            return true;
        }

        static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
            => obj is GH_Component c ? c.Params.Input.Concat(c.Params.Output) : obj is IGH_Param p ? new[] { p } : Enumerable.Empty<IGH_Param>();
    }
}
