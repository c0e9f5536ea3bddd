using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Rhino;

namespace Orca.GH.Audio
{
    /// <summary>
    /// A sound player using the Windows media control interface (mciSendString in winmm.dll).
    /// winmm.dll is part of standard Windows and requires no third-party DLL.
    /// Each instance opens its own device under a unique alias, so several players can hold
    /// different tracks and play them independently. A device stays open from Load until it is
    /// unloaded or disposed.
    /// </summary>
    internal sealed class MciAudioPlayer : IDisposable
    {
        /// <summary>
        /// Players that may still hold an open device. When Rhino closes or the process or app domain
        /// ends, all of them are closed so that no temporary WAV file stays locked.
        /// </summary>
        private static readonly HashSet<MciAudioPlayer> Live = new HashSet<MciAudioPlayer>();

        private static bool _shutdownHooked;
        /// <summary>
        /// Each alias is unique per instance, so stop and close commands only affect this player's
        /// device.
        /// </summary>
        private readonly string _alias = "orcaAudio" + Guid.NewGuid().ToString("N");
        private bool _loaded;

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern uint mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern bool mciGetErrorString(uint errorCode, StringBuilder errorText, int errorTextSize);

        public MciAudioPlayer()
        {
            // The hooks are added once for the whole process, under the same lock that guards the
            // set.
            lock (Live)
            {
                Live.Add(this);
                if (!_shutdownHooked)
                {
                    RhinoApp.Closing += OnShutdown;
                    System.AppDomain.CurrentDomain.ProcessExit += OnShutdown;
                    System.AppDomain.CurrentDomain.DomainUnload += OnShutdown;
                    _shutdownHooked = true;
                }
            }
        }

        private static void OnShutdown(object sender, EventArgs e) => CloseAllDevices();

        private static void CloseAllDevices()
        {
            MciAudioPlayer[] open;
            // A copy is taken so Close runs outside the lock.
            lock (Live) open = new List<MciAudioPlayer>(Live).ToArray();
            foreach (var player in open)
            {
                try { player.Close(); }
                catch { /* The device may be in an unknown state during exit. */ }
            }

            // "close all" also releases devices associated with other aliases in the same MCI session.
            try { mciSendString("close all", null, 0, IntPtr.Zero); }
            catch { /* The media control interface may already be unavailable during exit. */ }
        }

        public bool IsLoaded => _loaded;

        public bool IsPlaying => string.Equals(Mode, "playing", StringComparison.OrdinalIgnoreCase);

        public double LengthMilliseconds => GetStatusNumber("length");
        public double PositionMilliseconds => GetStatusNumber("position");

        /// <summary>The MCI mode ("stopped" / "paused" / "playing" / ...); "empty" when not loaded.</summary>
        public string Mode => _loaded ? GetStatus("mode") : "empty";

        /// <summary>Opens the WAV file under this player's alias and sets the time format to milliseconds.</summary>
        public void Load(string wavPath)
        {
            if (string.IsNullOrWhiteSpace(wavPath))
                throw new ArgumentException("A WAV path is required.", nameof(wavPath));
            // The path is sent inside double quotes in the command string, so a quote in it would
            // break the command.
            if (wavPath.IndexOf('"') >= 0)
                throw new ArgumentException("The WAV path cannot contain a quote.", nameof(wavPath));

            // Any earlier device under this alias is closed before reopening.
            Close();
            Send($"open \"{wavPath}\" type waveaudio alias {_alias}");
            // Set before the format command so the Close in the catch really closes the device
            // that was just opened.
            _loaded = true;
            try { Send($"set {_alias} time format milliseconds"); }
            catch { Close(); throw; }
        }

        /// <summary>Starts the track from the current position (from the start when it is at the end).</summary>
        public void Play()
        {
            EnsureLoaded();
            if (IsPlaying) return;

            // Within 2 ms of the end counts as finished. Example: length 1000, position 999 seeks
            // to start.
            if (PositionMilliseconds >= Math.Max(0, LengthMilliseconds - 2))
                Send($"seek {_alias} to start");
            if (string.Equals(Mode, "paused", StringComparison.OrdinalIgnoreCase))
                Send($"resume {_alias}");
            else
                Send($"play {_alias}");
        }

        public void Pause()
        {
            EnsureLoaded();
            if (IsPlaying) Send($"pause {_alias}");
        }

        public void Reset()
        {
            EnsureLoaded();
            Send($"stop {_alias}");
            Send($"seek {_alias} to start");
        }

        public void Seek(double milliseconds)
        {
            EnsureLoaded();
            bool playing = IsPlaying;
            // The target is clamped to 0..length and rounded, because MCI takes whole
            // milliseconds.
            int position = (int)Math.Round(Math.Max(0, Math.Min(LengthMilliseconds, milliseconds)));
            Send($"seek {_alias} to {position}");
            if (playing) Send($"play {_alias}");
        }

        public void Unload() => Close();

        public void Dispose()
        {
            Close();
            lock (Live) Live.Remove(this);
        }

        /// <summary>
        /// Stops and closes the device. Calling Close when nothing is open is a no-op.
        /// </summary>
        private void Close()
        {
            // Stop and close results are ignored so Close never throws, which lets shutdown and
            // Load call it freely.
            if (!_loaded) return;
            mciSendString("stop " + _alias, null, 0, IntPtr.Zero);
            mciSendString("close " + _alias, null, 0, IntPtr.Zero);
            _loaded = false;
        }

        private void EnsureLoaded()
        {
            if (!_loaded) throw new InvalidOperationException("No signal is loaded.");
        }

        private string GetStatus(string item)
        {
            if (!_loaded) return "empty";
            const int capacity = 128;
            var buffer = new StringBuilder(capacity);
            // On any MCI error "unknown" is returned instead of throwing, so status reads never
            // throw.
            if (mciSendString($"status {_alias} {item}", buffer, capacity, IntPtr.Zero) != 0)
                return "unknown";
            return buffer.ToString().Trim();
        }

        private double GetStatusNumber(string item)
        {
            // An unparseable status reads as 0, which makes length and position 0 when loaded
            // status fails.
            if (!double.TryParse(GetStatus(item), out var value)) return 0;
            return value;
        }

        private static void Send(string command)
        {
            uint error = mciSendString(command, null, 0, IntPtr.Zero);
            if (error == 0) return;
            var text = new StringBuilder(256);
            // If no error text is found, the numeric code is used as the message.
            if (!mciGetErrorString(error, text, text.Capacity)) text.Append("MCI error ").Append(error);
            throw new InvalidOperationException(text.ToString());
        }
    }
}
