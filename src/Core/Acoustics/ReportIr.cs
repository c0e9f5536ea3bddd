using System;
using Orca.Core.Acoustics;
using Orca.Core.Signal;

namespace Orca.Core.Acoustics;

/// <summary>
/// A named impulse response prepared for export, together with its metadata.
/// </summary>
public readonly struct ReportIr {
    /// <summary>
    /// Display and file name.
    /// </summary>
    public readonly string Name;

    /// <summary>
    /// The finished samples.
    /// </summary>
    public readonly float[] Samples;

    /// <summary>
    /// Sample rate, in Hertz.
    /// </summary>
    public readonly int SampleRate;

    /// <summary>
    /// Signal metadata for this IR.  A copy of the supplied metadata, or a new impulse-response
    /// entry named after <see cref="Name"/>.
    /// </summary>
    public readonly SignalMetadata Metadata;

    /// <summary>
    /// Initializes an entry with default metadata.
    /// </summary>
    public ReportIr(string name, float[] samples, int sampleRate)
        : this(name, samples, sampleRate, null) {
    }

    /// <summary>
    /// Initializes an entry with metadata, which is copied.
    /// </summary>
    public ReportIr(string name, float[] samples, int sampleRate, SignalMetadata? metadata) {
        // A null name becomes "IR", and the default metadata then uses that name too.
        Name = name ?? "IR";
        Samples = samples ?? throw new ArgumentNullException(nameof(samples));
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        SampleRate = sampleRate;
        // The metadata is cloned, so later changes to the caller's object do not reach this entry,
        // even though the struct is readonly.
        Metadata = metadata?.Clone() ?? new SignalMetadata(Name, SignalKind.ImpulseResponse);
    }
}
