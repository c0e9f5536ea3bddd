/*
 * Turns a ray-trace result and a receiver (an Orca receiver spec or a plain point) into a room
 * impulse response. ReceiverSolver detects the ray arrivals inside the receiver sphere,
 * IrSynthesizer builds the broadband IR, and that IR is octave-filtered to get per-band EDCs,
 * T20/T30 and C50, while G and MTI/STI are derived from the arrival list. The detection result is
 * cached per DA.Iteration and reused only while the trace revision, center, radius and
 * directivities match. SolveInstance leaves behind the plot data, the sphere geometry and the
 * prepared audio preview, which the graph attributes and viewport drawing read later. An
 * automatically filled sample rate is persisted through Write/Read so it stays recognisable as
 * automatic after reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Orca.Core;
using Orca.Core.Acoustics;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Signal;
using Orca.Core.Solver;

namespace Orca.GH.Components
{
    /// <summary>
    /// Orca IR -- tallies the ray arrivals detected inside the receiver sphere and synthesizes the room impulse response
    /// (full band and per octave band 0125Hz..4000Hz). Also computes per-band T20/T30/C50 from the band-filtered IR,
    /// and G and MTI/STI from the arrival list, for the graph, the index table and the Info text.
    /// </summary>
    public class Orca_IRComponent : GH_Component, UI.IProgressSequenceParticipant, UI.IAggregatedProgressParticipant
    {
        public Orca_IRComponent()
            : base("Orca IR", "OrcaIR",
                "Records ray arrivals in a receiver sphere and synthesizes the impulse response. Connect Rays (Orca Solver) and Receiver (Orca Receiver, or a plain Point). Receiver directivity comes from the Receiver; source directivity from the Rays (via Orca Source). Per band, arrivals are placed on the time axis as +/-sqrt(E) (sign from the parity of the reflection order), band-limited with a Kaiser-window filter and summed across bands. Outputs: the full-band IR_all, the per-band list IR_band (names 0125Hz to 4000Hz), the metrics table indexTable (per band: T20/T30/C50 from the band-filtered IR, plus G (ISO 3382-1, ref. free field 10 m) and MTI with the scalar STI (IEC 60268-16 male, noiseless) from the arrival list) and Info.",
                "Orca", "04_Acoustics")
        { }

        public override Guid ComponentGuid => new Guid("c1e4a7d9-5b28-4f63-90a5-7d3b1e8c4f09");
        protected override System.Drawing.Bitmap Icon => Icons.Ir;

        public int ProgressWindowCount => 1;

        public string AggregatedProgressTitle => "Orca - Ray Receiving";

        public string AggregatedProgressItemName => "Receiver";

        /// <summary>
        /// Largest data count among the item-access inputs, never below 1; for example one trace
        /// and three receiver points give 3. SolveInstance uses it to label progress steps and to
        /// prune cache entries.
        /// </summary>
        public int AggregatedProgressItemCount
        {
            get
            {
                int count = 1;
                foreach (IGH_Param param in Params.Input)
                    if (param.Access == GH_ParamAccess.item)
                        count = Math.Max(count, param.VolatileData.DataCount);
                return count;
            }
        }

        /// <summary>
        /// Prepared with each new IR and cleared on every early return after a failure. It is
        /// disposed when the component leaves the document.
        /// </summary>
        readonly Audio.AudioPreviewController _audioPreview = new Audio.AudioPreviewController();

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Rays", "Rays", "Ray trace result (the Rays output of Orca Solver).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Receiver", "RCV", "Receiver sphere object (output of Orca Receiver) carrying center, radius [m] and receiver directivity. A plain Point also works (auto radius, omnidirectional).", GH_ParamAccess.item);
            int freqIndex = pManager.AddTextParameter("Freq", "Freq", "EDC display frequency: 125 / 250 / 500 / 1000 / 2000 / 4000 / all (default all; the Orca Frequency dropdown is recommended). The IR outputs are always broadband.", GH_ParamAccess.item, "all");
            pManager[freqIndex].Optional = true;
            int sampleRateIndex = pManager.AddIntegerParameter("SampleRate", "fs", "Sampling frequency [Hz]. Left unset = automatic: the field is filled with the applied value (the Orca Settings panel value, else 48000). Type a value to pin it.", GH_ParamAccess.item);
            pManager[sampleRateIndex].Optional = true;
            int timeRangeIndex = pManager.AddNumberParameter("TimeRange", "Trange", "Maximum of the plot time axis [ms] (shared by both graphs; default 1000).", GH_ParamAccess.item, 1000.0);
            pManager[timeRangeIndex].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("IR_all", "IR", "Impulse response with all frequency bands combined (connect to Orca Convolution or Orca Signal Player).", GH_ParamAccess.item);
            pManager.AddGenericParameter("IR_band", "IRb", "List of per-band impulse responses (signal names 0125Hz / 0250Hz / ... / 4000Hz, zero-padded to 4 digits).", GH_ParamAccess.list);
            pManager.AddGenericParameter("indexTable", "Table", "Per-band metric table (T20/T30/C50/G/MTI plus scalar STI) carrying the IR's metadata. Connect to Orca Totalize Indices or Orca Export Table.", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Synthesis info.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Six fixed octave centres; an index into this array is the band index b used by
        /// FilterOctaveBand, the plot's BandEdc/BandMetrics arrays, MapToBands and the value
        /// returned by ParseFreq.
        /// </summary>
        static readonly double[] BandFreqs = { 125, 250, 500, 1000, 2000, 4000 };
        /// <summary>
        /// Keyed by DA.Iteration, so each receiver in a multi-receiver solve keeps its own
        /// detection result. Keys at or above the current receiver count are dropped on iteration
        /// 0.
        /// </summary>
        readonly Dictionary<int, ReceiverDetectionCache> _receiverCache =
            new Dictionary<int, ReceiverDetectionCache>();

        /// <summary>
        /// Snapshot of every input that produced a ReceiverResponse; SolveInstance compares each
        /// field against the current inputs before reusing Response.
        /// </summary>
        sealed class ReceiverDetectionCache
        {
            internal readonly long TraceRevision;
            internal readonly ReceiverResponse Response;
            internal readonly Rhino.Geometry.Point3d Center;
            internal readonly double RadiusUnits;
            internal readonly Directivity[] Directivities;
            internal readonly Directivity SourceDirectivity;

            internal ReceiverDetectionCache(long traceRevision, ReceiverResponse response,
                Rhino.Geometry.Point3d center, double radiusUnits,
                Directivity[] directivities, Directivity sourceDirectivity)
            {
                TraceRevision = traceRevision;
                Response = response;
                Center = center;
                RadiusUnits = radiusUnits;
                // The array is shallow-copied, so replacing elements in the caller's array later
                // cannot change what the cache compares against; the Directivity objects
                // themselves are shared.
                Directivities = directivities == null ? null : (Directivity[])directivities.Clone();
                SourceDirectivity = sourceDirectivity;
            }
        }

        /// <summary>
        /// Written at the end of a successful solve and read by the graph attributes through a
        /// lambda at draw time.
        /// </summary>
        UI.IrPlotData _plot;
        Rhino.Geometry.Point3d _sphereCenter;
        double _sphereRadius;
        /// <summary>
        /// Reset at the start of each solve and set once a center and radius are known; ClippingBox
        /// and DrawViewportWires only use the sphere fields while it is true.
        /// </summary>
        bool _hasSphere;

        int _autoFs;   // filled-in automatic sample rate; 0 = none

        // Writes the value into the unlinked integer input; returns the applied value (0 = nothing done, a link takes precedence).
        int SetIntegerDefault(int index, int value)
        {
            // Returns 0 when the input is not an integer parameter or is linked, and otherwise
            // returns the value whether or not it had to be rewritten. The persistent data is only
            // replaced when it differs, so an unchanged value is not written again.
            var p = Params.Input[index] as Param_Integer;
            if (p == null || p.SourceCount > 0) return 0;
            var cur = p.PersistentData.FirstItem(false);
            if (cur == null || cur.Value != value)
            {
                p.PersistentData.Clear();
                p.PersistentData.Append(new GH_Integer(value));
            }
            return value;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Persisting the filled-in rate lets a reopened file still treat a field holding
            // exactly this value as automatic rather than pinned.
            writer.SetInt32("AutoFs", _autoFs);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Reset before reading so a file without the key treats any stored SampleRate as typed
            // by the user.
            _autoFs = 0;
            reader.TryGetInt32("AutoFs", ref _autoFs);
            return base.Read(reader);
        }

        static string DirNote(Directivity d)
        {
            // A null directivity reads as omni; otherwise the pattern and axis are printed with
            // two decimals.
            if (d == null) return "omni";
            var a = d.Axis;
            return string.Format("{0} (axis ({1:f2}, {2:f2}, {3:f2}))", d.Pattern, a.X, a.Y, a.Z);
        }

        /// <summary>
        /// Summary of per-band directivities (length 1 = the same pattern in every band;
        /// longer than 1 = one pattern per octave band).
        /// </summary>
        static string DirNote(Directivity[] directivities)
        {
            if (directivities == null || directivities.Length == 0) return "omni";
            if (directivities.Length == 1) return DirNote(directivities[0]);
            return directivities.Length + "-band (per octave)";
        }

        /// <summary>
        /// Compares element by element. Null arrays only match each other (or the same reference),
        /// so null versus an empty array counts as different and forces a new detection.
        /// </summary>
        static bool SameDirectivities(Directivity[] a, Directivity[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (!SameDirectivity(a[i], b[i])) return false;
            return true;
        }

        static bool SameDirectivity(Directivity a, Directivity b)
        {
            if (ReferenceEquals(a, b)) return true;
            // Null and Monopole both count as omni and match each other regardless of axis; other
            // patterns need the same pattern and exactly equal axis components.
            bool aOmni = a == null || a.Pattern == DirectivityPattern.Monopole;
            bool bOmni = b == null || b.Pattern == DirectivityPattern.Monopole;
            if (aOmni || bOmni) return aOmni && bOmni;
            return a.Pattern == b.Pattern && a.Axis.X == b.Axis.X &&
                   a.Axis.Y == b.Axis.Y && a.Axis.Z == b.Axis.Z;
        }

        /// <summary>
        /// ';' and '=' delimit the key=value pairs of the Room metadata strings, so a name
        /// containing them would break that format.
        /// </summary>
        static string Sanitize(string name) => name.Replace(";", "_").Replace("=", "_");

        /// <summary>
        /// Joins areas with '/' as "0.0##" in invariant culture.
        /// </summary>
        static string JoinAreas(double[] values)
        {
            var inv = CultureInfo.InvariantCulture;
            // For example {1.5, 0.1234} becomes "1.5/0.123".
            return string.Join("/", Array.ConvertAll(values, v => v.ToString("0.0##", inv)));
        }

        /// <summary>
        /// Joins per-band metric values with '/' (a non-finite value is written "-"). Invariant culture.
        /// </summary>
        static string JoinMetric(double[] values, string fmt)
        {
            var inv = CultureInfo.InvariantCulture;
            // For example {0.812, NaN} with "0.000" becomes "0.812/-".
            return string.Join("/", Array.ConvertAll(values,
                v => double.IsNaN(v) || double.IsInfinity(v) ? "-" : v.ToString(fmt, inv)));
        }

        /// <summary>
        /// Maps per-band metric values keyed by center frequency to the fixed six BandFreqs bins; bins without a value stay NaN.
        /// </summary>
        static double[] MapToBands(double[] sourceHz, double[] values)
        {
            var o = new double[BandFreqs.Length];
            for (int i = 0; i < o.Length; i++) o[i] = double.NaN;
            // Matches within 0.5 Hz and stops at the first hit; source bands outside the six
            // centres (such as 63 Hz) are dropped. Only the first min(sourceHz.Length,
            // values.Length) entries are used.
            for (int i = 0; i < sourceHz.Length && i < values.Length; i++)
                for (int j = 0; j < BandFreqs.Length; j++)
                    if (Math.Abs(sourceHz[i] - BandFreqs[j]) < 0.5) { o[j] = values[i]; break; }
            return o;
        }

        static double MidBandAverage(double[] values)
        {
            double sum = 0;
            int n = 0;
            // The 499..1001 window selects the 500 and 1000 Hz bins. NaN bins are skipped, so {2.0
            // at 500, NaN at 1000} averages to 2.0, and two NaNs give NaN.
            for (int i = 0; i < BandFreqs.Length; i++)
                if (BandFreqs[i] >= 499 && BandFreqs[i] <= 1001 && !double.IsNaN(values[i]))
                { sum += values[i]; n++; }
            return n > 0 ? sum / n : double.NaN;
        }

        /// <summary>
        /// Receiver sphere (center / radius) drawn in the Rhino viewport.
        /// </summary>
        public override bool IsPreviewCapable => true;

        public override Rhino.Geometry.BoundingBox ClippingBox
        {
            get
            {
                if (!_hasSphere) return base.ClippingBox;
                // Axis-aligned cube that just encloses the receiver sphere.
                var r = new Rhino.Geometry.Vector3d(_sphereRadius, _sphereRadius, _sphereRadius);
                return new Rhino.Geometry.BoundingBox(_sphereCenter - r, _sphereCenter + r);
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Nothing is drawn when the component is hidden or locked, or when the last solve set
            // no positive radius.
            if (Hidden || Locked || !_hasSphere || _sphereRadius <= 0) return;
            var col = Attributes.Selected ? args.WireColour_Selected
                : System.Drawing.Color.FromArgb(235, 150, 45);
            args.Display.DrawSphere(new Rhino.Geometry.Sphere(_sphereCenter, _sphereRadius), col, 1);
            args.Display.DrawPoint(_sphereCenter, Rhino.Display.PointStyle.X, 4, col);
        }

        public override void CreateAttributes()
        {
            // Lambdas rather than values, so the attributes always read the current plot and
            // preview readiness when they draw.
            m_attributes = new UI.IrGraphAttributes(this, () => _plot,
                () => _audioPreview.IsReady, PlayIrPreview);
        }

        void PlayIrPreview()
        {
            if (!_audioPreview.PlayFromStart(out var reason))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    reason ?? "IR playback failed.");
            }
            // Repaints the canvas whether or not playback started, so the graph's drawn state is
            // refreshed.
            Grasshopper.Instances.ActiveCanvas?.Invalidate();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            _audioPreview.Dispose();
            base.RemovedFromDocument(document);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Cleared first so an early return below does not keep drawing the previous solve's
            // sphere.
            _hasSphere = false;
            TraceResult trace = null;
            var traceObj = default(object);
            DA.GetData(0, ref traceObj);
            trace = GhConvert.Unwrap<TraceResult>(traceObj);
            if (trace == null)
            {
                _audioPreview.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Rays is empty. Connect the Rays output of Orca Solver and press Run (a new Run is required after connecting).");
                return;
            }

            int receiverCount = AggregatedProgressItemCount;
            int iteration = DA.Iteration;
            // Pruning runs once per solve on the first iteration; going from five receivers to
            // three removes keys 3 and 4.
            if (iteration == 0)
            {
                var stale = new List<int>();
                foreach (int key in _receiverCache.Keys)
                    if (key >= receiverCount) stale.Add(key);
                foreach (int key in stale) _receiverCache.Remove(key);
            }

            // Receiver: either the Receiver object (with receiver directivity) or a plain Point (omni).
            object receiverObj = null;
            if (!DA.GetData(1, ref receiverObj))
            {
                _audioPreview.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Connect Receiver (the output of Orca Receiver).");
                return;
            }
            Directivity[] recvDirectivities = null;
            Rhino.Geometry.Point3d center;
            double radius;
            var spec = GhConvert.Unwrap<Orca_ReceiverSpec>(receiverObj);
            // A receiver spec supplies the radius in metres and the receiver directivities, while
            // a plain point gets radius 0, which selects the automatic radius below.
            if (spec != null)
            {
                center = spec.Center;
                radius = spec.RadiusMeters;
                recvDirectivities = spec.Directivities;
            }
            else if (GhConvert.TryToPoint3d(receiverObj, out center))
            {
                radius = 0.0;                            // no radius on the wire -> estimated below
            }
            else
            {
                _audioPreview.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Connect the output of Orca Receiver (or a Point) to Receiver.");
                return;
            }

            // Radius [m] -> model units. Radius 0 = automatic: the Solver's recommended minimum (else the Settings value), ceiled to mm.
            double mpu = GhConvert.MetersPerUnit();
            // MinReceiverRadius is in model units; multiplying by mpu gives metres. With mpu 1 and
            // a minimum of 0.2345 the radius becomes ceil(234.5)/1000 = 0.235 m; without a trace
            // minimum the Settings value or 0.30 m is used.
            bool autoR = radius <= 0;
            if (autoR)
            {
                double rmin = trace.MinReceiverRadius > 0
                    ? trace.MinReceiverRadius * mpu
                    : (Orca_SettingsComponent.FindIn(OnPingDocument())?.ReceiverRadiusM ?? 0.30);
                radius = Math.Ceiling(rmin * 1000.0) / 1000.0;
            }
            // Back to model units for detection and drawing; in a millimetre model (mpu 0.001)
            // 0.235 m becomes 235 units.
            double radiusUnits = radius / mpu;
            _sphereCenter = center;
            _sphereRadius = radiusUnits;
            _hasSphere = true;

            // Only checked when the trace reports a minimum; a user-given radius below it still
            // runs, with a warning.
            if (trace.MinReceiverRadius > 0 && radiusUnits < trace.MinReceiverRadius)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"The receiver radius {radius:f3} m is smaller than the recommended minimum r_min = {trace.MinReceiverRadius * mpu:f3} m " +
                    "(the receiver radius of Orca Solver, which the ray-count recommendation is based on). Too few rays arrive per time bin and the response becomes statistically unstable. Increase the radius or the ray count.");
            }

            string freq = "all";
            DA.GetData(2, ref freq);
            // ParseFreq returns -1 for all, 0..5 for a band and -2 for anything else, which is
            // downgraded to -1 after the warning.
            int freqMode = ParseFreq(freq);
            if (freqMode == -2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Invalid Freq '" + freq + "'. Use 125/250/500/1000/2000/4000/all (continuing as all).");
                freqMode = -1;
            }
            int fs = 0;
            bool fsLinked = Params.Input[3].SourceCount > 0;
            // Automatic when no positive value was read, or when the unlinked field still holds
            // exactly the value this component filled in earlier. For example _autoFs 48000 with
            // the field at 48000 re-reads Settings, so a change there to 44100 follows, while a
            // typed 44100 or any linked value stays pinned.
            bool autoFs = !(DA.GetData(3, ref fs) && fs > 0) || (_autoFs > 0 && !fsLinked && fs == _autoFs);
            if (autoFs)
            {
                fs = Orca_SettingsComponent.FindIn(OnPingDocument())?.SampleRate ?? 48000;
                // On a linked input SetIntegerDefault returns 0, which clears the remembered
                // automatic value.
                _autoFs = SetIntegerDefault(3, fs);   // a manual / unset field is filled with the Settings value
            }
            // Checked after auto-filling, so a Settings value outside 8000..192000 is rejected
            // too.
            if (fs < 8000 || fs > 192000)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "SampleRate must be between 8000 and 192000 Hz.");
                return;
            }
            bool fsFromSettings = autoFs;
            var timeRangeMs = 1000.0;
            DA.GetData(4, ref timeRangeMs);
            // Zero or negative ranges fall back to 1000 ms.
            timeRangeMs = timeRangeMs > 0 ? timeRangeMs : 1000.0;

            // Freq, sample rate and time range are not part of the key, because detection does not
            // use them; they only affect what is done with the response afterwards.
            bool useCachedResult = _receiverCache.TryGetValue(iteration, out var cached)
                && cached.TraceRevision == trace.ContentRevision && cached.Center == center
                && Math.Abs(cached.RadiusUnits - radiusUnits) < 1e-12
                && SameDirectivities(cached.Directivities, recvDirectivities)
                && SameDirectivity(cached.SourceDirectivity, trace.SourceDirectivity);
            ReceiverResponse resp;
            if (useCachedResult)
            {
                resp = cached.Response;
                // The aggregated progress step is still completed, so the step count advances for
                // cached receivers too.
                UI.ProgressRunner.CompleteAggregatedStep(this,
                    "[CPU] Cached receiving result", iteration, receiverCount);
            }
            else
            {
                try
                {
                    resp = UI.ProgressRunner.Run(this, "Orca - Ray Receiving",
                        report => ReceiverSolver.DetectWithProgress(trace,
                            GhConvert.ToVec3(center), radiusUnits,
                            recvDirectivities, trace.SourceDirectivity, report),
                        false, iteration, receiverCount);
                }
                catch (Exception ex)
                {
                    _audioPreview.Clear();
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                    return;
                }
                // Stored only after detection succeeded; a thrown exception returns before the
                // cache is touched.
                _receiverCache[iteration] = new ReceiverDetectionCache(
                    trace.ContentRevision, resp, center, radiusUnits,
                    recvDirectivities, trace.SourceDirectivity);
            }
            // Also assigned on a cached response object, so it carries the current rate rather
            // than the one from the run that produced it.
            resp.SampleRate = fs;

            // A silent IR (no arrivals) gets a note so the empty output is not unexplained.
            if (resp.Arrivals.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No arrivals detected, so the IR is silent. Check that the receiver sphere is inside the room and review radius / ray count.");

            ImpulseResponse ir;
            try
            {
                var synthesizer = new IrSynthesizer { SampleRate = fs };
                ir = synthesizer.Synthesize(resp);
            }
            catch (Exception ex)
            {
                _audioPreview.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }
            ir.Metadata = new SignalMetadata("IR", SignalKind.ImpulseResponse)
            {
                ReceiverPosition = resp.Center,
                SourcePosition = resp.SourcePosition,
                ReceiverRadius = resp.Radius,
            };
            ir.Metadata.Set("RayCount", resp.RayCount)
                .Set("Bands", resp.Bands.Count)
                .Set("MetersPerUnit", resp.MetersPerUnit)
                .Set("SampleRate", fs);

            // Materials are written culture-independently (decimal separator '.', band separator '/'), per band 125/250/500/1k/2k/4k.
            var mats = trace.Scene.Materials;
            var effAreas = trace.EffectiveAreasM2;   // indexed with mats
            var inv = CultureInfo.InvariantCulture;
            for (int m = 0; m < mats.Length; m++)
            {
                var abs6 = mats[m].Absorption;
                var absStr = new string[abs6.Length];
                for (int i = 0; i < abs6.Length; i++) absStr[i] = abs6[i].ToString("0.00", inv);
                string nm = trace.ElementNames != null && m < trace.ElementNames.Length ? trace.ElementNames[m] : "RO" + (m + 1);
                string roomStr = "n=" + Sanitize(nm) + ";a=" + string.Join("/", absStr) + ";s=" + mats[m].AverageScattering.ToString("0.00", inv);
                if (effAreas != null && m < effAreas.Length)
                    roomStr += ";S=" + effAreas[m].ToString("0.0##", inv);
                // Audience (seats/persons) data of the element.
                var aud = trace.ElementAudience != null && m < trace.ElementAudience.Length ? trace.ElementAudience[m] : null;
                if (aud != null)
                    roomStr += $";seatN={aud.SeatCount};seatA={JoinAreas(aud.SeatAbsorptionAreaM2)};persN={aud.PersonCount};persA={JoinAreas(aud.PersonAbsorptionAreaM2)}";
                ir.Metadata.Set("Room" + (m + 1), roomStr);
            }
            // Total room volume in m^3
            if (trace.EffectiveVolumeM3 > 0 && !double.IsInfinity(trace.EffectiveVolumeM3))
                ir.Metadata.Set("RoomVolumeM3", trace.EffectiveVolumeM3);
            // Sabine/Eyring reverberation times estimated from the room model.
            if (trace.SabineReverberationTime != null)
                ir.Metadata.Set("RTSabine", JoinMetric(MapToBands(trace.Bands.CenterFrequencies, trace.SabineReverberationTime), "0.000"));
            if (trace.EyringReverberationTime != null)
                ir.Metadata.Set("RTEyring", JoinMetric(MapToBands(trace.Bands.CenterFrequencies, trace.EyringReverberationTime), "0.000"));

            // The warning is only raised for an IR with a non-zero peak; a silent IR already has
            // its own warning above.
            if (!_audioPreview.Prepare(ir, out string audioPreviewReason) && ir.Peak() > 0f)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "IR preview is unavailable: " + audioPreviewReason);
            }

            // The wave line is capped at 60000 points regardless of IR length.
            var plot = new UI.IrPlotData
            {
                WaveLine = BuildWaveLine(ir.Samples, 60000),
                DurationSeconds = ir.Duration,
                TimeRangeMs = timeRangeMs,
                FreqMode = freqMode,
            };

            // T20/T30: Schroeder EDC regression of the IR filtered in each band; C50 from the same band-filtered IR.
            var bandIrs = new List<ImpulseResponse>(BandFreqs.Length);
            // Each band is filtered from the broadband IR; its EDC and metrics fill slot b of the
            // plot, and its signal carries a clone of the broadband metadata renamed to the band.
            for (int b = 0; b < BandFreqs.Length; b++)
            {
                float[] bpIr = IrDecayAnalysis.FilterOctaveBand(ir.Samples, fs, b, 512);
                plot.BandEdc[b] = IrDecayAnalysis.BuildEdc(bpIr, 256, -60);
                plot.BandMetrics[b] = ComputeMetrics(bpIr, fs, plot.BandEdc[b]);
                // "0000" zero-pads the centre frequency, so 125 gives "0125Hz" and 4000 gives
                // "4000Hz".
                string bandName = string.Format("{0:0000}Hz", BandFreqs[b]);
                var bandIr = new ImpulseResponse(bpIr, fs)
                {
                    Metadata = ir.Metadata.Clone(),
                };
                bandIr.Metadata.Name = bandName;
                bandIr.Metadata.Set("Band", bandName);
                bandIrs.Add(bandIr);
            }

            var t20 = new double[BandFreqs.Length];
            var t30 = new double[BandFreqs.Length];
            var c50 = new double[BandFreqs.Length];
            for (int b = 0; b < BandFreqs.Length; b++)
            {
                var bm = plot.BandMetrics[b];
                // A band without metrics contributes NaN, which the table and metadata show as
                // "-".
                t20[b] = bm != null ? bm.T20 : double.NaN;
                t30[b] = bm != null ? bm.T30 : double.NaN;
                c50[b] = bm != null ? bm.C50 : double.NaN;
            }

            // G (ISO 3382-1) and MTI / STI from the arrival list, band values aligned to BandFreqs, unmeasured bands "-".
            var strength = MapToBands(resp.Bands.CenterFrequencies, ReceiverMetrics.Strength(resp));
            // Returns the scalar STI and hands the per-band MTI values back through the out
            // parameter, keyed by the response's own bands.
            var sti = ReceiverMetrics.SpeechTransmissionIndex(resp, out var mti);
            var mtiOut = MapToBands(resp.Bands.CenterFrequencies, mti);
            plot.Mti = mtiOut;
            plot.Sti = sti;
            // Published only after every band is analysed, so the graph never sees a partly filled
            // plot.
            _plot = plot;
            if (!double.IsNaN(sti)) ir.Metadata.Set("STI", sti);
            ir.Metadata.Set("G", JoinMetric(strength, "0.00"));
            ir.Metadata.Set("MTI", JoinMetric(mtiOut, "0.000"));

            // Plan view of the scene.
            {
                var planSpec = Core.Acoustics.PlanProjection.BuildFilledSpec(
                    trace.Scene.Triangles, mpu, 144);
                if (planSpec != null) ir.Metadata.Set("Plan", planSpec);
            }

            // Index table: per-band metric table (T20/T30/C50 from the band-filtered IR, G/MTI/STI from the arrivals).
            var indexTable = new IndexTable(ir.Metadata.Clone(), (double[])BandFreqs.Clone(),
                t20, t30, c50, strength, mtiOut, sti);

            // The Info line reports Arrivals[0] as the first arrival, or "-" when there are none.
            string firstArr = resp.Arrivals.Count > 0
                ? string.Format("{0:f1} ms (order {1})",
                    resp.Arrivals[0].Time * 1000.0, resp.Arrivals[0].ReflectionOrder)
                : "-";
            double gMid = MidBandAverage(strength);
            var info = $"IR: {ir.Duration * 1000.0:f0} ms / {ir.Samples.Length:n0} samples @ {fs} Hz{(fsFromSettings ? " (from Orca Settings)" : "")}\n" +
                       $"Receiving: {(useCachedResult ? "cached" : "recomputed")} / arrivals: {resp.Arrivals.Count:n0} / " +
                       $"first: {firstArr} / radius: {radius:f3} m{(autoR ? " (auto)" : "")}\n" +
                       $"Receiver directivity: {DirNote(recvDirectivities)} / source directivity: {DirNote(trace.SourceDirectivity)} / " +
                       $"bands: {resp.Bands.Count}\n" +
                       $"G mid (500-1k): {(double.IsNaN(gMid) ? "-" : gMid.ToString("f1") + " dB")} (ISO 3382-1, ref. free field 10 m) / STI: {(double.IsNaN(sti) ? "-" : sti.ToString("f2"))} (IEC 60268-16 male, noiseless, 125 Hz-4 kHz approx)\n" +
                       $"Peak amplitude: {ir.Peak():e3} (normalized by Orca Auralize)";

            // Output order matches RegisterOutputParams: IR_all, IR_band, indexTable, Info.
            DA.SetData(0, ir);
            DA.SetDataList(1, bandIrs);
            DA.SetData(2, indexTable);
            DA.SetData(3, info);
        }

        /// <summary>
        /// Peak-picking envelope of the whole IR for the graph wave line, normalized to 1.0 at the global peak;
        /// at most maxPoints points.
        /// </summary>
        static float[] BuildWaveLine(float[] samples, int maxPoints)
        {
            // Returns null for an empty or all-zero IR, which leaves the graph without a wave
            // line.
            if (samples.Length == 0) return null;
            float peak = 0f;
            foreach (var v in samples) peak = Math.Max(peak, Math.Abs(v));
            if (peak <= 0f) return null;

            // Short IRs are copied sample for sample, only scaled so the global peak becomes 1.0.
            if (samples.Length <= maxPoints)
            {
                var raw = new float[samples.Length];
                for (int i = 0; i < samples.Length; i++) raw[i] = samples[i] / peak;
                return raw;
            }

            var w = new float[maxPoints];
            for (int p = 0; p < maxPoints; p++)
            {
                // Bucket p spans [Length*p/maxPoints, Length*(p+1)/maxPoints); the long cast keeps
                // the product from overflowing int. With 120000 samples and 60000 points each
                // bucket holds samples 2p and 2p+1.
                int a = (int)((long)samples.Length * p / maxPoints);
                int b = (int)((long)samples.Length * (p + 1) / maxPoints);
                float best = 0f;
                // Math.Max(b, a + 1) guarantees at least one sample per bucket, and the signed
                // sample with the largest magnitude is kept, so the line preserves polarity.
                for (int k = a; k < Math.Max(b, a + 1); k++)
                    if (Math.Abs(samples[k]) > Math.Abs(best)) best = samples[k];
                w[p] = best / peak;
            }
            return w;
        }

        // -1 = Broadband (all), 0..5 = band (BandFreqs), -2 = parse error
        static int ParseFreq(string freq)
        {
            if (string.IsNullOrWhiteSpace(freq)) return -1;
            var f = freq.Trim();
            if (f.Equals("all", StringComparison.OrdinalIgnoreCase)) return -1;
            // Only "Hz"/"hz" suffixes are stripped, so "500 Hz" parses as 500 and maps to index 2;
            // the number must fall within 0.5 of a band centre.
            f = f.Replace("Hz", "").Replace("hz", "").Trim();
            if (double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out var hz))
            {
                for (int i = 0; i < BandFreqs.Length; i++)
                    if (Math.Abs(BandFreqs[i] - hz) < 0.5) return i;
            }
            return -2;
        }

        /// <summary>
        /// Computes T20 / T30 from the EDC by regression over -5 to -25 dB and -5 to -35 dB,
        /// and C50 from the IR.
        /// </summary>
        static UI.IrMetrics ComputeMetrics(float[] samples, int fs, float[] edc)
        {
            // Every metric starts as NaN and stays so when its computation cannot run.
            var m = new UI.IrMetrics { T20 = double.NaN, T30 = double.NaN, C50 = double.NaN };
            double duration = (double)samples.Length / fs;
            m.DurationSeconds = duration;

            // The EDC needs more than four points before the two decay fits are attempted.
            if (edc != null && edc.Length > 4)
            {
                var t20Fit = IrDecayAnalysis.Fit(edc, duration, -5, -25);
                var t30Fit = IrDecayAnalysis.Fit(edc, duration, -5, -35);
                m.T20 = t20Fit.ReverberationTime;
                m.T20Line = t20Fit.Line;
                m.T30 = t30Fit.ReverberationTime;
                m.T30Line = t30Fit.Line;
            }

            // 0.05 s gives C50, the 50 ms early/late split.
            m.C50 = ComputeClarity(samples, fs, 0.05);
            return m;
        }

        /// <summary>
        /// Clarity = 10log10(early / late), split at splitSec after the direct-sound onset
        /// (first sample at or above 5% of the peak); late runs to the end of the IR.
        /// </summary>
        static double ComputeClarity(float[] samples, int fs, double splitSec)
        {
            if (samples.Length == 0) return double.NaN;
            float peak = 0f;
            foreach (var v in samples) peak = Math.Max(peak, Math.Abs(v));
            if (peak <= 0f) return double.NaN;

            // Arrival: first sample at or above 5% of the peak (direct sound onset)
            int arrival = 0;
            // With fs 48000 and splitSec 0.05 the split lies 2400 samples after the onset; an
            // onset at sample 480 splits at 2880.
            float th = 0.05f * peak;
            for (int i = 0; i < samples.Length; i++) { if (Math.Abs(samples[i]) >= th) { arrival = i; break; } }

            // Split at onset + splitSec
            int split = arrival + (int)Math.Round(splitSec * fs);
            // An IR too short to reach the split point has no late part and gives NaN.
            if (split >= samples.Length) return double.NaN;

            double early = 0, late = 0;
            for (int i = arrival; i < split; i++) early += (double)samples[i] * samples[i];
            for (int i = split; i < samples.Length; i++) late += (double)samples[i] * samples[i];
            // Zero late energy gives NaN; zero early energy gives negative infinity, which
            // JoinMetric writes as "-".
            if (late <= 0) return double.NaN;
            return 10.0 * Math.Log10(early / late);
        }
    }
}
