/*
 * Describes a uniform cubic-cell grid by its origin, cell size and per-axis counts. It converts
 * between (ix, iy, iz) triples, flat indices and cell-center positions. FromBounds sizes a grid to
 * cover a box, and Decompose inverts Index.
 */
using Orca.Core.Geometry;
using System;
using System.Linq;

namespace Orca.Core.Field
{
    /// <summary>
    /// Axis-aligned voxel grid.
    /// Cell index = ix + Nx * (iy + Ny * iz), with ix the fastest-varying dimension.
    /// </summary>
    public sealed class VoxelGrid
    {
        public Vec3 Origin { get; }
        public double CellSize { get; }
        public int Nx { get; }
        public int Ny { get; }
        public int Nz { get; }

        public int CellCount => Nx * Ny * Nz;
        public double CellVolume => CellSize * CellSize * CellSize;

        /// <summary>
        /// Bounds span whole cells, so they may reach past the box given to FromBounds.
        /// </summary>
        public Aabb Bounds => new Aabb(Origin, Origin + new Vec3(Nx * CellSize, Ny * CellSize, Nz * CellSize));

        public VoxelGrid(Vec3 origin, double cellSize, int nx, int ny, int nz)
        {
            // The negated comparison also rejects NaN; each axis needs at least one cell.
            if (!(cellSize > 0)) throw new ArgumentOutOfRangeException(nameof(cellSize));
            if (nx < 1 || ny < 1 || nz < 1) throw new ArgumentOutOfRangeException("Cell count must be at least 1 on each axis.");
            Origin = origin;
            CellSize = cellSize;
            Nx = nx;
            Ny = ny;
            Nz = nz;
        }

        /// <summary>Grid covering the bounds, with at least one cell per axis.</summary>
        public static VoxelGrid FromBounds(Aabb bounds, double cellSize)
        {
            if (bounds.IsEmpty) throw new ArgumentException("The bounding box is empty.", nameof(bounds));
            if (!(cellSize > 0)) throw new ArgumentOutOfRangeException(nameof(cellSize));
            Vec3 size = bounds.Max - bounds.Min;
            // Rounds up with a 1e-9 tolerance, so an exact fit adds no extra cell; for example, a
            // size of 2.0 with cell size 0.5 gives 4, and a flat axis still gets 1.
            int nx = Math.Max(1, (int)Math.Ceiling(size.X / cellSize - 1e-9));
            int ny = Math.Max(1, (int)Math.Ceiling(size.Y / cellSize - 1e-9));
            int nz = Math.Max(1, (int)Math.Ceiling(size.Z / cellSize - 1e-9));
            return new VoxelGrid(bounds.Min, cellSize, nx, ny, nz);
        }

        public int Index(int ix, int iy, int iz) => ix + Nx * (iy + Ny * iz);

        public void Decompose(int index, out int ix, out int iy, out int iz)
        {
            // Inverse of Index: with Nx = 4 and Ny = 3, index 17 gives ix = 1, then 17 / 4 = 4
            // splits into iy = 1 and iz = 1.
            ix = index % Nx;
            int t = index / Nx;
            iy = t % Ny;
            iz = t / Ny;
        }

        /// <summary>
        /// Each center sits half a cell in from the cell's lower corner on every axis.
        /// </summary>
        public Vec3 CellCenter(int ix, int iy, int iz)
            => Origin + new Vec3((ix + 0.5) * CellSize, (iy + 0.5) * CellSize, (iz + 0.5) * CellSize);

        public Vec3 CellCenter(int index)
        {
            Decompose(index, out int ix, out int iy, out int iz);
            return CellCenter(ix, iy, iz);
        }
    }
}
