/*
 * Convolves a mono or stereo impulse response with an optional dry WAV, normalizes the result,
 * writes it to disk and optionally plays it. The input is unwrapped as both response types, and
 * the stereo form takes precedence wherever both are present. The dry sound is resampled to the IR
 * rate before convolution. One gain, taken from the peak of both channels, scales everything in
 * place. The _player field keeps the SoundPlayer alive between solves so a new playback can stop
 * the previous one.
 */
using System;
using System.IO;
using System.Media;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;
using Orca.Core.Signal;

namespace Orca.GH.Components
{
    /// <summary>オーラリゼーション: ドライ音のWAV + IR(mono/stereo)を畳み込み、
    /// 正規化してWAVに書き出し再生する。ドライ音を指定しない場合はIRそのものを出力する
    /// (インパルスに対する室内応答)。</summary>
    public class Orca_AuralizeComponent : GH_Component
    {
        /// <summary>
        /// Held across solves so the sound keeps playing after SolveInstance returns and can be
        /// stopped on the next Play.
        /// </summary>
        private SoundPlayer _player;

        public Orca_AuralizeComponent()
            : base("Orca Auralize", "OrcaAur",
                "Auralization: convolves an IR with a dry sound (WAV), normalizes, writes a WAV and plays it. Without a dry sound the IR itself (the room response to an impulse) is output. Connect a Button to Play and click to listen.",
                "Orca", "04_Acoustics") { }

        public override Guid ComponentGuid
            => new Guid("d7f2b5e1-8c46-4a90-b3d7-2e9a5c1f6b0a");

        /// <summary>
        /// Hidden exposure leaves the component off the toolbar, while instances already placed in
        /// documents keep working.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon => Icons.Auralize;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("IR", "IR",
                "Impulse response (output of Orca IR, or the Stereo output of Orca Binaural).", GH_ParamAccess.item);
            pManager.AddTextParameter("DrySound", "Dry",
                "WAV path of a dry sound (e.g. anechoic recording; the IR alone is used when omitted).", GH_ParamAccess.item);
            // Optional flags are set by position, so these indices must follow the registration
            // order above.
            pManager[1].Optional = true;
            pManager.AddBooleanParameter("Play", "Play",
                "True plays the result (a Button component is recommended).", GH_ParamAccess.item, false);
            pManager.AddTextParameter("SavePath", "SavePath",
                "Where to save the output WAV (temp folder when omitted).", GH_ParamAccess.item);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("WavPath", "WavPath", "Path of the written WAV.", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Output info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object irObj = null;
            DA.GetData(0, ref irObj);
            ImpulseResponse ir = GhConvert.Unwrap<ImpulseResponse>(irObj);
            // The same object is unwrapped both ways. The null check that follows makes sure ir is
            // non-null whenever stereo is null.
            StereoImpulseResponse stereo = GhConvert.Unwrap<StereoImpulseResponse>(irObj);
            if (ir == null && stereo == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect Orca IR (mono) or the Stereo output of Orca Binaural to IR.");
                return;
            }

            // The stereo rate wins, and ir is dereferenced only when stereo is null, which the
            // check above makes safe.
            int irFs = stereo?.SampleRate ?? ir.SampleRate;

            string dryPath = null;
            DA.GetData(1, ref dryPath);
            bool play = false;
            DA.GetData(2, ref play);
            string savePath = null;
            DA.GetData(3, ref savePath);

            float[] output;
            float[] rightOutput = null;
            string desc;
            try
            {
                float[] dry = null;
                if (!string.IsNullOrWhiteSpace(dryPath))
                {
                    if (!File.Exists(dryPath))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Dry sound not found: " + dryPath);
                        return;
                    }
                    var read = WavFile.Read(dryPath);
                    dry = read.Item1;
                    int dryFs = read.Item2;
                    // For example, a 44100 Hz dry file with a 48000 Hz IR is resampled up to 48000
                    // Hz so the convolution runs at one rate.
                    if (dryFs != irFs)
                    {
                        dry = Resampler.Linear(dry, dryFs, irFs);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            string.Format("Resampled the dry sound from {0} Hz to {1} Hz.", dryFs, irFs));
                    }
                    // The duration is divided by irFs because the dry samples are now at the IR
                    // rate.
                    desc = string.Format("Dry sound: {0} ({1:f1}s)", Path.GetFileName(dryPath), dry.Length / (double)irFs);
                }
                else desc = "No dry sound (IR alone)";

                if (stereo != null)
                {
                    // Without a dry sound the IR arrays are cloned, because normalization below
                    // scales output in place and would otherwise change the IR passed in.
                    output = dry != null ? Convolution.Convolve(dry, stereo.Left, null) : (float[])stereo.Left.Clone();
                    rightOutput = dry != null ? Convolution.Convolve(dry, stereo.Right, null) : (float[])stereo.Right.Clone();
                    desc += " / stereo (binaural)";
                }
                else
                {
                    output = dry != null ? Convolution.Convolve(dry, ir.Samples, null) : (float[])ir.Samples.Clone();
                    desc += " / mono";
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Audio processing failed: " + ex.Message);
                return;
            }

            // The peak is taken over both channels so that one gain serves left and right.
            float peak = 0f;
            for (int i = 0; i < output.Length; i++) peak = Math.Max(peak, Math.Abs(output[i]));
            if (rightOutput != null) for (int i = 0; i < rightOutput.Length; i++) peak = Math.Max(peak, Math.Abs(rightOutput[i]));
            if (peak > 0f)
            {
                // A shared gain keeps the level difference between the ears. For example, a peak
                // of 1.9 gives a gain of 0.5, so that peak becomes 0.95.
                float gain = 0.95f / peak;
                for (int i = 0; i < output.Length; i++) output[i] *= gain;
                if (rightOutput != null) for (int i = 0; i < rightOutput.Length; i++) rightOutput[i] *= gain;
            }
            else AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The output is silent.");

            // The default file name is fixed, so each solve without SavePath overwrites the same
            // temp file.
            string outPath = !string.IsNullOrWhiteSpace(savePath) ? savePath : Path.Combine(Path.GetTempPath(), "Orca_auralize.wav");
            // The metadata is cloned from whichever IR is in use, so adding SampleRate does not
            // change the input's metadata. A fresh Auralized record is made when the input has
            // none.
            SignalMetadata meta = (stereo?.Metadata ?? ir?.Metadata)?.Clone() ?? new SignalMetadata("Auralized", SignalKind.Auralized);
            meta.Set("SampleRate", irFs);
            try
            {
                string dir = Path.GetDirectoryName(outPath);
                // GetDirectoryName gives an empty string for a bare file name, and then no
                // directory is created.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (rightOutput != null) WavFile.WriteStereo(outPath, output, rightOutput, irFs, meta);
                else WavFile.Write(outPath, output, irFs, meta);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Writing the WAV failed: " + ex.Message);
                return;
            }

            // Playback needs both the Play input and a non-silent peak. A playback failure is only
            // a warning because the WAV is already written.
            if (play && peak > 0f)
            {
                try
                {
                    // Stops the earlier player before it is replaced, so two playbacks never
                    // overlap.
                    _player?.Stop();
                    _player = new SoundPlayer(outPath);
                    _player.Play();
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Playback failed: " + ex.Message);
                }
            }

            // The duration comes from the left (or mono) output length divided by the IR rate.
            string info = desc + "\n" +
                string.Format("Output: {0:f2} s @ {1} Hz (normalized to peak 0.95)\n", output.Length / (double)irFs, irFs) +
                "Saved to: " + outPath;
            DA.SetData(0, outPath);
            DA.SetData(1, info);
        }
    }
}
