/*
 * Turns a ray-trace result into a four-channel first-order Ambisonics impulse response for one
 * listening position. SolveInstance reads the inputs and takes the receiver radius and sample rate
 * from the trace or the Orca Settings component. It asks ReceiverSolver for the arrivals caught by
 * the receiver sphere and passes them, with the forward vector, to AmbisonicsSynthesizer. It then
 * builds one metadata object that is shared by the WAV and by all four channel outputs, resolves
 * the output path, and writes the file only while Save is true.
 */
using System;
using System.IO;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;
using Orca.Core.Solver;
using Orca.GH;

namespace Orca.GH.Components
{
    /// <summary>
    /// Rayトレース結果 + 受音位置から FOA インパルス応答 (W/Y/Z/X の4ch) を
    /// 合成する (Orca.Core の AmbisonicsSynthesizer)。
    /// 各到来音を受音方向の球面調和関数で重み付けして加算し、W/Y/Z/Xに格納する。
    ///
    /// チャンネル規約 (AmbiX: Z-up / SN3D / ACN順):
    ///   ACN0 = W (指向性なし) / ACN1 = Y (左・右の差) / ACN2 = Z (上・下の差) / ACN3 = X (前・後の差)
    ///   X 正面 = Forward, Y = 左, Z 上方=Z。後方到来は X が負になる
    ///   (双極子の符号はそのまま残す)。
    /// </summary>
    public class Orca_AmbisonicsComponent : GH_Component
    {
        public Orca_AmbisonicsComponent()
            : base("Orca Ambisonics", "OrcaFOA",
                "Synthesizes a first-order Ambisonics (FOA) impulse response in the AmbiX convention (ACN order W/Y/Z/X, SN3D). Each arrival is weighted by the spherical harmonics of its direction in the listener frame (X = Forward, Y = left, Z = up); the dipole channels keep their sign, so a rear arrival appears with a negative X lobe. The receiver radius reuses r_min (else the Orca Settings default, then 0.3 m); fs comes from Orca Settings. Set Save to True to write a 4-channel 32-bit float AmbiX WAV.",
                "Orca", "04_Acoustics")
        { }

