/*
 * Reports the metadata, sample rate, duration and extended properties of one mono or stereo signal
 * after GhConvert.ToAudioSignal converts the input. The metadata, rate and duration are read
 * through StereoSignal when the result is stereo and through Signal otherwise, then written to the
 * nine outputs.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Orca.Core.Signal;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    /// <summary>
    /// Exposes the metadata pipeline on the signal itself: name, kind,
    /// source/receiver positions, listening direction, receiver radius,
    /// sample rate, duration and the extended properties. Stereo signals
    /// and WAV paths are accepted as input too.
    /// </summary>
    public class Orca_SignalInfoComponent : GH_Component
    {
        public Orca_SignalInfoComponent()
            : base("Orca Signal Info", "OrcaSigInfo",
                   "Extracts the metadata of a signal: name, kind, source/receiver positions, listening direction, receiver radius, sample rate, duration and extended properties. Stereo Signal / IR / Stereo IR / WAV paths are also accepted.",
                   "Orca", "06_Utility")
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("c8f3a2d6-4b71-4e90-9d25-6a1f8c3e7b26"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.SignalInfo; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Signal", "Signal", "Signal (mono/stereo Signal / IR / Stereo IR / WAV path).", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Name", "Name", "Name.", GH_ParamAccess.item);
            pManager.AddTextParameter("Kind", "Kind", "Kind (Generic / ImpulseResponse / DrySource / Auralized ...).", GH_ParamAccess.item);
            pManager.AddPointParameter("Source", "SrcPos", "Source position (model units; empty when not recorded).", GH_ParamAccess.item);
            pManager.AddPointParameter("Receiver", "RcvPos", "Receiver position = receiver-sphere center (model units; empty when not recorded).", GH_ParamAccess.item);
            pManager.AddVectorParameter("Orientation", "Orient",
                "Listening (forward) direction (empty when not recorded).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Radius", "Radius", "Receiver-sphere radius (model units; empty when not recorded).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("SampleRate", "fs", "Sample rate [Hz].", GH_ParamAccess.item);
            pManager.AddNumberParameter("Duration", "Dur", "Duration [s].", GH_ParamAccess.item);
            pManager.AddTextParameter("Properties", "Props", "Extended properties (key = value).", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object input = null;
            // The return value is not checked. When conversion yields no signal, the converter's
            // problem text becomes the warning and all outputs stay empty.
            DA.GetData(0, ref input);
            string problem;
            object sig = GhConvert.ToAudioSignal(input, out problem);
            if (sig == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, problem);
                return;
            }
            // Each ternary introduces its own pattern variable, so three names are needed; all
            // three lines take the same branch for a given signal.
            var m = sig is StereoSignal ss ? ss.Metadata : ((Signal)sig).Metadata;
            int fs = sig is StereoSignal ss2 ? ss2.SampleRate : ((Signal)sig).SampleRate;
            double dur = sig is StereoSignal ss3 ? ss3.Duration : ((Signal)sig).Duration;
            DA.SetData(0, m.Name);
            DA.SetData(1, m.Kind.ToString());
            // Positions, orientation and radius are optional in the metadata. When one is absent
            // its output is left unset, so downstream sees nothing rather than a zero value.
            if (m.SourcePosition.HasValue) DA.SetData(2, GhConvert.ToPoint3d(m.SourcePosition.Value));
            if (m.ReceiverPosition.HasValue) DA.SetData(3, GhConvert.ToPoint3d(m.ReceiverPosition.Value));
            if (m.Orientation.HasValue)
            {
                var o = m.Orientation.Value;
                // Copies the stored components into a Rhino vector unchanged, without normalizing
                // it.
                DA.SetData(4, new Vector3d(o.X, o.Y, o.Z));
            }
            if (m.ReceiverRadius.HasValue) DA.SetData(5, m.ReceiverRadius.Value);
            // Name, kind, sample rate and duration are set whenever a signal was obtained.
            DA.SetData(6, fs);
            DA.SetData(7, dur);
            var props = new List<string>();
            // Each extended property becomes one "key = value" line, in the order the collection
            // enumerates them. A signal with no properties yields an empty list.
            foreach (var kv in m.Properties) props.Add(kv.Key + " = " + kv.Value);
            DA.SetDataList(8, props);
        }
    }
}
