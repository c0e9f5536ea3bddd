using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Orca.Core.Acoustics;
using Orca.Core.Compute;
using Orca.Core.Geometry;
using Orca.Core.Scenes;

namespace Orca.Core.Solver
{
    /// <summary>
    /// One hit along a ray.
    /// </summary>
    public readonly struct HitRecord
    {
        public readonly Vec3 Position;
        public readonly int TriangleIndex;
        /// <summary>model units from the origin to this hit, along the path</summary>
        public readonly double Distance;
        /// <summary>Travel time from emission to this hit, in seconds.</summary>
        public readonly double Time;
        public readonly ReflectionKind Kind;

        public HitRecord(Vec3 position, int triangleIndex, double distance, double time, ReflectionKind kind)
        {
            Position = position; TriangleIndex = triangleIndex; Distance = distance; Time = time; Kind = kind;
        }
    }

    /// <summary>
    /// One computed ray path: its origin, launch direction and the hits along the way.
    /// </summary>
    public sealed class RayPath
    {
        public Vec3 Origin { get; private set; }
        /// <summary>The propagation direction this ray was launched with.</summary>
        public Vec3 InitialDirection { get; private set; }
        public List<HitRecord> Hits { get; private set; }

        /// <summary>Where the ray was when the trace ended</summary>
        public Vec3 EndPoint { get; internal set; }
        /// <summary>Travel time at the end, seconds</summary>
        public double EndTime { get; internal set; }
        /// <summary>True when the path left the scene without hitting anything further</summary>
        public bool Escaped { get; internal set; }
        /// <summary>true when <see cref="RayTracer.MaxReflections"/> ended the path, not the energy cap</summary>
        public bool Capped { get; internal set; }

        public RayPath(Vec3 origin, Vec3 initialDirection)
            : this(origin, initialDirection, 0)
        {
        }

        internal RayPath(Vec3 origin, Vec3 initialDirection, int expectedHitCount)
        {
            Origin = origin; InitialDirection = initialDirection; EndPoint = origin;
            Hits = expectedHitCount > 0 ? new List<HitRecord>(expectedHitCount) : new List<HitRecord>();
        }
    }

    /// <summary>
    /// Ray budgets that reach a target density.
    /// </summary>
    public static class RayStatistics
    {
        /// <summary>
        /// Rays launched from a point source: N = 6 V / (d^2 * c * dt), with d derived from the
        /// cell size. The result is at least 1000.
        /// </summary>
        public static int RecommendedRayCount(double volumeM3, double cellSizeM, double speedOfSound = AcousticConstants.SpeedOfSound, double timeStep = AcousticConstants.DefaultTimeStep)
        {
            if (!(volumeM3 > 0.0) || !(cellSizeM > 0.0)) throw new ArgumentOutOfRangeException();
            if (!(speedOfSound > 0.0) || !(timeStep > 0.0)) throw new ArgumentOutOfRangeException();
            // d is half the cell's space diagonal, i.e. the radius of the sphere enclosing a cube
            // cell; for a 1 m cell d is about 0.866 m.
            double cellDiagonal = 0.5 * Math.Sqrt(3.0) * cellSizeM;
            // Example: V = 1000, cell 1 m, c = 343, dt = 0.001 gives 6000 / (0.75 * 0.343), about
            // 23324 rays.
            return ClampToInt(6.0 * volumeM3 / (cellDiagonal * cellDiagonal * speedOfSound * timeStep));
        }

        public static int RecommendedRayCountForRadius(double volumeM3, double radiusM, double speedOfSound = AcousticConstants.SpeedOfSound, double timeStep = AcousticConstants.DefaultTimeStep)
        {
            if (!(volumeM3 > 0.0) || !(radiusM > 0.0)) throw new ArgumentOutOfRangeException();
            if (!(speedOfSound > 0.0) || !(timeStep > 0.0)) throw new ArgumentOutOfRangeException();
            return ClampToInt(6.0 * volumeM3 / (radiusM * radiusM * speedOfSound * timeStep));
        }

        private static int ClampToInt(double n)
        {
            // Ceiling rounds any fractional budget up, and the floor of 1000 applies even to tiny
            // rooms; the comparison saturates before the cast so a huge estimate cannot overflow
            // int.
            double clamped = Math.Max(1000.0, Math.Ceiling(n));
            return clamped >= int.MaxValue ? int.MaxValue : (int)clamped;
        }

