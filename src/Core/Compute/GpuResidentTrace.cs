/*
 * Wraps a ray trace held on the CUDA device and builds RayPath objects only when Materialize is
 * called. A single lock guards the native handle and the cached paths, so concurrent callers of
 * Materialize wait for one download and then share the same array. The first successful call
 * downloads the packed result, builds each path in parallel, frees the download buffer, caches the
 * paths and reports timing through Materialized. The finalizer releases the device handle.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Orca.Core.Geometry;
using Orca.Core.Solver;

namespace Orca.Core.Compute
{
  /// <summary>Process-scoped CUDA result that can be materialized only on demand.</summary>
  internal sealed class GpuResidentTrace : IResidentTrace
  {
    private readonly object _syncRoot = new object();
    private IntPtr _handle;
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
    /// <summary>
    /// Called after the first materialization with the download timing and the total elapsed
    /// milliseconds.
    /// </summary>
    internal Action<GpuTransferTiming, double> Materialized { get; set; }
    public bool IsMaterialized
    {
      get
      {
        lock (_syncRoot)
        {
          return _paths != null;
        }
      }
    }
    internal IntPtr Handle
    {
      get
      {
        lock (_syncRoot)
        {
          return _handle;
        }
      }
    }

    /// <summary>
    /// Summary counts are copied from the native info, while the directions array is stored as
    /// given.
    /// </summary>
    internal GpuResidentTrace(NativeResidentTraceInfo info, Vec3 source, Vec3[] directions,
      Vec3 gridOrigin, double speedOfSound, int maxDegreeOfParallelism)
    {
      _handle = info.Handle;
      RayCount = info.RayCount;
      HitCount = info.HitCount;
      EscapedRays = info.EscapedRays;
      CappedRays = info.CappedRays;
      MaxEndTime = info.MaxEndTime;
      Source = source;
      Directions = directions;
      GridOrigin = gridOrigin;
      SpeedOfSound = speedOfSound;
      MaxDegreeOfParallelism = maxDegreeOfParallelism;
    }

    /// <summary>
    /// Holds the lock for the whole download and build, so a second caller gets the cached array.
    /// </summary>
    public RayPath[] Materialize(Action<string, double> progress = null)
    {
      lock (_syncRoot)
      {
        if (_paths != null) return _paths;
        // A zero handle means the device data has been released and cannot be downloaded.
        if (_handle == IntPtr.Zero)
          throw new InvalidOperationException("The resident CUDA trace is no longer available.");
        Stopwatch nativeTime = Stopwatch.StartNew();
        progress?.Invoke("[GPU] Downloading resident ray trace", 0.0);
        GpuTraceOutput output;
        GpuTransferTiming downloadTiming;
        if (!CudaFft.TryMaterializeResident(_handle, out output, out downloadTiming))
          throw new InvalidOperationException("CUDA trace materialization failed.");
        RayPath[] paths = new RayPath[RayCount];
        NativeTraceResult native = output.Native;
        try
        {
          progress?.Invoke("[GPU] Downloading resident ray trace", 1.0);
          double inverseSpeed = 1.0 / SpeedOfSound;
          long completed = 0;
          // Reports roughly 500 times; with 1,000,000 rays progress fires every 2000 built paths
          // and at the last one.
          int progressStride = Math.Max(1, RayCount / 500);
          progress?.Invoke("[CPU] Building RayPath objects", 0.0);
          Parallel.For(
            0,
            RayCount,
            new ParallelOptions
            {
              MaxDegreeOfParallelism = Math.Max(1, MaxDegreeOfParallelism)
            },
            ray =>
            {
              paths[ray] = GpuRayTracer.BuildPathFromNative(
                native, ray, Source, Directions[ray], GridOrigin, inverseSpeed);
              if (progress != null)
              {
                // Interlocked counting because parallel iterations finish concurrently.
                long value = Interlocked.Increment(ref completed);
                if (value % progressStride == 0 || value == RayCount)
                  progress("[CPU] Building RayPath objects", (double)value / RayCount);
              }
            });
        }
        finally
        {
          output.Dispose();
        }

        nativeTime.Stop();
        // Cached only after every path is built, so a failure leaves the trace unmaterialized.
        _paths = paths;
        Materialized?.Invoke(downloadTiming, nativeTime.Elapsed.TotalMilliseconds);
        return paths;
      }
    }

    /// <summary>
    /// Releases the device trace when the object is collected; the handle stays held after
    /// materialization until then.
    /// </summary>
    ~GpuResidentTrace()
    {
      IntPtr handle = _handle;
      _handle = IntPtr.Zero;
      CudaFft.ReleaseResidentTrace(handle);
    }
  }
}
