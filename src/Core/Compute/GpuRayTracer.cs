/*
 * Runs ray tracing on CUDA when the scene uses a triangle grid, CUDA is usable and enough rays are
 * cast. TryTrace first asks the native side for a complete trace and turns its packed output into
 * RayPath objects; if that fails it falls back to a loop that sends every still-active ray to a
 * native nearest-hit query once per bounce and applies reflection, scattering, transmission and
 * energy decay on the CPU. TryTraceResident instead leaves the trace on the device and wraps it in
 * a GpuResidentTrace. Every path writes GPU timing and statistics back onto the supplied RayTracer
 * and returns null on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Compute
{
  /// <summary>CUDA ray-tracing paths: complete native trace, with a per-bounce nearest-hit fallback.</summary>
  internal static class GpuRayTracer
  {
    /// <summary>
    /// Smallest ray count for which CanTrace allows the GPU.
    /// </summary>
    internal const int MinimumGpuRayCount = 50000;

    /// <summary>
    /// All four checks must hold: a TriangleGrid accelerator, the global Enabled flag, a CUDA
    /// device, and at least MinimumGpuRayCount rays.
    /// </summary>
    internal static bool CanTrace(SoundScene scene, int rayCount)
    {
      return scene.Accel is TriangleGrid
        && GpuAcceleration.Enabled && GpuAcceleration.IsCudaAvailable
        && rayCount >= MinimumGpuRayCount;
    }

    /// <summary>
    /// Returns null when CanTrace rejects the request or when the per-bounce query fails at any
    /// bounce, so partial GPU results are never returned.
    /// </summary>
    internal static RayPath[] TryTrace(RayTracer tracer, SoundScene scene, Vec3 source,
      Vec3[] directions, double[][] logAbsorption)
    {
      if (!CanTrace(scene, directions.Length)) return null;

      TriangleGrid grid = (TriangleGrid)scene.Accel;
      // The complete native trace is preferred; the per-bounce loop below runs only when it
      // returns null.
      RayPath[] complete = TryCompleteTrace(
        tracer, scene, grid, source, directions, logAbsorption);
      if (complete != null) return complete;

      // Per-ray state arrays are indexed by ray number, while batch arrays below are indexed by
      // position in the active list.
      int rayCount = directions.Length;
      RayPath[] paths = new RayPath[rayCount];
      Vec3[] positions = new Vec3[rayCount];
      Vec3[] movingDirections = new Vec3[rayCount];
      double[] travelledDistance = new double[rayCount];
      int[] previousTriangle = new int[rayCount];
      int[] reflectionCounts = new int[rayCount];
      double[][] energy = new double[rayCount][];
      Random[] scatteringRandom = new Random[rayCount];
      List<int> active = new List<int>(rayCount);

      for (int ray = 0; ray < rayCount; ray++)
      {
        paths[ray] = new RayPath(source, directions[ray]);
        positions[ray] = source;
        movingDirections[ray] = directions[ray];
        // -1 means the ray has not hit any triangle yet.
        previousTriangle[ray] = -1;
        // Energy is kept per band as a natural logarithm, so zero means full initial energy.
        energy[ray] = new double[scene.BandCount];
        // Each ray has its own generator seeded from Seed and its index, so its scattering draws
        // do not depend on which other rays are still active.
        scatteringRandom[ray] = new Random(tracer.Seed * 1000003 + ray);
        active.Add(ray);
      }

      // Converts the decay limit from decibels to natural-log energy; DecayLimitDb 60 gives -6 ×
      // ln 10 ≈ -13.82.
      double decayLimit = -Math.Abs(tracer.DecayLimitDb) / 10.0 * Math.Log(10.0);
      double speedOfSound = tracer.SpeedOfSound;
      double[] airAttenuation = tracer.AirAttenuation;
      GpuTransferTiming total = new GpuTransferTiming();

      // One pass of this loop advances every active ray by exactly one bounce.
      while (active.Count > 0)
      {
        // Origins and directions are flattened as x, y, z triples, item i occupying indices 3i to
        // 3i+2.
        double[] batchOrigins = new double[active.Count * 3];
        double[] batchDirections = new double[active.Count * 3];
        int[] batchPrevious = new int[active.Count];

        for (int item = 0; item < active.Count; item++)
        {
          int ray = active[item];
          int offset = item * 3;
          batchOrigins[offset] = positions[ray].X;
          batchOrigins[offset + 1] = positions[ray].Y;
          batchOrigins[offset + 2] = positions[ray].Z;
          batchDirections[offset] = movingDirections[ray].X;
          batchDirections[offset + 1] = movingDirections[ray].Y;
          batchDirections[offset + 2] = movingDirections[ray].Z;
          batchPrevious[item] = previousTriangle[ray];
        }

        int[] hits;
        double[] distances;
        GpuTransferTiming timing;
        // Any failed bounce abandons the whole trace, discarding the paths built so far.
        if (!CudaFft.TryGridNearest(grid, batchOrigins, batchDirections, batchPrevious,
          tracer.MinHitDistance, out hits, out distances, out timing))
        {
          return null;
        }

        // Timings from every bounce are summed into the totals reported on the tracer.
        total.UploadMilliseconds += timing.UploadMilliseconds;
        total.ComputeMilliseconds += timing.ComputeMilliseconds;
        total.DownloadMilliseconds += timing.DownloadMilliseconds;
        List<int> next = new List<int>(active.Count);

        for (int item = 0; item < active.Count; item++)
        {
          int ray = active[item];
          int triangleIndex = hits[item];
          // A negative hit index means the ray left the scene; it ends at its current position and
          // is dropped from the next batch.
          if (triangleIndex < 0)
          {
            paths[ray].EndPoint = positions[ray];
            paths[ray].EndTime = travelledDistance[ray] / speedOfSound;
            paths[ray].Escaped = true;
            continue;
          }

          // The returned distance is measured along the current direction, so position and
          // travelled distance advance together.
          double advance = distances[item];
          positions[ray] = positions[ray] + movingDirections[ray] * advance;
          travelledDistance[ray] += advance;
          Triangle triangle = scene.Triangles[triangleIndex];
          Material material = scene.Materials[triangle.MaterialIndex];

          // A non-negative ScatteringBand selects that band's coefficient; otherwise the
          // material's averages are used.
          double transmission = tracer.ScatteringBand >= 0
            ? material.Transmission[tracer.ScatteringBand]
            : material.AverageTransmission;
          double scattering = tracer.ScatteringBand >= 0
            ? material.Scattering[tracer.ScatteringBand]
            : material.AverageScattering;
          ReflectionKind kind;

          // Transmission is drawn first and leaves the direction unchanged; only when it is not
          // chosen is a second draw made for diffuse versus specular.
          if (transmission > 0.0
            && scatteringRandom[ray].NextDouble() < transmission)
          {
            kind = ReflectionKind.Transmission;
          }
          else
          {
            Vec3 normal = triangle.Normal;
            double projection = Vec3.Dot(normal, movingDirections[ray]);
            // The normal is flipped to face against the incoming direction, so the reflection and
            // the hemisphere sample stay on the side the ray came from.
            if (projection > 0.0)
            {
              normal = -normal;
              projection = -projection;
            }

            if (scattering > 0.0
              && scatteringRandom[ray].NextDouble() < scattering)
            {
              kind = ReflectionKind.Diffuse;
              movingDirections[ray] = SampleCosineHemisphere(normal, scatteringRandom[ray]);
            }
            else
            {
              kind = ReflectionKind.Specular;
              // Mirror reflection d − 2(n·d)n; with n·d negative this removes the normal component
              // twice.
              movingDirections[ray] = movingDirections[ray] - normal * (2.0 * projection);
            }
          }

          paths[ray].Hits.Add(new HitRecord(positions[ray], triangleIndex,
            travelledDistance[ray], travelledDistance[ray] / speedOfSound, kind));
          // Recorded so the next batch carries the triangle this ray just hit.
          previousTriangle[ray] = triangleIndex;

          bool audible = false;
          double[] rayEnergy = energy[ray];
          // Transmitted rays pass without the material's absorption loss.
          double[] surfaceLoss = kind == ReflectionKind.Transmission
            ? null : logAbsorption[triangle.MaterialIndex];
          for (int band = 0; band < scene.BandCount; band++)
          {
            // Surface losses accumulate in the log energy, while air loss is computed afresh from
            // the total distance each time, so it is never counted twice.
            if (surfaceLoss != null) rayEnergy[band] += surfaceLoss[band];
            double level = rayEnergy[band];
            if (airAttenuation != null && airAttenuation[band] > 0.0)
              level -= airAttenuation[band] * travelledDistance[ray];
            // One band above the limit keeps the ray alive.
            if (level >= decayLimit) audible = true;
          }

          // Rays that decay below the limit end here with neither Escaped nor Capped set.
          if (!audible)
          {
            paths[ray].EndPoint = positions[ray];
            paths[ray].EndTime = travelledDistance[ray] / speedOfSound;
            continue;
          }

          // The count is checked after increment; with MaxReflections 3 the third audible hit caps
          // the ray.
          int count = ++reflectionCounts[ray];
          if (count >= tracer.MaxReflections)
          {
            paths[ray].EndPoint = positions[ray];
            paths[ray].EndTime = travelledDistance[ray] / speedOfSound;
            paths[ray].Capped = true;
          }
          else
          {
            next.Add(ray);
          }
        }

        active = next;
      }

      // Only reached when every bounce succeeded.
      tracer.LastTraceUsedGpu = true;
      tracer.LastGpuUploadMilliseconds = total.UploadMilliseconds;
      tracer.LastGpuComputeMilliseconds = total.ComputeMilliseconds;
      tracer.LastGpuDownloadMilliseconds = total.DownloadMilliseconds;
      tracer.Progress?.Invoke(1.0);
      return paths;
    }

    /// <summary>
    /// Traces on the device and keeps the result there; returns null when CanTrace fails or the
    /// native call fails.
    /// </summary>
    internal static GpuResidentTrace TryTraceResident(RayTracer tracer, SoundScene scene,
      Vec3 source, Vec3[] directions)
    {
      if (!CanTrace(scene, directions.Length)) return null;
      TriangleGrid grid = (TriangleGrid)scene.Accel;
      int rayCount = directions.Length;
      double[] directionArray = new double[rayCount * 3];
      for (int ray = 0; ray < rayCount; ray++)
      {
        int offset = ray * 3;
        directionArray[offset] = directions[ray].X;
        directionArray[offset + 1] = directions[ray].Y;
        directionArray[offset + 2] = directions[ray].Z;
      }

      int[] materials = new int[scene.Triangles.Length];
      for (int triangle = 0; triangle < scene.Triangles.Length; triangle++)
        materials[triangle] = scene.Triangles[triangle].MaterialIndex;

      double[] transmission = new double[scene.Materials.Length];
      double[] scattering = new double[scene.Materials.Length];
      // Flattened material-major, one row of BandCount values per material; absorption 0.2 gives
      // ln 0.8 ≈ -0.223, and absorption 1 gives ln 0, negative infinity.
      double[] logAbsorption = new double[scene.Materials.Length * scene.BandCount];
      for (int material = 0; material < scene.Materials.Length; material++)
      {
        Material data = scene.Materials[material];
        transmission[material] = tracer.ScatteringBand >= 0
          ? data.Transmission[tracer.ScatteringBand] : data.AverageTransmission;
        scattering[material] = tracer.ScatteringBand >= 0
          ? data.Scattering[tracer.ScatteringBand] : data.AverageScattering;
        for (int band = 0; band < scene.BandCount; band++)
        {
          logAbsorption[material * scene.BandCount + band] =
            Math.Log(Math.Max(0.0, 1.0 - data.Absorption[band]));
        }
      }

      // Missing air attenuation becomes an all-zero array of BandCount entries, meaning no air
      // loss.
      double[] airAttenuation = tracer.AirAttenuation != null
        ? (double[])tracer.AirAttenuation.Clone()
        : new double[scene.BandCount];
      double decayLimit = -Math.Abs(tracer.DecayLimitDb) / 10.0 * Math.Log(10.0);
      Stopwatch sw = Stopwatch.StartNew();
      NativeResidentTraceInfo info;
      GpuTransferTiming timing;
      if (!CudaFft.TryTraceResident(grid, directionArray, materials, transmission, scattering,
        logAbsorption, airAttenuation, scene.BandCount, source, tracer.SpeedOfSound, decayLimit,
        tracer.MinHitDistance, tracer.MaxReflections, tracer.Seed, tracer.Progress,
        out info, out timing))
      {
        return null;
      }
      sw.Stop();
      tracer.LastTraceUsedGpu = true;
      tracer.LastGpuUploadMilliseconds = timing.UploadMilliseconds;
      tracer.LastGpuComputeMilliseconds = timing.ComputeMilliseconds;
      tracer.LastGpuDownloadMilliseconds = timing.DownloadMilliseconds;
      // Wall-clock time around the whole native call, kept apart from the timings the native side
      // reports.
      tracer.LastGpuNativeMilliseconds = sw.Elapsed.TotalMilliseconds;
      // No RayPath objects are built here, so materialization time is zero.
      tracer.LastGpuMaterializeMilliseconds = 0.0;
      tracer.LastGpuFirstPassMilliseconds = timing.TraceFirstPassMilliseconds;
      tracer.LastGpuPrepareMilliseconds = timing.TracePrepareMilliseconds;
      tracer.LastGpuCompactMilliseconds = timing.TraceCompactMilliseconds;
      tracer.LastGpuOverflowMilliseconds = timing.TraceOverflowMilliseconds;
      tracer.LastGpuVisitedCells = timing.TraceVisitedCells;
      tracer.LastGpuEmptyJumps = timing.TraceEmptyJumps;
      tracer.LastGpuTriangleTests = timing.TraceTriangleTests;
      tracer.LastGpuFixedCapacity = timing.TraceFixedCapacity;
      tracer.LastGpuOverflowRays = timing.TraceOverflowRays;
      tracer.LastGpuMaxHitCount = timing.TraceMaxHitCount;
      tracer.LastGpuUsedFullSecondPass = timing.TraceUsedFullSecondPass;
      tracer.Progress?.Invoke(1.0);
      // The grid origin is stored because hit positions come back relative to it.
      return new GpuResidentTrace(info, source, directions, grid.Snapshot().Origin,
        tracer.SpeedOfSound, tracer.MaxDegreeOfParallelism);
    }

    /// <summary>
    /// Attempts the full native trace and converts the packed result into one RayPath per ray;
    /// returns null if the native call fails.
    /// </summary>
    private static RayPath[] TryCompleteTrace(RayTracer tracer, SoundScene scene,
      TriangleGrid grid, Vec3 source, Vec3[] directions, double[][] logAbsorption)
    {
      int rayCount = directions.Length;
      double[] directionArray = new double[rayCount * 3];
      for (int ray = 0; ray < rayCount; ray++)
      {
        int offset = ray * 3;
        directionArray[offset] = directions[ray].X;
        directionArray[offset + 1] = directions[ray].Y;
        directionArray[offset + 2] = directions[ray].Z;
      }

      int[] materials = new int[scene.Triangles.Length];
      for (int triangle = 0; triangle < scene.Triangles.Length; triangle++)
        materials[triangle] = scene.Triangles[triangle].MaterialIndex;

      double[] transmission = new double[scene.Materials.Length];
      double[] scattering = new double[scene.Materials.Length];
      double[] logAbsorptionFlat = new double[scene.Materials.Length * scene.BandCount];
      for (int material = 0; material < scene.Materials.Length; material++)
      {
        Material data = scene.Materials[material];
        transmission[material] = tracer.ScatteringBand >= 0
          ? data.Transmission[tracer.ScatteringBand] : data.AverageTransmission;
        scattering[material] = tracer.ScatteringBand >= 0
          ? data.Scattering[tracer.ScatteringBand] : data.AverageScattering;
        // Copies each material's precomputed log-absorption row into the flat array at material ×
        // BandCount.
        Array.Copy(logAbsorption[material], 0, logAbsorptionFlat,
          material * scene.BandCount, scene.BandCount);
      }

      double[] air = tracer.AirAttenuation != null
        ? (double[])tracer.AirAttenuation.Clone() : new double[scene.BandCount];
      double limit = -Math.Abs(tracer.DecayLimitDb) / 10.0 * Math.Log(10.0);
      Stopwatch nativeTime = Stopwatch.StartNew();
      GpuTraceOutput output;
      GpuTransferTiming timing;
      if (!CudaFft.TryTrace(grid, directionArray, materials, transmission, scattering,
        logAbsorptionFlat, air, scene.BandCount, source, tracer.SpeedOfSound, limit,
        tracer.MinHitDistance, tracer.MaxReflections, tracer.Seed, tracer.Progress,
        out output, out timing))
      {
        return null;
      }
      nativeTime.Stop();

      Stopwatch materializeTime = Stopwatch.StartNew();
      RayPath[] paths = new RayPath[rayCount];
      NativeTraceResult native = output.Native;
      Vec3 gridOrigin = grid.Snapshot().Origin;
      double inverseSpeedOfSound = 1.0 / tracer.SpeedOfSound;
      // The finally block frees the native output even if building a path throws.
      try
      {
        // Each iteration writes only its own slot of paths, so the rays can be built in parallel.
        Parallel.For(
          0,
          rayCount,
          new ParallelOptions
          {
            MaxDegreeOfParallelism = Math.Max(1, tracer.MaxDegreeOfParallelism)
          },
          ray =>
          {
            paths[ray] = BuildPathFromNative(
              native, ray, source, directions[ray], gridOrigin, inverseSpeedOfSound);
          });
      }
      finally
      {
        output.Dispose();
      }
      materializeTime.Stop();

      tracer.LastTraceUsedGpu = true;
      tracer.LastGpuUploadMilliseconds = timing.UploadMilliseconds;
      tracer.LastGpuComputeMilliseconds = timing.ComputeMilliseconds;
      tracer.LastGpuDownloadMilliseconds = timing.DownloadMilliseconds;
      tracer.LastGpuNativeMilliseconds = nativeTime.Elapsed.TotalMilliseconds;
      tracer.LastGpuMaterializeMilliseconds = materializeTime.Elapsed.TotalMilliseconds;
      tracer.Progress?.Invoke(1.0);
      return paths;
    }

    /// <summary>
    /// Reads one ray's slice of the packed native arrays; the pointers must stay valid until the
    /// call returns, so callers dispose the output only afterwards.
    /// </summary>
    internal static unsafe RayPath BuildPathFromNative(
      NativeTraceResult native, int ray, Vec3 source,
      Vec3 initialDirection, Vec3 gridOrigin, double inverseSpeedOfSound)
    {
      int* offsets = (int*)native.Offsets.ToPointer();
      PackedTraceHit* hits = (PackedTraceHit*)native.Hits.ToPointer();
      double* endPositions = (double*)native.EndPositions.ToPointer();
      double* endTimes = (double*)native.EndTimes.ToPointer();
      byte* statuses = (byte*)native.Statuses.ToPointer();

      // Offsets give each ray's hit range; offsets {0, 3, 3, 7} mean ray 1 has no hits and ray 2
      // owns hits 3 to 6.
      int firstHit = offsets[ray];
      int lastHit = offsets[ray + 1];
      RayPath path = new RayPath(source, initialDirection, lastHit - firstHit);
      for (int hit = firstHit; hit < lastHit; hit++)
      {
        PackedTraceHit value = hits[hit];
        // Packed hit positions are relative to the grid origin and are shifted back to scene
        // coordinates.
        Vec3 position = new Vec3(
          gridOrigin.X + value.X,
          gridOrigin.Y + value.Y,
          gridOrigin.Z + value.Z);
        double distance = value.Distance;
        int encoded = value.TriangleKind;
        // The low two bits hold the reflection kind and the rest the triangle index; encoded 13
        // gives triangle 3 with kind value 1.
        path.Hits.Add(new HitRecord(position, encoded >> 2, distance,
          distance * inverseSpeedOfSound, (ReflectionKind)(encoded & 3)));
      }

      // End positions are stored as x, y, z triples per ray.
      int off = ray * 3;
      path.EndPoint = new Vec3(endPositions[off], endPositions[off + 1], endPositions[off + 2]);
      path.EndTime = endTimes[ray];
      // Status bit 0 marks an escaped ray and bit 1 a capped one.
      path.Escaped = (statuses[ray] & 1) != 0;
      path.Capped = (statuses[ray] & 2) != 0;
      return path;
    }

    /// <summary>
    /// Draws a direction around normal with probability proportional to the cosine of its angle to
    /// the normal.
    /// </summary>
    private static Vec3 SampleCosineHemisphere(Vec3 normal, Random random)
    {
      // The helper axis is switched when the normal is close to the x axis, so the cross product
      // does not become near zero.
      Vec3 helperAxis = Math.Abs(normal.X) > 0.9 ? new Vec3(0.0, 1.0, 0.0) : new Vec3(1.0, 0.0, 0.0);
      Vec3 primary = Vec3.Cross(normal, helperAxis); primary = primary.Normalized();
      Vec3 secondary = Vec3.Cross(normal, primary);
      double u = random.NextDouble();
      double azimuth = 2.0 * Math.PI * random.NextDouble();
      // Radius √u and height √(1 − u) give a unit vector, since their squares sum to 1.
      double radial = Math.Sqrt(u);
      Vec3 result = primary * (radial * Math.Cos(azimuth))
        + secondary * (radial * Math.Sin(azimuth))
        + normal * Math.Sqrt(1.0 - u);
      return result.Normalized();
    }
  }
}
