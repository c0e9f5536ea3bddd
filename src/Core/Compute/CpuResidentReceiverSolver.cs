/*
 * Finds where traced rays pass through a spherical receiver, reading hit data straight from the
 * native buffers of a CpuResidentTrace. Each ray is walked as a chain of straight segments from
 * the source, through its hits, to its end point. Every segment that cuts the sphere yields an
 * arrival with a time, direction, chord length and per-band gains. Rays are processed in parallel
 * into per-ray lists, which are then concatenated and sorted by time. The trace's SyncRoot is held
 * throughout, so materialization cannot release the native buffers while they are read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Compute
{
    internal static class CpuResidentReceiverSolver
    {
        /// <summary>
        /// True only while the trace is a CpuResidentTrace whose native buffers have not yet been
        /// released.
        /// </summary>
        internal static bool CanReceive(TraceResult trace)
        {
            return trace.ResidentTrace is CpuResidentTrace resident && resident.HasNative;
        }

        internal static unsafe bool TryDetect(
            TraceResult trace, Vec3 center, double radius,
            Directivity[] receiverDirectivities, Directivity sourceDirectivity,
            Action<double> progress, out List<ReceiverArrival> arrivals)
        {
            // arrivals is always assigned, and stays empty when detection is not possible.
            arrivals = new List<ReceiverArrival>();
            if (!(trace.ResidentTrace is CpuResidentTrace resident) || !resident.HasNative) return false;
            lock (resident.SyncRoot)
            {
                // Checked again under the lock, because Materialize may have released the buffers
                // between the first check and acquiring the lock.
                if (!resident.HasNative) return false;
                NativeCpuTraceResult native = resident.Native;
                int rayCount = native.RayCount;
                // One slot per ray lets each parallel iteration write without sharing a list;
                // slots stay null for rays with no arrival.
                List<ReceiverArrival>[] perRay = new List<ReceiverArrival>[rayCount];
                var counts = (int*)native.HitCounts.ToPointer();
                var hits = (PackedTraceHit*)native.Hits.ToPointer();
                var endPositions = (double*)native.EndPositions.ToPointer();
                var endTimes = (double*)native.EndTimes.ToPointer();
                int bandCount = trace.Bands.Count;
                double[] air = trace.AirAttenuationPerUnit;
                SoundScene scene = trace.Scene;
                double c = trace.SpeedOfSoundUnits;
                double radiusSquared = radius * radius;
                long completed = 0;
                // Reports progress about every 0.2% of rays; detection uses 0 to 0.92 of the range
                // and the merge and sort use the rest.
                int progressStride = Math.Max(1, rayCount / 500);

                Parallel.For(0, rayCount, ray =>
                {
                    perRay[ray] = DetectRay(resident, native, counts, hits, endPositions, endTimes,
                        trace, scene, ray, center, radiusSquared, c, air, bandCount,
                        receiverDirectivities, sourceDirectivity);
                    if (progress != null)
                    {
                        long finished = Interlocked.Increment(ref completed);
                        if (finished % progressStride == 0 || finished == rayCount)
                            progress(0.92 * finished / rayCount);
                    }
                });

                progress?.Invoke(0.94);
                // Concatenating in ray order and then sorting by time gives the final arrival
                // list.
                foreach (List<ReceiverArrival> group in perRay)
                {
                    if (group != null) arrivals.AddRange(group);
                }
                progress?.Invoke(0.97);
                arrivals.Sort((a, b) => a.Time.CompareTo(b.Time));
                progress?.Invoke(1.0);
                return true;
            }
        }

        /// <summary>
        /// Returns this ray's arrivals, or null when there are none. Segment i runs from the
        /// previous point (the source for i = 0) to hit i, and an extra final segment runs to the
        /// ray's end position, so a ray with hitCount hits gives hitCount + 1 segments.
        /// </summary>
        private static unsafe List<ReceiverArrival> DetectRay(
            CpuResidentTrace resident, NativeCpuTraceResult native,
            int* counts, PackedTraceHit* hits, double* endPositions, double* endTimes,
            TraceResult trace, SoundScene scene,
            int ray, Vec3 center, double radiusSquared, double c, double[] air,
            int bandCount, Directivity[] receiverDirectivities, Directivity sourceDirectivity)
        {
            List<ReceiverArrival> local = null;
            Vec3 rayDirection = resident.Directions[ray];
            // Without a source directivity the gain is 1. Energy uses the squared gain, so the
            // sign is carried separately in sourceSign.
            double sourceGain = sourceDirectivity?.SignedPressureGain(Vec3.Dot(rayDirection, sourceDirectivity.Axis)) ?? 1.0;
            double sourceEnergy = sourceGain * sourceGain;
            float sourceSign = sourceGain < 0 ? -1f : 1f;
            // Per-band fraction of energy left after wall absorption, starting at 1; the stack
            // buffer is private to this call.
            double* survival = stackalloc double[bandCount];
            for (int b = 0; b < bandCount; b++) survival[b] = 1.0;

            Vec3 current = resident.Source;
            double previousTime = 0;
            double travelled = 0;
            int hitCount = counts[ray];
            // Hits are stored with a fixed stride of FixedCapacity slots per ray.
            int rayBase = ray * native.FixedCapacity;
            for (int hitIndex = 0; hitIndex <= hitCount; hitIndex++)
            {
                Vec3 next;
                int triangleKind = 0;
                double nextTime;
                if (hitIndex < hitCount)
                {
                    PackedTraceHit hit = hits[rayBase + hitIndex];
                    // Packed hit positions are relative to the grid origin.
                    next = new Vec3(
                        resident.GridOrigin.X + hit.X,
                        resident.GridOrigin.Y + hit.Y,
                        resident.GridOrigin.Z + hit.Z);
                    // The hit distance divided by the speed of sound gives the time at the hit.
                    nextTime = hit.Distance / c;
                    triangleKind = hit.TriangleKind;
                }
                else
                {
                    int endIndex = ray * 3;
                    next = new Vec3(endPositions[endIndex], endPositions[endIndex + 1], endPositions[endIndex + 2]);
                    nextTime = endTimes[ray];
                }

                var segment = next - current;
                double length = segment.Length;
                if (length > 0)
                {
                    var direction = segment * (1.0 / length);
                    var centerOffset = center - current;
                    // Finds the point on the segment closest to the receiver center; the
                    // projection is clamped to [0, length], so centers before the start or past
                    // the end snap to the segment's ends.
                    double projection = Vec3.Dot(centerOffset, direction);
                    double closeProjection = projection < 0 ? 0 : projection > length ? length : projection;
                    var toCenter = center - (current + direction * closeProjection);
                    double distanceSquared = toCenter.LengthSquared;
                    if (distanceSquared < radiusSquared)
                    {
                        // half is the half-chord of the sphere along the segment's line; r0 is the
                        // clipped entry offset and r1 the chord length inside both sphere and
                        // segment. For example, with radius 1, the center 0.6 from the line and
                        // projection 5 on a segment of length 10: half is 0.8, r0 is 4.2 and r1 is
                        // 1.6.
                        double half = Math.Sqrt(radiusSquared - distanceSquared);
                        double r0 = Math.Max(0, projection - half);
                        double r1 = Math.Min(length, projection + half) - r0;
                        if (r1 > 0)
                        {
                            // The arrival direction as seen from the receiver, used for its
                            // directivity weight.
                            Vec3 incoming = -direction;
                            // Path length from the source to the closest point, used for air
                            // attenuation.
                            double cumulativePath = travelled + closeProjection;
                            var gains = new float[bandCount];
                            for (int band = 0; band < bandCount; band++)
                            {
                                double energy = sourceEnergy;
                                if (receiverDirectivities != null && receiverDirectivities[band] != null)
                                    energy *= receiverDirectivities[band].EnergyWeight(incoming);
                                // The gain per band is the survival after absorption, times the
                                // source energy, times the receiver weight, times exp(-air * path)
                                // when that band has air attenuation.
                                double acousticSurvival = survival[band] * energy;
                                if (air[band] > 0) acousticSurvival *= Math.Exp(-air[band] * cumulativePath);
                                gains[band] = (float)acousticSurvival;
                            }
                            (local ?? (local = new List<ReceiverArrival>()))
                                .Add(new ReceiverArrival(previousTime + closeProjection / c, direction,
                                    hitIndex, ray, r1, gains, sourceSign));
                        }
                    }
                    // Absorption at the wall ending this segment is applied only after the segment
                    // is tested, so a sphere crossing before a hit keeps the energy it had on
                    // arrival.
                    travelled += length;
                    // The low two bits of TriangleKind hold the reflection kind and the higher
                    // bits the triangle index; transparent hits do not absorb.
                    if (hitIndex < hitCount && (triangleKind & 3) != (int)ReflectionKind.Transmission)
                    {
                        Material material = scene.MaterialOf(triangleKind >> 2);
                        for (int band = 0; band < bandCount; band++)
                            survival[band] *= (1.0 - material.Absorption[band]);
                    }
                }
                // A zero-length segment skips both the sphere test and absorption; the walk then
                // continues from the same point.
                current = next;
                previousTime = nextTime;
            }
            return local;
        }
    }
}