        /// <summary>
        /// The smallest receiver radius that a ray count still resolves, from the same criterion
        /// inverted: r = sqrt(6 V / (N c dt)).
        /// </summary>
        public static double MinReceiverRadius(double volumeM3, int rayCount, double speedOfSound = AcousticConstants.SpeedOfSound, double timeStep = AcousticConstants.DefaultTimeStep)
        {
            if (!(volumeM3 > 0.0) || rayCount < 1) throw new ArgumentOutOfRangeException();
            if (!(speedOfSound > 0.0) || !(timeStep > 0.0)) throw new ArgumentOutOfRangeException();
            // With V = 1000, N = 23324, c = 343, dt = 0.001 this gives about 0.866 m, the d that
            // RecommendedRayCount used.
            return Math.Sqrt(6.0 * volumeM3 / (rayCount * speedOfSound * timeStep));
        }
    }

    /// <summary>
    /// Traces pressure-ray paths through a <see cref="SoundScene"/>.
    /// </summary>
    public sealed class RayTracer
    {
        /// <summary>Speed of sound in model units per second (343 m/s in a metres model).</summary>
        public double SpeedOfSound { get; set; } = AcousticConstants.SpeedOfSound;

        /// <summary>Seed for the diffuse/transmission draws.</summary>
        public int Seed { get; set; }

        /// <summary>
        /// Per-band air attenuation per model unit, applied in proportion to the travelled distance.
        /// Null disables air attenuation.
        /// </summary>
        public double[] AirAttenuation { get; set; }

        /// <summary>
        /// Decibel drop at which a ray stops; only its magnitude is used, so 60 and -60 behave the
        /// same.
        /// </summary>
        public double DecayLimitDb { get; set; } = 60.0;

        /// <summary>Hard stop so a perfectly reflecting scene cannot loop.</summary>
        public int MaxReflections { get; set; } = 100000;

        /// <summary>
        /// -1 uses the materials' averaged transmission and scattering probabilities. Zero and above
        /// uses the probabilities of that band.
        /// </summary>
        public int ScatteringBand { get; set; } = -1;

        /// <summary>
        /// Hits closer than this to the current position are skipped so a ray does not re-hit its own
        /// face. In model units.
        /// </summary>
        public double MinHitDistance { get; set; } = 1e-7;

        /// <summary>
        /// Upper bound on the number of parallel workers; values below one are treated as one.
        /// </summary>
        public int MaxDegreeOfParallelism { get; set; } = int.MaxValue;

        /// <summary>Reporting callback, 0..1</summary>
        public Action<double> Progress { get; set; }

        internal Action GpuFallback { get; set; }
        internal bool SuppressGpuTrace { get; set; }

        public bool LastTraceUsedGpu { get; internal set; }
        public double LastCpuNativeMilliseconds { get; internal set; }
        public double LastGpuUploadMilliseconds { get; internal set; }
        public double LastGpuComputeMilliseconds { get; internal set; }
        public double LastGpuDownloadMilliseconds { get; internal set; }
        public double LastGpuNativeMilliseconds { get; internal set; }
        public double LastGpuMaterializeMilliseconds { get; internal set; }
        public double LastGpuFirstPassMilliseconds { get; internal set; }
        public double LastGpuPrepareMilliseconds { get; internal set; }
        public double LastGpuCompactMilliseconds { get; internal set; }
        public double LastGpuOverflowMilliseconds { get; internal set; }
        public double LastGpuVisitedCells { get; internal set; }
        public double LastGpuEmptyJumps { get; internal set; }
        public double LastGpuTriangleTests { get; internal set; }
        public int LastGpuFixedCapacity { get; internal set; }
        public int LastGpuOverflowRays { get; internal set; }
        public int LastGpuMaxHitCount { get; internal set; }
        public bool LastGpuUsedFullSecondPass { get; internal set; }

