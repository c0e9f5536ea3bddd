using System;
using Orca.Core.Field;
using Orca.Core.Geometry;
using Orca.Core.Sampling;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.Core.Acoustics;

/// <summary>
/// A room's effective geometric parameters - volume and per-element surface areas - estimated under
/// diffuse-field conditions.
/// </summary>
public sealed class EffectiveGeometryResult {
    /// <summary>
    /// Effective volume, in cubic geometry units.
    /// </summary>
    public double EffectiveVolume { get; }

    /// <summary>
    /// Effective surface area per wall-element id, indexed by element id.
    /// </summary>
    public double[] EffectiveAreas { get; }

    /// <summary>
    /// Estimated mean free path of the sampled diffuse field, in geometry units.
    /// </summary>
    public double MeanFreePath { get; }

    /// <summary>
    /// Effective total surface area, four times the effective volume divided by the mean free path.
    /// </summary>
    public double TotalSurfaceArea { get; }

    /// <summary>
    /// Number of ray segments sampled after the diffuse onset.
    /// </summary>
    public long SampledSegments { get; }

    /// <summary>
    /// Number of boundary-free grid cells actually traversed by diffuse rays.
    /// </summary>
    public int InteriorCells { get; }

    /// <summary>
    /// Number of grid cells marked as boundary because they contain geometry vertices or ray hits.
    /// </summary>
    public int BoundaryCells { get; }

    /// <summary>
    /// Voxel grid resolution used, per axis.
    /// </summary>
    public int GridNx { get; }

    /// <summary>
    /// Voxel grid resolution used, per axis.
    /// </summary>
    public int GridNy { get; }

    /// <summary>
    /// Voxel grid resolution used, per axis.
    /// </summary>
    public int GridNz { get; }

    /// <summary>
    /// Number of triangles in the input geometry.
    /// </summary>
    public int TriangleCount { get; }

    /// <summary>
    /// Number of diffuse rays discarded for escaping the geometry.
    /// </summary>
    public int EscapedRays { get; }

    /// <summary>
    /// Number of non-escaped diffuse rays contributing statistics.
    /// </summary>
    public int UsedRays { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="EffectiveGeometryResult"/> class.
    /// </summary>
    public EffectiveGeometryResult(double effectiveVolume, double[] effectiveAreas,
                                   double meanFreePath, double totalSurfaceArea, long sampledSegments,
                                   int interiorCells, int boundaryCells, int gridNx, int gridNy, int gridNz,
                                   int triangleCount, int escapedRays, int usedRays) {
        EffectiveVolume = effectiveVolume;
        EffectiveAreas = effectiveAreas;
        MeanFreePath = meanFreePath;
        TotalSurfaceArea = totalSurfaceArea;
        SampledSegments = sampledSegments;
        InteriorCells = interiorCells;
        BoundaryCells = boundaryCells;
        GridNx = gridNx;
        GridNy = gridNy;
        GridNz = gridNz;
        TriangleCount = triangleCount;
        EscapedRays = escapedRays;
        UsedRays = usedRays;
    }
}

/// <summary>
/// Estimates the effective volume and per-element effective areas of a closed room from the
/// statistics of a diffuse ray field.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>
/// Rays are traced from an internal point; rays that escape the geometry are discarded.
/// </item>
/// <item>
/// Every ray segment after <see cref="DiffuseOnsetReflections"/> reflections is credited to the
/// voxel cells it crosses, via <see cref="VoxelTraversal"/>.  Cells holding geometry vertices or
/// ray hit points are treated as boundary cells and left out.
/// </item>
/// <item>
/// <b>Effective volume</b> is the cell volume times the total segment length divided by the mean
/// traversed length per open cell.
/// </item>
/// <item>
/// The mean free path is the total segment length divided by the segment count, and the total
/// effective surface area is <c>4·V / m̄</c>.  It is shared among the elements in proportion to
/// the number of hits each receives.
/// </item>
/// </list>
/// </remarks>
public sealed class EffectiveGeometryCalculator {
    /// <summary>
    /// Number of reflections after which a ray's segments are treated as part of the diffuse field.
    /// </summary>
    public int DiffuseOnsetReflections { get; set; } = 10;

    /// <summary>
    /// Voxel grid resolution, per axis.
    /// </summary>
    public int GridDivisions { get; set; } = 32;

