namespace Orca.Core.Field
{
    /// <summary>Diagnostics from the last field computation (for Grasshopper display).</summary>
    public sealed class FieldSolverStats
    {
        /// <summary>Rays that left the domain.</summary>
        public int EscapedRays { get; internal set; }
        /// <summary>
        /// Whole milliseconds, while the per-stage breakdowns below are doubles.
        /// </summary>
        public long TraceMilliseconds { get; internal set; }
        public bool TraceUsedGpu { get; internal set; }

        /// <summary>CPU only: the tracing ran on the native path.</summary>
        public bool TraceUsedCpuNative { get; internal set; }

        /// <summary>CPU only: milliseconds spent in native tracing.</summary>
        public double TraceCpuNativeMilliseconds { get; internal set; }
        /// <summary>
        /// These GPU stage timings have meaning only when TraceUsedGpu is set.
        /// </summary>
        public double TraceGpuUploadMilliseconds { get; internal set; }
        public double TraceGpuComputeMilliseconds { get; internal set; }
        public double TraceGpuDownloadMilliseconds { get; internal set; }
        public double TraceGpuNativeMilliseconds { get; internal set; }
        public double TraceGpuMaterializeMilliseconds { get; internal set; }
        public double TraceGpuFirstPassMilliseconds { get; internal set; }
        public double TraceGpuPrepareMilliseconds { get; internal set; }
        public double TraceGpuCompactMilliseconds { get; internal set; }
        public double TraceGpuOverflowMilliseconds { get; internal set; }
        /// <summary>
        /// Counters are stored as doubles, so large totals do not overflow an int.
        /// </summary>
        public double TraceGpuVisitedCells { get; internal set; }
        public double TraceGpuEmptyJumps { get; internal set; }
        public double TraceGpuTriangleTests { get; internal set; }
        public int TraceGpuFixedCapacity { get; internal set; }
        public int TraceGpuOverflowRays { get; internal set; }
        public int TraceGpuMaxHitCount { get; internal set; }
        public bool TraceGpuUsedFullSecondPass { get; internal set; }

        /// <summary>Worker count used for tracing.</summary>
        public int TraceWorkers { get; internal set; }

        /// <summary>Ray-driven deposit, summed over the band groups.</summary>
        public long DepositRayMilliseconds { get; internal set; }
        public bool DepositUsedGpu { get; internal set; }
        /// <summary>
        /// These deposit timings have meaning only when DepositUsedGpu is set.
        /// </summary>
        public double DepositGpuUploadMilliseconds { get; internal set; }
        public double DepositGpuComputeMilliseconds { get; internal set; }
        public double DepositGpuDownloadMilliseconds { get; internal set; }

        /// <summary>Fixed work before the ray deposit (the direct-sound arrival hints): O(cells).</summary>
        public long DepositFixedMilliseconds { get; internal set; }

        /// <summary>Total of the deposit phase (ray-driven + fixed).</summary>
        public long DepositMilliseconds => DepositRayMilliseconds + DepositFixedMilliseconds;

        public long CompressMilliseconds { get; internal set; }
        public bool CompressUsedGpu { get; internal set; }
        /// <summary>
        /// These compress timings have meaning only when CompressUsedGpu is set.
        /// </summary>
        public double CompressGpuComputeMilliseconds { get; internal set; }
        public double CompressGpuDownloadMilliseconds { get; internal set; }
        public int DepositWorkers { get; internal set; }

        /// <summary>Bands deposited and compressed per group.</summary>
        public int BandGroupSize { get; internal set; }

        /// <summary>Rays stopped by the internal-distance cap.</summary>
        public int CappedRays { get; internal set; }
        public double HistogramMaxTime { get; internal set; }
        public double HistogramGb { get; internal set; }

        /// <summary>Whether per-cell decay-time mapping (T30/Ts/EDT and level
        /// timing) was part of this computation.</summary>
        public bool ReverbMapped { get; internal set; }
    }
}
