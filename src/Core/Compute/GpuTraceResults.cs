/*
 * Holds timing and diagnostic figures reported by GPU trace work, plus two owners for native trace
 * and receiver results. Each owner releases its native result through CudaFft on Dispose, or in
 * its finalizer if Dispose is never called.
 */
using System;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Compute
{
    /// <summary>
    /// Upload, compute and download times accumulate across calls, while each call overwrites the
    /// trace diagnostics.
    /// </summary>
    internal struct GpuTransferTiming
    {
        internal double UploadMilliseconds;
        internal double ComputeMilliseconds;
        internal double DownloadMilliseconds;
        internal double TraceFirstPassMilliseconds;
        internal double TracePrepareMilliseconds;
        internal double TraceCompactMilliseconds;
        internal double TraceOverflowMilliseconds;
        internal double TraceVisitedCells;
        internal double TraceEmptyJumps;
        internal double TraceTriangleTests;
        internal int TraceFixedCapacity;
        internal int TraceOverflowRays;
        internal int TraceMaxHitCount;
        internal bool TraceUsedFullSecondPass;

        /// <summary>
        /// Expects at least three entries, in the order upload, compute, download; shorter arrays
        /// are ignored.
        /// </summary>
        internal void Add(double[] values)
        {
            if (values.Length < 3) return;
            UploadMilliseconds += values[0];
            ComputeMilliseconds += values[1];
            DownloadMilliseconds += values[2];
        }

        /// <summary>
        /// Expects at least 12 entries, and shorter arrays leave every field unchanged. Counts
        /// arrive as doubles and are truncated to int, and entry 10 maps to true when nonzero.
        /// </summary>
        internal void SetTraceDiagnostics(double[] values)
        {
            if (values.Length < 12) return;
            TraceFirstPassMilliseconds = values[0];
            TracePrepareMilliseconds = values[1];
            TraceCompactMilliseconds = values[2];
            TraceOverflowMilliseconds = values[3];
            TraceVisitedCells = values[4];
            TraceEmptyJumps = values[5];
            TraceTriangleTests = values[6];
            TraceFixedCapacity = (int)values[7];
            TraceOverflowRays = (int)values[8];
            TraceMaxHitCount = (int)values[9];
            TraceUsedFullSecondPass = values[10] != 0;
        }
    }

    internal sealed class GpuTraceOutput : IDisposable
    {
        /// <summary>
        /// A field rather than a property, so it can be passed by ref to the release call.
        /// </summary>
        internal NativeTraceResult Native;

        internal GpuTraceOutput(NativeTraceResult native)
        {
            Native = native;
        }

        public void Dispose()
        {
            CudaFft.ReleaseTraceOutput(ref Native);
            // Suppresses the finalizer so the release is not repeated after Dispose.
            GC.SuppressFinalize(this);
        }

        ~GpuTraceOutput()
        {
            CudaFft.ReleaseTraceOutput(ref Native);
        }
    }

    internal sealed class GpuReceiverOutput : IDisposable
    {
        internal NativeReceiverResult Native;

        internal GpuReceiverOutput(NativeReceiverResult native)
        {
            Native = native;
        }

        public void Dispose()
        {
            // Follows the same release pattern as GpuTraceOutput, for receiver results.
            CudaFft.ReleaseReceiverOutput(ref Native);
            GC.SuppressFinalize(this);
        }

        ~GpuReceiverOutput()
        {
            CudaFft.ReleaseReceiverOutput(ref Native);
        }
    }
}
