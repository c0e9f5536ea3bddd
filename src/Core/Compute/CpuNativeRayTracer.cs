/*
 * Packs a sound scene's ray directions, triangle normals and materials, and per-band absorption
 * into flat arrays, then hands them to the native CPU tracer. It returns a resident trace that
 * keeps the native hit buffers. CanTrace decides whether the native path is used, and TryTrace
 * flattens the inputs and calls the native routine. EstimateCapacity sizes the fixed per-ray hit
 * storage from the slowest average decay rate. A null result means no native trace was produced.
 */
using System;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Compute
{
    internal static class CpuNativeRayTracer
    {
        /// <summary>
        /// Fewest rays for which the native path is taken.
        /// </summary>
        internal const int MinimumRayCount = 1000;

        /// <summary>
        /// True only for a TriangleGrid accelerator with at least 100000 triangles, at least
        /// MinimumRayCount rays and a loaded native library, and only when the ORCA_CPU_NATIVE
        /// environment variable is not set to "0".
        /// </summary>
        internal static bool CanTrace(SoundScene scene, int rayCount)
        {
            return scene.Accel is TriangleGrid && scene.Triangles.Length >= 100000
                && rayCount >= MinimumRayCount && CudaFft.IsNativeLibraryLoaded
                && !string.Equals(Environment.GetEnvironmentVariable("ORCA_CPU_NATIVE"), "0", StringComparison.Ordinal);
        }

        internal static CpuResidentTrace TryTrace(RayTracer tracer, SoundScene scene, Vec3 source, Vec3[] directions)
        {
            if (!CanTrace(scene, directions.Length)) return null;
            var grid = (TriangleGrid)scene.Accel;
            int rayCount = directions.Length;
            // Directions are flattened as x, y, z triples, so ray i occupies indices 3i to 3i+2.
            var directionCoordinates = new double[rayCount * 3];
            for (int i = 0; i < rayCount; i++)
            {
                int o = i * 3;
                directionCoordinates[o] = directions[i].X;
                directionCoordinates[o + 1] = directions[i].Y;
                directionCoordinates[o + 2] = directions[i].Z;
            }
            int triangleCount = scene.Triangles.Length;
            var triangleMaterial = new int[triangleCount];
            var triangleNormals = new double[triangleCount * 3];
            for (int i = 0; i < triangleCount; i++)
            {
                Triangle triangle = scene.Triangles[i];
                triangleMaterial[i] = triangle.MaterialIndex;
                int o = i * 3;
                triangleNormals[o] = triangle.Normal.X;
                triangleNormals[o + 1] = triangle.Normal.Y;
                triangleNormals[o + 2] = triangle.Normal.Z;
            }

            int materialCount = scene.Materials.Length;
            var scattering = new double[materialCount];
            var transmission = new double[materialCount];
            var logs = new double[materialCount * scene.BandCount];
            for (int m = 0; m < materialCount; m++)
            {
                Material material = scene.Materials[m];
                // A non-negative ScatteringBand selects that band's scattering and transmission
                // for every material; otherwise the material averages are used.
                scattering[m] = tracer.ScatteringBand >= 0
                    ? material.Scattering[tracer.ScatteringBand]
                    : material.AverageScattering;
                transmission[m] = tracer.ScatteringBand >= 0
                    ? material.Transmission[tracer.ScatteringBand]
                    : material.AverageTransmission;
                for (int b = 0; b < scene.BandCount; b++)
                    logs[m * scene.BandCount + b] = Math.Log(Math.Max(0, 1.0 - material.Absorption[b]));
            }
            // Without air attenuation, a zero array of BandCount entries is passed.
            var air = tracer.AirAttenuation != null
                ? (double[])tracer.AirAttenuation.Clone()
                : new double[scene.BandCount];
            // Converts the decay limit in dB to a natural-log energy threshold, ignoring its sign;
            // for example, 60 dB gives -6 * ln 10, about -13.82.
            double decayLimit = -Math.Abs(tracer.DecayLimitDb) / 10.0 * Math.Log(10.0);
            int capacity = EstimateCapacity(scene, logs, tracer.DecayLimitDb);
            // The worker count is MaxDegreeOfParallelism clamped between 1 and the processor
            // count; a false return from the native call yields null.
            if (!CudaFft.TryCpuTrace(grid, directionCoordinates, triangleMaterial, triangleNormals,
                transmission, scattering, logs, air, scene.BandCount,
                source, tracer.SpeedOfSound, decayLimit, tracer.MinHitDistance,
                tracer.MaxReflections, tracer.Seed, capacity,
                Math.Min(Environment.ProcessorCount, Math.Max(1, tracer.MaxDegreeOfParallelism)),
                tracer.Progress, out NativeCpuTraceResult native, out double milliseconds))
                return null;
            // Stores the native elapsed milliseconds on the tracer.
            tracer.LastCpuNativeMilliseconds = milliseconds;
            // Hit coordinates come back relative to the grid origin, so the origin is kept to
            // convert them to scene space.
            return new CpuResidentTrace(native, source, directions, grid.Snapshot().Origin,
                tracer.SpeedOfSound, tracer.MaxDegreeOfParallelism);
        }

        /// <summary>
        /// Estimates how many reflections it takes to reach the decay limit. Per band, the material
        /// average of -log(1 - absorption) times (1 - transmission) is the energy decay per
        /// reflection, and the smallest positive rate sets the count. For example, absorption 0.1
        /// with no transmission gives 0.105 per reflection, so a 60 dB limit needs ceil(13.82 /
        /// 0.105) = 132, and ceil(132 * 1.15) + 8 = 160.
        /// </summary>
        private static int EstimateCapacity(SoundScene scene, double[] logs, double decayLimitDb)
        {
            double minRate = double.PositiveInfinity;
            for (int b = 0; b < scene.BandCount; b++)
            {
                double value = 0;
                for (int m = 0; m < scene.Materials.Length; m++)
                    value += -logs[m * scene.BandCount + b] * (1.0 - scene.Materials[m].Transmission[b]);
                value /= scene.Materials.Length;
                if (value > 1e-12 && value < minRate) minRate = value;
            }
            // If no band decays (every rate is at or below 1e-12), falls back to 64 hits per ray.
            if (double.IsInfinity(minRate)) return 64;
            int requested = (int)Math.Ceiling((Math.Abs(decayLimitDb) / 10.0 * Math.Log(10.0)) / minRate);
            // A 15% margin plus 8 is added, and the result is clamped to the range 16 through 512.
            return Math.Max(16, Math.Min(512, (int)Math.Ceiling(requested * 1.15) + 8));
        }
    }
}
