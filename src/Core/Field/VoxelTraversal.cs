using Orca.Core.Geometry;
using System;
using System.Linq;

namespace Orca.Core.Field
{
    /// <summary>
    /// Amanatides &amp; Woo ray-grid traversal. The enumeration order is deterministic
    /// (ties broken towards x, then y, then z) so that all voxel-grid quantities are
    /// reproducible. Each step yields (voxel index, entry parameter s, exit parameter s).
    /// </summary>
    public struct VoxelTraversal
    {
        private VoxelGrid _grid;
        private int _ix, _iy, _iz;
        private int _stepX, _stepY, _stepZ;
        private double _sMaxX, _sMaxY, _sMaxZ;
        private double _sDeltaX, _sDeltaY, _sDeltaZ;
        private double _s;          // entry parameter of the current cell
        private double _sExit;      // exit parameter of the segment
        private bool _done;

        /// <summary>Begin traversal of the segment p0 to p1 clipped to the grid bounds.</summary>
        public static VoxelTraversal Begin(VoxelGrid grid, Vec3 p0, Vec3 p1)
        {
            VoxelTraversal t = default;
            t._grid = grid;
            t._done = true;

            Vec3 dir = p1 - p0;
            double length = dir.Length;
            // A zero-length segment yields an empty traversal, since _done stays true.
            if (length <= 0) return t;
            double inv = 1.0 / length;
            Vec3 d = dir * inv;

            // Clip to bounds (slab test).
            Aabb b = grid.Bounds;
            double sStart = 0, sEnd = length;
            for (int k = 0; k < 3; k++)
            {
                double p = p0[k], dk = d[k];
                double lo = b.Min[k], hi = b.Max[k];
                // An axis-parallel ray never crosses that slab, so it is either wholly inside or
                // outside it on that axis.
                if (Math.Abs(dk) < 1e-14)
                {
                    if (p < lo || p > hi) return t;
                }
                else
                {
                    double inv2 = 1.0 / dk;
                    double s1 = (lo - p) * inv2, s2 = (hi - p) * inv2;
                    if (s1 > s2) { double sw = s1; s1 = s2; s2 = sw; }
                    if (s1 > sStart) sStart = s1;
                    if (s2 < sEnd) sEnd = s2;
                    if (sStart > sEnd) return t;
                }
            }

            double eps = 1e-9 * grid.CellSize;
            // Segments that only graze a face or edge are treated as missing the grid.
            if (sEnd - sStart <= eps) return t; // does not actually cross the box interior

            // Stepping eps inward makes the start cell the one being entered, not the neighbour
            // across the boundary face.
            Vec3 start = p0 + d * (sStart + eps); // nudge just inside
            double h = grid.CellSize;
            // Clamping absorbs rounding at the far faces, where floor can give N.
            t._ix = ClampIndex((int)Math.Floor((start.X - grid.Origin.X) / h), grid.Nx);
            t._iy = ClampIndex((int)Math.Floor((start.Y - grid.Origin.Y) / h), grid.Ny);
            t._iz = ClampIndex((int)Math.Floor((start.Z - grid.Origin.Z) / h), grid.Nz);

            SetupAxis(d.X, p0.X, grid.Origin.X, h, t._ix, out t._stepX, out t._sMaxX, out t._sDeltaX);
            SetupAxis(d.Y, p0.Y, grid.Origin.Y, h, t._iy, out t._stepY, out t._sMaxY, out t._sDeltaY);
            SetupAxis(d.Z, p0.Z, grid.Origin.Z, h, t._iz, out t._stepZ, out t._sMaxZ, out t._sDeltaZ);

            t._s = sStart;
            t._sExit = sEnd;
            t._done = false;
            return t;
        }

        private static int ClampIndex(int i, int n) => i < 0 ? 0 : (i >= n ? n - 1 : i);

        /// <summary>
        /// sMax is the segment parameter of the next boundary on this axis and sDelta the parameter
        /// span of one cell; a zero step with infinite sMax means the axis is never chosen.
        /// </summary>
        private static void SetupAxis(double d, double p0, double origin, double h, int index,
            out int step, out double sMax, out double sDelta)
        {
            if (d > 1e-14)
            {
                step = 1;
                sMax = (origin + (index + 1) * h - p0) / d;
                sDelta = h / d;
            }
            else if (d < -1e-14)
            {
                step = -1;
                sMax = (origin + index * h - p0) / d;
                sDelta = -h / d;
            }
            else
            {
                step = 0;
                sMax = double.PositiveInfinity;
                sDelta = double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Advance to the next cell. Returns false when the segment is exhausted.
        /// </summary>
        public bool Next(out int cellIndex, out double s0, out double s1)
        {
            cellIndex = -1;
            s0 = s1 = 0;
            if (_done) return false;

            cellIndex = _grid.Index(_ix, _iy, _iz);
            s0 = _s;

            // Parameter at which we leave the current cell.
            double sNext = Math.Min(_sMaxX, Math.Min(_sMaxY, _sMaxZ));
            if (sNext >= _sExit)
            {
                s1 = _sExit;
                _done = true;
                return true;
            }
            // Clamped so a cell never reports an exit before its entry when rounding puts
            // boundaries slightly behind.
            s1 = Math.Max(sNext, s0);
            _s = s1;

            // Step along the axis with the smallest t_max (ties: x, then y, then z).
            if (_sMaxX <= _sMaxY && _sMaxX <= _sMaxZ)
            {
                _ix += _stepX;
                _sMaxX += _sDeltaX;
                // Leaving the grid ends the traversal after this cell has already been yielded.
                if (_ix < 0 || _ix >= _grid.Nx) _done = true;
            }
            else if (_sMaxY <= _sMaxZ)
            {
                _iy += _stepY;
                _sMaxY += _sDeltaY;
                if (_iy < 0 || _iy >= _grid.Ny) _done = true;
            }
            else
            {
                _iz += _stepZ;
                _sMaxZ += _sDeltaZ;
                if (_iz < 0 || _iz >= _grid.Nz) _done = true;
            }
            return true;
        }
    }
}
