namespace Orca.Core.Signal
{
    /// <summary>
    /// Kind of signal a file or buffer holds. Signals without a known classification are Generic.
    /// </summary>
    public enum SignalKind
    {
        /// <summary>
        /// Used when a signal has no known classification.
        /// </summary>
        Generic,
        ImpulseResponse,
        BinauralImpulseResponse,
        DrySource,
        Auralized,
        Recording,
        Sweep
    }
}
