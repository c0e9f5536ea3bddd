/*
 * Reads one Enable boolean, stores it in Enabled, and pushes it into the static GpuAcceleration
 * settings with the backend forced to Auto. Info and Message report CUDA only when Enable is true
 * and GpuAcceleration reports CUDA available; otherwise they report the CPU fallback. When the
 * boolean differs from the last solved value, a scheduled solution expires every solver, IR,
 * binaural, reverb time, FFT and convolution component in the document. FindIn returns the first
 * unlocked instance.
 */
using System;
using System.Drawing;
using System.Text;
using Grasshopper.Kernel;
using Orca.Core.Compute;

namespace Orca.GH.Components
{
    /// <summary>
    /// CUDA実行を明示的に有効/無効化する壁掛け部品。CPU実装を常に自動フォールバックとして残す。
    /// </summary>
    public sealed class Orca_GpuComponent : GH_Component
    {
        /// <summary>
        /// Defaults to false, so calling Apply before any solve disables acceleration.
        /// </summary>
        public bool Enabled { get; private set; } = false;

        private string _lastSignature = "";

        public Orca_GpuComponent()
            : base("Orca GPU", "OrcaGPU",
                   "Wireless GPU execution panel. It enables every available CUDA backend while preserving the CPU implementation as the automatic fallback.",
                   "Orca", "02_Property")
        { }

        public override Guid ComponentGuid => new Guid("91ef65ba-04f4-4f57-9497-54cde1be4d23");
        protected override Bitmap Icon => Icons.Gpu;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Enable", "GPU",
                "Enable available CUDA acceleration. CPU is used automatically when CUDA is unavailable or a workload is too small.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "GPU backend status.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool enable = false;
            DA.GetData(0, ref enable);
            Enabled = enable;

            // Applied before the status is read, so Info reflects the setting just written.
            Apply();

            var info = new StringBuilder();
            info.AppendLine("CUDA: " + GpuAcceleration.Status);
            info.Append("Acceleration: " + (enable && GpuAcceleration.IsCudaAvailable ? "enabled" : "CPU fallback"));
            DA.SetData(0, info.ToString());
            Message = enable && GpuAcceleration.IsCudaAvailable ? "CUDA" : "CPU";

            // 変更時だけ計算系部品を再評価する。
            string sig = enable.ToString();
            if (sig == _lastSignature) return;
            _lastSignature = sig;
            // The scheduled callback only marks the listed components as expired, so they
            // recompute in the next solution with the new setting.
            OnPingDocument()?.ScheduleSolution(1, document =>
            {
                foreach (IGH_DocumentObject obj in document.Objects)
                    if (obj is Orca_SolverComponent || obj is Orca_IRComponent
                        || obj is Orca_BinauralComponent || obj is Orca_ReverbTimeComponent
                        || obj is Orca_FFTComponent || obj is Orca_ConvolutionComponent)
                        obj.ExpireSolution(false);
            });
        }

        public static Orca_GpuComponent FindIn(GH_Document document)
        {
            if (document == null) return null;
            foreach (IGH_DocumentObject obj in document.Objects)
                if (obj is Orca_GpuComponent c && !c.Locked) return c;
            return null;
        }

        /// <summary>
        /// Writes static state, so the last instance that solves or calls Apply sets acceleration
        /// for everything that reads GpuAcceleration.
        /// </summary>
        public void Apply()
        {
            GpuAcceleration.Backend = ComputeBackend.Auto;
            GpuAcceleration.Enabled = Enabled;
        }
    }
}
