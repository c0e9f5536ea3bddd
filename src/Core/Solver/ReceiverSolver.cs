/*
 * Turns a trace's ray paths into timed, per-band arrivals at a spherical receiver. The public and
 * internal Detect entry points all lead to DetectCore, which normalizes directivities and then
 * tries a CUDA receiver, then a native resident CPU receiver, and finally a managed CPU path that
 * materializes the ray paths and tests every segment in parallel. Each arrival's energy is the
 * product of the energy left after wall absorption, the squared source pressure gain, an optional
 * per-band receiver weight and air attenuation. Whichever backend succeeds, BuildResponse wraps
 * its arrivals with the trace's bands, speed of sound and source data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Orca.Core.Geometry;
using Orca.Core.Scenes;

namespace Orca.Core.Solver;

/// <summary>
/// Receiver detection and arrival construction over a <see cref="TraceResult"/>.
/// Each cached ray contributes to a spherical cell once per path segment that crosses that cell.
/// </summary>
public static class ReceiverSolver
{
    /// <summary>
    /// Wraps a single receiver directivity into a one-element array, which
    /// NormalizeReceiverDirectivities later copies to every band; null means no receiver
    /// directivity.
    /// </summary>
    public static ReceiverResponse Detect(
        TraceResult trace,
        Vec3 center,
        double radius,
        Directivity? directivity = null,
        Directivity? sourceDirectivity = null,
        Action<double>? progress = null)
        => Detect(trace, center, radius, directivity is null ? null : new[] { directivity },
            sourceDirectivity, progress);

    /// <summary>
    /// Adapts a fraction-only progress callback by discarding the phase label that DetectCore
    /// reports.
    /// </summary>
    public static ReceiverResponse Detect(
        TraceResult trace,
        Vec3 center,
        double radius,
        Directivity?[]? receiverDirectivities,
        Directivity? sourceDirectivity = null,
        Action<double>? progress = null)
        => DetectCore(trace, center, radius, receiverDirectivities, sourceDirectivity,
            progress is null ? null : (_, fraction) => progress(fraction));

    /// <summary>
    /// Keeps DetectCore's phase labels, such as the GPU, resident CPU and fallback names, for
    /// callers that display them.
    /// </summary>
    internal static ReceiverResponse DetectWithProgress(
        TraceResult trace,
        Vec3 center,
        double radius,
        Directivity?[]? receiverDirectivities,
        Directivity? sourceDirectivity,
        Action<string, double>? progress)
        => DetectCore(trace, center, radius, receiverDirectivities, sourceDirectivity, progress);

    private static ReceiverResponse DetectCore(
        TraceResult trace,
        Vec3 center,
        double radius,
        Directivity?[]? receiverDirectivities,
        Directivity? sourceDirectivity,
        Action<string, double>? progress)
    {
        if (trace is null) throw new ArgumentNullException(nameof(trace));
        // The negated comparison rejects NaN as well as zero and negative radii.
        if (!(radius > 0.0)) throw new ArgumentOutOfRangeException(nameof(radius));
        if (sourceDirectivity is not null && sourceDirectivity.Pattern == DirectivityPattern.Monopole)
            sourceDirectivity = null; // identical pressure to no directivity — skip the per-ray cost

        int bandCount = trace.Bands.Count;
        // recDir is either null or has exactly bandCount entries, so the per-band indexing in
        // ArrivalEnergy stays in range.
        Directivity?[]? recDir = NormalizeReceiverDirectivities(receiverDirectivities, bandCount);
        // The response records only one receiver directivity; the first non-null band entry stands
        // in for all bands.
        var representativeReceiverDirectivity = recDir is null ? null : FirstNonNull(recDir);

        // Backends are tried in order and the first successful TryDetect returns; a failed CUDA
        // attempt reports a fallback label before the CPU paths run.
        bool gpuReceivable = Orca.Core.Compute.GpuReceiverSolver.CanReceive(trace);
        if (gpuReceivable)
        {
            progress?.Invoke("[GPU] CUDA ray receiving", 0.0);
            if (Orca.Core.Compute.GpuReceiverSolver.TryDetect(
                trace, center, radius, recDir, sourceDirectivity,
                progress is null ? null : fraction => progress("[GPU] CUDA ray receiving", fraction),
                out var gpuArrivals,
                out _))
                return BuildResponse(trace, center, radius, gpuArrivals,
                    representativeReceiverDirectivity, sourceDirectivity);
            progress?.Invoke("[CPU fallback] CUDA ray receiving unavailable", 0.0);
        }
        // If the resident CPU receiver declines or fails, control falls through to the managed
        // path with no extra progress message.
        if (Orca.Core.Compute.CpuResidentReceiverSolver.CanReceive(trace))
        {
            progress?.Invoke("[CPU] Native resident ray receiving", 0.0);
            if (Orca.Core.Compute.CpuResidentReceiverSolver.TryDetect(
                trace, center, radius, recDir, sourceDirectivity,
                progress is null ? null : fraction =>
                    progress("[CPU] Native resident ray receiving", fraction),
                out var cpuResidentArrivals))
                return BuildResponse(trace, center, radius, cpuResidentArrivals,
                    representativeReceiverDirectivity, sourceDirectivity);
        }

        bool materializing = !trace.PathsMaterialized;
        // Materialization progress fills the first part of the bar: phases with the GPU prefix map
        // to 0 to 0.05, all others to 0.05 to 0.30.
        RayPath[] paths = trace.MaterializePaths((phase, fraction) =>
        {
            if (progress is null) return;
            double scaled = phase.StartsWith("[GPU] ", StringComparison.Ordinal)
                ? 0.05 * fraction
                : 0.05 + 0.25 * fraction;
            progress(phase, scaled);
        });
        // Detection gets the rest of the bar; after materializing, a detection fraction of 0.5
        // reports 0.3 + 0.7 * 0.5 = 0.65, otherwise detection spans 0 to 1.
        double detectionStart = materializing ? 0.3 : 0.0;
        string cpuPhase = gpuReceivable
            ? "[CPU fallback] Detecting receiver arrivals"
            : "[CPU] Detecting receiver arrivals";
        progress?.Invoke(cpuPhase, detectionStart);
        var arrivals = DetectCpu(trace, paths, center, radius, recDir, sourceDirectivity,
            progress is null ? null : fraction =>
                progress(cpuPhase, detectionStart + (1.0 - detectionStart) * fraction));
        return BuildResponse(trace, center, radius, arrivals,
            representativeReceiverDirectivity, sourceDirectivity);
    }

    /// <summary>
    /// Runs one ray per Parallel.For iteration; each iteration writes only its own perRay slot, so
    /// the results need no locking, and the lists are joined in ray order afterwards.
    /// </summary>
    private static List<ReceiverArrival> DetectCpu(
        TraceResult trace, RayPath[] paths, Vec3 center, double radius,
        Directivity?[]? recDir, Directivity? sourceDirectivity, Action<double>? progress)
    {
        int bandCount = trace.Bands.Count;
        double c = trace.SpeedOfSoundUnits;
        double r2 = radius * radius;
        var air = trace.AirAttenuationPerUnit;
        var scene = trace.Scene;

        var perRay = new List<ReceiverArrival>[paths.Length];
        long completed = 0;
        // Aims for about 500 progress reports; with 1000 rays the stride is 2, and with fewer than
        // 500 rays every ray reports.
        int progressStride = Math.Max(1, paths.Length / 500);
        Parallel.For(0, paths.Length, rayIndex =>
        {
            var path = paths[rayIndex];
            // The six-band routine is an unrolled form of DetectRay that keeps energies in locals
            // instead of an array; both produce the same arrivals.
            perRay[rayIndex] = bandCount == 6
                ? DetectRaySixBands(path, rayIndex, center, r2, c, air, scene, recDir, sourceDirectivity)
                : DetectRay(path, rayIndex, center, r2, c, air, scene, recDir, sourceDirectivity,
                    bandCount);
            if (progress is not null)
            {
                // The shared counter is incremented atomically because iterations run
                // concurrently; the ray loop covers 0 to 0.92, leaving the tail for joining and
                // sorting.
                long processed = Interlocked.Increment(ref completed);
                if (processed % progressStride == 0 || processed == paths.Length)
                    progress(0.92 * processed / paths.Length);
            }
        });
        progress?.Invoke(0.94);

        var aggregate = new List<ReceiverArrival>();
        foreach (var list in perRay)
            if (list is not null) aggregate.AddRange(list);
        // The following sort uses List.Sort, which is not stable, so arrivals with equal times may
        // end up in any relative order.
        progress?.Invoke(0.97);

        // Time-ascending order.
        aggregate.Sort(static (a, b) => a.Time.CompareTo(b.Time));
        progress?.Invoke(1.0);
        return aggregate;
    }

    /// <summary>
    /// Walks the ray's hitCount + 1 straight segments (origin to first hit, hit to hit, last hit to
    /// end point), adding at most one arrival per segment that passes within the receiver radius;
    /// returns null when none does.
    /// </summary>
    private static List<ReceiverArrival> DetectRaySixBands(
        RayPath path, int rayIndex, Vec3 center, double radiusSquared, double c, double[] air,
        SoundScene scene, Directivity?[]? recDir, Directivity? sourceDirectivity)
    {
        List<ReceiverArrival>? hits = null;
        // Source gain depends only on the launch direction, so it is evaluated once per ray; e.g.
        // a gain of -0.5 gives sourceWeight 0.25 and sourceSign -1.
        double sourceGain = sourceDirectivity is null
            ? 1.0
            : sourceDirectivity.SignedPressureGain(Vec3.Dot(path.InitialDirection,
                sourceDirectivity.Axis));
        // Energy weight is squared pressure gain. The sign is carried separately in sourceSign,
        // so negative lobes keep their polarity.
        double sourceWeight = sourceGain * sourceGain;
        float sourceSign = sourceGain < 0.0 ? -1f : 1f;
        // Energy in each band starts at 1 and is reduced multiplicatively at each hit that is not
        // a transmission.
        double energy0 = 1.0, energy1 = 1.0, energy2 = 1.0, energy3 = 1.0, energy4 = 1.0, energy5 = 1.0;
        double traveled = 0.0;
        var segStart = path.Origin;
        double segStartTime = 0.0;
        int hitCount = path.Hits.Count;

        for (int seg = 0; seg <= hitCount; seg++)
        {
            Vec3 segEnd = seg < hitCount ? path.Hits[seg].Position : path.EndPoint;
            double segEndTime = seg < hitCount ? path.Hits[seg].Time : path.EndTime;
            var delta = segEnd - segStart;
            double length = delta.Length;

            if (length > 0.0)
            {
                var d = delta * (1.0 / length);           // unit direction along this segment
                // xSegment projects the centre onto the segment's line; clamping it to [0, length]
                // gives the closest point on the segment, and perpSquared is the squared distance
                // from the centre to that point.
                double xSegment = Vec3.Dot(center - segStart, d);
                double xOnSegment = xSegment < 0.0 ? 0.0 : (xSegment > length ? length : xSegment);
                double perpSquared = (center - (segStart + d * xOnSegment)).LengthSquared;

                if (perpSquared < radiusSquared)
                {
                    // Worked case: radius 1, length 10, xSegment 4 and perpSquared 0.36 give
                    // halfChord 0.8, entry 3.2 and interval 4.8 - 3.2 = 1.6, the length of the
                    // segment inside the sphere.
                    double halfChord = Math.Sqrt(radiusSquared - perpSquared);
                    double entry = Math.Max(0.0, xSegment - halfChord);
                    double interval = Math.Min(length, xSegment + halfChord) - entry;

                    if (interval > 0.0)
                    {
                        // Receiver directivity is evaluated for -d, pointing back along the
                        // segment toward where the sound comes from, while the arrival itself
                        // stores d.
                        var arrivalDirection = -d;
                        // Arrival time and air-attenuation distance are both taken at the closest
                        // point: distance travelled before this segment plus xOnSegment, and
                        // segment start time plus xOnSegment / c.
                        double distance = traveled + xOnSegment;
                        var e0 = ArrivalEnergy(energy0, air[0], distance, sourceWeight, recDir, 0, arrivalDirection);
                        var e1 = ArrivalEnergy(energy1, air[1], distance, sourceWeight, recDir, 1, arrivalDirection);
                        var e2 = ArrivalEnergy(energy2, air[2], distance, sourceWeight, recDir, 2, arrivalDirection);
                        var e3 = ArrivalEnergy(energy3, air[3], distance, sourceWeight, recDir, 3, arrivalDirection);
                        var e4 = ArrivalEnergy(energy4, air[4], distance, sourceWeight, recDir, 4, arrivalDirection);
                        var e5 = ArrivalEnergy(energy5, air[5], distance, sourceWeight, recDir, 5, arrivalDirection);
                        (hits ??= new List<ReceiverArrival>()).Add(
                            new ReceiverArrival(segStartTime + xOnSegment / c, d, seg, rayIndex,
                                interval, new[] { e0, e1, e2, e3, e4, e5 }, sourceSign));
                    }
                }

                // Absorption is applied only after this segment's arrival is recorded, so a
                // reflection weakens the segments that follow it, not the one ending at it.
                traveled += length;

                if (seg < hitCount)
                {
                    var hit = path.Hits[seg];
                    // Transmission hits pass through without reducing energy.
                    if (hit.Kind != ReflectionKind.Transmission)
                    {
                        // Absorption is read by band index, so each material's absorption array
                        // needs at least as many entries as there are bands.
                        var absorption = scene.MaterialOf(hit.TriangleIndex).Absorption;
                        energy0 *= 1.0 - absorption[0];
                        energy1 *= 1.0 - absorption[1];
                        energy2 *= 1.0 - absorption[2];
                        energy3 *= 1.0 - absorption[3];
                        energy4 *= 1.0 - absorption[4];
                        energy5 *= 1.0 - absorption[5];
                    }
                }
            }

            // A zero-length segment adds no arrival, but the next segment still starts from its
            // end point and time.
            segStart = segEnd;
            segStartTime = segEndTime;
        }

        return hits;
    }

    /// <summary>
    /// Band-count-general form of DetectRaySixBands, holding per-band energies in an array; used
    /// for every band count other than six.
    /// </summary>
    private static List<ReceiverArrival> DetectRay(
        RayPath path, int rayIndex, Vec3 center, double radiusSquared, double c, double[] air,
        SoundScene scene, Directivity?[]? recDir, Directivity? sourceDirectivity, int bandCount)
    {
        List<ReceiverArrival>? hits = null;
        double sourceGain = sourceDirectivity is null
            ? 1.0
            : sourceDirectivity.SignedPressureGain(Vec3.Dot(path.InitialDirection,
                sourceDirectivity.Axis));
        double sourceWeight = sourceGain * sourceGain;
        float sourceSign = sourceGain < 0.0 ? -1f : 1f;
        var energy = new double[bandCount];
        for (int b = 0; b < bandCount; b++) energy[b] = 1.0;
        double traveled = 0.0;
        var segStart = path.Origin;
        double segStartTime = 0.0;
        int hitCount = path.Hits.Count;

        for (int seg = 0; seg <= hitCount; seg++)
        {
            Vec3 segEnd = seg < hitCount ? path.Hits[seg].Position : path.EndPoint;
            double segEndTime = seg < hitCount ? path.Hits[seg].Time : path.EndTime;
            var delta = segEnd - segStart;
            double length = delta.Length;

            if (length > 0.0)
            {
                var d = delta * (1.0 / length);          // unit direction along this segment
                double xSegment = Vec3.Dot(center - segStart, d);
                double xOnSegment = xSegment < 0.0 ? 0.0 : (xSegment > length ? length : xSegment);
                double perpSquared = (center - (segStart + d * xOnSegment)).LengthSquared;

                if (perpSquared < radiusSquared)
                {
                    double halfChord = Math.Sqrt(radiusSquared - perpSquared);
                    double entry = Math.Max(0.0, xSegment - halfChord);
                    double interval = Math.Min(length, xSegment + halfChord) - entry;

                    if (interval > 0.0)
                    {
                        var arrivalDirection = -d;
                        double distance = traveled + xOnSegment;
                        var e = new float[bandCount];
                        for (int b = 0; b < bandCount; b++)
                            e[b] = ArrivalEnergy(energy[b], air[b], distance, sourceWeight,
                                recDir, b, arrivalDirection);
                        (hits ??= new List<ReceiverArrival>()).Add(
                            new ReceiverArrival(segStartTime + xOnSegment / c, d, seg, rayIndex,
                                interval, e, sourceSign));
                    }
                }

                traveled += length;

                if (seg < hitCount)
                {
                    var hit = path.Hits[seg];
                    if (hit.Kind != ReflectionKind.Transmission)
                    {
                        var absorption = scene.MaterialOf(hit.TriangleIndex).Absorption;
                        for (int b = 0; b < bandCount; b++)
                            energy[b] *= 1.0 - absorption[b];
                    }
                }
            }

            segStart = segEnd;
            segStartTime = segEndTime;
        }

        return hits;
    }

    /// <summary>
    /// Multiplies, for one band, the energy left after absorption, the squared source gain, the
    /// receiver's energy weight for the arrival direction if that band has one, and
    /// exp(-airAttenuation * distance); e.g. 0.8 * 0.25 with coefficient 0.01 over 50 units gives
    /// 0.2 * e^-0.5 ≈ 0.121.
    /// </summary>
    private static float ArrivalEnergy(
        double surfaceEnergy,
        double airAttenuation,
        double distance,
        double sourceWeight,
        Directivity?[]? recDir,
        int band,
        in Vec3 arrivalDirection)
    {
        double weight = sourceWeight;
        if (recDir is not null && recDir[band] is not null)
            weight *= recDir[band]!.EnergyWeight(arrivalDirection);
        double energy = surfaceEnergy * weight;

        // The directivity weight depends on the arrival direction, so it is applied per arrival.
        if (airAttenuation > 0.0)
            energy *= Math.Exp(-airAttenuation * distance);
        return (float)energy;
    }

    /// <summary>
    /// Packages the arrivals with the trace's bands, speed of sound, scale and ray count, plus the
    /// source position and the directivities actually used, which are null for monopoles.
    /// </summary>
    private static ReceiverResponse BuildResponse(TraceResult trace, Vec3 center, double radius,
        IReadOnlyList<ReceiverArrival> arrivals, Directivity? receiverDirectivity,
        Directivity? sourceDirectivity)
    {
        return new ReceiverResponse(center, radius, arrivals, trace.Bands,
            trace.SpeedOfSoundUnits, trace.MetersPerUnit, trace.RayCount)
        {
            SourcePosition = trace.SourcePosition,
            ReceiverDirectivity = receiverDirectivity,
            SourceDirectivity = sourceDirectivity
        };
    }

    /// <summary>
    /// Expands a receiver directivity list to exactly one slot per band: a single entry is copied
    /// to all bands, bandCount entries are used as given, and any other count throws. Monopoles
    /// become null, and if no slot stays non-null the result is null, so detection skips receiver
    /// weighting entirely.
    /// </summary>
    private static Directivity?[]? NormalizeReceiverDirectivities(Directivity?[]? input, int bandCount)
    {
        if (input is null || input.Length == 0) return null;
        if (input.Length != 1 && input.Length != bandCount)
            throw new ArgumentException(
                $"Receiver directivity count must be 1 or {bandCount} (the band count), not {input.Length}.",
                nameof(input));

        var normalized = new Directivity?[bandCount];
        bool any = false;
        for (int b = 0; b < bandCount; b++)
        {
            var value = input.Length == 1 ? input[0] : input[b];
            if (value is not null && value.Pattern == DirectivityPattern.Monopole)
                value = null;
            normalized[b] = value;
            any |= value is not null;
        }
        return any ? normalized : null;
    }

    private static Directivity? FirstNonNull(Directivity?[] directivities)
    {
        foreach (var d in directivities)
            if (d is not null) return d;
        return null;
    }
}
