/*
 * Builds a two-ear impulse response from a ray-trace result, a listening position and a facing
 * direction, and feeds it to a play button on the component. SolveInstance detects arrivals with
 * ReceiverSolver, passes them to BinauralSynthesizer, attaches metadata, prepares the preview and
 * splits the stereo result into left and right mono IRs. The _audioPreview controller is shared by
 * SolveInstance (Clear and Prepare), by the button callback (PlayFromStart) and by
 * RemovedFromDocument (Dispose). Every early error exit clears it so the button cannot play a
 * stale response.
 */
using System;
using System.IO;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;
using Orca.Core.Geometry;
using Orca.Core.Signal;
using Orca.Core.Solver;
using Orca.GH;

namespace Orca.GH.Components
{
    /// <summary>Rayトレース結果 + 受音位置 + 受音方向から両耳インパルス応答を合成する。
    /// 各耳は左右を向いた圧力カーディオイド g=(1+cosθ)/2 で近似する (エネルギーには g^2)。
    /// 受音半径は推奨最小半径 r_min を自動使用する。</summary>
    public class Orca_BinauralComponent : GH_Component
    {
        /// <summary>
        /// The component owns this controller for its whole life, and it is disposed only when the
        /// component leaves the document.
        /// </summary>
        private readonly Orca.GH.Audio.AudioPreviewController _audioPreview =
            new Orca.GH.Audio.AudioPreviewController();

        public Orca_BinauralComponent()
            : base("Orca Binaural", "OrcaBin",
                "Synthesizes a binaural (two-ear) impulse response. Default method: each ear uses a pressure cardioid g=(1+cos theta)/2 facing left/right, with g^2 applied to energy. The receiver radius automatically reuses the recommended minimum r_min (otherwise the Orca Settings default receiver radius, then 0.3 m). Use the on-component play button to hear the stereo IR itself. Connect Stereo to Orca Convolution for auralization, or directly to Orca Signal Player for playback.",
                "Orca", "04_Acoustics") { }

        public override Guid ComponentGuid
            => new Guid("e3a6c8f2-7b41-4d95-a2c8-4f0b6d9e1a0b");

        protected override System.Drawing.Bitmap Icon => Icons.Binaural;

