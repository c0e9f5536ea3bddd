using Orca.GH.Components;

namespace Orca.GH.UI
{
    /// <summary>
    /// Orca Signal Player attributes: Play, Stop and Reset buttons under the component, the
    /// playback time and a seek bar.
    /// </summary>
    internal sealed class SignalPlayerAttributes : PlayerAttributes
    {
        private readonly Orca_SignalPlayerComponent _owner;

        public SignalPlayerAttributes(Orca_SignalPlayerComponent owner)
            : base(owner, owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Re-checked at click time, since the lock or the signal may have changed since the last
        /// render.
        /// </summary>
        protected override bool Enabled => _owner.HasSignal && !Owner.Locked;

        protected override string TimeText =>
            Enabled ? FormatTime(_owner.CurrentTime) + " / " + FormatTime(_owner.MaxTime) : "No signal";

        /// <summary>Stop is only lit while there is something to stop.</summary>
        protected override bool StopLit => Enabled && _owner.IsPlaying;

        /// <summary>Without a signal, or while locked, the handle rests at the start.</summary>
        protected override double Fraction => Enabled ? base.Fraction : 0.0;

        /// <summary>The Info output and the caption show the new position at once.</summary>
        protected override void OnSeeked() => _owner.RefreshInfo();

        /// <summary>Minutes and seconds, e.g. 75.5 s shows as 1:15.5.</summary>
        private static string FormatTime(double seconds)
        {
            if (seconds < 0.0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = 0.0;
            int minutes = (int)(seconds / 60.0);
            return string.Format("{0}:{1:00.0}", minutes, seconds - minutes * 60.0);
        }
    }
}
