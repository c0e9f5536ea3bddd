/*
 * Evaluates a spherical receiver against a trace still held on the CUDA device. TryDetect packs
 * per-triangle, per-band reflection factors and the receiver and source directivity settings,
 * calls the native receive routine, copies its packed arrivals into ReceiverArrival objects, frees
 * the native output and sorts the arrivals by time.
 */
using System;
using System.Collections.Generic;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Compute
{
  /// <summary>Evaluates spherical receivers against a CUDA-resident trace.</summary>
  internal static class GpuReceiverSolver
  {
    /// <summary>
    /// True only when the trace has a live resident GPU handle and CUDA is enabled, not set to the
    /// Cpu backend, and available.
    /// </summary>
    internal static bool CanReceive(TraceResult trace)
    {
      GpuResidentTrace resident = trace.ResidentTrace as GpuResidentTrace;
      return resident != null && resident.Handle != IntPtr.Zero && GpuAcceleration.Enabled
        && GpuAcceleration.Backend != ComputeBackend.Cpu
        && GpuAcceleration.IsCudaAvailable;
    }

    /// <summary>
    /// Returns false with an empty arrival list when the trace cannot be received on the GPU or the
    /// native call fails.
    /// </summary>
    internal static bool TryDetect(TraceResult trace, Vec3 center, double radius,
      Directivity[] receiverDirectivities, Directivity sourceDirectivity, Action<double> progress,
      out List<ReceiverArrival> arrivals, out GpuTransferTiming timing)
    {
      arrivals = new List<ReceiverArrival>();
      timing = new GpuTransferTiming();
      GpuResidentTrace resident = trace.ResidentTrace as GpuResidentTrace;
      if (!CanReceive(trace) || resident == null) return false;

      SoundScene scene = trace.Scene;
      int bands = trace.Bands.Count;
      // Triangle-major layout: triangle t, band b lives at t × bands + b, holding 1 minus
      // absorption.
      double[] reflection = new double[scene.Triangles.Length * bands];
      for (int triangle = 0; triangle < scene.Triangles.Length; triangle++)
      {
        Material material = scene.MaterialOf(triangle);
        for (int band = 0; band < bands; band++)
          reflection[triangle * bands + band] = 1.0 - material.Absorption[band];
      }

      int[] patterns = new int[bands];
      double[] axes = new double[bands * 3];
      for (int band = 0; band < bands; band++)
      {
        // A missing directivity array or entry counts as a monopole along (1, 0, 0).
        Directivity directivity = receiverDirectivities != null
          ? receiverDirectivities[band] : null;
        patterns[band] = (int)(directivity == null
          ? DirectivityPattern.Monopole : directivity.Pattern);
        Vec3 axis = directivity?.Axis ?? new Vec3(1.0, 0.0, 0.0);
        int offset = band * 3;
        axes[offset] = axis.X;
        axes[offset + 1] = axis.Y;
        axes[offset + 2] = axis.Z;
      }

      int sourcePattern = (int)(sourceDirectivity == null
        ? DirectivityPattern.Monopole : sourceDirectivity.Pattern);
      Vec3 sourceAxis = sourceDirectivity?.Axis ?? new Vec3(1.0, 0.0, 0.0);
      GpuReceiverOutput output;
      // Native progress is scaled to the first 92 percent, leaving room for unpacking and sorting.
      if (!CudaFft.TryReceiveResident(resident.Handle, reflection, scene.Triangles.Length,
        trace.AirAttenuationPerUnit, patterns, axes, sourcePattern, sourceAxis, center, radius,
        progress == null ? null : (fraction)=>progress(0.92*fraction), out output, out timing))
      {
        return false;
      }

      try
      {
        NativeReceiverResult native = output.Native;
        arrivals = new List<ReceiverArrival>(native.ArrivalCount);
        unsafe
        {
          PackedReceiverArrival* packed = (PackedReceiverArrival*)native.Arrivals.ToPointer();
          // Band energies are arrival-major, arrival i occupying indices i × bands onward.
          float* energies = (float*)native.BandEnergies.ToPointer();
          for (int i = 0; i < native.ArrivalCount; i++)
          {
            PackedReceiverArrival arrival = packed[i];
            float[] values = new float[bands];
            int offset = i * bands;
            for (int band = 0; band < bands; band++) values[band] = energies[offset + band];
            arrivals.Add(new ReceiverArrival(arrival.Time,
              new Vec3(arrival.DirectionX, arrival.DirectionY, arrival.DirectionZ),
              arrival.ReflectionOrder, arrival.RayIndex, arrival.Chord,
              values, arrival.SourceSign));
          }
        }
      }
      finally
      {
        // Freed in finally so the native buffers are released even if unpacking throws.
        output.Dispose();
      }

      progress?.Invoke(0.96);
      // Sorted by time because the native order of arrivals is not relied on.
      arrivals.Sort((a, b)=>a.Time.CompareTo(b.Time));
      progress?.Invoke(1.0);
      return true;
    }
  }
}