    /// <summary>
    /// Number of rays traced by <see cref="Calculate"/>.
    /// </summary>
    public int AreaRayCount { get; set; } = 10000;

    /// <summary>
    /// Maximum reflection depth for the diffuse ray trace.  Must exceed
    /// <see cref="DiffuseOnsetReflections"/>, since segments before the onset are discarded.
    /// </summary>
    public int AreaMaxReflections { get; set; } = 20;

    /// <summary>
    /// RNG seed.
    /// </summary>
    public int Seed { get; set; } = 1931;

    /// <summary>
    /// Optional progress callback.
    /// </summary>
    public Action<string, double>? Progress { get; set; }

    /// <summary>
    /// Estimates effective volume and per-element effective areas by tracing a diffuse field.
    /// </summary>
    /// <param name="triangles">
    /// Every wall-face triangle, each tagged with its element id in
    /// <see cref="Triangle.ElementId"/>.  Must form a single closed enclosure for the result to be
    /// physically meaningful; rays escaping through openings are discarded.
    /// </param>
    /// <param name="internalPoint">Any point strictly inside the enclosure, used as the diffuse
    /// field's source position.</param>
    /// <param name="elementCount">Number of distinct element ids (indices are [0, elementCount)).
    /// Every element id must have at least one triangle, or that element's area comes out as zero.</param>
    public EffectiveGeometryResult Calculate(
        System.Collections.Generic.IReadOnlyList<Triangle> triangles,
        Vec3 internalPoint,
        int elementCount) {
        if (triangles == null || triangles.Count == 0)
            throw new ArgumentException("The geometry contains no triangles.", nameof(triangles));
        if (elementCount < 1)
            throw new ArgumentOutOfRangeException(nameof(elementCount));
        if (GridDivisions < 1)
            throw new ArgumentOutOfRangeException(nameof(GridDivisions));
        if (AreaRayCount < 1)
            throw new ArgumentOutOfRangeException(nameof(AreaRayCount));
        if (DiffuseOnsetReflections < 1)
            throw new ArgumentOutOfRangeException(nameof(DiffuseOnsetReflections));
        // Segments are taken from hit index DiffuseOnsetReflections onward, so a trace no deeper
        // than that leaves nothing to sample.
        if (AreaMaxReflections <= DiffuseOnsetReflections)
            throw new ArgumentOutOfRangeException(
                nameof(AreaMaxReflections),
                "The diffuse trace needs more reflections than the diffuse onset, otherwise no segments remain.");

        Progress?.Invoke("Preparing diffuse scene", 0.0);

        var bounds = Aabb.Empty;
        var worldTriangles = new Triangle[triangles.Count];
        double totalSurfaceArea = 0;
        for (var i = 0; i < triangles.Count; i++) {
            var triangle = triangles[i];
            if (triangle.ElementId < 0 || triangle.ElementId >= elementCount)
                throw new ArgumentException($"Triangle element id {triangle.ElementId} is out of range.", nameof(triangles));
            worldTriangles[i] = triangle;
            bounds.Union(in triangle.Bounds);
            totalSurfaceArea += triangle.Area;
        }
        if (!(totalSurfaceArea > 0.0) || bounds.IsEmpty)
            throw new InvalidOperationException("The geometry has no positive area.");
        // Only the bounding box is checked; a point inside the box but outside the room shows up
        // later as escaped rays.
        if (!Contains(bounds, internalPoint))
            throw new ArgumentException("The internal point is outside the geometry AABB.", nameof(internalPoint));

        var extent = bounds.Max - bounds.Min;
        if (!(extent.X > 0.0) || !(extent.Y > 0.0) || !(extent.Z > 0.0))
            throw new InvalidOperationException("The geometry AABB is flat on at least one axis, so it encloses no volume.");

        var divisions = GridDivisions;
        // The grid is built in a normalised space from 0 to divisions on each axis with unit
        // cells; Scaled maps world points into it, so cells can be non-cubic in world units.
        var grid = new VoxelGrid(Vec3.Zero, 1.0, divisions, divisions, divisions);
        // Each axis gets its own scale, e.g. an extent of 8 along X with 32 divisions gives 4 grid
        // units per world unit.
        var toGrid = new Vec3(divisions / extent.X, divisions / extent.Y, divisions / extent.Z);
        var boundsMin = bounds.Min;
        Vec3 Scaled(Vec3 p) => new Vec3(
            (p.X - boundsMin.X) * toGrid.X,
            (p.Y - boundsMin.Y) * toGrid.Y,
            (p.Z - boundsMin.Z) * toGrid.Z);
        // Cell volume is in world units; with extents 8×4×2 and 32 divisions it is
        // 0.25·0.125·0.0625.
        var cellVolume = (extent.X / divisions) * (extent.Y / divisions) * (extent.Z / divisions);

        //  Every element gets the same single-band material; only the ray paths are used here.
        var materials = new Material[elementCount];
        for (var element = 0; element < elementCount; element++)
            materials[element] = Material.Uniform(1, 0.0, 1.0, 0.0);
        var opticsScene = new SoundScene(
            worldTriangles,
            materials,
            0.0,
            AccelKind.UniformGrid);
        var diffusePaths = Trace(
            opticsScene,
            internalPoint,
            AreaRayCount,
            AreaMaxReflections,
            "Diffuse trace",
            0.02,
            0.70,
            Seed);
        // Escaped paths are dropped before any statistics, so open rooms bias nothing; their count
        // is reported.
        var escapedRays = CountEscaped(diffusePaths);
        if (escapedRays > 0) {
            var kept = new RayPath[diffusePaths.Length - escapedRays];
            var k = 0;
            foreach (var path in diffusePaths)
                if (!path.Escaped)
                    kept[k++] = path;
            diffusePaths = kept;
        }
        if (diffusePaths.Length == 0)
            throw new InvalidOperationException(
                "Every diffuse ray escaped the geometry, so no statistics remain. " +
                "The room is not closed (large openings or an internal point outside the enclosed volume).");

        Progress?.Invoke("Marking boundary cells", 0.71);
        var boundary = new bool[grid.CellCount];
        foreach (var triangle in worldTriangles) {
            // Vertex cells are marked because walls pass through them, and a partly filled cell
            // would understate the open path length per cell.
            boundary[CellIndexOf(grid, Scaled(triangle.V0))] = true;
            boundary[CellIndexOf(grid, Scaled(triangle.V1))] = true;
            boundary[CellIndexOf(grid, Scaled(triangle.V2))] = true;
        }

        //  Every ray's hit points lie on a wall, so the cells holding them are boundary cells too.
        for (var r = 0; r < diffusePaths.Length; r++) {
            var hits = diffusePaths[r].Hits;
            for (var h = 0; h < hits.Count; h++)
                boundary[CellIndexOf(grid, Scaled(hits[h].Position))] = true;
            // Progress is reported every 4096 rays and at the last, which keeps callback cost low.
            if ((r & 0xFFF) == 0 || r + 1 == diffusePaths.Length)
                Progress?.Invoke("Marking boundary cells", 0.71 + 0.05 * (r + 1.0) / diffusePaths.Length);
        }

        Progress?.Invoke("Collecting diffuse-field statistics", 0.77);
        var pathLengthPerCell = new double[grid.CellCount];
        var hitsPerElement = new long[elementCount];
        double measuredPathTotal = 0;
        long segments = 0;
        for (var r = 0; r < diffusePaths.Length; r++) {
            var hits = diffusePaths[r].Hits;
            // Starting at the onset index, each segment runs from hit h−1 to hit h, so the
            // pre-diffuse segments are never counted.
            for (var h = DiffuseOnsetReflections; h < hits.Count; h++) {
                // The physical length comes from the cumulative hit distances, not from grid
                // space, so the anisotropic grid scale does not distort it.
                var physicalLength = hits[h].Distance - hits[h - 1].Distance;
                measuredPathTotal += physicalLength;
                segments++;
                // Counting hits by the element at the far end of each segment means every sampled
                // segment adds exactly one hit, so hit shares sum to 1.
                hitsPerElement[worldTriangles[hits[h].TriangleIndex].ElementId]++;

                var start = Scaled(hits[h - 1].Position);
                var end = Scaled(hits[h].Position);
                var gridDelta = new Vec3(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
                var gridLength = Math.Sqrt(gridDelta.LengthSquared);
                if (gridLength > 0.0) {
                    // Grid-space traversal lengths are converted back to world length by this
                    // ratio, since each axis is stretched differently.
                    var scale = physicalLength / gridLength;
                    var traversal = VoxelTraversal.Begin(grid, start, end);
                    while (traversal.Next(out var cell, out var enter, out var leave))
                        pathLengthPerCell[cell] += (leave - enter) * scale;
                }
            }
            // Statistics progress is reported every 1024 rays.
            if ((r & 0x3FF) == 0 || r + 1 == diffusePaths.Length)
                Progress?.Invoke("Collecting diffuse-field statistics", 0.77 + 0.20 * (r + 1.0) / diffusePaths.Length);
        }
        if (segments == 0)
            throw new InvalidOperationException(
                "No ray segments survived the diffuse onset. Check that the room is closed and " +
                "the reflection count exceeds the onset.");

        Progress?.Invoke("Estimating effective volume", 0.98);
        double openPathTotal = 0;
        var openCells = 0;
        var fullBoundaryCells = 0;
        for (var cell = 0; cell < grid.CellCount; cell++) {
            if (boundary[cell])
                fullBoundaryCells++;
            else if (pathLengthPerCell[cell] > 0.0) {
                openPathTotal += pathLengthPerCell[cell];
                openCells++;
            }
        }
        if (openCells == 0)
            throw new InvalidOperationException(
                "No boundary-free grid cell was traversed; the geometry is thinner than two grid " +
                "cells on every axis. Increase GridDivisions.");

        var meanCellPath = openPathTotal / openCells; // mean traversed length per open cell
        // If full cells each collect L̄ of path, total path over L̄ counts equivalent cells; 1000
        // over 2 per cell gives 500 cells of volume.
        var effectiveVolume = cellVolume * measuredPathTotal / meanCellPath;
        var meanFreePath = measuredPathTotal / segments;
        // This is the relation m̄ = 4V/S solved for S; with V = 100 and m̄ = 2 the area is 200.
        var effectiveSurfaceArea = 4.0 * effectiveVolume / meanFreePath;
        var effectiveAreas = new double[elementCount];
        for (var element = 0; element < elementCount; element++)
            effectiveAreas[element] = effectiveSurfaceArea * hitsPerElement[element] / segments;

        Progress?.Invoke("Complete", 1.0);
        return new EffectiveGeometryResult(
            effectiveVolume, effectiveAreas, meanFreePath, effectiveSurfaceArea,
            segments, openCells, fullBoundaryCells,
            grid.Nx, grid.Ny, grid.Nz, worldTriangles.Length, escapedRays, diffusePaths.Length);
    }

    private RayPath[] Trace(SoundScene scene, Vec3 source, int rayCount, int maxReflections,
                            string phase, double start, double end, int seed) {
        var tracer = new RayTracer {
            MaxReflections = maxReflections,
            DecayLimitDb = 300.0,
            Seed = seed,
            Progress = fraction => Progress?.Invoke(phase, start + (end - start) * fraction)
        };
        return tracer.Trace(scene, source, FibonacciSphere.Directions(rayCount));
    }

    private static int CellIndexOf(VoxelGrid grid, Vec3 point) {
        var size = grid.CellSize;
        // Points on the maximum face map exactly to index n, and the clamp folds them into the
        // last cell.
        var i = ClampIndex((int)Math.Floor((point.X - grid.Origin.X) / size), grid.Nx);
        var j = ClampIndex((int)Math.Floor((point.Y - grid.Origin.Y) / size), grid.Ny);
        var k = ClampIndex((int)Math.Floor((point.Z - grid.Origin.Z) / size), grid.Nz);
        return grid.Index(i, j, k);
    }

    private static int ClampIndex(int i, int n) {
        if (i < 0)
            return 0;
        return i < n ? i : n - 1;
    }

    private static int CountEscaped(RayPath[] paths) {
        var count = 0;
        foreach (var path in paths)
            if (path.Escaped)
                count++;
        return count;
    }

    private static bool Contains(Aabb bounds, Vec3 point) =>
        point.X >= bounds.Min.X && point.X <= bounds.Max.X &&
        point.Y >= bounds.Min.Y && point.Y <= bounds.Max.Y &&
        point.Z >= bounds.Min.Z && point.Z <= bounds.Max.Z;
}
