namespace Orca.Core.Geometry
{
    /// <summary>
    /// Outcome of <see cref="VoxelVolume.Estimate"/>. Volume is zero when the flood fill leaked,
    /// that is, when the mesh has a gap and no interior could be separated.
    /// </summary>
    public sealed class VoxelVolumeResult
    {
        public double Volume { get; }
        public long InteriorCells { get; }
        public long WallCells { get; }
        public bool Leaked { get; }
        public double CellSize { get; }
        public int Nx { get; }
        public int Ny { get; }
        public int Nz { get; }

        public VoxelVolumeResult(double volume, long interiorCells, long wallCells, bool leaked,
            double cellSize, int nx, int ny, int nz)
        {
            Volume = volume;
            InteriorCells = interiorCells;
            WallCells = wallCells;
            Leaked = leaked;
            CellSize = cellSize;
            Nx = nx;
            Ny = ny;
            Nz = nz;
        }
    }
}
