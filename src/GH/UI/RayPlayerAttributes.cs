using Orca.GH.Components;

namespace Orca.GH.UI
{
    /// <summary>
    /// Orca Ray Anim's player under the component body: Play / Stop / Reset buttons, the current
    /// time against Tmax and a seek bar.
    /// </summary>
    internal sealed class RayPlayerAttributes : PlayerAttributes
    {
        private readonly Orca_RayAnimationComponent _owner;

        public RayPlayerAttributes(Orca_RayAnimationComponent owner) : base(owner, owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Playback controls do nothing in still-frame mode (the Time input sets the time) or
        /// before a trace has given Tmax, so they are drawn and hit-tested as disabled then.
        /// </summary>
        protected override bool Enabled => !_owner.IsStatic && _owner.MaxTime > 0 && !Owner.Locked;

        /// <summary>"t / T ms" for playback, "still t ms" for a still frame.</summary>
        protected override string TimeText => _owner.IsStatic
            ? $"still {_owner.CurrentTime * 1000.0:0} ms"
            : $"{_owner.CurrentTime * 1000.0:0} / {_owner.MaxTime * 1000.0:0} ms";
    }
}