        /// <summary>
        /// Grasshopper uses this GUID to find the component in saved documents, so changing it
        /// stops existing definitions from loading it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("f7b2d9a4-3e61-48c5-b0d2-9a4e7c1f5b28");
        protected override System.Drawing.Bitmap Icon => Icons.Ambisonics;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Rays", "Rays", "Ray trace result (the Rays output of Orca Solver).", GH_ParamAccess.item);
            pManager.AddPointParameter("Position", "Pos", "Listening position (center of the receiver sphere).", GH_ParamAccess.item);
            // The +X default is repeated in SolveInstance, which also falls back to +X when the
            // vector is near zero.
            pManager.AddVectorParameter("Forward", "Fwd", "Listener facing direction = the +X channel axis (default +X; up is fixed to +Z).", GH_ParamAccess.item,
                new Rhino.Geometry.Vector3d(1, 0, 0));
            // The index returned here is used to mark the parameter optional. A missing or blank
            // folder is resolved during the solve, not here.
            int folderIdx = pManager.AddTextParameter("Folder", "Folder", "Output folder for the AmbiX WAV (defaults to the GH document folder, else the temp folder).", GH_ParamAccess.item);
            pManager[folderIdx].Optional = true;
            pManager.AddTextParameter("FileName", "File", "AmbiX WAV file name (extension optional; default foa_ir).", GH_ParamAccess.item, "foa_ir");
            // Because this defaults to false, a solve writes nothing unless the input is set.
            // While it stays True, every solve rewrites the same file.
            pManager.AddBooleanParameter("Save", "Save", "Writes the 4-channel AmbiX WAV only while True (connect a Button).", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("W", "W", "FOA W channel (omni; ACN 0, SN3D).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Y", "Y", "FOA Y channel (left dipole; ACN 1).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Z", "Z", "FOA Z channel (up dipole; ACN 2).", GH_ParamAccess.item);
            pManager.AddGenericParameter("X", "X", "FOA X channel (front dipole; ACN 3).", GH_ParamAccess.item);
            pManager.AddTextParameter("Path", "Path", "Path of the written AmbiX WAV (planned path while unsaved).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Synthesis info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object traceObj = null;
            DA.GetData(0, ref traceObj);
            // A null result means nothing usable came in on Rays, so the solve stops with an error
            // and sets no outputs.
            TraceResult trace = GhConvert.Unwrap<TraceResult>(traceObj);
            if (trace == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Rays is empty. Connect the Rays output of Orca Solver and press Run (a new Run is required after connecting).");
                return;
            }
            Rhino.Geometry.Point3d rp = Rhino.Geometry.Point3d.Unset;
            // GetData returns false when no point is connected. The Unset starting value is never
            // used past this check.
            if (!DA.GetData(1, ref rp))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect the listening position.");
                return;
            }
            Rhino.Geometry.Vector3d fwd = new Rhino.Geometry.Vector3d(1, 0, 0);
            DA.GetData(2, ref fwd);
            // A vector shorter than 1e-9 cannot define a facing direction, so +X replaces it
            // before it reaches the synthesizer.
            if (fwd.Length < 1e-9) fwd = new Rhino.Geometry.Vector3d(1, 0, 0);
            string folder = null; DA.GetData(3, ref folder);
            string file = "foa_ir"; DA.GetData(4, ref file);
            bool save = false; DA.GetData(5, ref save);

            // mpu converts model units to meters. The radius stays in model units and is
            // multiplied by mpu only for the Info text.
            double mpu = GhConvert.MetersPerUnit();
            var settings = Orca_SettingsComponent.FindIn(OnPingDocument());
            double rRecommend = settings?.ReceiverRadiusM ?? 0.3;
            // Uses the trace's r_min when it is positive; otherwise the settings radius in meters
            // is converted to model units. Example: a millimeter model (mpu 0.001) with no r_min
            // and no settings gives 0.3 / 0.001 = 300 units.
            double radius = trace.MinReceiverRadius > 0 ? trace.MinReceiverRadius : rRecommend / mpu;

            // fsはOrca Settingsから取得する (未設定なら規定値48 kHz)。
            int fs = settings?.SampleRate ?? 48000;

            FoaImpulseResponse foa;
            ReceiverResponse response;
            // Detection and synthesis share one catch, so any exception from either becomes an
            // error message and no output is set.
            try
            {
                // The receiver directivity is passed as null, and the source directivity comes
                // from the trace itself.
                response = ReceiverSolver.Detect(trace,
                    GhConvert.ToVec3(rp), radius, (Orca.Core.Scenes.Directivity)null, trace.SourceDirectivity);
                var synth = new AmbisonicsSynthesizer { SampleRate = fs };
                foa = synth.Synthesize(response,
                    new Orca.Core.Geometry.Vec3(fwd.X, fwd.Y, fwd.Z));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }
            // Zero arrivals only raises a warning. The channels, metadata and Path output are
            // still produced.
            if (response.Arrivals.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No arrivals detected. Check that the listening position is inside the room.");

            // Built once for the whole result. Channel clones it per output so the per-channel
            // names do not change this shared copy.
            Orca.Core.Signal.SignalMetadata meta = new Orca.Core.Signal.SignalMetadata("FoaIR", Orca.Core.Signal.SignalKind.ImpulseResponse)
            {
                ReceiverPosition = GhConvert.ToVec3(rp),
                SourcePosition = trace.SourcePosition,
                ReceiverRadius = radius,
                Orientation = new Orca.Core.Geometry.Vec3(fwd.X, fwd.Y, fwd.Z)
            };
            // Set returns the metadata, which allows the chained calls. The sample rate recorded
            // here is the settings value, fs.
            meta.Set("RayCount", trace.RayCount)
                .Set("MetersPerUnit", mpu)
                .Set("Convention", "AmbiX(ACN/SN3D)")
                .Set("SampleRate", fs);
            foa.Metadata = meta;

            // A blank folder falls back to the saved document's folder, or to the temp folder when
            // the document has no file path.
            if (string.IsNullOrWhiteSpace(folder))
            {
                string docPath = OnPingDocument()?.FilePath;
                folder = !string.IsNullOrEmpty(docPath) ? Path.GetDirectoryName(docPath) : Path.GetTempPath();
            }
            // The name is trimmed and given a .wav extension with a case-insensitive check. For
            // example, "hall" becomes "hall.wav" and "Hall.WAV" is left as it is.
            file = string.IsNullOrWhiteSpace(file) ? "foa_ir" : file.Trim();
            if (!file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) file += ".wav";
            // The path is computed even when Save is false, so the Path output can show where the
            // file would go.
            string path = Path.Combine(folder, file);

            string saveInfo;
            if (save)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    // The file is written at fs from settings, while the channel outputs below use
                    // foa.SampleRate.
                    Orca.Core.Signal.WavFile.WriteFloatMultiChannel(path, foa.ChannelsAcn(), fs, meta);
                    saveInfo = "AmbiX WAV written: " + file + " (4ch float32, ACN/SN3D)";
                }
                catch (Exception ex)
                {
                    // Returning here means a failed write leaves all outputs unset, including the
                    // channels.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Writing the AmbiX WAV failed: " + ex.Message);
                    return;
                }
            }
            else saveInfo = "Not saved (set Save to True to write the 4ch AmbiX WAV)";

            // The outputs are set in ACN order (W, Y, Z, X), matching the registered output
            // indices 0 to 3.
            DA.SetData(0, Channel(foa.W, foa.SampleRate, meta, "FoaIR_W"));
            DA.SetData(1, Channel(foa.Y, foa.SampleRate, meta, "FoaIR_Y"));
            DA.SetData(2, Channel(foa.Z, foa.SampleRate, meta, "FoaIR_Z"));
            DA.SetData(3, Channel(foa.X, foa.SampleRate, meta, "FoaIR_X"));
            DA.SetData(4, path);
            // The radius and r_min are multiplied by mpu so they are reported in meters. r_min
            // prints as 0.000 when the trace has none.
            DA.SetData(5,
                string.Format("FOA (AmbiX: ACN order W/Y/Z/X, SN3D) / arrivals: {0:n0}\n", response.Arrivals.Count) +
                string.Format("Receiver radius: {0:f3} m (r_min={1:f3} m) / ", radius * mpu, trace.MinReceiverRadius * mpu) +
                string.Format("forward: ({0:f2}, {1:f2}, {2:f2})\n", fwd.X, fwd.Y, fwd.Z) +
                string.Format("Length: {0:f0} ms @ {1} Hz / peak: {2:e3}\n", foa.Duration * 1000.0, fs, foa.Peak()) +
                saveInfo);
        }

        private static Orca.Core.Acoustics.ImpulseResponse Channel(float[] samples, int fs, Orca.Core.Signal.SignalMetadata meta, string name)
        {
            // The clone keeps the rename from reaching the shared metadata that the other channels
            // and the WAV use.
            Orca.Core.Signal.SignalMetadata m = meta.Clone();
            m.Name = name;
            return new Orca.Core.Acoustics.ImpulseResponse(samples, fs) { Metadata = m };
        }
    }
}
