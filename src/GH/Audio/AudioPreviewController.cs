using System;
using System.IO;
using Orca.Core.Acoustics;
using Orca.Core.Signal;

namespace Orca.GH.Audio
{
    /// <summary>
    /// An auditory check of one completed IR. Each IR is peak-normalized to 0.95, written to a
    /// temporary WAV file with a unique name and opened in an MCI player, from which it can be
    /// played from the start.
    /// </summary>
    internal sealed class AudioPreviewController : IDisposable
    {
        private readonly MciAudioPlayer _player = new MciAudioPlayer();
        /// <summary>
        /// A fresh GUID per controller keeps two previews from writing the same file.
        /// </summary>
        private readonly string _tempPath = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "Orca_ir_preview_" + Guid.NewGuid().ToString("N") + ".wav");

        public bool IsReady => _player.IsLoaded;

        /// <summary>Prepares a mono IR as the auditory verification target. False (audio cleared) for a
        /// silent IR or when writing or opening the file fails.</summary>
        public bool Prepare(ImpulseResponse ir, out string error)
        {
            if (ir == null) throw new ArgumentNullException(nameof(ir));
            float peak = Peak(ir.Samples);
            // A zero peak would make the scale infinite, so silent input is rejected first.
            if (peak <= 0f) return ClearWithError("The IR is silent.", out error);
            try
            {
                // The old device is closed before writing, since an open MCI device may keep the
                // temporary file locked.
                _player.Unload();
                // Example: peak 0.5 gives scale 1.9, so the loudest sample reaches 0.95, leaving
                // headroom below full scale.
                float scale = 0.95f / peak;
                WavFile.Write(_tempPath, Scale(ir.Samples, scale), ir.SampleRate, ir.Metadata);
                _player.Load(_tempPath);
                error = null;
                return true;
            }
            catch (Exception ex) { return ClearWithError(ex.Message, out error); }
        }

        /// <summary>Prepares a binaural pair as the auditory verification target.</summary>
        public bool Prepare(StereoImpulseResponse ir, out string error)
        {
            if (ir == null) throw new ArgumentNullException(nameof(ir));
            // Left and right share one scale from their common peak, so the balance between ears
            // is kept.
            float peak = Math.Max(Peak(ir.Left), Peak(ir.Right));
            if (peak <= 0f) return ClearWithError("The stereo IR is silent.", out error);
            try
            {
                _player.Unload();
                float scale = 0.95f / peak;
                WavFile.WriteStereo(_tempPath, Scale(ir.Left, scale), Scale(ir.Right, scale), ir.SampleRate, ir.Metadata);
                _player.Load(_tempPath);
                error = null;
                return true;
            }
            catch (Exception ex) { return ClearWithError(ex.Message, out error); }
        }

        public bool PlayFromStart(out string error)
        {
            if (!IsReady)
            {
                error = "No impulse response is ready for playback.";
                return false;
            }

            try
            {
                // Reset stops and seeks to the start, so Play always begins from zero even if the
                // track was mid-way.
                _player.Reset();
                _player.Play();
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public void Clear() => _player.Unload();

        public void Dispose()
        {
            _player.Dispose();
            try
            {
                if (File.Exists(_tempPath))
                    File.Delete(_tempPath);
            }
            catch
            {
                // A locked preview file is not important enough to interrupt component disposal.
            }
        }

        private bool ClearWithError(string message, out string error)
        {
            Clear();
            error = message;
            return false;
        }

        private static float Peak(float[] samples)
        {
            float max = 0f;
            foreach (float s in samples) max = Math.Max(max, Math.Abs(s));
            return max;
        }

        private static float[] Scale(float[] samples, float scale)
        {
            var result = new float[samples.Length];
            for (int i = 0; i < samples.Length; i++) result[i] = samples[i] * scale;
            return result;
        }
    }
}