        /// <summary>
        /// Launch one ray per direction from <paramref name="sourcePosition"/>.
        /// </summary>
        /// <param name="directions">Unit vectors.</param>
        /// <returns>One path per direction, in the same order.</returns>
        public RayPath[] Trace(SoundScene scene, Vec3 sourcePosition, Vec3[] directions)
        {
            if (scene == null) throw new ArgumentNullException("scene");
            if (directions == null || directions.Length == 0) throw new ArgumentException("No directions at all.", "directions");
            // Each band reads its own air attenuation entry, so a shorter array would index out of
            // range during the trace.
            if (AirAttenuation != null && AirAttenuation.Length < scene.BandCount)
                throw new ArgumentException("AirAttenuation length is less than the scene's band count.");

            // All diagnostics are reset first so a CPU trace never reports numbers left over from
            // an earlier GPU run.
            LastTraceUsedGpu = false;
            LastCpuNativeMilliseconds = 0.0;
            LastGpuUploadMilliseconds = 0.0;
            LastGpuComputeMilliseconds = 0.0;
            LastGpuDownloadMilliseconds = 0.0;
            LastGpuNativeMilliseconds = 0.0;
            LastGpuMaterializeMilliseconds = 0.0;
            LastGpuFirstPassMilliseconds = 0.0;
            LastGpuPrepareMilliseconds = 0.0;
            LastGpuCompactMilliseconds = 0.0;
            LastGpuOverflowMilliseconds = 0.0;
            LastGpuVisitedCells = 0.0;
            LastGpuEmptyJumps = 0.0;
            LastGpuTriangleTests = 0.0;
            LastGpuFixedCapacity = 0;
            LastGpuOverflowRays = 0;
            LastGpuMaxHitCount = 0;
            LastGpuUsedFullSecondPass = false;

            var paths = new RayPath[directions.Length];
            int seed = Seed;
            var progress = Progress;
            long done = 0;
            // Progress fires roughly 500 times in total, and at least every ray when there are
            // fewer than 500.
            int progressStride = Math.Max(1, directions.Length / 500);

            // Stores ln(1 - absorption) per material and band, so energy accumulates as a sum of
            // logs rather than a product; absorption above one is clamped to ln(0) = negative
            // infinity, which stops the ray on its first absorbing hit.
            var logAbsorption = new double[scene.Materials.Length][];
            for (int m = 0; m < scene.Materials.Length; m++)
            {
                double[] absorption = scene.Materials[m].Absorption;
                var log = new double[scene.BandCount];
                for (int band = 0; band < scene.BandCount; band++)
                    log[band] = Math.Log(Math.Max(0.0, 1.0 - absorption[band]));
                logAbsorption[m] = log;
            }
            int expectedHitCount = EstimateHitCount(scene, logAbsorption);
            // Support is checked before the attempt so the fallback callback fires only when the
            // GPU path was eligible yet returned null.
            bool gpuSupported = !SuppressGpuTrace
                && GpuRayTracer.CanTrace(scene, directions.Length);
            var gpuPaths = SuppressGpuTrace ? null : GpuRayTracer.TryTrace(this, scene, sourcePosition, directions, logAbsorption);
            if (gpuPaths != null) return gpuPaths;
            if (gpuSupported) GpuFallback?.Invoke();

            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MaxDegreeOfParallelism) };
            if (progress == null)
            {
                Parallel.For(0, directions.Length, options, i =>
                {
                    // Each ray gets its own generator seeded from the ray index, so the result
                    // depends on neither worker scheduling nor the degree of parallelism.
                    var rng = new TraceRandom(seed, i);
                    paths[i] = TraceOne(scene, sourcePosition, directions[i], ref rng, logAbsorption, expectedHitCount);
                });
            }
            else
            {
                Parallel.For(0, directions.Length, options, i =>
                {
                    var rng = new TraceRandom(seed, i);
                    paths[i] = TraceOne(scene, sourcePosition, directions[i], ref rng, logAbsorption, expectedHitCount);
                    long completed = Interlocked.Increment(ref done);
                    // The final completion is always reported so the callback reaches exactly 1.0.
                    if (completed % progressStride == 0 || completed == directions.Length)
                        progress((double)completed / directions.Length);
                });
            }

