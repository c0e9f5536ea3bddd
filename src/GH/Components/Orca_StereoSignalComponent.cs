/*
 * Converts two inputs to mono Signals, pairs them as the left and right channels of a
 * StereoSignal, and reports the sample counts, duration and rate. Left is converted and checked
 * first, so when both inputs fail only the Left error is shown. Any exception from the
 * StereoSignal constructor becomes an error message with no output.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Orca.Core.Signal;

namespace Orca.GH.Components
{
    /// <summary>Builds a Stereo Signal from two mono Signals (left / right).</summary>
    public class Orca_StereoSignalComponent : GH_Component
    {
        public Orca_StereoSignalComponent()
            : base(
                "Orca Stereo Signal",
                "OrcaStereo",
                "Combines two mono signals as the left and right channels of one Stereo Signal. Sample rates must match; " +
                "different lengths are preserved and zero-padded only when written to WAV.",
                "Orca",
                "05_Signal")
        { }

        public override Guid ComponentGuid => new Guid("6a3d8f21-9c47-4b05-ae62-1f7d3c8b5904");
        protected override Bitmap Icon => Icons.StereoSignal;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Left", "L", "Left-channel Signal (Signal / IR / WAV path).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Right", "R", "Right-channel Signal (Signal / IR / WAV path).", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Stereo", "Stereo", "Stereo Signal (L/R).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Stereo signal info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object rawL = null, rawR = null;
            // The GetData results are not checked. A missing input leaves null, which goes to
            // ToSignal, and the error text it returns is shown when no signal comes back.
            DA.GetData(0, ref rawL);
            DA.GetData(1, ref rawR);

            Signal left = GhConvert.ToSignal(rawL, out string errL);
            Signal right = GhConvert.ToSignal(rawR, out string errR);
            if (left == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Left: " + errL);
                return;
            }
            if (right == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Right: " + errR);
                return;
            }

            StereoSignal stereo;
            try
            {
                // Building the pair inside try turns anything the constructor rejects into a
                // runtime error instead of an unhandled exception.
                stereo = new StereoSignal(left, right, null);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            DA.SetData(0, stereo);
            // The counts use the culture's group separator. With 48,000 samples per side, the text
            // begins "Stereo / L 48,000 + R 48,000 samples / ", and the duration and rate come
            // from the stereo object.
            DA.SetData(1,
                string.Format("Stereo / L {0:n0} + R {1:n0} samples / ", left.Length, right.Length)
                + string.Format("{0:f2} s @ {1} Hz", stereo.Duration, stereo.SampleRate));
        }
    }
}
