using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Orca.Core.Acoustics;

namespace Orca.GH.UI
{
    /// <summary>Per-band metrics for the impulse-response plot.</summary>
    internal sealed class IrMetrics
    {
        public double DurationSeconds;
        /// <summary>EDC slope T20 / T30 [s]; NaN when undetermined.</summary>
        public double T20 = double.NaN;
        public double T30 = double.NaN;
        /// <summary>Clarity C50 [dB]; NaN when undetermined.</summary>
        public double C50 = double.NaN;
        /// <summary>Regression lines for T20 / T30.</summary>
        public DecayRegressionLine T20Line;
        public DecayRegressionLine T30Line;
    }

    /// <summary>
    /// Plot data for the impulse-response plot: the waveform line, per-band decay
    /// curves and metrics, and the time range.
    /// </summary>
    internal sealed class IrPlotData
    {
        public float[] WaveLine;            // null = no waveform
        /// <summary>
        /// Six slots, one per band; entries stay null until filled, so readers must allow null.
        /// </summary>
        public float[][] BandEdc = new float[6][];  // per-band energy decay curves
        public IrMetrics[] BandMetrics = new IrMetrics[6];  // per-band T20/T30/C50
        /// <summary>
        /// NaN marks a band with no value yet; the array length matches BandEdc's six bands.
        /// </summary>
        public double[] Mti = { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };  // per band

        public double Sti = double.NaN;
        public double DurationSeconds;      // the IR's time range
        /// <summary>
        /// -1 selects wideband; other values pick a display mode.
        /// </summary>
        public int FreqMode = -1;           // plot display mode; -1 = wideband (default)
        /// <summary>
        /// Used as the x-axis end only when no clip duration is known; default shows 1 s.
        /// </summary>
        public double TimeRangeMs = 1000d;  // X right end when no clip time is known
    }
}
