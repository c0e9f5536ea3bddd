/*
 * Plays a signal through an MCI player by handing it a WAV file. A file path string is loaded
 * directly, while a mono or stereo Signal is optionally normalized and written to a temp WAV owned
 * by this instance. SolveInstance picks the source and reports the state, and _sourceReference and
 * _fileStamp let repeated solves with the same input skip reloading. The controls called by
 * SignalPlayerAttributes go through RunControl, which stores any failure in _controlError for the
 * next solve to show. A WinForms timer polls during playback to redraw and to update Message when
 * playback stops, and RemovedFromDocument stops the timer, disposes the player and deletes the
 * temp file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Orca.GH.Audio;
using Orca.GH.UI;
using Orca.Core.Signal;

namespace Orca.GH.Components
{
    public class Orca_SignalPlayerComponent : GH_Component, IPlayerOwner
    {
        /// <summary>
        /// A 50 ms interval gives about 20 redraws per second while playing.
        /// </summary>
        private const int UiTimerIntervalMs = 50;

        private readonly MciAudioPlayer _player = new MciAudioPlayer();
        /// <summary>
        /// The Guid in the file name gives each component instance its own temp file, so two
        /// players never write the same WAV.
        /// </summary>
        private readonly string _tempPath = Path.Combine(
            Path.GetTempPath(), string.Format("Orca_player_{0:N}.wav", Guid.NewGuid()));
        /// <summary>
        /// The object last rendered to the temp WAV. A repeat solve skips re-rendering only on the
        /// same reference, and the field is null while a WAV path is loaded.
        /// </summary>
        private object _sourceReference;
        /// <summary>
        /// Holds path|size|write-ticks of the loaded WAV path, and is null while a rendered Signal
        /// is loaded. The two caches are never both set.
        /// </summary>
        private string _fileStamp;
        private string _signalDescription = "No signal";
        /// <summary>
        /// Set by a failed control or seek, shown once as a warning in the next SolveInstance, then
        /// cleared.
        /// </summary>
        private string _controlError;
        private bool _normalizePlayback = true;

        // MCI and all GUI calls stay on this thread; the timer only polls and redraws.
        private Timer _uiTimer;

        public Orca_SignalPlayerComponent()
            : base("Orca Signal Player", "OrcaPlay",
                  "Plays a mono or stereo Signal. The Stereo output of Orca Binaural is accepted directly. Playback is "
                  + "normalized to peak 0.95 by default (toggle via the right-click menu; WAV file paths play unmodified). "
                  + "Use the on-component Play, Stop and Reset controls; this component performs playback only.",
                  "Orca", "05_Signal")
        { }

        public override Guid ComponentGuid => new Guid("9d4b2a76-3f18-4c90-b651-7e2a8d5f0c43");
        protected override Bitmap Icon => Icons.SignalPlayer;

        public bool HasSignal => _player.IsLoaded;
        public bool IsPlaying => _player.IsPlaying;
        /// <summary>
        /// The player reports milliseconds, and these properties convert them to seconds.
        /// </summary>
        public double CurrentTime => _player.PositionMilliseconds / 1000.0;
        public double MaxTime => _player.LengthMilliseconds / 1000.0;

        public override void CreateAttributes()
        {
            m_attributes = new SignalPlayerAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Signal",
                "Signal",
                "Signal to play (mono/stereo Signal, IR, Stereo output of Orca Binaural or WAV path).",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "Loaded signal and playback state.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object raw = null;
            if (!DA.GetData(0, ref raw) || raw == null)
            {
                // With no input, the player and caches are emptied so the old audio cannot keep
                // playing.
                ClearSignal();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect a Signal to play.");
                DA.SetData(0, "No signal loaded.");
                return;
            }

            raw = GhConvert.UnwrapValue(raw);
            try
            {
                // A string or GH_String is treated as a file path. Anything else, including a
                // blank string, goes to LoadSignalObject.
                string path = raw is string s ? s : (raw as Grasshopper.Kernel.Types.GH_String)?.Value;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    LoadWavPath(path);
                }
                else
                {
                    LoadSignalObject(raw);
                }
            }
            catch (Exception ex)
            {
                // A failed load clears everything, so the previous source does not stay loaded
                // under a new error.
                ClearSignal();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Playback source failed: " + ex.Message);
                return;
            }

            // RunControl expires the solution after each button press, so a control failure
            // surfaces here once and is then cleared.
            if (!string.IsNullOrEmpty(_controlError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _controlError);
                _controlError = null;
            }

            string state = PlaybackState;
            Message = state;
            // For example: "<description>\nState: Playing / 0:03.25 of 1:10.00".
            DA.SetData(0, _signalDescription + "\nState: " + state + " / " + FormatTime(CurrentTime) + " of " + FormatTime(MaxTime));
        }

        // UI API used by SignalPlayerAttributes.
        public void Play()
        {
            // The timer runs only while playing. Stop and Reset halt it, and OnUiTick halts it
            // when playback ends on its own.
            RunControl(() => { _player.Play(); EnsureUiTimer().Start(); });
        }

        public void StopPlayback()
        {
            RunControl(() => { _player.Pause(); _uiTimer?.Stop(); });
        }

        public void ResetPlayback()
        {
            RunControl(() => { _player.Reset(); _uiTimer?.Stop(); });
        }

        public void SeekFraction(double fraction)
        {
            // Does nothing when no media is loaded or its length is zero.
            if (!HasSignal || MaxTime <= 0.0)
            {
                return;
            }
            try
            {
                // The fraction is clamped to [0, 1] and scaled by the length, so 0.5 on 10,000 ms
                // seeks to 5,000 ms.
                _player.Seek(Math.Max(0.0, Math.Min(1.0, fraction)) * _player.LengthMilliseconds);
                if (_player.IsPlaying)
                {
                    EnsureUiTimer().Start();
                }
            }
            catch (Exception ex)
            {
                _controlError = "Seek failed: " + ex.Message;
            }
            // A seek only redraws and does not expire the solution, so a seek error waits for the
            // next solve to be shown.
            RedrawCanvas();
        }

        public void RefreshInfo()
        {
            RedrawCanvas();
            ExpireSolution(true);
        }

        /// <summary>
        /// MCI "paused" is reported as Stopped, because StopPlayback pauses. Otherwise the position
        /// decides: within 2 ms of the start it is Ready, within 2 ms of the end it is Finished,
        /// and anything else is Stopped.
        /// </summary>
        private string PlaybackState
        {
            get
            {
                if (!HasSignal)
                {
                    return "Empty";
                }
                string mode = _player.Mode;
                if (string.Equals(mode, "playing", StringComparison.OrdinalIgnoreCase))
                {
                    return "Playing";
                }
                if (string.Equals(mode, "paused", StringComparison.OrdinalIgnoreCase))
                {
                    return "Stopped";
                }
                if (CurrentTime <= 0.002)
                {
                    return "Ready";
                }
                if (CurrentTime >= Math.Max(0.0, MaxTime - 0.002))
                {
                    return "Finished";
                }
                return "Stopped";
            }
        }

        private void LoadWavPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("WAV file not found.", fullPath);
            }
            var info = new FileInfo(fullPath);
            // The stamp combines the full path, file size and last write time, so re-saving a file
            // under the same name forces a reload.
            string stamp = fullPath + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            // The HasSignal check makes a cleared player reload even when the stamp matches.
            if (string.Equals(stamp, _fileStamp, StringComparison.Ordinal) && HasSignal)
            {
                return;
            }

            // The file is read here only for its sample rate and metadata name used in the
            // description. The player opens the file itself.
            var wav = WavFile.ReadWithMetadata(fullPath);
            int sampleRate = wav.Item2;
            SignalMetadata metadata = wav.Item3;
            _player.Load(fullPath);
            // Clearing the reference makes a later Signal input re-render, even if it is the same
            // object as before.
            _sourceReference = null;
            _fileStamp = stamp;
            _signalDescription = (metadata?.Name ?? Path.GetFileNameWithoutExtension(fullPath)) + " / WAV / "
                + string.Format("{0:f2} s @ {1} Hz", _player.LengthMilliseconds / 1000.0, sampleRate);
            _uiTimer?.Stop();
        }

        private void LoadSignalObject(object raw)
        {
            // Reload is skipped only for the identical object, a rendered-Signal source and a
            // loaded player. A new object with equal samples is still re-rendered.
            if (ReferenceEquals(raw, _sourceReference) && _fileStamp == null && HasSignal)
            {
                return;
            }
            object signalObject = GhConvert.ToAudioSignal(raw, out string error);
            if (signalObject == null)
            {
                throw new InvalidOperationException(error);
            }

            // Stop first so Windows is not reading the file being overwritten.
            _uiTimer?.Stop();
            _player.Unload();

            // The suffix marks the description when the gain was applied.
            string suffix = _normalizePlayback ? " / normalized" : "";
            if (signalObject is StereoSignal st)
            {
                if (_normalizePlayback)
                {
                    st = st.Normalized(0.95f); // preserves the L/R balance
                }
                st.WriteWav(_tempPath);
                _signalDescription = string.Format("{0} [{1}] / stereo / {2:f2} s @ {3} Hz{4}",
                    st.Metadata.Name, st.Metadata.Kind, st.Duration, st.SampleRate, suffix);
                // The peak is measured after any normalization, and a peak of 0 or less triggers
                // the silence warning.
                if (st.Peak() <= 0f)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The signal is silent.");
                }
            }
            else
            {
                // Any result that is not a StereoSignal is treated as a mono Signal.
                var signal = (Signal)signalObject;
                if (_normalizePlayback)
                {
                    signal = signal.Normalized(0.95f);
                }
                signal.WriteWav(_tempPath);
                _signalDescription = string.Format("{0} [{1}] / mono / {2:f2} s @ {3} Hz{4}",
                    signal.Metadata.Name,
                    signal.Metadata.Kind,
                    signal.Duration,
                    signal.SampleRate,
                    suffix);
                if (signal.Peak() <= 0f)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The signal is silent.");
                }
            }

            // The temp file is loaded after it is fully written. A null _fileStamp marks the
            // source as a rendered Signal for the skip test.
            _player.Load(_tempPath);
            _sourceReference = raw;
            _fileStamp = null;
            _uiTimer?.Stop();
        }

        // Playback normalization toggle ---------------------------------

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // The check mark shows the current value of _normalizePlayback.
            var item = Menu_AppendItem(menu, "Normalize playback", OnToggleNormalizePlayback, true, _normalizePlayback);
            item.ToolTipText = "Normalize the peak to 0.95 before playback (Signal inputs only; WAV file paths play as-is).";
        }

        private void OnToggleNormalizePlayback(object sender, EventArgs e)
        {
            // The undo event is recorded before the flag flips, so undo restores the previous
            // setting.
            RecordUndoEvent("Normalize playback");
            _normalizePlayback = !_normalizePlayback;
            // Clearing both caches forces the next solve to reload. Only Signal inputs change with
            // the flag.
            _sourceReference = null;
            _fileStamp = null; // re-render with/without the gain on the next solution
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("NormalizePlayback", _normalizePlayback);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // When the key is absent, the flag is true, matching the field's default.
            _normalizePlayback = !reader.ItemExists("NormalizePlayback") || reader.GetBoolean("NormalizePlayback");
            return base.Read(reader);
        }

        // Internals ------------------------------------------------------

        private void RunControl(Action action)
        {
            // Control calls are ignored while nothing is loaded, and no error is recorded.
            if (!HasSignal)
            {
                return;
            }
            try
            {
                action();
                _controlError = null;
            }
            catch (Exception ex)
            {
                _controlError = "Playback control failed: " + ex.Message;
            }
            // Redrawing and expiring refresh Info and Message and let SolveInstance report
            // _controlError.
            RedrawCanvas();
            ExpireSolution(true);
        }

        private Timer EnsureUiTimer()
        {
            if (_uiTimer == null)
            {
                // A WinForms Timer raises Tick on the UI thread, so OnUiTick can touch the canvas
                // and the player directly.
                _uiTimer = new Timer { Interval = UiTimerIntervalMs };
                _uiTimer.Tick += OnUiTick;
            }
            return _uiTimer;
        }

        private void OnUiTick(object sender, EventArgs e)
        {
            // Polling stops once playback ends, and Message is updated without a full solve.
            if (!_player.IsPlaying)
            {
                _uiTimer?.Stop();
                Message = PlaybackState;
            }
            RedrawCanvas();
        }

        private static string FormatTime(double seconds)
        {
            // Negative, NaN or infinite inputs are shown as 0:00.00.
            if (seconds < 0.0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                seconds = 0.0;
            }
            // Rounded to the shown hundredths first, so 59.996 s carries into 1:00.00.
            seconds = Math.Round(seconds, 2);
            int minutes = (int)(seconds / 60.0);
            // For example, 75.4 s gives 1 minute and 15.40, so "1:15.40".
            return string.Format("{0}:{1:00.00}", minutes, seconds - minutes * 60.0);
        }

        private static void RedrawCanvas()
        {
            Control c = Instances.ActiveCanvas; // main thread (UI timer)
            c?.Invalidate();
        }

        private void ClearSignal()
        {
            _uiTimer?.Stop();
            _player.Unload();
            _sourceReference = null;
            _fileStamp = null;
            _signalDescription = "No signal";
            Message = "Empty";
        }

        /// <summary>
        /// Releases the timer, the player and the temp WAV. A failure to delete the file, such as
        /// when it is still open, is ignored.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            if (_uiTimer != null)
            {
                _uiTimer.Stop();
                _uiTimer.Tick -= OnUiTick;
                _uiTimer.Dispose();
                _uiTimer = null;
            }
            _player.Dispose();
            try
            {
                if (File.Exists(_tempPath))
                {
                    File.Delete(_tempPath);
                }
            }
            catch
            {
            }
            base.RemovedFromDocument(document);
        }
    }
}
