/*
 * Declares the value types passed to and from native trace and field code, plus the backend choice
 * and per-phase field timing. The trace, receiver and field-summary structs hold only counts and
 * IntPtr addresses, with a separate pointer for each array of per-ray or per-cell data. The
 * resident-trace info instead carries one Handle beside its counts. Nothing declared here
 * allocates or frees the memory these pointers address.
 */
using System;
using Orca.Core.Geometry;
using Orca.Core.Solver;

namespace Orca.Core.Compute
{
    public enum ComputeBackend { Cpu, Auto, Cuda }

    // SoA native trace buffer.
    internal struct NativeTraceResult
    {
        internal int RayCount;
        internal int HitCount;
        internal int HostPinned;
        /// <summary>
        /// Each pointer addresses its own array, one per quantity, rather than an array of per-ray
        /// records.
        /// </summary>
        internal IntPtr Offsets, Hits, EndPositions, EndTimes, Statuses;
    }

    internal struct NativeCpuTraceResult
    {
        internal int RayCount, HitCount, FixedCapacity, EscapedRays, CappedRays, Reserved;
        internal double MaxEndTime;
        internal IntPtr Hits, HitCounts, EndPositions, EndTimes, Statuses;
    }

    /// <summary>
    /// Sequential layout with Pack = 4 places the four floats and the int back to back in 20 bytes
    /// with no padding.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    internal struct PackedTraceHit
    {
        internal float X, Y, Z, Distance;
        internal int TriangleKind;
    }

    internal struct PackedReceiverArrival
    {
        internal double Time, Chord;
        internal float DirectionX, DirectionY, DirectionZ;
        internal float SourceSign;
        internal int ReflectionOrder, RayIndex;
    }

    internal struct NativeReceiverResult
    {
        internal int ArrivalCount, BandCount;
        internal IntPtr Arrivals, BandEnergies;
    }

    internal struct NativeFieldSummaryResult
    {
        internal int CellCount, BandCount;
        internal int MapReverb;
        internal IntPtr Arrival, Early, Mid, Late, Ts, Decay;
    }

    internal interface IResidentTrace
    {
        int RayCount { get; }
        int HitCount { get; }
        int EscapedRays { get; }
        int CappedRays { get; }
        double MaxEndTime { get; }
        Vec3 Source { get; }
        Vec3[] Directions { get; }
        bool IsMaterialized { get; }
        /// <summary>
        /// The optional callback takes a string and a double; passing none is allowed.
        /// </summary>
        RayPath[] Materialize(Action<string, double>? progress = null);
    }

    internal struct NativeResidentTraceInfo
    {
        internal int RayCount, HitCount, EscapedRays, CappedRays;
        internal double MaxEndTime;
        /// <summary>
        /// Counts and MaxEndTime sit beside Handle so they can be read without touching what Handle
        /// refers to.
        /// </summary>
        internal IntPtr Handle;
    }

    /// <summary>
    /// Per-phase timing of field computation in milliseconds.
    /// </summary>
    internal struct GpuFieldTiming
    {
        internal double UploadMilliseconds, DepositMilliseconds, CompressMilliseconds, DownloadMilliseconds;
    }
}