            return paths;
        }

        /// <summary>
        /// Walk one ray.
        /// </summary>
        private RayPath TraceOne(SoundScene scene, Vec3 origin, Vec3 direction, ref TraceRandom rng, double[][] logAbsorption, int expectedHitCount)
        {
            var path = new RayPath(origin, direction, expectedHitCount);
            Vec3 position = origin;
            Vec3 dir = direction;
            double c = SpeedOfSound;
            double invC = 1.0 / c;
            double t = 0.0;          // travelled distance in model units
            // Converts the dB limit to natural-log energy: 60 dB becomes -6 * ln 10, about -13.8,
            // the value each band's log energy is compared against.
            double limit = -Math.Abs(DecayLimitDb) / 10.0 * Math.Log(10.0);
            double[] airAttenuation = AirAttenuation;
            int lastTriangle = -1;
            int bands = scene.BandCount;
            // Six bands take an unrolled path using scalar accumulators and no per-ray array;
            // other band counts use the loop further down.
            bool sixBand = bands == 6;
            var logE = sixBand ? null : new double[bands];
            double rawE0 = 0.0;
            double rawE1 = 0.0;
            double rawE2 = 0.0;
            double rawE3 = 0.0;
            double rawE4 = 0.0;
            double rawE5 = 0.0;
            int scatteringBand = ScatteringBand;
            int maxRefl = MaxReflections;

            int reflections = 0;
            do
            {
                int triangle;
                double dist;
                // Passing the last triangle and a minimum distance keeps the ray from re-hitting
                // the face it just left.
                if (!scene.Accel.NearestHit(in position, in dir, lastTriangle, MinHitDistance, out triangle, out dist))
                {
                    path.EndPoint = position;
                    path.EndTime = t * invC;
                    path.Escaped = true;
                    return path;
                }

                position = position + dir * dist;
                t += dist;

                var tri = scene.Triangles[triangle];
                var material = scene.Materials[tri.MaterialIndex];
                double transmitProb = scatteringBand >= 0 ? material.Transmission[scatteringBand] : material.AverageTransmission;
                double scatterProb = scatteringBand >= 0 ? material.Scattering[scatteringBand] : material.AverageScattering;

                ReflectionKind kind;
                if (transmitProb > 0.0 && rng.NextDouble() < transmitProb)
                {
                    kind = ReflectionKind.Transmission;
                }
                else
                {
                    // flip the normal so it faces the ray
                    Vec3 normal = tri.Normal;
                    double cos = Vec3.Dot(in normal, in dir);
                    // Normals may face either way; after flipping, cos is never positive, which
                    // the reflection formula below relies on.
                    if (cos > 0.0) { normal = -normal; cos = -cos; }

                    if (scatterProb > 0.0 && rng.NextDouble() < scatterProb)
                    {
                        kind = ReflectionKind.Diffuse;
                        dir = SampleCosineHemisphere(in normal, ref rng);
                    }
                    else
                    {
                        kind = ReflectionKind.Specular;
                        // Mirror reflection d - 2(d·n)n; since cos <= 0 this turns the ray back to
                        // the normal's side.
                        dir = dir - normal * (2.0 * cos);
                    }
                }

                path.Hits.Add(new HitRecord(position, triangle, t, t * invC, kind));
                lastTriangle = triangle;

                // Energy left in each band after this hit; transmission does not absorb.
                double[] logAbs = kind != ReflectionKind.Transmission ? logAbsorption[tri.MaterialIndex] : null;
                bool aboveLimit;
                if (sixBand)
                {
                    if (logAbs != null)
                    {
                        rawE0 += logAbs[0];
                        rawE1 += logAbs[1];
                        rawE2 += logAbs[2];
                        rawE3 += logAbs[3];
                        rawE4 += logAbs[4];
                        rawE5 += logAbs[5];
                    }

                    if (airAttenuation == null)
                    {
                        // The ray continues while any single band is still above the limit, so the
                        // least absorbed band decides when it stops.
                        aboveLimit = rawE0 >= limit
                            || rawE1 >= limit
                            || rawE2 >= limit
                            || rawE3 >= limit
                            || rawE4 >= limit
                            || rawE5 >= limit;
                    }
                    else
                    {
                        // Air loss is recomputed from the total distance each hop rather than
                        // accumulated, since it is linear in t.
                        aboveLimit = rawE0 - airAttenuation[0] * t >= limit
                            || rawE1 - airAttenuation[1] * t >= limit
                            || rawE2 - airAttenuation[2] * t >= limit
                            || rawE3 - airAttenuation[3] * t >= limit
                            || rawE4 - airAttenuation[4] * t >= limit
                            || rawE5 - airAttenuation[5] * t >= limit;
                    }
                }
                else
                {
                    // On this path a band with zero or negative air attenuation is left without
                    // air loss.
                    aboveLimit = false;
                    for (int band = 0; band < bands; band++)
                    {
                        if (logAbs != null) logE[band] += logAbs[band];
                        double energy = logE[band];
                        if (airAttenuation != null && airAttenuation[band] > 0.0)
                            energy -= airAttenuation[band] * t;
                        if (energy >= limit) aboveLimit = true;
                    }
                }
                if (!aboveLimit)
                {
                    path.EndPoint = position;
                    path.EndTime = t * invC;
                    return path;
                }

                // The count includes transmissions, so MaxReflections bounds all surface
                // interactions.
                reflections++;
            } while (reflections < maxRefl);

            path.EndPoint = position;
            path.EndTime = t * invC;
            path.Capped = true;
            return path;
        }

        /// <summary>
        /// Estimate of the hit count implied by the configured decay limit, used as the initial
        /// capacity of each path's hit list. Clamped to 8..256; 32 when nothing absorbs.
        /// </summary>
        private int EstimateHitCount(SoundScene scene, double[][] logAbsorption)
        {
            // The smallest nonzero average log loss per hop across bands, weighted by the chance of
            // not transmitting.
            double minPerHop = double.PositiveInfinity;
            for (int band = 0; band < scene.BandCount; band++)
            {
                double perHop = 0.0;
                for (int material = 0; material < scene.Materials.Length; material++)
                {
                    double reflection = 1.0 - scene.Materials[material].Transmission[band];
                    perHop += -logAbsorption[material][band] * reflection;
                }

                double averageAbsorption = perHop / scene.Materials.Length;
                if (averageAbsorption > 0.000000000001 && averageAbsorption < minPerHop)
                    minPerHop = averageAbsorption;
            }

            if (double.IsInfinity(minPerHop)) return 32;
            double limit = Math.Abs(DecayLimitDb) / 10.0 * Math.Log(10.0);
            // Hops needed for the slowest-decaying band to reach the limit: a loss of 0.2 per hop
            // with a 60 dB limit gives ceil(13.8 / 0.2) = 70.
            return Math.Max(8, Math.Min(256, (int)Math.Ceiling(limit / minPerHop)));
        }

        /// <summary>
        /// Cosine-weighted direction about <paramref name="normal"/>.
        /// </summary>
        private static Vec3 SampleCosineHemisphere(in Vec3 normal, ref TraceRandom rng)
        {
            double a, b, sumSquares;
            // Rejection sampling picks a uniform point in the unit disc; lifting it onto the
            // hemisphere gives a cosine-weighted direction.
            do
            {
                a = 2.0 * rng.NextDouble() - 1.0;
                b = 2.0 * rng.NextDouble() - 1.0;
                sumSquares = a * a + b * b;
            } while (sumSquares >= 1.0);

            Vec3 u, v;
            // The basis formula divides by 1 + Z, so a normal pointing almost straight down uses a
            // fixed basis instead.
            if (normal.Z < -0.999999999)
            {
                u = new Vec3(0.0, -1.0, 0.0);
                v = new Vec3(-1.0, 0.0, 0.0);
            }
            else
            {
                double inv = 1.0 / (1.0 + normal.Z);
                double uv = -normal.X * normal.Y * inv;
                u = new Vec3(1.0 - normal.X * normal.X * inv, uv, -normal.X);
                v = new Vec3(uv, 1.0 - normal.Y * normal.Y * inv, -normal.Y);
            }

            return u * a + v * b + normal * Math.Sqrt(1.0 - sumSquares);
        }

        /// <summary>
        /// Per-ray random source. <see cref="Random"/> is not thread safe and sharing one behind a lock
        /// would serialise the whole trace. The ray index is mixed with the seed so neighbouring rays
        /// get unrelated streams.
        /// </summary>
        private struct TraceRandom
        {
            private ulong _state;

            public TraceRandom(int seed, int rayIndex)
            {
                _state = ((uint)seed * 0x9E3779B97F4A7C15UL)
                    ^ (((uint)rayIndex + 1UL) * 13787848793156543929UL)
                    ^ 0x94D049BB133111EBUL;
                // xorshift never leaves the all-zero state, so a zero seed mix is replaced with a
                // nonzero constant.
                if (_state == 0UL) _state = 2685821657736338717UL;
            }

            /// <summary>xorshift64*, in [0, 1)</summary>
            public double NextDouble()
            {
                ulong x = _state;
                x ^= x >> 12;
                x ^= x << 25;
                x ^= x >> 27;
                _state = x;
                // The top 53 bits of the multiplied state fill a double's mantissa, so the result
                // is uniform in [0, 1) and never reaches 1.
                return ((x * 2685821657736338717UL) >> 11) * (1.0 / (1UL << 53));
            }
        }
    }
}
