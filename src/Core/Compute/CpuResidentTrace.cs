/*
 * Owns the buffers produced by the native CPU ray tracer and exposes them either raw, for readers
 * such as the receiver solver, or as managed RayPath objects. Summary counts are copied at
 * construction, so they stay readable after the native memory is gone. Materialize builds the
 * RayPath array once, caches it and releases the native buffers; after that, HasNative is false
 * and Native and BuildSegmentOffsets throw. Every access to the native data takes _syncRoot, which
 * outside readers also lock for as long as they use raw pointers.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Compute
{
    internal sealed class CpuResidentTrace : IResidentTrace
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Native buffers, released by Materialize or by the finalizer; Hits is zero once released.
        /// </summary>
        private NativeCpuTraceResult _native;
        /// <summary>
        /// Cached managed paths, non-null once materialized.
        /// </summary>
        private RayPath[] _paths;

        public int RayCount { get; }
        public int HitCount { get; }
        public int EscapedRays { get; }
        public int CappedRays { get; }
        public double MaxEndTime { get; }
        public Vec3 Source { get; }
        public Vec3[] Directions { get; }
        internal Vec3 GridOrigin { get; }
        internal double SpeedOfSound { get; }
        internal int MaxDegreeOfParallelism { get; }
        internal int FixedCapacity => _native.FixedCapacity;
        internal object SyncRoot => _syncRoot;
        public bool IsMaterialized { get { lock (_syncRoot) return _paths != null; } }
        internal bool HasNative { get { lock (_syncRoot) return _native.Hits != IntPtr.Zero; } }
        internal NativeCpuTraceResult Native
        {
            // Callers that read through the returned pointers must hold SyncRoot, since
            // Materialize can release the buffers.
            get { lock (_syncRoot) { if (_native.Hits == IntPtr.Zero) throw new InvalidOperationException("The native CPU trace has been materialized."); return _native; } }
        }
        /// <summary>
        /// Prefix sums of hitCount + 1 per ray, the number of segments each ray contributes, so ray
        /// i's segments occupy offsets[i] through offsets[i+1] - 1. For example, hit counts 2, 0, 3
        /// give 0, 3, 4, 8; checked arithmetic throws on int overflow.
        /// </summary>
        internal unsafe int[] BuildSegmentOffsets()
        {
            lock (_syncRoot)
            {
                if (_native.HitCounts == IntPtr.Zero) throw new InvalidOperationException("The native CPU trace has been materialized.");
                int* counts = (int*)_native.HitCounts.ToPointer();
                int[] offsets = new int[RayCount + 1];
                for (int i = 0; i < RayCount; i++)
                    offsets[i + 1] = checked(offsets[i] + *(counts + i) + 1);
                return offsets;
            }
        }

        internal CpuResidentTrace(NativeCpuTraceResult native, Vec3 source, Vec3[] directions,
            Vec3 gridOrigin, double speedOfSound, int maxDegreeOfParallelism)
        {
            _native = native;
            RayCount = native.RayCount;
            HitCount = native.HitCount;
            EscapedRays = native.EscapedRays;
            CappedRays = native.CappedRays;
            MaxEndTime = native.MaxEndTime;
            Source = source;
            Directions = directions;
            GridOrigin = gridOrigin;
            SpeedOfSound = speedOfSound;
            MaxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public unsafe RayPath[] Materialize(Action<string, double> progress = null)
        {
            lock (_syncRoot)
            {
                // Repeat calls return the cached array.
                if (_paths != null) return _paths;
                if (_native.Hits == IntPtr.Zero) throw new InvalidOperationException("The native CPU trace is unavailable.");

                var stopwatch = Stopwatch.StartNew();
                var result = new RayPath[RayCount];
                NativeCpuTraceResult native = _native;
                int* counts = (int*)native.HitCounts.ToPointer();
                PackedTraceHit* hits = (PackedTraceHit*)native.Hits.ToPointer();
                double* endPositions = (double*)native.EndPositions.ToPointer();
                double* endTimes = (double*)native.EndTimes.ToPointer();
                byte* statuses = (byte*)native.Statuses.ToPointer();
                // Hit times are distances divided by the speed of sound.
                double inverseSpeed = 1.0 / SpeedOfSound;
                long completed = 0;
                int progressStride = Math.Max(1, RayCount / 500);
                progress?.Invoke("[CPU] Building RayPath objects", 0);
                // Each ray writes only its own result slot, so the loop shares nothing but the
                // progress counter.
                Parallel.For(0, RayCount, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MaxDegreeOfParallelism) }, ray =>
                {
                    int hitCount = counts[ray];
                    int rayBase = ray * native.FixedCapacity;
                    var path = new RayPath(Source, Directions[ray], hitCount);
                    for (int hit = 0; hit < hitCount; hit++)
                    {
                        PackedTraceHit packed = hits[rayBase + hit];
                        double localDistance = packed.Distance;
                        // The upper bits of TriangleKind give the triangle index and the low two
                        // bits the reflection kind; positions are shifted from grid-relative to
                        // scene coordinates.
                        path.Hits.Add(new HitRecord(
                            new Vec3(GridOrigin.X + packed.X, GridOrigin.Y + packed.Y, GridOrigin.Z + packed.Z),
                            packed.TriangleKind >> 2,
                            localDistance,
                            localDistance * inverseSpeed,
                            (ReflectionKind)(packed.TriangleKind & 3)));
                    }
                    int endIndex = ray * 3;
                    path.EndPoint = new Vec3(endPositions[endIndex], endPositions[endIndex + 1], endPositions[endIndex + 2]);
                    path.EndTime = endTimes[ray];
                    // Status bit 0x01 sets Escaped and bit 0x02 sets Capped.
                    path.Escaped = (statuses[ray] & 0x01) != 0;
                    path.Capped = (statuses[ray] & 0x02) != 0;
                    result[ray] = path;
                    if (progress != null)
                    {
                        long finished = Interlocked.Increment(ref completed);
                        if (finished % progressStride == 0 || finished == RayCount)
                            progress("[CPU] Building RayPath objects", (double)finished / RayCount);
                    }
                });
                _paths = result;
                // The buffers are released only after the paths are stored, still inside the lock,
                // so readers that hold SyncRoot never use freed memory.
                CudaFft.ReleaseCpuTrace(ref _native);
                stopwatch.Stop();
                return result;
            }
        }
        ~CpuResidentTrace()
        {
            // Passes the native buffers to the release call when the object is collected, covering
            // traces that were never materialized.
            lock (_syncRoot) CudaFft.ReleaseCpuTrace(ref _native);
        }
    }
}
