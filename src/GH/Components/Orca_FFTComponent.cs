/*
 * Turns one signal into its non-negative-frequency spectrum. The real and imaginary arrays from
 * the signal's Spectrum are read bin by bin into frequency, magnitude and phase lists for the
 * outputs. Copies of frequency and magnitude are kept in a field that the custom attributes read
 * when drawing the plot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Orca.Core.Signal;

namespace Orca.GH.Components
{
    /// <summary>
    /// Complex FFT of a signal. Outputs the magnitude and phase spectra and the
    /// frequency bins. Only the non-negative half (0 .. Nyquist) is returned
    /// because the DFT of a real signal is conjugate-symmetric. The length is
    /// zero-padded to a power of two. Rendering is in <see cref="Orca.GH.UI.FftPlotAttributes"/>.
    /// </summary>
    public class Orca_FFTComponent : GH_Component
    {
        private Orca.GH.UI.FftPlotData? _plot;

        public Orca_FFTComponent()
            : base("Orca FFT", "OrcaFFT",
                 "Computes the complex FFT of a signal and outputs magnitude (linear), phase and the frequency bins from 0 to Nyquist " +
                 "(the full FFT of a real signal is conjugate-symmetric, so only this half is kept). " +
                 "The magnitude spectrum is plotted in-component with the frequency " +
                 "axis labelled at round values. The length is zero-padded to a power of two.",
                "Orca", "05_Signal")
        { }

        public override Guid ComponentGuid => new Guid("a3d8b1c4-5e67-4f20-9c81-4b2f7e9d3a23");
        protected override Bitmap Icon => Icons.Fft;

        public override void CreateAttributes()
        {
            // The lambda reads the field at draw time, so the plot shows the latest solve's data,
            // or nothing after a failed solve.
            m_attributes = new Orca.GH.UI.FftPlotAttributes(this, () => _plot);
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Signal", "Signal", "Input signal (Signal / IR / WAV path).", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Decibel", "dB", "Output the magnitude in dB (20*log10).", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Frequency", "Freq", "Frequency bins [Hz] (0 to Nyquist).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Magnitude", "Mag", "Magnitude spectrum (linear or dB).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Phase", "Phase", "Phase [rad].", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Cleared first so that an error return leaves no stale plot from a previous solve.
            _plot = null;
            Orca_GpuComponent.FindIn(OnPingDocument())?.Apply();

            object? sigObj = null;
            DA.GetData(0, ref sigObj);
            Orca.Core.Signal.Signal? sig = GhConvert.ToSignal(sigObj, out var err);
            if (sig == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err); return; }
            bool db = false; DA.GetData(1, ref db);

            var spectrum = sig.Spectrum();
            var re = spectrum.Item1;
            var im = spectrum.Item2;
            int n = re.Length;
            int half = n / 2;
            double fs = sig.SampleRate;

            var freq = new List<double>(half + 1);
            var mag = new List<double>(half + 1);
            var pha = new List<double>(half + 1);
            // Bins 0 through n/2 inclusive give n/2 + 1 values. With n = 1024 at 48,000 Hz the
            // spacing is 46.875 Hz, and bin 512 lands on 24,000 Hz, the Nyquist frequency.
            for (int k = 0; k <= half; k++)
            {
                double m = Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
                freq.Add(k * fs / n);
                // The 1e-12 floor keeps log10 finite for empty bins, clamping them to -240 dB.
                mag.Add(db ? 20.0 * Math.Log10(Math.Max(m, 1e-12)) : m);
                // Atan2 gives the phase in radians between -pi and pi, taking the quadrant from
                // the signs of both parts.
                pha.Add(Math.Atan2(im[k], re[k]));
            }

            DA.SetDataList(0, freq);
            DA.SetDataList(1, mag);
            DA.SetDataList(2, pha);

            // Nyquist comes straight from the sample rate as fs / 2, matching the frequency of the
            // last bin.
            _plot = new Orca.GH.UI.FftPlotData { Freq = freq.ToArray(), Mag = mag.ToArray(), Db = db, Nyquist = fs / 2.0 };
        }
    }
}
