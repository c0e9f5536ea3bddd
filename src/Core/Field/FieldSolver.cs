using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Orca.Core.Acoustics;
using Orca.Core.Compute;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Field
{
    /// <summary>
    /// Turns traced paths into an <see cref="AcousticField"/>. Every ray segment deposits its band
    /// energy into the cells it crosses, in the time bin at which it crosses them, and the
    /// [cell][bin][band] histogram is then compressed cell by cell. The histogram is the only
    /// large temporary, so it is what the memory limit bounds: when all bands do not fit at once
    /// they are deposited and compressed in groups, one group's histogram alive at a time.
    /// </summary>
    public static class FieldSolver
    {
        /// <summary>
        /// The Settings panel's default grid radius is the scene's longest edge over this.
        /// </summary>
        const double AutoRadiusDivisor = 50.0;

        const double BytesPerGb = 1e9;

        /// <summary>
        /// .NET Framework refuses a single object over 2 GB unless the host opts in, so one
        /// group's histogram stays below that whatever the memory limit allows.
        /// </summary>
        const long MaxHistogramFloats = int.MaxValue / 4 - 256;

        /// <summary>
        /// The managed deposit gives each worker a slab of cells along the grid's longest axis, so
        /// no two workers add into the same cell and every cell sums its segments in segment
        /// order, whatever the scheduling. The slab count depends on the grid alone, because the
        /// slab boundaries change the rounding of the chords. A segment restarts its traversal in
        /// every slab it reaches, so thinner slabs cost more restarts than they gain workers.
        /// </summary>
        const int MaxSlabs = 16;

        /// <summary>Every ray weighs the same on the resident deposits: the Field has no source directivity.</summary>
        static readonly double[] UniformSourceWeight = { 1.0 };

        /// <summary>
        /// Computes the field of a point source from its traced paths.
        /// </summary>
        /// <param name="scene">The traced scene; its bounds set the grid, and its surfaces decide
        /// which cells see the source directly.</param>
        /// <param name="paths">All launched rays, escaped ones included: each ray carries
        /// 1/paths.Length of the emitted energy.</param>
        /// <param name="speedOfSoundUnits">The tracer's speed of sound, model units per second.</param>
        /// <param name="airAttenuationPerUnit">Per-band energy attenuation per model unit, as the
        /// tracer used it; null for none.</param>
        /// <param name="gridRadius">Radius of the sphere circumscribing a cube cell, in model
        /// units; zero, negative or NaN derives it as the longest scene edge / 50.</param>
        /// <param name="maxMemoryGb">Limit for the histogram held at once (1 GB = 1e9 bytes).</param>
        /// <exception cref="InvalidOperationException">The histogram of even one band exceeds
        /// <paramref name="maxMemoryGb"/>; the message gives the required GB.</exception>
        public static AcousticField Solve(SoundScene scene, Vec3 sourcePosition, RayPath[] paths,
            BandDefinition bands, double speedOfSoundUnits, double[] airAttenuationPerUnit,
            double metersPerUnit, double sourcePowerDb, bool mapReverbTime, double gridRadius,
            double maxMemoryGb, out FieldSolverStats stats, Action<double> progress = null)
            => Solve(scene, sourcePosition, paths, null, bands, speedOfSoundUnits, airAttenuationPerUnit,
                metersPerUnit, sourcePowerDb, mapReverbTime, gridRadius, maxMemoryGb, out stats, progress);

        /// <summary>
        /// The field of a trace that may still be resident, when <paramref name="paths"/> is null: a
        /// CUDA-resident trace deposits from its device handle, and the paths are materialized only
        /// for a deposit that needs them.
        /// </summary>
        internal static AcousticField Solve(SoundScene scene, Vec3 sourcePosition, RayPath[] paths,
            IResidentTrace resident, BandDefinition bands, double speedOfSoundUnits,
            double[] airAttenuationPerUnit, double metersPerUnit, double sourcePowerDb, bool mapReverbTime,
            double gridRadius, double maxMemoryGb, out FieldSolverStats stats, Action<double> progress = null)
        {
            if (scene == null) throw new ArgumentNullException(nameof(scene));
            if (resident == null && (paths == null || paths.Length == 0)) throw new ArgumentException("No paths at all.", nameof(paths));
            if (bands == null) throw new ArgumentNullException(nameof(bands));
            if (bands.Count != scene.BandCount)
                throw new ArgumentException("The bands and the scene's materials have different band counts.", nameof(bands));
            if (airAttenuationPerUnit != null && airAttenuationPerUnit.Length < bands.Count)
                throw new ArgumentException("AirAttenuation length is less than the band count.", nameof(airAttenuationPerUnit));
            if (!(speedOfSoundUnits > 0) || double.IsInfinity(speedOfSoundUnits))
                throw new ArgumentOutOfRangeException(nameof(speedOfSoundUnits));
            if (!(metersPerUnit > 0) || double.IsInfinity(metersPerUnit))
                throw new ArgumentOutOfRangeException(nameof(metersPerUnit));
            if (!(maxMemoryGb > 0)) throw new ArgumentOutOfRangeException(nameof(maxMemoryGb));

            stats = new FieldSolverStats { ReverbMapped = mapReverbTime };
            int bandCount = bands.Count;
            double c = speedOfSoundUnits;

            var bounds = Aabb.Empty;
            foreach (var triangle in scene.Triangles) bounds.Union(triangle.Bounds);
            if (bounds.IsEmpty) throw new ArgumentException("The scene has no triangles.", nameof(scene));
            Vec3 size = bounds.Max - bounds.Min;
            double radius = gridRadius > 0 && !double.IsInfinity(gridRadius)
                ? gridRadius : Math.Max(size.X, Math.Max(size.Y, size.Z)) / AutoRadiusDivisor;
            // A cube's circumscribed radius is half its space diagonal, so the edge is 2r / sqrt 3.
            double cellSize = 2.0 * radius / Math.Sqrt(3.0);
            // Checked in doubles first: FromBounds casts each axis count to int.
            double cellEstimate = Math.Ceiling(size.X / cellSize) * Math.Ceiling(size.Y / cellSize)
                * Math.Ceiling(size.Z / cellSize);
            if (!(cellEstimate < int.MaxValue))
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "The grid would have {0:G3} cells. Increase the grid radius.", cellEstimate));
            var grid = VoxelGrid.FromBounds(bounds, cellSize);
            int cellCount = grid.CellCount;

            int escaped = resident?.EscapedRays ?? 0, capped = resident?.CappedRays ?? 0;
            double longest = resident?.MaxEndTime ?? 0;
            foreach (var path in paths ?? Array.Empty<RayPath>())
            {
                if (path.Escaped) escaped++;
                if (path.Capped) capped++;
                if (path.EndTime > longest) longest = path.EndTime;
            }
            stats.EscapedRays = escaped;
            stats.CappedRays = capped;

            var defaults = new TimeBinning();
            double maxTime = Math.Max(longest, defaults.FineWidth);
            if (!mapReverbTime)
            {
                // Without decay curves only the arrival windows need time resolution. BinOf clamps
                // later times into the last bin, which then starts past every cell's mid window
                // (arrival + 0.08 s): a direct arrival comes within the farthest corner's time, and
                // a reflected first arrival is taken to come within twice that.
                double farthest = 0;
                var b = grid.Bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    var p = new Vec3((corner & 1) == 0 ? b.Min.X : b.Max.X,
                        (corner & 2) == 0 ? b.Min.Y : b.Max.Y, (corner & 4) == 0 ? b.Min.Z : b.Max.Z);
                    farthest = Math.Max(farthest, (p - sourcePosition).Length);
                }
                maxTime = Math.Min(maxTime, 2.0 * farthest / c + 0.08 + defaults.CoarseWidth);
            }
            var binning = new TimeBinning(maxTime: maxTime);
            stats.HistogramMaxTime = binning.MaxTime;

            long floatsPerBand = (long)cellCount * binning.Count;
            double gbPerBand = floatsPerBand * 4.0 / BytesPerGb;
            double bandsThatFit = Math.Floor(maxMemoryGb * BytesPerGb / (floatsPerBand * 4.0));
            if (bandsThatFit < 1)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "The Field needs {0:G3} GB for its histogram (one band at a time; {1:G3} GB for all {2} bands), " +
                    "more than the {3:G3} GB limit. Raise MaxFieldMemoryGb in Orca Settings, increase the grid " +
                    "radius{4}.", gbPerBand, gbPerBand * bandCount, bandCount, maxMemoryGb,
                    mapReverbTime ? " or turn off MapReverbTime" : ""));
            if (floatsPerBand > MaxHistogramFloats)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "The Field needs {0:G3} GB for one band's histogram, more than one 2 GB array holds. " +
                    "Increase the grid radius.", gbPerBand));
            int groupSize = (int)Math.Min(bandCount, Math.Min(bandsThatFit, MaxHistogramFloats / floatsPerBand));
            stats.BandGroupSize = groupSize;
            stats.HistogramGb = gbPerBand * groupSize;

            var field = new AcousticField(grid, bands, metersPerUnit, c * metersPerUnit, sourcePowerDb,
                sourcePosition, mapReverbTime);

            var clock = Stopwatch.StartNew();
            double[] arrivalHints = ArrivalHints(scene, grid, sourcePosition, c);
            stats.DepositFixedMilliseconds = clock.ElapsedMilliseconds;
            progress?.Invoke(0.05);

            Segments segments = null;
            long depositMs = 0;
            progress?.Invoke(0.1);

            // Each ray carries 1/N of the emitted energy. Dividing its chord through a cell by c and
            // the cell volume gives the time-integrated energy density per joule, which AcousticField
            // reads on an absolute SPL scale per watt: a free field gives 1 / (4 pi r^2 c).
            double cellMeters = cellSize * metersPerUnit;
            double depositFactor = 1.0 / ((paths?.Length ?? resident.RayCount) * c * cellMeters * cellMeters * cellMeters);

            bool tryGpu = GpuAcceleration.Enabled && GpuAcceleration.Backend != ComputeBackend.Cpu;
            var device = tryGpu ? resident as GpuResidentTrace : null;
            int[] directBins = null;
            SlabPlan slabs = null;
            long compressMs = 0;
            int groups = (bandCount + groupSize - 1) / groupSize;
            for (int group = 0; group < groups; group++)
            {
                int bandStart = group * groupSize;
                int g = Math.Min(groupSize, bandCount - bandStart);
                double p0 = 0.1 + 0.9 * group / groups, span = 0.9 / groups;
                Action<double> groupProgress = progress == null ? null
                    : (Action<double>)(f => progress(p0 + 0.8 * span * f));

                clock.Restart();
                float[] histogram = null;
                GpuTransferTiming timing = default;
                bool onDevice = false;
                if (device != null)
                {
                    // What a reflection keeps per triangle and band, as the resident receivers take it.
                    var reflection = new double[scene.Triangles.Length * g];
                    for (int t = 0; t < scene.Triangles.Length; t++)
                        for (int b = 0; b < g; b++) reflection[t * g + b] = 1.0 - scene.MaterialOf(t).Absorption[bandStart + b];
                    var air = new double[g];
                    if (airAttenuationPerUnit != null) Array.Copy(airAttenuationPerUnit, bandStart, air, 0, g);
                    // Rays start at unit energy and deposit from their first leg on, as the packed
                    // segments do, so the direct sound comes with them: each cell's direct bin gets no
                    // energy of its own. The bins are the same for every group.
                    if (directBins == null)
                    {
                        directBins = new int[cellCount];
                        for (int cell = 0; cell < cellCount; cell++)
                            directBins[cell] = double.IsNaN(arrivalHints[cell]) ? -1 : binning.BinOf(arrivalHints[cell]);
                    }
                    if (CudaFft.TryDepositResidentSummary(device.Handle, reflection, scene.Triangles.Length,
                        air, UniformSourceWeight, g, true, 1.0, grid, binning, c, depositFactor, radius,
                        directBins, arrivalHints, new float[(long)cellCount * g], field,
                        bandStart, groupProgress, out GpuFieldTiming summary))
                    {
                        stats.DepositUsedGpu = stats.CompressUsedGpu = true;
                        stats.DepositWorkers = 1;
                        stats.DepositGpuUploadMilliseconds += summary.UploadMilliseconds;
                        stats.DepositGpuComputeMilliseconds += summary.DepositMilliseconds;
                        stats.CompressGpuComputeMilliseconds += summary.CompressMilliseconds;
                        stats.CompressGpuDownloadMilliseconds += summary.DownloadMilliseconds;
                        depositMs += clock.ElapsedMilliseconds;
                        progress?.Invoke(p0 + span);
                        continue;
                    }
                    onDevice = CudaFft.TryDepositResident(device.Handle, reflection, scene.Triangles.Length,
                        air, UniformSourceWeight, g, true, 1.0, grid, binning, c, depositFactor, radius,
                        groupProgress, out histogram, out timing);
                }
                if (!onDevice)
                    segments = segments ?? Segments.Pack(scene, paths ?? resident.Materialize(), bandCount, airAttenuationPerUnit);
                if (tryGpu)
                {
                    if (!onDevice)
                    {
                        segments.Slice(bandStart, g, out float[] energies, out float[] airFactors);
                        onDevice = CudaFft.TryDeposit(segments.Starts, segments.Ends, segments.StartTimes,
                            segments.Enabled, energies, airFactors, segments.Count, g, grid, binning, c,
                            depositFactor, radius, groupProgress, out histogram, out timing);
                    }
                    if (onDevice)
                    {
                        stats.DepositUsedGpu = true;
                        stats.DepositWorkers = 1;
                        stats.DepositGpuUploadMilliseconds += timing.UploadMilliseconds;
                        stats.DepositGpuComputeMilliseconds += timing.ComputeMilliseconds;
                        stats.DepositGpuDownloadMilliseconds += timing.DownloadMilliseconds;
                    }
                    // A failed device call can leave a partly written histogram behind.
                    else histogram = null;
                }
                if (histogram == null)
                {
                    slabs = slabs ?? SlabPlan.Build(grid, segments);
                    histogram = DepositManaged(segments, slabs, grid, binning, c, depositFactor,
                        bandStart, g, groupProgress);
                    stats.DepositWorkers = Math.Min(Environment.ProcessorCount, slabs.Count);
                }
                ScaleOverhangingCells(histogram, grid, bounds, binning.Count * g);
                depositMs += clock.ElapsedMilliseconds;

                clock.Restart();
                FieldCompressor.CompressChunk(field, bandStart, histogram, binning, arrivalHints, g);
                compressMs += clock.ElapsedMilliseconds;
                progress?.Invoke(p0 + span);
            }
            stats.DepositRayMilliseconds = depositMs;
            stats.CompressMilliseconds = compressMs;
            return field;
        }

        /// <summary>
        /// The direct-sound time of each cell the source sees, NaN where a surface is in the way.
        /// Arrival then reads as distance / c instead of the start of the first bin a ray happened
        /// to reach, and the C50/C80 windows start at the direct sound.
        /// </summary>
        static double[] ArrivalHints(SoundScene scene, VoxelGrid grid, Vec3 source, double c)
        {
            var hints = new double[grid.CellCount];
            Parallel.For(0, hints.Length, cell =>
            {
                Vec3 delta = grid.CellCenter(cell) - source;
                double distance = delta.Length;
                if (distance <= 0) { hints[cell] = 0; return; }
                Vec3 direction = delta * (1.0 / distance);
                hints[cell] = scene.Accel.IsOccluded(source, direction, distance)
                    ? double.NaN : distance / c;
            });
            return hints;
        }

        /// <summary>
        /// FromBounds rounds the grid up, so the last layer on each axis hangs past the scene,
        /// where no ray goes: its energy is divided by the part of the cell inside the bounds
        /// rather than the whole cell, or the level would sag along those walls.
        /// </summary>
        static void ScaleOverhangingCells(float[] histogram, VoxelGrid grid, Aabb bounds, int perCell)
        {
            int[] n = { grid.Nx, grid.Ny, grid.Nz };
            var inside = new double[3];
            for (int axis = 0; axis < 3; axis++)
            {
                double f = (bounds.Max[axis] - grid.Origin[axis]) / grid.CellSize - (n[axis] - 1);
                // A flat axis has nothing inside to divide by.
                inside[axis] = f > 1e-6 && f < 1 ? f : 1;
            }
            Parallel.For(0, grid.CellCount, cell =>
            {
                grid.Decompose(cell, out int ix, out int iy, out int iz);
                double fraction = (ix == n[0] - 1 ? inside[0] : 1) * (iy == n[1] - 1 ? inside[1] : 1)
                    * (iz == n[2] - 1 ? inside[2] : 1);
                if (fraction == 1) return;
                float scale = (float)(1.0 / fraction);
                for (int i = cell * perCell, end = i + perCell; i < end; i++) histogram[i] *= scale;
            });
        }

        /// <summary>
        /// The managed twin of CudaFft.TryDeposit: the same inputs, the same [cell][bin][band]
        /// layout, each crossing deposited at the time of its chord's midpoint.
        /// </summary>
        static float[] DepositManaged(Segments segments, SlabPlan slabs, VoxelGrid grid,
            TimeBinning binning, double c, double depositFactor, int bandStart, int g,
            Action<double> progress)
        {
            int bins = binning.Count;
            int stride = segments.BandCount;
            var histogram = new float[(long)grid.CellCount * bins * g];
            double invC = 1.0 / c;
            long done = 0;
            Parallel.For(0, slabs.Count, () => new double[g], (slab, _, weight) =>
            {
                VoxelGrid sub = slabs.SubGrid(grid, slab, out int ox, out int oy, out int oz);
                for (int entry = slabs.First[slab]; entry < slabs.First[slab + 1]; entry++)
                {
                    int seg = slabs.Segments[entry];
                    int at = seg * 3;
                    var start = new Vec3(segments.Starts[at], segments.Starts[at + 1], segments.Starts[at + 2]);
                    var end = new Vec3(segments.Ends[at], segments.Ends[at + 1], segments.Ends[at + 2]);
                    double t0 = segments.StartTimes[seg];
                    int e = seg * stride + bandStart;
                    for (int b = 0; b < g; b++)
                        weight[b] = (double)segments.Energies[e + b] * segments.AirFactors[e + b] * depositFactor;

                    var walk = VoxelTraversal.Begin(sub, start, end);
                    while (walk.Next(out int local, out double s0, out double s1))
                    {
                        double chord = s1 - s0; 
                        if (!(chord > 0)) continue;
                        int bin = binning.BinOf(t0 + 0.5 * (s0 + s1) * invC);
                        sub.Decompose(local, out int ix, out int iy, out int iz);
                        int at2 = (grid.Index(ix + ox, iy + oy, iz + oz) * bins + bin) * g;
                        for (int b = 0; b < g; b++)
                            histogram[at2 + b] += (float)(weight[b] * chord);
                    }
                }
                long finished = Interlocked.Increment(ref done);
                progress?.Invoke((double)finished / slabs.Count);
                return weight;
            }, _ => { });
            return histogram;
        }

        /// <summary>
        /// Ray segments packed as CudaFft.TryDeposit takes them. Energies are the surface losses
        /// before the segment's end (transmissions lose nothing, as in the tracer); the air factor
        /// is taken at the segment's midpoint, since the deposit has no per-band coefficients.
        /// </summary>
        sealed class Segments
        {
            public int Count, BandCount;
            public double[] Starts, Ends, StartTimes;
            public byte[] Enabled;
            public float[] Energies, AirFactors;

            public static Segments Pack(SoundScene scene, RayPath[] paths, int bandCount, double[] air)
            {
                // One segment per hit plus the last leg to the end point, which is empty when the
                // ray stopped at a hit; empty or energyless segments are disabled, not removed.
                var offsets = new long[paths.Length + 1];
                for (int r = 0; r < paths.Length; r++) offsets[r + 1] = offsets[r] + paths[r].Hits.Count + 1;
                long total = offsets[paths.Length];
                if (total * 3 > int.MaxValue || total * bandCount > int.MaxValue)
                    throw new InvalidOperationException("Too many ray segments for the Field. Trace fewer rays.");
                int count = (int)total;
                var s = new Segments
                {
                    Count = count, BandCount = bandCount,
                    Starts = new double[count * 3], Ends = new double[count * 3],
                    StartTimes = new double[count], Enabled = new byte[count],
                    Energies = new float[count * bandCount], AirFactors = new float[count * bandCount],
                };
                Parallel.For(0, paths.Length, () => new double[bandCount], (r, _, energy) =>
                {
                    RayPath path = paths[r];
                    var hits = path.Hits;
                    for (int b = 0; b < bandCount; b++) energy[b] = 1.0;
                    Vec3 from = path.Origin;
                    double fromTime = 0, fromDistance = 0;
                    int seg = (int)offsets[r];
                    for (int k = 0; k <= hits.Count; k++, seg++)
                    {
                        Vec3 to = k < hits.Count ? hits[k].Position : path.EndPoint;
                        double length = (to - from).Length;
                        s.Starts[seg * 3] = from.X; s.Starts[seg * 3 + 1] = from.Y; s.Starts[seg * 3 + 2] = from.Z;
                        s.Ends[seg * 3] = to.X; s.Ends[seg * 3 + 1] = to.Y; s.Ends[seg * 3 + 2] = to.Z;
                        s.StartTimes[seg] = fromTime;
                        bool any = false;
                        for (int b = 0; b < bandCount; b++)
                        {
                            s.Energies[seg * bandCount + b] = (float)energy[b];
                            s.AirFactors[seg * bandCount + b] = air != null && air[b] > 0
                                ? (float)Math.Exp(-air[b] * (fromDistance + 0.5 * length)) : 1f;
                            any |= energy[b] > 0;
                        }
                        s.Enabled[seg] = (byte)(length > 0 && any ? 1 : 0);
                        if (k == hits.Count) break;

                        var hit = hits[k];
                        if (hit.Kind != ReflectionKind.Transmission)
                        {
                            double[] absorption = scene.MaterialOf(hit.TriangleIndex).Absorption;
                            for (int b = 0; b < bandCount; b++) energy[b] *= 1.0 - absorption[b];
                        }
                        from = to;
                        fromTime = hit.Time;
                        fromDistance = hit.Distance;
                    }
                    return energy;
                }, _ => { });
                return s;
            }

            /// <summary>The device takes one band group per call, contiguous per segment.</summary>
            public void Slice(int bandStart, int g, out float[] energies, out float[] airFactors)
            {
                if (bandStart == 0 && g == BandCount) { energies = Energies; airFactors = AirFactors; return; }
                energies = new float[Count * g];
                airFactors = new float[Count * g];
                for (int seg = 0; seg < Count; seg++)
                {
                    Array.Copy(Energies, seg * BandCount + bandStart, energies, seg * g, g);
                    Array.Copy(AirFactors, seg * BandCount + bandStart, airFactors, seg * g, g);
                }
            }
        }

        /// <summary>
        /// Slabs of whole cell layers along the grid's longest axis, each with the enabled segments
        /// that reach it listed in segment order.
        /// </summary>
        sealed class SlabPlan
        {
            public int Axis, Thickness, Count;
            public int[] First, Segments;

            public static SlabPlan Build(VoxelGrid grid, FieldSolver.Segments segments)
            {
                int[] n = { grid.Nx, grid.Ny, grid.Nz };
                int axis = n[0] >= n[1] && n[0] >= n[2] ? 0 : n[1] >= n[2] ? 1 : 2;
                int thickness = (n[axis] + MaxSlabs - 1) / MaxSlabs;
                var plan = new SlabPlan
                {
                    Axis = axis, Thickness = thickness, Count = (n[axis] + thickness - 1) / thickness,
                };
                double origin = grid.Origin[axis], slabWidth = thickness * grid.CellSize;
                int count = plan.Count;
                // Floor puts a segment lying on a slab boundary into the upper slab only, so it is
                // deposited once.
                int SlabOf(double x)
                {
                    double k = Math.Floor((x - origin) / slabWidth);
                    return k < 0 ? 0 : k >= count ? count - 1 : (int)k;
                }
                var first = new int[count + 1];
                for (int pass = 0; pass < 2; pass++)
                {
                    var next = pass == 0 ? null : (int[])first.Clone();
                    for (int seg = 0; seg < segments.Count; seg++)
                    {
                        if (segments.Enabled[seg] == 0) continue;
                        double a = segments.Starts[seg * 3 + axis], b = segments.Ends[seg * 3 + axis];
                        int lo = SlabOf(Math.Min(a, b)), hi = SlabOf(Math.Max(a, b));
                        for (int k = lo; k <= hi; k++)
                        {
                            if (pass == 0) first[k + 1]++;
                            else plan.Segments[next[k]++] = seg;
                        }
                    }
                    if (pass > 0) break;
                    for (int k = 0; k < count; k++)
                    {
                        if ((long)first[k + 1] + first[k] > int.MaxValue)
                            throw new InvalidOperationException("Too many ray segments for the Field. Trace fewer rays.");
                        first[k + 1] += first[k];
                    }
                    plan.Segments = new int[first[count]];
                }
                plan.First = first;
                return plan;
            }

            /// <summary>The slab as a grid of its own, with its cell offset in the full grid.</summary>
            public VoxelGrid SubGrid(VoxelGrid grid, int slab, out int ox, out int oy, out int oz)
            {
                int[] offset = new int[3], n = { grid.Nx, grid.Ny, grid.Nz };
                offset[Axis] = slab * Thickness;
                n[Axis] = Math.Min(Thickness, n[Axis] - offset[Axis]);
                ox = offset[0]; oy = offset[1]; oz = offset[2];
                var origin = grid.Origin + new Vec3(ox, oy, oz) * grid.CellSize;
                return new VoxelGrid(origin, grid.CellSize, n[0], n[1], n[2]);
            }
        }
    }
}
