/*
 * Wraps signal convolution as a Grasshopper component. Both inputs are converted to mono or stereo
 * audio signals, and a remark is raised when their sample rates differ. The pair is then
 * dispatched by channel type to the matching Convolve overload inside a progress runner. A GPU or
 * CPU label is chosen up front by estimating the padded FFT size. The result is output with a
 * one-line summary of lengths and rate.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Orca.Core.Signal;
using Orca.GH.UI;

namespace Orca.GH.Components
{
    /// <summary>
    /// Linear convolution of two signals, via FFT (circular convolution on
    /// zero-padded signals = linear convolution). Mono x stereo convolves each
    /// stereo channel with the mono signal, and stereo x stereo processes
    /// matching L/R channels. Useful for auralization (dry sound * IR).
    /// </summary>
    public class Orca_ConvolutionComponent : GH_Component, IProgressSequenceParticipant
    {
        public int ProgressWindowCount => 1;

        public Orca_ConvolutionComponent()
            : base("Orca Convolution", "OrcaConv",
                 "Linear convolution of two signals (zero-padded circular convolution, equivalent to linear convolution). " +
                 "Mono x stereo preserves the two stereo channels; stereo x stereo processes matching L/R channels. " +
                 "When the sample rates differ, the higher-rate signal is resampled down " +
                 "to the lower rate first. Output length is A.Length + B.Length - 1. " +
                 "Useful for auralization (dry sound x IR). " +
                 "This component performs signal processing only.",
                "Orca", "05_Signal")
        { }

        public override Guid ComponentGuid => new Guid("f1a4c7e2-8b56-4d09-a3f7-2c8e1b5d9a22");
        protected override Bitmap Icon => Icons.Convolution;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("A", "SigA",
                "Signal A (mono/stereo Signal, IR, Stereo IR or WAV path).", GH_ParamAccess.item);
            pManager.AddGenericParameter("B", "SigB",
                "Signal B (mono/stereo Signal, IR, Stereo IR or WAV path).", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Signal", "Signal", "A * B (linear convolution).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Applies the settings of a GPU panel found in the document, if there is one, before
            // the CPU or CUDA path is estimated; with no panel nothing is applied.
            Orca_GpuComponent.FindIn(OnPingDocument())?.Apply();

            object? a = null, b = null;
            DA.GetData(0, ref a);
            DA.GetData(1, ref b);

            // Each input may be a signal, IR, stereo IR or WAV path; on failure the converter's
            // error text is reported with an A or B prefix and the solve stops.
            var sa = GhConvert.ToAudioSignal(a, out var ea);
            var sb = GhConvert.ToAudioSignal(b, out var eb);
            if (sa == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A: " + ea); return; }
            if (sb == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "B: " + eb); return; }

            // The rate is read from whichever of the two types the converter returned.
            int fsA = sa is StereoSignal saStereo ? saStereo.SampleRate : ((Signal)sa).SampleRate;
            int fsB = sb is StereoSignal sbStereo ? sbStereo.SampleRate : ((Signal)sb).SampleRate;
            if (fsA != fsB)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Sample rates differ ({fsA:n0} Hz vs {fsB:n0} Hz); the higher-rate signal is " +
                    $"resampled down to {Math.Min(fsA, fsB):n0} Hz before convolution.");
            }

            object? result;
            try
            {
                // The label is fixed before the run from the WillUseGpu estimate and is sent with
                // every progress fraction the convolution reports.
                string phase = WillUseGpu(sa, sb) ? "[GPU] CUDA FFT convolution" : "[CPU] FFT convolution";
                result = Orca.GH.UI.ProgressRunner.Run<object>(this, "Orca - Convolution", report =>
                    Convolve(sa, sb, fraction => report(phase, fraction)), false, 0, 1);
            }
            catch (Exception ex)
            {
                // Any exception thrown while estimating or convolving becomes an error message,
                // and both outputs stay unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            DA.SetData(0, result);
            DA.SetData(1, Describe(sa, sb, result));
        }

        private static object Convolve(object a, object b, Action<double> progress)
        {
            // Dispatch by channel type. For mono x stereo the stereo signal's Convolve is called
            // with the mono one as argument, since convolution is commutative, so either input
            // order yields a stereo result.
            if (a is Signal ma && b is Signal mb) return ma.Convolve(mb, progress);
            if (a is StereoSignal sa && b is Signal mb2) return sa.Convolve(mb2, progress);
            if (a is Signal ma2 && b is StereoSignal sb2) return sb2.Convolve(ma2, progress);
            if (a is StereoSignal sa2 && b is StereoSignal sb3) return sa2.Convolve(sb3, progress);
            throw new InvalidOperationException("Unsupported signal combination.");
        }

        private static string Describe(object a, object b, object result)
        {
            // Output length and rate are read from the result itself rather than computed here.
            int la = a is StereoSignal sa ? sa.Length : ((Signal)a).Length;
            int lb = b is StereoSignal sb ? sb.Length : ((Signal)b).Length;
            int lr = result is StereoSignal sr ? sr.Length : ((Signal)result).Length;
            int fs = result is StereoSignal srr ? srr.SampleRate : ((Signal)result).SampleRate;
            string kind = result is StereoSignal ? "stereo" : "mono";
            return $"A ({la:n0}) * B ({lb:n0}) = {lr:n0} samples @ {fs} Hz / {kind}";
        }

        private static bool WillUseGpu(object a, object b)
        {
            // Predicts the transform size without running it, by scaling each length to the lower
            // of the two rates. For example, 96,000 samples at 96,000 Hz against 48,000 at 48,000
            // Hz gives la = 96,000 * 48,000 / 96,000 = 48,000 and a linear length of 95,999, which
            // Fft.NextPow2 then pads.
            int la = a is StereoSignal sa ? sa.Length : ((Signal)a).Length;
            int lb = b is StereoSignal sb ? sb.Length : ((Signal)b).Length;
            int fsA = a is StereoSignal sa2 ? sa2.SampleRate : ((Signal)a).SampleRate;
            int fsB = b is StereoSignal sb2 ? sb2.SampleRate : ((Signal)b).SampleRate;
            int fs = Math.Min(fsA, fsB);
            // The long product avoids int overflow before the division, and Math.Max keeps a very
            // short signal from scaling down to zero samples.
            if (fsA != fs) la = Math.Max(1, (int)((long)la * fs / fsA));
            if (fsB != fs) lb = Math.Max(1, (int)((long)lb * fs / fsB));
            // checked makes an overflowing total length throw, which the caller's catch reports as
            // an error.
            return Orca.Core.Compute.GpuAcceleration.WillUseCuda(Core.Signal.Fft.NextPow2(checked(la + lb - 1)));
        }
    }
}
