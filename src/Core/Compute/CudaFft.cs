/*
 * Wraps a native library that does FFTs, nearest-hit ray queries, sound ray tracing on the GPU or
 * CPU, receiver gathering and energy deposition into voxel histograms. The library is loaded once
 * when the type initializes, from a configured path, from an embedded copy extracted to local
 * application data, or from the application folders. Each Try method checks array lengths and the
 * marshaled size of the native structs it uses. It returns false instead of throwing when the
 * library or an entry point is missing, and it relays progress through a native callback whose
 * exceptions are rethrown after the native call returns. Triangle grids are uploaded once per
 * TriangleGrid, cached in a weak table and used under a per-grid lock. A resident trace hands back
 * a native handle that later calls materialize, receive or deposit from; the caller frees that
 * handle, and any returned native result, through the matching Release method.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Orca.Core.Field;
using Orca.Core.Geometry;

namespace Orca.Core.Compute
{
    internal static class CudaFft
    {
        /// <summary>
        /// Used both by every DllImport and by the loader when it probes folders or writes the
        /// extracted copy. Preloading a module with this file name from a full path lets the
        /// imports resolve to that module.
        /// </summary>
        private const string LibraryName = "Orca.Cuda.dll";
        /// <summary>
        /// Manifest resource name of the embedded native library, which LoadNativeLibrary extracts
        /// when ORCA_CUDA_PATH does not yield a loadable file.
        /// </summary>
        private const string ResourceName = "Orca.GH.Native.Orca.Cuda.dll";
        /// <summary>
        /// Outcome of the latest TryTraceResident call: the native status after the call, otherwise
        /// -1 for bad input, -2 for a failed grid upload, and -3 to -6 for out-of-memory, missing
        /// DLL, missing entry point and bad image.
        /// </summary>
        internal static int LastTraceResidentError { get; private set; }
        /// <summary>
        /// Outcome of the latest TryDepositResidentSummary call: 0 after an input-check failure,
        /// the native status once the call ran, or -1001 to -1004 for the four caught exception
        /// types.
        /// </summary>
        internal static int LastFieldSummaryError { get; private set; }
        /// <summary>
        /// Computed once during type initialization. Every Try method checks it, either directly or
        /// through IsAvailable, so a failed load turns each of them into a plain false return.
        /// </summary>
        private static readonly bool NativeLibraryLoaded = LoadNativeLibrary();

        /// <summary>
        /// True only when the library loaded and its probe returns nonzero. The probe runs on every
        /// read, and a missing or incompatible DLL or entry point reads as unavailable rather than
        /// throwing.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                if (!NativeLibraryLoaded)
                    return false;

                try
                {
                    return OrcaCudaFftAvailable() != 0;
                }
                catch (DllNotFoundException) { return false; }
                catch (EntryPointNotFoundException) { return false; }
                catch (BadImageFormatException) { return false; }
            }
        }

        /// <summary>
        /// Reports only whether the DLL loaded, with no GPU probe; TryCpuTrace depends on this
        /// alone.
        /// </summary>
        internal static bool IsNativeLibraryLoaded { get { return NativeLibraryLoaded; } }

        /// <summary>
        /// Each layout flag compares the marshaled size of a struct exchanged with native code
        /// against a fixed expected byte count. A mismatch makes the methods that use that struct
        /// return false before any native call.
        /// </summary>
        private static readonly bool PackedTraceHitLayoutValid =
            Marshal.SizeOf(typeof(PackedTraceHit)) == 20;

        /// <summary>
        /// Structs that carry native pointers change size with pointer width, so these checks also
        /// demand a 64-bit process (IntPtr.Size == 8).
        /// </summary>
        private static readonly bool NativeTraceResultLayoutValid =
            IntPtr.Size == 8 && Marshal.SizeOf(typeof(NativeTraceResult)) == 56;

        private static readonly bool NativeResidentTraceInfoLayoutValid =
            IntPtr.Size == 8 && Marshal.SizeOf(typeof(NativeResidentTraceInfo)) == 32;

        private static readonly bool NativeCpuTraceResultLayoutValid =
            IntPtr.Size == 8 && Marshal.SizeOf(typeof(NativeCpuTraceResult)) == 72;

        private static readonly bool PackedReceiverArrivalLayoutValid =
            Marshal.SizeOf(typeof(PackedReceiverArrival)) == 40;

        private static readonly bool NativeReceiverResultLayoutValid =
            IntPtr.Size == 8 && Marshal.SizeOf(typeof(NativeReceiverResult)) == 24;

        private static readonly bool NativeFieldSummaryResultLayoutValid =
            IntPtr.Size == 8 && Marshal.SizeOf(typeof(NativeFieldSummaryResult)) == 64;

        /// <summary>
        /// Nonzero means the native side reports GPU support; it is read only through IsAvailable.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaFftAvailable();

        /// <summary>
        /// Transforms the two arrays in place; inverse 1 selects the inverse transform, and a
        /// return of 0 means success.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaFftTransform(
            [In, Out] double[] real,
            [In, Out] double[] imaginary,
            int length,
            int inverse);

        /// <summary>
        /// Uploads the flattened grid arrays and returns an opaque handle, with the upload time in
        /// uploadMilliseconds[0]; status 0 means success.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaGridCreate(
            [In] int[] cellStart,
            int cellStartLength,
            [In] int[] itemTriangles,
            int itemCount,
            [In] double[] triangleData,
            int triangleDataLength,
            [In] byte[] emptyRadius,
            int emptyRadiusLength,
            double originX,
            double originY,
            double originZ,
            double cellSize,
            int nx,
            int ny,
            int nz,
            out IntPtr handle,
            [Out] double[] uploadMilliseconds);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void OrcaCudaGridDestroy(IntPtr handle);

        /// <summary>
        /// Batch nearest-hit query against an uploaded grid, writing one triangle index and one
        /// distance per ray plus three timing values.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaGridNearest(
            IntPtr handle,
            [In] double[] origins,
            [In] double[] directions,
            [In] int[] exclude,
            int rayCount,
            double minDistance,
            [Out] int[] hitTriangles,
            [Out] double[] hitDistances,
            [Out] double[] timings);

        /// <summary>
        /// Full GPU trace whose hits come back in native-allocated buffers inside
        /// NativeTraceResult; those buffers stay native until OrcaCudaTraceFree.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaTrace(
            IntPtr handle,
            [In] double[] initialDirections,
            int rayCount,
            [In] int[] triangleMaterials,
            int triangleCount,
            [In] double[] transmission,
            [In] double[] scattering,
            [In] double[] logAbsorption,
            int materialCount,
            [In] double[] air,
            int bandCount,
            double sourceX,
            double sourceY,
            double sourceZ,
            double speedOfSound,
            double threshold,
            double minDistance,
            int maxReflections,
            int seed,
            IntPtr progressCallback,
            ref NativeTraceResult result,
            [Out] double[] timings);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void OrcaCudaTraceFree(ref NativeTraceResult result);

        /// <summary>
        /// CPU counterpart that takes the grid arrays directly instead of a handle, together with
        /// per-triangle normals, a fixed capacity and a worker limit.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCpuTrace(
            [In] int[] cellStart,
            int cellStartLength,
            [In] int[] itemTriangles,
            int itemCount,
            [In] double[] triangleData,
            int triangleDataLength,
            [In] byte[] emptyRadius,
            int emptyRadiusLength,
            double originX,
            double originY,
            double originZ,
            double cellSize,
            int nx,
            int ny,
            int nz,
            [In] double[] initialDirections,
            int rayCount,
            [In] int[] triangleMaterials,
            [In] double[] triangleNormals,
            int triangleCount,
            [In] double[] transmission,
            [In] double[] scattering,
            [In] double[] logAbsorption,
            int materialCount,
            [In] double[] air,
            int bandCount,
            double sourceX,
            double sourceY,
            double sourceZ,
            double speedOfSound,
            double threshold,
            double minDistance,
            int maxReflections,
            int seed,
            int fixedCapacity,
            int maxWorkers,
            IntPtr progressCallback,
            ref NativeCpuTraceResult result,
            [Out] double[] timings);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void OrcaCpuTraceFree(ref NativeCpuTraceResult result);

        /// <summary>
        /// Traces but keeps the hits on the native side, returning a handle and counts in
        /// NativeResidentTraceInfo; that handle feeds the Materialize, Receive and Deposit calls.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaTraceResident(
            IntPtr handle,
            [In] double[] initialDirections,
            int rayCount,
            [In] int[] triangleMaterials,
            int triangleCount,
            [In] double[] transmission,
            [In] double[] scattering,
            [In] double[] logAbsorption,
            int materialCount,
            [In] double[] air,
            int bandCount,
            double sourceX,
            double sourceY,
            double sourceZ,
            double speedOfSound,
            double threshold,
            double minDistance,
            int maxReflections,
            int seed,
            IntPtr progressCallback,
            ref NativeResidentTraceInfo result,
            [Out] double[] timings);

        /// <summary>
        /// Fills up to valueCount diagnostic values for a grid handle; a negative return is treated
        /// here as no diagnostics.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaTraceResidentGetDiagnostics(
            IntPtr handle,
            [Out] double[] values,
            int valueCount);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void OrcaCudaTraceResidentFree(IntPtr handle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaTraceResidentMaterialize(
            IntPtr handle,
            ref NativeTraceResult result,
            [Out] double[] timings);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaTraceResidentReceive(
            IntPtr handle,
            [In] double[] reflectionFactors,
            int triangleCount,
            [In] double[] air,
            int bandCount,
            [In] int[] receiverPatterns,
            [In] double[] receiverAxes,
            int sourcePattern,
            double sourceAxisX,
            double sourceAxisY,
            double sourceAxisZ,
            double centerX,
            double centerY,
            double centerZ,
            double radius,
            ref NativeReceiverResult result,
            IntPtr progressCallback,
            [Out] double[] timings);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void OrcaCudaTraceResidentReceiveFree(ref NativeReceiverResult result);

        /// <summary>
        /// Spreads segment energies into a cells × bins × bands float histogram that native code
        /// fills in place.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaDeposit(
            [In] double[] starts,
            [In] double[] ends,
            [In] double[] startTimes,
            [In] byte[] enabled,
            [In] float[] energies,
            [In] float[] airFactors,
            int segmentCount,
            int bandCount,
            double originX,
            double originY,
            double originZ,
            double cellSize,
            int nx,
            int ny,
            int nz,
            double fineWidth,
            double fineUntil,
            double coarseWidth,
            int fineCount,
            int binCount,
            double speedOfSoundUnits,
            double depositFactor,
            double radius,
            [Out] float[] histogram,
            IntPtr progressCallback,
            [Out] double[] timings);

        /// <summary>
        /// Same deposition, but the segments come from the hits held by a resident trace handle.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaTraceResidentDeposit(
            IntPtr handle,
            [In] double[] reflectionFactors,
            int triangleCount,
            [In] double[] air,
            [In] double[] sourceWeights,
            int sourceWeightCount,
            int bandCount,
            int includeFirst,
            double e0,
            double originX,
            double originY,
            double originZ,
            double cellSize,
            int nx,
            int ny,
            int nz,
            double fineWidth,
            double fineUntil,
            double coarseWidth,
            int fineCount,
            int binCount,
            double speedOfSoundUnits,
            double depositFactor,
            double radius,
            [Out] float[] histogram,
            IntPtr progressCallback,
            [Out] double[] timings);

        /// <summary>
        /// Deposits from a resident handle and reduces the result natively to per-cell summary
        /// buffers, which are freed with OrcaCudaTraceResidentDepositSummaryFree.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OrcaCudaTraceResidentDepositSummary(
            IntPtr handle,
            [In] double[] reflectionFactors,
            int triangleCount,
            [In] double[] air,
            [In] double[] sourceWeights,
            int sourceWeightCount,
            int bandCount,
            int includeFirst,
            double e0,
            double originX,
            double originY,
            double originZ,
            double cellSize,
            int nx,
            int ny,
            int nz,
            double fineWidth,
            double fineUntil,
            double coarseWidth,
            int fineCount,
            int binCount,
            double speedOfSoundUnits,
            double depositFactor,
            double radius,
            [In] int[] directBins,
            [In] double[] arrivalHints,
            [In] float[] directEnergies,
            int mapReverb,
            ref NativeFieldSummaryResult result,
            IntPtr progressCallback,
            [Out] double[] timings);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void OrcaCudaTraceResidentDepositSummaryFree(ref NativeFieldSummaryResult result);

        /// <summary>
        /// Windows loader entry used to load the library from a full path before any DllImport
        /// call.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// Progress signature for native code. A new instance is made per call and kept alive with
        /// GC.KeepAlive until the call returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void NativeProgressCallback(double fraction);

        /// <summary>
        /// Owns one native grid handle for one TriangleGrid. A zero Handle records a failed upload;
        /// because the context stays cached, later calls on that grid fail fast instead of
        /// uploading again.
        /// </summary>
        private sealed class CudaGridContext
        {
            /// <summary>
            /// Upload time measured at creation. It is handed out once so that only the first
            /// timing report includes it.
            /// </summary>
            private double _initialUploadMilliseconds;
            /// <summary>
            /// Held around every native call that uses Handle, so calls on one grid run one at a
            /// time.
            /// </summary>
            internal readonly object SyncRoot = new object();
            internal IntPtr Handle { get; private set; }

            internal CudaGridContext(IntPtr handle, double initialUploadMilliseconds)
            {
                Handle = handle;
                _initialUploadMilliseconds = initialUploadMilliseconds;
            }

            /// <summary>
            /// Read-and-reset. Callers invoke it under SyncRoot, so two callers cannot both receive
            /// the same upload time.
            /// </summary>
            internal double TakeInitialUploadMilliseconds()
            {
                double result = _initialUploadMilliseconds;
                _initialUploadMilliseconds = 0;
                return result;
            }

            /// <summary>
            /// Runs once the TriangleGrid key and this context are unreachable. Handle is cleared
            /// before the destroy call, and the call is skipped when the library never loaded;
            /// errors are swallowed because a finalizer must not throw.
            /// </summary>
            ~CudaGridContext()
            {
                IntPtr handle = Handle;
                Handle = IntPtr.Zero;
                if (handle == IntPtr.Zero || !NativeLibraryLoaded) return;
                try { OrcaCudaGridDestroy(handle); }
                catch { }
            }
        }

        /// <summary>
        /// Weak keys tie each uploaded grid to the lifetime of its TriangleGrid. When the grid is
        /// collected the entry goes away and the context's finalizer frees the native copy.
        /// GetValue keeps a single context per grid.
        /// </summary>
        private static readonly ConditionalWeakTable<TriangleGrid, CudaGridContext> GridContexts =
            new ConditionalWeakTable<TriangleGrid, CudaGridContext>();

        /// <summary>
        /// Runs the trace on the CPU inside the native library and returns the raw native result.
        /// On true the caller owns result and must pass it to ReleaseCpuTrace; nativeMilliseconds
        /// is the second native timing value.
        /// </summary>
        internal static bool TryCpuTrace(
            TriangleGrid grid,
            double[] initialDirections,
            int[] triangleMaterials,
            double[] triangleNormals,
            double[] transmission,
            double[] scattering,
            double[] logAbsorption,
            double[] air,
            int bandCount,
            Vec3 source,
            double speedOfSound,
            double threshold,
            double minDistance,
            int maxReflections,
            int seed,
            int fixedCapacity,
            int maxWorkers,
            Action<double> progress,
            out NativeCpuTraceResult result,
            out double nativeMilliseconds)
        {
            // Outputs are zeroed first, so every early return leaves a result that ReleaseCpuTrace
            // ignores.
            result = default(NativeCpuTraceResult);
            nativeMilliseconds = 0;
            // Rays are packed as x,y,z triples, and the check below rejects a partial triple: 10
            // doubles give rayCount 3, and 9 != 10 returns false.
            int rayCount = initialDirections.Length / 3;
            // Checks NativeLibraryLoaded rather than IsAvailable, so this path runs without a
            // usable GPU. Normals need 3 per triangle, scattering one per material, logAbsorption
            // materials × bands (4 materials and 6 bands need 24) and air one per band.
            if (!NativeLibraryLoaded || !PackedTraceHitLayoutValid ||
                !NativeCpuTraceResultLayoutValid || rayCount < 1 ||
                initialDirections.Length != rayCount * 3 ||
                triangleMaterials.Length < 1 ||
                triangleNormals.Length != triangleMaterials.Length * 3 ||
                transmission.Length < 1 ||
                scattering.Length != transmission.Length ||
                logAbsorption.Length != transmission.Length * bandCount ||
                air.Length != bandCount)
                return false;

            // The grid is flattened into arrays and passed on every call, since this path has no
            // uploaded handle to reuse.
            TriangleGridSnapshot snapshot = grid.Snapshot();
            NativeCpuTraceResult native = default(NativeCpuTraceResult);
            double[] nativeTiming = new double[3];
            try
            {
                Exception progressException = null;
                // A managed exception must not unwind through native frames. The wrapper therefore
                // records the first one, ignores later reports, and the exception is rethrown once
                // the native call has returned.
                NativeProgressCallback nativeProgress = progress == null ? null :
                    fraction =>
                    {
                        if (progressException != null) return;
                        try { progress(fraction); }
                        catch (Exception exception) { progressException = exception; }
                    };
                IntPtr progressPointer = nativeProgress == null ? IntPtr.Zero :
                    Marshal.GetFunctionPointerForDelegate(nativeProgress);
                int status = OrcaCpuTrace(
                    snapshot.CellStart, snapshot.CellStart.Length, snapshot.ItemTriangles, snapshot.ItemTriangles.Length,
                    snapshot.TriangleData, snapshot.TriangleData.Length, snapshot.EmptyRadius, snapshot.EmptyRadius.Length,
                    snapshot.Origin.X, snapshot.Origin.Y, snapshot.Origin.Z, snapshot.CellSize, snapshot.Nx, snapshot.Ny, snapshot.Nz,
                    initialDirections, rayCount,
                    triangleMaterials, triangleNormals, triangleMaterials.Length,
                    transmission, scattering, logAbsorption, transmission.Length,
                    air, bandCount, source.X, source.Y, source.Z, speedOfSound, threshold, minDistance,
                    maxReflections, seed, fixedCapacity, maxWorkers, progressPointer, ref native, nativeTiming);
                // The function pointer alone does not keep the delegate from being collected, so
                // it is kept reachable until the native call has finished.
                GC.KeepAlive(nativeProgress);
                // The rethrow comes before the result checks; the finally block still frees any
                // buffers the native side already returned.
                if (progressException != null) throw progressException;
                nativeMilliseconds = nativeTiming[1];
                // A failed status, a count mismatch or any missing buffer rejects the result, and
                // the finally block frees whatever was allocated.
                if (status != 0 || native.RayCount != rayCount || native.HitCount < 0 || native.FixedCapacity < 1 ||
                    native.Hits == IntPtr.Zero || native.HitCounts == IntPtr.Zero ||
                    native.EndPositions == IntPtr.Zero || native.EndTimes == IntPtr.Zero ||
                    native.Statuses == IntPtr.Zero)
                    return false;
                // Ownership passes to the caller. Zeroing the local stops the finally block from
                // freeing buffers that result now holds.
                result = native;
                native = default(NativeCpuTraceResult);
                return true;
            }
            catch (OutOfMemoryException) { return false; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
            finally
            {
                // Frees only when Hits or HitCounts is set, the same test ReleaseCpuTrace applies.
                if (native.Hits != IntPtr.Zero || native.HitCounts != IntPtr.Zero)
                    ReleaseCpuTrace(ref native);
            }
        }

        /// <summary>
        /// Releases a CPU trace result. If the native free throws, the struct is zeroed so that a
        /// repeat call returns early instead of freeing again.
        /// </summary>
        internal static void ReleaseCpuTrace(ref NativeCpuTraceResult native)
        {
            if (native.Hits == IntPtr.Zero && native.HitCounts == IntPtr.Zero) return;
            try { OrcaCpuTraceFree(ref native); }
            catch { native = default(NativeCpuTraceResult); }
        }

        /// <summary>
        /// Runs a native FFT in place. The native call receives real.Length as the length of both
        /// arrays. Returns false when the GPU path is unavailable or the native status is nonzero.
        /// </summary>
        internal static bool TryTransform(double[] real, double[] imaginary, bool inverse)
        {
            if (!IsAvailable) return false;

            try
            {
                return OrcaCudaFftTransform(real, imaginary, real.Length, inverse ? 1 : 0) == 0;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
        }

        /// <summary>
        /// Casts one ray per entry of exclude against the uploaded grid and returns the nearest hit
        /// triangle and distance for each ray. The grid is uploaded through GridContexts on first
        /// use.
        /// </summary>
        internal static bool TryGridNearest(
            TriangleGrid grid,
            double[] origins,
            double[] directions,
            int[] exclude,
            double minDistance,
            out int[] hitTriangles,
            out double[] hitDistances,
            out GpuTransferTiming timing)
        {
            timing = new GpuTransferTiming();
            hitTriangles = Array.Empty<int>();
            hitDistances = Array.Empty<double>();
            // exclude sets the ray count, and origins and directions need three doubles per ray,
            // so 4 rays need 12 values in each.
            int rayCount = exclude.Length;
            if (!IsAvailable || rayCount == 0 || origins.Length != rayCount * 3 || directions.Length != rayCount * 3)
                return false;

            try
            {
                // Uploads on first use and reuses the cached context afterwards; a zero handle
                // means that grid's upload failed.
                CudaGridContext context = GridContexts.GetValue(grid, CreateGridContext);
                if (context.Handle == IntPtr.Zero) return false;
                hitTriangles = new int[rayCount];
                hitDistances = new double[rayCount];
                double[] nativeTiming = new double[3];
                lock (context.SyncRoot)
                {
                    // The one-time upload cost is added to whichever call reaches this point first
                    // under the lock.
                    timing.UploadMilliseconds += context.TakeInitialUploadMilliseconds();
                    int result = OrcaCudaGridNearest(context.Handle, origins, directions, exclude, rayCount,
                        minDistance, hitTriangles, hitDistances, nativeTiming);
                    timing.Add(nativeTiming);
                    return result == 0;
                }
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
        }

        /// <summary>
        /// Traces on the GPU against the cached grid and returns the native hit buffers wrapped in
        /// a GpuTraceOutput. On false, output wraps an empty result.
        /// </summary>
        internal static bool TryTrace(
            TriangleGrid grid,
            double[] initialDirections,
            int[] triangleMaterials,
            double[] transmission,
            double[] scattering,
            double[] logAbsorption,
            double[] air,
            int bandCount,
            Vec3 source,
            double speedOfSound,
            double threshold,
            double minDistance,
            int maxReflections,
            int seed,
            Action<double> progress,
            out GpuTraceOutput output,
            out GpuTransferTiming timing)
        {
            // Placeholder that is disposed and replaced on success, so callers always get a
            // non-null output to dispose.
            output = new GpuTraceOutput(new NativeTraceResult());
            timing = new GpuTransferTiming();
            int rayCount = initialDirections.Length / 3;
            // Same length checks as the CPU path but without normals, plus an upper limit on
            // triangle count. IsAvailable is required because a GPU grid handle is used.
            if (!IsAvailable || !PackedTraceHitLayoutValid || !NativeTraceResultLayoutValid ||
                rayCount < 1 || initialDirections.Length != rayCount * 3 ||
                triangleMaterials.Length < 1 || transmission.Length < 1 ||
                scattering.Length != transmission.Length || triangleMaterials.Length > 536870911 ||
                logAbsorption.Length != transmission.Length * bandCount || air.Length != bandCount)
                return false;

            try
            {
                CudaGridContext context = GridContexts.GetValue(grid, CreateGridContext);
                if (context.Handle == IntPtr.Zero) return false;
                NativeTraceResult native = new NativeTraceResult();
                double[] nativeTiming = new double[3];
                // The whole trace runs under the grid lock, so concurrent traces on one grid are
                // serialized.
                lock (context.SyncRoot)
                {
                    timing.UploadMilliseconds += context.TakeInitialUploadMilliseconds();
                    try
                    {
                        Exception progressException = null;
                        NativeProgressCallback nativeProgress = progress == null ? null :
                            fraction =>
                            {
                                if (progressException != null)
                                    return;
                                try { progress(fraction); }
                                catch (Exception exception) { progressException = exception; }
                            };
                        IntPtr progressPointer = nativeProgress == null ? IntPtr.Zero :
                            Marshal.GetFunctionPointerForDelegate(nativeProgress);
                        int status = OrcaCudaTrace(context.Handle, initialDirections, rayCount,
                            triangleMaterials, triangleMaterials.Length, transmission, scattering,
                            logAbsorption, transmission.Length, air, bandCount,
                            source.X, source.Y, source.Z, speedOfSound,
                            threshold, minDistance, maxReflections, seed, progressPointer, ref native, nativeTiming);
                        GC.KeepAlive(nativeProgress);
                        if (progressException != null) throw progressException;
                        timing.Add(nativeTiming);
                        // When the result is rejected here, the finally block frees the native
                        // buffers.
                        if (status != 0 || native.RayCount != rayCount || native.HitCount < 0)
                            return false;
                        // The native buffers move into the new output, and clearing native stops
                        // the finally block from freeing them.
                        output.Dispose();
                        output = new GpuTraceOutput(native);
                        native = new NativeTraceResult();
                        return true;
                    }
                    finally
                    {
                        // A set Offsets or EndPositions is taken as the sign that native buffers
                        // exist.
                        if (native.Offsets != IntPtr.Zero || native.EndPositions != IntPtr.Zero)
                            OrcaCudaTraceFree(ref native);
                    }
                }
            }
            catch (OutOfMemoryException) { return false; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
        }

        /// <summary>
        /// Traces on the GPU but leaves the hits resident. On true the caller owns info.Handle and
        /// releases it with ReleaseResidentTrace after any Materialize, Receive or Deposit calls.
        /// LastTraceResidentError records the outcome.
        /// </summary>
        internal static bool TryTraceResident(
            TriangleGrid grid,
            double[] initialDirections,
            int[] triangleMaterials,
            double[] transmission,
            double[] scattering,
            double[] logAbsorption,
            double[] air,
            int bandCount,
            Vec3 source,
            double speedOfSound,
            double threshold,
            double minDistance,
            int maxReflections,
            int seed,
            Action<double> progress,
            out NativeResidentTraceInfo info,
            out GpuTransferTiming timing)
        {
            info = new NativeResidentTraceInfo();
            timing = new GpuTransferTiming();
            // Reset first so each call reports only its own outcome.
            LastTraceResidentError = 0;
            int rayCount = initialDirections.Length / 3;
            if (!IsAvailable || !PackedTraceHitLayoutValid || !NativeTraceResultLayoutValid ||
                !NativeResidentTraceInfoLayoutValid || rayCount < 1 ||
                initialDirections.Length != rayCount * 3 || triangleMaterials.Length < 1 ||
                triangleMaterials.Length > 536870911 ||
                transmission.Length < 1 || scattering.Length != transmission.Length ||
                logAbsorption.Length != transmission.Length * bandCount || air.Length != bandCount)
            {
                LastTraceResidentError = -1;
                return false;
            }

            try
            {
                CudaGridContext context = GridContexts.GetValue(grid, CreateGridContext);
                if (context.Handle == IntPtr.Zero)
                {
                    // The cached context keeps this failure until the grid is collected, so
                    // repeated calls on the same grid keep returning -2.
                    LastTraceResidentError = -2;
                    return false;
                }
                double[] nativeTiming = new double[3];
                lock (context.SyncRoot)
                {
                    timing.UploadMilliseconds += context.TakeInitialUploadMilliseconds();
                    Exception progressException = null;
                    NativeProgressCallback nativeProgress = progress == null ? null :
                        fraction =>
                        {
                            if (progressException != null) return;
                            try { progress(fraction); }
                            catch (Exception exception) { progressException = exception; }
                        };
                    IntPtr progressPointer = nativeProgress == null ? IntPtr.Zero :
                        Marshal.GetFunctionPointerForDelegate(nativeProgress);
                    int status = OrcaCudaTraceResident(
                        context.Handle, initialDirections, rayCount,
                        triangleMaterials, triangleMaterials.Length, transmission, scattering,
                        logAbsorption, transmission.Length, air, bandCount,
                        source.X, source.Y, source.Z, speedOfSound, threshold,
                        minDistance, maxReflections, seed, progressPointer, ref info, nativeTiming);
                    // Stored before the progress check, so the native status is kept even when a
                    // progress exception is thrown next.
                    LastTraceResidentError = status;
                    GC.KeepAlive(nativeProgress);
                    // A handle the native side already produced is freed before the exception
                    // propagates, because the caller never receives it.
                    if (progressException != null)
                    {
                        if (info.Handle != IntPtr.Zero)
                            OrcaCudaTraceResidentFree(info.Handle);
                        info = new NativeResidentTraceInfo();
                        throw progressException;
                    }
                    timing.Add(nativeTiming);
                    // Diagnostics are read only after success and from the grid handle, not the
                    // trace handle. A library without this entry point is tolerated.
                    if (status == 0)
                    {
                        try
                        {
                            double[] diagnostics = new double[12];
                            if (OrcaCudaTraceResidentGetDiagnostics(context.Handle, diagnostics, diagnostics.Length) >= 0)
                                timing.SetTraceDiagnostics(diagnostics);
                        }
                        catch (EntryPointNotFoundException) { }
                    }
                    // The handle is kept only when the counts match the request. Otherwise it is
                    // freed and info is reset, so a false return never hands out a live handle.
                    if (status == 0 && info.Handle != IntPtr.Zero &&
                        info.RayCount == rayCount && info.HitCount >= 0)
                        return true;
                    if (info.Handle != IntPtr.Zero)
                        OrcaCudaTraceResidentFree(info.Handle);
                    info = new NativeResidentTraceInfo();
                    return false;
                }
            }
            catch (OutOfMemoryException) { LastTraceResidentError = -3; return false; }
            catch (DllNotFoundException) { LastTraceResidentError = -4; return false; }
            catch (EntryPointNotFoundException) { LastTraceResidentError = -5; return false; }
            catch (BadImageFormatException) { LastTraceResidentError = -6; return false; }
        }

        /// <summary>
        /// Copies a resident trace's hits into a GpuTraceOutput. The resident handle is not
        /// released here, so it can still be used for receive and deposit calls.
        /// </summary>
        internal static bool TryMaterializeResident(
            IntPtr handle,
            out GpuTraceOutput output,
            out GpuTransferTiming timing)
        {
            output = new GpuTraceOutput(new NativeTraceResult());
            timing = new GpuTransferTiming();
            if (!IsAvailable || handle == IntPtr.Zero) return false;
            NativeTraceResult native = new NativeTraceResult();
            double[] nativeTiming = new double[3];
            try
            {
                int status = OrcaCudaTraceResidentMaterialize(handle, ref native, nativeTiming);
                timing.Add(nativeTiming);
                // The expected ray count is not known here, so any positive count is accepted.
                if (status != 0 || native.RayCount < 1 || native.HitCount < 0) return false;
                output.Dispose();
                output = new GpuTraceOutput(native);
                native = new NativeTraceResult();
                return true;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
            finally
            {
                if (native.Offsets != IntPtr.Zero || native.EndPositions != IntPtr.Zero)
                    ReleaseTraceOutput(ref native);
            }
        }

        /// <summary>
        /// Gathers arrivals for a receiver given by center and radius from a resident trace.
        /// Weighting uses per-triangle reflection factors, air values, a pattern and axis per band,
        /// and a source pattern and axis.
        /// </summary>
        internal static bool TryReceiveResident(
            IntPtr handle,
            double[] reflectionFactors,
            int triangleCount,
            double[] air,
            int[] receiverPatterns,
            double[] receiverAxes,
            int sourcePattern,
            Vec3 sourceAxis,
            Vec3 center,
            double radius,
            Action<double> progress,
            out GpuReceiverOutput output,
            out GpuTransferTiming timing)
        {
            output = new GpuReceiverOutput(new NativeReceiverResult());
            timing = new GpuTransferTiming();
            // Band count comes from air and is limited to 1..16. Factors must be triangles × bands
            // (1000 triangles and 8 bands need 8000), with one pattern and three axis values per
            // band. Writing !(radius > 0) also rejects a NaN radius.
            int bandCount = air.Length;
            if (!IsAvailable || !PackedReceiverArrivalLayoutValid ||
                !NativeReceiverResultLayoutValid || handle == IntPtr.Zero || triangleCount < 1 ||
                bandCount < 1 || bandCount > 16 || !(radius > 0) ||
                reflectionFactors.Length != (long)triangleCount * bandCount ||
                receiverPatterns.Length != bandCount || receiverAxes.Length != bandCount * 3)
                return false;
            NativeReceiverResult native = new NativeReceiverResult();
            double[] nativeTiming = new double[3];
            try
            {
                Exception progressException = null;
                NativeProgressCallback nativeProgress = progress == null ? null :
                    fraction =>
                    {
                        if (progressException != null) return;
                        try { progress(fraction); }
                        catch (Exception exception) { progressException = exception; }
                    };
                IntPtr progressPointer = nativeProgress == null ? IntPtr.Zero :
                    Marshal.GetFunctionPointerForDelegate(nativeProgress);
                int status = OrcaCudaTraceResidentReceive(
                    handle, reflectionFactors, triangleCount, air, bandCount,
                    receiverPatterns, receiverAxes,
                    sourcePattern, sourceAxis.X, sourceAxis.Y, sourceAxis.Z,
                    center.X, center.Y, center.Z, radius,
                    ref native, progressPointer, nativeTiming);
                GC.KeepAlive(nativeProgress);
                if (progressException != null) throw progressException;
                timing.Add(nativeTiming);
                // An empty arrival list is valid and may come with null buffers; buffers are
                // required only when arrivals exist.
                if (status != 0 || native.ArrivalCount < 0 || native.BandCount != bandCount ||
                    (native.ArrivalCount > 0 && (native.Arrivals == IntPtr.Zero ||
                     native.BandEnergies == IntPtr.Zero)))
                    return false;
                output.Dispose();
                output = new GpuReceiverOutput(native);
                native = new NativeReceiverResult();
                return true;
            }
            catch (OutOfMemoryException) { return false; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
            finally
            {
                // Reached with buffers still set only when the result was rejected or an exception
                // occurred; on success native has been cleared.
                if (native.Arrivals != IntPtr.Zero || native.BandEnergies != IntPtr.Zero)
                    ReleaseReceiverOutput(ref native);
            }
        }

        /// <summary>
        /// Frees a resident trace handle. Zero is ignored and a failing free is swallowed, so this
        /// can run from cleanup code.
        /// </summary>
        internal static void ReleaseResidentTrace(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            try { OrcaCudaTraceResidentFree(handle); }
            catch { }
        }

        /// <summary>
        /// Frees native trace buffers. If the free throws, the struct is zeroed so repeat calls
        /// return early.
        /// </summary>
        internal static void ReleaseTraceOutput(ref NativeTraceResult native)
        {
            if (native.Offsets == IntPtr.Zero && native.EndPositions == IntPtr.Zero) return;
            try { OrcaCudaTraceFree(ref native); }
            catch { native = new NativeTraceResult(); }
        }

        /// <summary>
        /// Same pattern for receiver buffers: nothing to do when both pointers are zero, and the
        /// struct is zeroed if the free throws.
        /// </summary>
        internal static void ReleaseReceiverOutput(ref NativeReceiverResult native)
        {
            if (native.Arrivals == IntPtr.Zero && native.BandEnergies == IntPtr.Zero) return;
            try { OrcaCudaTraceResidentReceiveFree(ref native); }
            catch { native = new NativeReceiverResult(); }
        }

        /// <summary>
        /// Deposits per-segment band energies into a histogram over the voxel grid, time bins and
        /// bands. The histogram is allocated here and filled by native code.
        /// </summary>
        internal static bool TryDeposit(
            double[] starts,
            double[] ends,
            double[] startTimes,
            byte[] enabled,
            float[] energies,
            float[] airFactors,
            int segmentCount,
            int bandCount,
            VoxelGrid grid,
            TimeBinning binning,
            double speedOfSoundUnits,
            double depositFactor,
            double radius,
            Action<double> progress,
            out float[] histogram,
            out GpuTransferTiming timing)
        {
            timing = new GpuTransferTiming();
            histogram = Array.Empty<float>();
            // Computed in long so a large product cannot wrap: 500,000 cells × 200 bins × 32 bands
            // is 3.2e9, above int.MaxValue, so it is rejected instead of overflowing.
            long histogramLength = (long)grid.CellCount * binning.Count * bandCount;
            // energies and airFactors may be longer than segments × bands, while the other
            // per-segment arrays must match exactly.
            if (!IsAvailable || segmentCount < 1 || bandCount < 1 || histogramLength < 1 ||
                histogramLength > int.MaxValue || starts.Length != segmentCount * 3 ||
                ends.Length != segmentCount * 3 || startTimes.Length != segmentCount ||
                enabled.Length != segmentCount || energies.Length < (long)segmentCount * bandCount ||
                airFactors.Length < (long)segmentCount * bandCount)
                return false;

            try
            {
                // A large histogram can throw OutOfMemoryException here, which becomes false with
                // an empty histogram.
                histogram = new float[(int)histogramLength];
                double[] nativeTiming = new double[3];
                Exception progressException = null;
                NativeProgressCallback nativeProgress = progress == null ? null :
                    fraction =>
                    {
                        if (progressException != null) return;
                        try { progress(fraction); }
                        catch (Exception exception) { progressException = exception; }
                    };
                IntPtr progressPointer = nativeProgress == null ? IntPtr.Zero :
                    Marshal.GetFunctionPointerForDelegate(nativeProgress);
                int status = OrcaCudaDeposit(starts, ends, startTimes, enabled, energies,
                    airFactors, segmentCount, bandCount, grid.Origin.X, grid.Origin.Y,
                    grid.Origin.Z, grid.CellSize, grid.Nx, grid.Ny, grid.Nz,
                    binning.FineWidth, binning.FineUntil, binning.CoarseWidth,
                    binning.FineCount, binning.Count, speedOfSoundUnits, depositFactor,
                    radius, histogram, progressPointer, nativeTiming);
                GC.KeepAlive(nativeProgress);
                if (progressException != null) throw progressException;
                timing.Add(nativeTiming);
                // A nonzero status returns false but leaves the allocated histogram in the out
                // parameter.
                return status == 0;
            }
            catch (OutOfMemoryException)
            {
                histogram = Array.Empty<float>();
                return false;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
        }

        /// <summary>
        /// Like TryDeposit, but the segments come from a resident trace's hits. includeFirst is
        /// passed as 0 or 1, and sourceWeights goes through with its own length, which must be at
        /// least 1.
        /// </summary>
        internal static bool TryDepositResident(
            IntPtr handle,
            double[] reflectionFactors,
            int triangleCount,
            double[] air,
            double[] sourceWeights,
            int bandCount,
            bool includeFirst,
            double e0,
            VoxelGrid grid,
            TimeBinning binning,
            double speedOfSoundUnits,
            double depositFactor,
            double radius,
            Action<double> progress,
            out float[] histogram,
            out GpuTransferTiming timing)
        {
            timing = new GpuTransferTiming();
            histogram = Array.Empty<float>();
            long histogramLength = (long)grid.CellCount * binning.Count * bandCount;
            if (!IsAvailable || handle == IntPtr.Zero || triangleCount < 1 || bandCount < 1 ||
                bandCount > 16 || histogramLength < 1 || histogramLength > int.MaxValue ||
                reflectionFactors.Length != (long)triangleCount * bandCount ||
                air.Length != bandCount || sourceWeights.Length < 1)
                return false;

            try
            {
                histogram = new float[(int)histogramLength];
                double[] nativeTiming = new double[3];
                Exception progressException = null;
                NativeProgressCallback nativeProgress = progress == null ? null :
                    fraction =>
                    {
                        if (progressException != null) return;
                        try { progress(fraction); }
                        catch (Exception exception) { progressException = exception; }
                    };
                IntPtr progressPointer = nativeProgress == null ? IntPtr.Zero :
                    Marshal.GetFunctionPointerForDelegate(nativeProgress);
                int status = OrcaCudaTraceResidentDeposit(
                    handle, reflectionFactors, triangleCount, air, sourceWeights, sourceWeights.Length,
                    bandCount, includeFirst ? 1 : 0, e0,
                    grid.Origin.X, grid.Origin.Y, grid.Origin.Z,
                    grid.CellSize, grid.Nx, grid.Ny, grid.Nz,
                    binning.FineWidth, binning.FineUntil, binning.CoarseWidth,
                    binning.FineCount, binning.Count, speedOfSoundUnits, depositFactor,
                    radius, histogram, progressPointer, nativeTiming);
                GC.KeepAlive(nativeProgress);
                if (progressException != null) throw progressException;
                timing.Add(nativeTiming);
                return status == 0;
            }
            catch (OutOfMemoryException)
            {
                histogram = Array.Empty<float>();
                return false;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
        }

        /// <summary>
        /// Deposits from a resident trace and lets native code reduce the histogram to per-cell
        /// summaries. These are copied into bands bandStart to bandStart + bandCount - 1 of field;
        /// no histogram array is allocated or returned on the managed side.
        /// </summary>
        internal static bool TryDepositResidentSummary(
            IntPtr handle,
            double[] reflectionFactors,
            int triangleCount,
            double[] air,
            double[] sourceWeights,
            int bandCount,
            bool includeFirst,
            double e0,
            VoxelGrid grid,
            TimeBinning binning,
            double speedOfSoundUnits,
            double depositFactor,
            double radius,
            int[] directBins,
            double[] arrivalHints,
            float[] directEnergies,
            AcousticField field,
            int bandStart,
            Action<double> progress,
            out GpuFieldTiming timing)
        {
            timing = new GpuFieldTiming();
            LastFieldSummaryError = 0;
            int cellCount = grid.CellCount;
            // The histogram length is checked even though nothing of that size is allocated here,
            // so the same size limit as TryDepositResident applies.
            long histogramLength = (long)cellCount * binning.Count * bandCount;
            long fieldLength = (long)cellCount * bandCount;
            // bandStart 2 with bandCount 3 needs field.BandCount of at least 5 and writes bands 2,
            // 3 and 4. directBins and arrivalHints hold one entry per cell, and directEnergies
            // holds one per cell and band.
            if (!IsAvailable || !NativeFieldSummaryResultLayoutValid || handle == IntPtr.Zero ||
                triangleCount < 1 || bandCount < 1 || bandCount > 16 ||
                histogramLength < 1 || histogramLength > int.MaxValue || fieldLength > int.MaxValue ||
                reflectionFactors.Length != (long)triangleCount * bandCount || air.Length != bandCount ||
                sourceWeights.Length < 1 || directBins.Length != cellCount || arrivalHints.Length != cellCount ||
                directEnergies.Length != fieldLength || bandStart < 0 || bandStart + bandCount > field.BandCount)
                return false;

            NativeFieldSummaryResult native = new NativeFieldSummaryResult();
            // Four timings here, read as upload, deposit, compress and download, where the other
            // calls use three.
            double[] nativeTiming = new double[4];
            try
            {
                Exception progressException = null;
                NativeProgressCallback nativeProgress = progress == null ? null :
                    fraction =>
                    {
                        if (progressException != null) return;
                        try { progress(fraction); }
                        catch (Exception exception) { progressException = exception; }
                    };
                IntPtr progressPointer = nativeProgress == null ? IntPtr.Zero :
                    Marshal.GetFunctionPointerForDelegate(nativeProgress);
                int status = OrcaCudaTraceResidentDepositSummary(
                    handle, reflectionFactors, triangleCount, air, sourceWeights, sourceWeights.Length,
                    bandCount, includeFirst ? 1 : 0, e0,
                    grid.Origin.X, grid.Origin.Y, grid.Origin.Z, grid.CellSize, grid.Nx, grid.Ny, grid.Nz,
                    binning.FineWidth, binning.FineUntil, binning.CoarseWidth,
                    binning.FineCount, binning.Count, speedOfSoundUnits, depositFactor, radius,
                    directBins, arrivalHints, directEnergies, field.MapReverbTime ? 1 : 0,
                    ref native, progressPointer, nativeTiming);
                LastFieldSummaryError = status;
                GC.KeepAlive(nativeProgress);
                if (progressException != null) throw progressException;
                if (nativeTiming.Length >= 4)
                {
                    timing.UploadMilliseconds = nativeTiming[0];
                    timing.DepositMilliseconds = nativeTiming[1];
                    timing.CompressMilliseconds = nativeTiming[2];
                    timing.DownloadMilliseconds = nativeTiming[3];
                }
                // Ts and Decay are required only when the field maps reverb time, and the native
                // flag must agree with that setting.
                if (status != 0 || native.CellCount != cellCount || native.BandCount != bandCount ||
                    native.MapReverb != (field.MapReverbTime ? 1 : 0) ||
                    native.Arrival == IntPtr.Zero || native.Early == IntPtr.Zero ||
                    native.Mid == IntPtr.Zero || native.Late == IntPtr.Zero ||
                    (field.MapReverbTime && (native.Ts == IntPtr.Zero || native.Decay == IntPtr.Zero)))
                    return false;

                // Native summaries are band-major: band b starts at b × cellCount elements. With
                // 1000 cells, band 2 starts at element 2000, which is byte 8000. Each copy fills
                // its whole destination array from that offset.
                for (int b = 0; b < bandCount; b++)
                {
                    int absoluteBand = bandStart + b;
                    long sourceOffset = (long)b * cellCount;
                    CopyFloats(native.Arrival, sourceOffset, field.Arrival[absoluteBand]);
                    CopyFloats(native.Early, sourceOffset, field.EarlyEnergy[absoluteBand]);
                    CopyFloats(native.Mid, sourceOffset, field.MidEnergy[absoluteBand]);
                    CopyFloats(native.Late, sourceOffset, field.LateEnergy[absoluteBand]);
                    if (field.MapReverbTime)
                    {
                        CopyFloats(native.Ts, sourceOffset, field.TsNumerator[absoluteBand]);
                        // Decay holds DecayLevelCount ushort values per cell, so its band offset
                        // is scaled by that count.
                        long decaySource = sourceOffset * AcousticField.DecayLevelCount;
                        CopyUShorts(native.Decay, decaySource, field.DecayTimes[absoluteBand]);
                    }
                }
                return true;
            }
            catch (OutOfMemoryException) { LastFieldSummaryError = -1001; return false; }
            catch (DllNotFoundException) { LastFieldSummaryError = -1002; return false; }
            catch (EntryPointNotFoundException) { LastFieldSummaryError = -1003; return false; }
            catch (BadImageFormatException) { LastFieldSummaryError = -1004; return false; }
            finally
            {
                // The summary buffers are freed whether this call succeeded or failed; on success the
                // data has already been copied into the field arrays.
                if (native.Arrival != IntPtr.Zero || native.Decay != IntPtr.Zero)
                {
                    try { OrcaCudaTraceResidentDepositSummaryFree(ref native); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Copies destination.Length floats from native memory, starting sourceOffset floats in (4
        /// bytes each). The byte count comes from the destination array, not from the native
        /// buffer.
        /// </summary>
        private static unsafe void CopyFloats(IntPtr source, long sourceOffset, float[] destination)
        {
            fixed (float* destinationPointer = destination)
            {
                long bytes = destination.Length * 4L;
                Buffer.MemoryCopy((byte*)source.ToPointer() + sourceOffset * 4L,
                    destinationPointer, bytes, bytes);
            }
        }

        /// <summary>
        /// Same as CopyFloats for 2-byte values, so both the offset and the length are scaled by 2.
        /// </summary>
        private static unsafe void CopyUShorts(IntPtr source, long sourceOffset, ushort[] destination)
        {
            fixed (ushort* destinationPointer = destination)
            {
                long bytes = destination.Length * 2L;
                Buffer.MemoryCopy((byte*)source.ToPointer() + sourceOffset * 2L,
                    destinationPointer, bytes, bytes);
            }
        }

        /// <summary>
        /// Called by GridContexts on a grid's first use. A failed upload still yields a context,
        /// with a zero handle and zero upload time, and that context stays cached.
        /// </summary>
        private static CudaGridContext CreateGridContext(TriangleGrid grid)
        {
            TriangleGridSnapshot snapshot = grid.Snapshot();
            double[] uploadMilliseconds = new double[1];
            IntPtr handle;
            int status = OrcaCudaGridCreate(snapshot.CellStart, snapshot.CellStart.Length,
                snapshot.ItemTriangles, snapshot.ItemTriangles.Length,
                snapshot.TriangleData, snapshot.TriangleData.Length,
                snapshot.EmptyRadius, snapshot.EmptyRadius.Length,
                snapshot.Origin.X, snapshot.Origin.Y, snapshot.Origin.Z,
                snapshot.CellSize, snapshot.Nx, snapshot.Ny, snapshot.Nz,
                out handle, uploadMilliseconds);
            return new CudaGridContext(status == 0 ? handle : IntPtr.Zero,
                status == 0 ? uploadMilliseconds[0] : 0);
        }

        /// <summary>
        /// Tries three sources in order and stops at the first that loads: the ORCA_CUDA_PATH
        /// variable, the embedded resource extracted to local application data, then the
        /// application base folder and this assembly's folder. The listed access, I/O, crypto and
        /// not-supported errors give false instead of a type-initialization failure.
        /// </summary>
        private static bool LoadNativeLibrary()
        {
            try
            {
                string configuredPath = Environment.GetEnvironmentVariable("ORCA_CUDA_PATH");
                if (!string.IsNullOrWhiteSpace(configuredPath))
                {
                    // The variable may name either a folder that holds the DLL or the DLL file
                    // itself.
                    string path = Directory.Exists(configuredPath) ?
                        Path.Combine(configuredPath, LibraryName) : configuredPath;
                    if (File.Exists(path) && LoadLibrary(path) != IntPtr.Zero)
                        return true;
                }

                Assembly assembly = typeof(CudaFft).Assembly;
                using (Stream resource = assembly.GetManifestResourceStream(ResourceName))
                {
                    if (resource != null)
                    {
                        byte[] bytes;
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            resource.CopyTo(buffer);
                            bytes = buffer.ToArray();
                        }
                        string hash;
                        // The extraction folder is keyed by assembly version (or "0") and the
                        // first 16 hex characters of the resource's SHA-256, so different embedded
                        // builds land in different folders.
                        using (SHA256 sha = SHA256.Create())
                            hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 16);
                        string version = assembly.GetName().Version?.ToString() ?? "0";
                        string directory = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Orca", "Native", version, hash);
                        string path = Path.Combine(directory, LibraryName);
                        // An existing file of the right size is reused as is; only the length is
                        // compared, not the content.
                        if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                        {
                            Directory.CreateDirectory(directory);
                            // The bytes are written to a uniquely named temporary file and then
                            // moved, so the final path never holds a half-written DLL. If the move
                            // throws IOException, for example because the target already exists,
                            // the temporary file is deleted.
                            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                            File.WriteAllBytes(temporary, bytes);
                            try
                            {
                                // A truncated file from an earlier extraction is replaced first.
                                if (File.Exists(path) && new FileInfo(path).Length != bytes.Length)
                                    File.Delete(path);
                                File.Move(temporary, path);
                            }
                            catch (IOException) { File.Delete(temporary); }
                        }
                        // Load from the extracted path; if this fails, probing continues in the
                        // application folders.
                        if (File.Exists(path) && LoadLibrary(path) != IntPtr.Zero)
                            return true;
                    }
                }

                // Last fallback: probe the application base folder first, then the folder this
                // assembly was loaded from.
                string assemblyDirectory = Path.GetDirectoryName(assembly.Location) ?? "";
                foreach (string candidate in new[] {
                    Path.Combine(AppContext.BaseDirectory, LibraryName),
                    Path.Combine(assemblyDirectory, LibraryName) })
                {
                    if (File.Exists(candidate) && LoadLibrary(candidate) != IntPtr.Zero)
                        return true;
                }
                return false;
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException ||
                exception is IOException || exception is CryptographicException ||
                exception is NotSupportedException) { return false; }
        }
    }
}
