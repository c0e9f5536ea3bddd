using System;
using System.Collections.Generic;
using Orca.Core.Field;

namespace Orca.Core.Geometry
{
    /// <summary>
    /// Estimates the enclosed volume of a closed triangle mesh by voxelization and
    /// flood fill. Wall triangles are rasterized into the grid, the exterior is
    /// flood filled from the grid's boundary shell, and every cell the fill cannot
    /// reach counts as inside. Wall cells count as half a cell. When no cell is
    /// left inside, the mesh leaked and the volume is reported as 0.
    /// </summary>
    public static class VoxelVolume
    {
        /// <summary>
        /// Guards memory: the state array holds one byte per cell, so 100 million cells already
        /// take about 100 MB.
        /// </summary>
        const long MaxCells = 100_000_000;

        public static VoxelVolumeResult Estimate(IReadOnlyList<Triangle> triangles, double cellSize)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            if (triangles.Count == 0) throw new ArgumentException("No triangles.", nameof(triangles));
            if (!(cellSize > 0)) throw new ArgumentOutOfRangeException(nameof(cellSize));

            var bounds = Aabb.Empty;
            foreach (var tri in triangles) bounds.Union(tri.Bounds);
            // Inflating by a full cell on every side leaves a ring of empty cells around the
            // walls, so the boundary shell always lies outside the mesh.
            bounds.Inflate(cellSize);

            var grid = VoxelGrid.FromBounds(bounds, cellSize);
            // The product is taken in long so that a large grid is rejected here rather than
            // overflowing int.
            long total = (long)grid.Nx * grid.Ny * grid.Nz;
            if (total > MaxCells)
                throw new InvalidOperationException(
                    $"Too many cells for volume estimation ({total:n0}). Increase the cell width.");

            int nx = grid.Nx, ny = grid.Ny, nz = grid.Nz;
            // 0 = interior (not reached), 1 = wall, 2 = exterior fill.
            var state = new byte[total];

            // Rasterize wall triangles. Uniform barycentric sampling at a third
            // of a cell marks every cell the triangle passes through.
            double cs = grid.CellSize;
            var origin = grid.Origin;
            foreach (var tri in triangles)
            {
                double edge = Math.Max(tri.E1.Length, Math.Max(tri.E2.Length, (tri.E2 - tri.E1).Length));
                // Sampling at a third of a cell keeps the gap between samples under one cell.
                // Example: a 3 m edge with 0.3 m cells gives n = 30 and a spacing of 0.1 m.
                int n = Math.Max(1, (int)Math.Ceiling(edge / (cs / 3)));
                double step = 1.0 / n;
                for (int i = 0; i <= n; i++)
                {
                    var row = tri.V0 + tri.E1 * (i * step);
                    // j stops at n - i so every sample stays inside the triangle, where the two
                    // barycentric weights sum to at most 1.
                    for (int j = 0; j <= n - i; j++)
                    {
                        var p = row + tri.E2 * (j * step);
                        // Samples that fall outside the grid through rounding are clamped onto the
                        // nearest edge cell instead of indexing out of range.
                        int ix = ClampIndex((p.X - origin.X) / cs, nx);
                        int iy = ClampIndex((p.Y - origin.Y) / cs, ny);
                        int iz = ClampIndex((p.Z - origin.Z) / cs, nz);
                        state[grid.Index(ix, iy, iz)] = 1;
                    }
                }
            }

            // Boundary shell. The grid is inflated by the full cell size, so
            // every wall sits at least one cell inside it; the exterior is
            // connected to this shell and is flood filled from it.
            var queue = new Queue<int>();
            // Seeding from all six faces reaches exterior pockets that are cut off from any single
            // face.
            SeedShell(grid, state, queue);
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                grid.Decompose(index, out int ix, out int iy, out int iz);
                TryFill(grid, state, queue, ix - 1, iy, iz);
                TryFill(grid, state, queue, ix + 1, iy, iz);
                TryFill(grid, state, queue, ix, iy - 1, iz);
                TryFill(grid, state, queue, ix, iy + 1, iz);
                TryFill(grid, state, queue, ix, iy, iz - 1);
                TryFill(grid, state, queue, ix, iy, iz + 1);
            }

            long interior = 0;
            long wall = 0;
            for (long c = 0; c < total; c++)
            {
                // State 2 cells are exterior and are counted in neither total.
                if (state[c] == 0) interior++;
                else if (state[c] == 1) wall++;
            }
            // When the fill reaches every non-wall cell, the mesh has a gap and no volume can be
            // separated from the outside.
            bool leaked = interior == 0;
            return new VoxelVolumeResult(
                leaked ? 0.0 : (interior + 0.5 * wall) * grid.CellVolume,
                interior, wall, leaked, cs, nx, ny, nz);
        }

        static int ClampIndex(double v, int count)
        {
            // Floor rather than truncation, so a slightly negative coordinate maps to -1 and is
            // clamped to 0, not rounded toward 0.
            int i = (int)Math.Floor(v);
            return i < 0 ? 0 : (i >= count ? count - 1 : i);
        }

        static void SeedShell(VoxelGrid grid, byte[] state, Queue<int> queue)
        {
            void Seed(int ix, int iy, int iz)
            {
                int i = grid.Index(ix, iy, iz);
                // Wall cells and cells already seeded are skipped, so edge and corner cells shared
                // by two faces are queued only once.
                if (state[i] != 0) return;
                state[i] = 2;
                queue.Enqueue(i);
            }
            int nx = grid.Nx, ny = grid.Ny, nz = grid.Nz;
            for (int iy = 0; iy < ny; iy++)
                for (int ix = 0; ix < nx; ix++) { Seed(ix, iy, 0); Seed(ix, iy, nz - 1); }
            for (int iz = 0; iz < nz; iz++)
                for (int ix = 0; ix < nx; ix++) { Seed(ix, 0, iz); Seed(ix, ny - 1, iz); }
            for (int iz = 0; iz < nz; iz++)
                for (int iy = 0; iy < ny; iy++) { Seed(0, iy, iz); Seed(nx - 1, iy, iz); }
        }

        /// <summary>
        /// Cells outside the grid are ignored, so the six neighbour calls need no bounds checks of
        /// their own.
        /// </summary>
        static void TryFill(VoxelGrid grid, byte[] state, Queue<int> queue, int ix, int iy, int iz)
        {
            if (ix < 0 || ix >= grid.Nx || iy < 0 || iy >= grid.Ny || iz < 0 || iz >= grid.Nz) return;
            int i = grid.Index(ix, iy, iz);
            // Marking a cell as soon as it is queued keeps the queue to at most one entry per
            // cell.
            if (state[i] != 0) return;
            state[i] = 2;
            queue.Enqueue(i);
        }
    }
}