        public override void CreateAttributes()
        {
            // The button asks IsReady to decide whether it can play, and calls PlayIrPreview when
            // clicked.
            m_attributes = new Orca.GH.UI.AudioPreviewButtonAttributes(this,
                () => _audioPreview.IsReady,
                PlayIrPreview);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Rays", "Rays", "Ray trace result (the Rays output of Orca Solver).", GH_ParamAccess.item);
            pManager.AddPointParameter("Position", "Pos", "Listening position (center of the receiver sphere).", GH_ParamAccess.item);
            pManager.AddVectorParameter("Forward", "Fwd", "Listener facing direction (default +X; up is fixed to +Z).", GH_ParamAccess.item,
                new Rhino.Geometry.Vector3d(1, 0, 0));
            pManager.AddTextParameter("SOFA", "SOFA", "Path of a SOFA (HRTF) file (optional; currently unsupported, the cardioid approximation is used).", GH_ParamAccess.item);
            // The SOFA input is optional. When it is given, SolveInstance only warns about it and
            // never reads the file.
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Stereo", "Stereo", "Stereo (L/R) impulse response (to Orca Convolution or Orca Signal Player).", GH_ParamAccess.item);
            pManager.AddGenericParameter("L", "Lch", "Left-ear impulse response.", GH_ParamAccess.item);
            pManager.AddGenericParameter("R", "Rch", "Right-ear impulse response.", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Synthesis info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object traceObj = null;
            DA.GetData(0, ref traceObj);
            TraceResult trace = GhConvert.Unwrap<TraceResult>(traceObj);
            if (trace == null)
            {
                // The preview is cleared before returning, so the button cannot replay the result
                // of an earlier solve.
                _audioPreview.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Rays is empty. Connect the Rays output of Orca Solver and press Run (a new Run is required after connecting).");
                return;
            }

            Rhino.Geometry.Point3d rp = Rhino.Geometry.Point3d.Unset;
            if (!DA.GetData(1, ref rp))
            {
                _audioPreview.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect the listening position.");
                return;
            }

            Rhino.Geometry.Vector3d fwd = new Rhino.Geometry.Vector3d(1, 0, 0);
            DA.GetData(2, ref fwd);
            if (fwd.Length < 1e-9) fwd = new Rhino.Geometry.Vector3d(1, 0, 0);

            // SOFA(任意入力)。読み込みは未対応のため、常にcardioid近似で合成する。
            string sofaPath = null;
            DA.GetData(3, ref sofaPath);
            // Only the warning text depends on whether the file exists. Synthesis is the same
            // either way.
            if (!string.IsNullOrWhiteSpace(sofaPath))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    File.Exists(sofaPath)
                        ? "SOFA (HRTF) loading is not supported yet; synthesizing with the cardioid approximation (planned for the future)."
                        : "SOFA file not found: " + sofaPath + " (synthesizing with the cardioid approximation).");

            double mpu = GhConvert.MetersPerUnit();
            var settings = Orca_SettingsComponent.FindIn(OnPingDocument());
            // Example of the fallback: a centimeter model (mpu 0.01) with no r_min and no settings
            // gets a radius of 0.3 / 0.01 = 30 units.
            double rRecommend = settings?.ReceiverRadiusM ?? 0.3;
            // 内部半径は推奨最小半径を自動使用 (無ければOrca Settingsの既定受音半径)。
            double radius = trace.MinReceiverRadius > 0 ? trace.MinReceiverRadius : rRecommend / mpu;

            StereoImpulseResponse stereo;
            ReceiverResponse response;
            try
            {
                // Both directivity arguments are null here, whereas the Ambisonics component
                // passes the trace's source directivity.
                response = ReceiverSolver.Detect(trace, GhConvert.ToVec3(rp), radius, (Orca.Core.Scenes.Directivity)null, null);
                // The sample rate is taken from Orca Settings, with 48000 Hz when no settings
                // component is found.
                stereo = new BinauralSynthesizer { SampleRate = settings?.SampleRate ?? 48000 }.Synthesize(response,
                    new Orca.Core.Geometry.Vec3(fwd.X, fwd.Y, fwd.Z));
            }
            catch (Exception ex)
            {
                _audioPreview.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }
            if (response.Arrivals.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No arrivals detected. Check that the listening position is inside the room.");

            SignalMetadata stereoMeta = new SignalMetadata("BinauralIR", SignalKind.BinauralImpulseResponse)
            {
                ReceiverPosition = GhConvert.ToVec3(rp),
                SourcePosition = trace.SourcePosition,
                ReceiverRadius = radius,
                Orientation = new Orca.Core.Geometry.Vec3(fwd.X, fwd.Y, fwd.Z)
            };
            stereoMeta.Set("RayCount", trace.RayCount).Set("MetersPerUnit", mpu)
                .Set("Method", "cardioid");
            stereo.Metadata = stereoMeta;
            string previewMsg;
            // A failed Prepare is reported only when the IR has signal, so a silent result does
            // not add a second warning on top of the arrivals warning.
            if (!_audioPreview.Prepare(stereo, out previewMsg) && stereo.Peak() > 0f)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Stereo IR preview is unavailable: " + previewMsg);

            // Each ear's IR gets its own renamed copy of stereoMeta through Named, so the Stereo
            // output keeps its original name.
            ImpulseResponse leftIr = new ImpulseResponse(stereo.Left, stereo.SampleRate) { Metadata = Named(stereoMeta, "BinauralIR_L") };
            ImpulseResponse rightIr = new ImpulseResponse(stereo.Right, stereo.SampleRate) { Metadata = Named(stereoMeta, "BinauralIR_R") };

            double peakL = leftIr.Peak();
            double peakR = rightIr.Peak();
            // Both peaks must be positive to avoid dividing by zero or taking the log of zero. For
            // example, L 0.2 and R 0.1 gives 20·log10(2), shown as +6.0 dB.
            string lrText = (peakL > 0 && peakR > 0)
                ? string.Format("L/R peak ratio: {0:+0.0;-0.0} dB", 20.0 * Math.Log10(peakL / peakR))
                : "L/R peak ratio: -";

            DA.SetData(0, stereo);
            DA.SetData(1, leftIr);
            DA.SetData(2, rightIr);
            DA.SetData(3,
                "Method: cardioid approximation (pressure g=(1+cos theta)/2, energy g^2)\n" +
                string.Format("Arrivals: {0:n0} / receiver radius: {1:f3} m", response.Arrivals.Count, radius * mpu) +
                string.Format(" (r_min={0:f3} m)\n", trace.MinReceiverRadius * mpu) +
                string.Format("Forward: ({0:f2}, {1:f2}, {2:f2}) / {3}\n", fwd.X, fwd.Y, fwd.Z, lrText) +
                string.Format("Length: {0:f0} ms @ {1} Hz", stereo.Duration * 1000.0, stereo.SampleRate));
        }

        /// <summary>
        /// Called from the component's button. The canvas is redrawn afterwards so the button
        /// reflects the controller's new state.
        /// </summary>
        private void PlayIrPreview()
        {
            string message;
            if (!_audioPreview.PlayFromStart(out message))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message ?? "Stereo IR playback failed.");
            Grasshopper.Instances.ActiveCanvas?.Invalidate();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Releases the preview's resources before the base removal runs. Removal is the only
            // place it is disposed.
            _audioPreview.Dispose();
            base.RemovedFromDocument(document);
        }

        /// <summary>Copy of the given metadata with its own name and the binaural IR kind.</summary>
        private static SignalMetadata Named(SignalMetadata src, string name)
        {
            SignalMetadata m = src.Clone();
            m.Name = name;
            m.Kind = SignalKind.BinauralImpulseResponse;
            return m;
        }
    }
}
