/*
 * Holds the outcome of one ray trace: either an array of ray paths given up front, or a resident
 * trace whose paths are materialized on first demand and then cached in _paths. Summary counts
 * (hits, escaped and capped rays, latest end time) are computed from the paths or copied from the
 * resident trace at construction. Each instance gets a ContentRevision from a process-wide
 * counter, which PreserveContentRevision can overwrite with another result's value.
 */
using System;
using System.Threading;
using Orca.Core.Acoustics;
using Orca.Core.Scenes;
using Orca.Core.Geometry;
using Orca.Core.Compute;

namespace Orca.Core.Solver;

/// <summary>
/// The product of tracing: one ray path per emitted ray, reusable with different receivers.
/// </summary>
public sealed class TraceResult
{
    /// <summary>
    /// Shared by all instances and advanced with Interlocked, so revisions from concurrent
    /// constructions are distinct and increasing.
    /// </summary>
    private static long _nextContentRevision;
    public SoundScene Scene { get; private set; }
    public Vec3 SourcePosition { get; }
    private RayPath[]? _paths;
    /// <summary>
    /// On a resident trace, the first read of Paths materializes every path and keeps them, so that
    /// first access can be costly.
    /// </summary>
    public RayPath[] Paths => MaterializePaths();
    /// <summary>
    /// Prefers the materialized array, then the resident trace's count, and falls back to 0.
    /// </summary>
    public int RayCount => _paths?.Length ?? ResidentTrace?.RayCount ?? 0;
    public long HitCount { get; }
    public BandDefinition Bands { get; }
    public long ContentRevision { get; private set; }
    internal IResidentTrace? ResidentTrace { get; }

    internal bool ResidentDepositSuppressed { get; set; }
    /// <summary>
    /// True once paths exist here in managed form or the resident trace reports itself
    /// materialized; ReceiverSolver uses it to decide how to split its progress range.
    /// </summary>
    internal bool PathsMaterialized => _paths is not null || ResidentTrace?.IsMaterialized == true;
    public double SpeedOfSoundUnits { get; }
    public double MetersPerUnit { get; }
    public double[] AirAttenuationPerUnit { get; }
    public int EscapedRays { get; }
    public int CappedRays { get; }
    public double MaxEndTime { get; }

    /// <summary>Minimum receiver radius.</summary>
    public double MinReceiverRadius { get; set; }

    /// <summary>Optional source directivity captured at trace time.</summary>
    public Orca.Core.Scenes.Directivity? SourceDirectivity { get; set; }

    /// <summary>Per-input element names for a multi-emitter trace.</summary>
    public string[]? ElementNames { get; set; }

    /// <summary>Element audience grouping (see <see cref="Orca.Core.Scenes.AudienceInfo"/>).</summary>
    public Orca.Core.Scenes.AudienceInfo[]? ElementAudience { get; set; }

    /// <summary>
    /// Optional per-element effective acoustic receiving area, in square meters. Indexed
    /// parallel to <see cref="Scene"/>'s materials (one slot per element).
    /// </summary>
    public double[]? EffectiveAreasM2 { get; set; }

    /// <summary>Per-band Sabine reverberation time.</summary>
    public double[]? SabineReverberationTime { get; set; }

    /// <summary>Per-band Eyring reverberation time.</summary>
    public double[]? EyringReverberationTime { get; set; }

    /// <summary>Effective room volume in cubic meters; NaN when unknown.</summary>
    public double EffectiveVolumeM3 { get; set; } = double.NaN;

    /// <summary>
    /// Path-array constructor: the statistics below come from one scan, escaped and capped are
    /// counted independently, and an empty array leaves MaxEndTime at 0.
    /// </summary>
    public TraceResult(SoundScene scene, Vec3 sourcePosition, RayPath[] paths, BandDefinition bands,
        double speedOfSoundUnits, double metersPerUnit, double[] airAttenuationPerUnit)
    {
        Scene = scene ?? throw new ArgumentNullException(nameof(scene));
        ContentRevision = Interlocked.Increment(ref _nextContentRevision);
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        Bands = bands ?? throw new ArgumentNullException(nameof(bands));
        SourcePosition = sourcePosition;
        SpeedOfSoundUnits = speedOfSoundUnits;
        MetersPerUnit = metersPerUnit;
        AirAttenuationPerUnit = airAttenuationPerUnit;

        int escaped = 0, capped = 0;
        long hits = 0;
        double maxEnd = 0.0;
        foreach (var p in paths)
        {
            hits += p.Hits.Count;
            if (p.Escaped) escaped++;
            if (p.Capped) capped++;
            if (p.EndTime > maxEnd) maxEnd = p.EndTime;
        }
        EscapedRays = escaped;
        CappedRays = capped;
        HitCount = hits;
        MaxEndTime = maxEnd;
    }

    /// <summary>
    /// Resident constructor: _paths stays null until MaterializePaths runs, and the counts come
    /// from the resident trace.
    /// </summary>
    internal TraceResult(SoundScene scene, Vec3 sourcePosition, IResidentTrace resident,
        BandDefinition bands, double speedOfSoundUnits, double metersPerUnit,
        double[] airAttenuationPerUnit)
    {
        Scene = scene ?? throw new ArgumentNullException(nameof(scene));
        ContentRevision = Interlocked.Increment(ref _nextContentRevision);
        ResidentTrace = resident ?? throw new ArgumentNullException(nameof(resident));
        Bands = bands ?? throw new ArgumentNullException(nameof(bands));
        SourcePosition = sourcePosition;
        SpeedOfSoundUnits = speedOfSoundUnits;
        MetersPerUnit = metersPerUnit;
        AirAttenuationPerUnit = airAttenuationPerUnit;
        HitCount = resident.HitCount;
        EscapedRays = resident.EscapedRays;
        CappedRays = resident.CappedRays;
        MaxEndTime = resident.MaxEndTime;
    }

    /// <summary>
    /// Returns a view of the same resident trace bound to another scene, without materializing paths.
    /// </summary>
    internal TraceResult ReboundToScene(SoundScene scene)
    {
        if (scene is null) throw new ArgumentNullException(nameof(scene));
        if (ResidentTrace is null)
            throw new InvalidOperationException("Only a resident trace can be rebound without materializing paths.");
        // The new view shares the resident trace but receives a fresh ContentRevision from its
        // constructor.
        return new TraceResult(scene, SourcePosition, ResidentTrace, Bands, SpeedOfSoundUnits,
            MetersPerUnit, AirAttenuationPerUnit);
    }

    /// <summary>
    /// In path-array mode _paths is never null, so the resident trace is consulted only in resident
    /// mode; progress is reported only by the call that actually materializes.
    /// </summary>
    internal RayPath[] MaterializePaths(Action<string, double>? progress = null)
        => _paths ?? (_paths = ResidentTrace!.Materialize(progress));

    /// <summary>
    /// Overwrites this instance's fresh revision with the previous result's value, so both report
    /// the same ContentRevision.
    /// </summary>
    internal void PreserveContentRevision(TraceResult previous)
    {
        if (previous is null) throw new ArgumentNullException(nameof(previous));
        ContentRevision = previous.ContentRevision;
    }

    public override string ToString() =>
        $"TraceResult ({RayCount} rays, {Bands.Count} bands, escaped {EscapedRays}, capped {CappedRays})";
}
