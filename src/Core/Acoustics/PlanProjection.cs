using System;
using System.Globalization;
using System.Text;

namespace Orca.Core.Acoustics
{
    /// <summary>
    /// Plan-view silhouette of a triangulated building. The triangles' xy extent is rasterized
    /// onto a grid (~longAxisCells cells on the long axis): cells are marked by sampling every
    /// edge at half-cell spacing and by testing cell centers inside triangles; a flood fill from
    /// the grid border separates outside cells from the building and its enclosed holes. Each row
    /// of non-outside cells is emitted as a rectangle "x,y,w,h" in metres, separated by ';' after
    /// the prefix "R|"; at most 8000 rectangles are written.
    /// </summary>
    public static class PlanProjection
    {
        /// <summary>Builds the "R|…" spec; null when there are no triangles, the extent is
        /// degenerate, or no building cells are found.</summary>
        public static string BuildFilledSpec(Orca.Core.Geometry.Triangle[] triangles,
                                             double metersPerUnit, int longAxisCells = 144)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            if (triangles.Length == 0 || !(metersPerUnit > 0.0) || longAxisCells < 8) return null;

            double minx = double.PositiveInfinity, maxx = double.NegativeInfinity;
            double miny = double.PositiveInfinity, maxy = double.NegativeInfinity;
            foreach (var t in triangles)
            {
                minx = Math.Min(minx, Math.Min(t.V0.X, Math.Min(t.V1.X, t.V2.X)));
                maxx = Math.Max(maxx, Math.Max(t.V0.X, Math.Max(t.V1.X, t.V2.X)));
                miny = Math.Min(miny, Math.Min(t.V0.Y, Math.Min(t.V1.Y, t.V2.Y)));
                maxy = Math.Max(maxy, Math.Max(t.V0.Y, Math.Max(t.V1.Y, t.V2.Y)));
            }
            double spanX = maxx - minx;
            double spanY = maxy - miny;
            if (!(spanX > 0.0) || !(spanY > 0.0)) return null;

            double cell = Math.Max(spanX, spanY) / longAxisCells;
            // With one empty cell on each side, every border cell lies outside the geometry, so
            // the fill reaches the whole exterior.
            double originX = minx - cell; // one empty border cell guarantees a connected outside
            double originY = miny - cell;
            // Example: span 100 by 50 with 144 cells gives cell ≈0.694, nx = 147 and ny = 75.
            int nx = Math.Max(5, (int)Math.Ceiling(spanX / cell) + 3);
            int ny = Math.Max(5, (int)Math.Ceiling(spanY / cell) + 3);
            var occupied = new bool[nx * ny];

            foreach (var t in triangles)
            {
                // Conservative coverage: an edge falling between two cells would otherwise let the
                // outside fill leak through a thin triangle; half-cell edge sampling closes that.
                SampleEdge(t.V0.X, t.V0.Y, t.V1.X, t.V1.Y, cell, Mark);
                SampleEdge(t.V1.X, t.V1.Y, t.V2.X, t.V2.Y, cell, Mark);
                SampleEdge(t.V2.X, t.V2.Y, t.V0.X, t.V0.Y, cell, Mark);
                double txmin = Math.Min(t.V0.X, Math.Min(t.V1.X, t.V2.X));
                double txmax = Math.Max(t.V0.X, Math.Max(t.V1.X, t.V2.X));
                double tymin = Math.Min(t.V0.Y, Math.Min(t.V1.Y, t.V2.Y));
                double tymax = Math.Max(t.V0.Y, Math.Max(t.V1.Y, t.V2.Y));
                // Truncation acts as a floor, as in Mark, because the coordinates are at or above
                // origin plus one cell.
                int ix0 = Math.Max(0, (int)((txmin - originX) / cell));
                int ix1 = Math.Min(nx - 1, (int)((txmax - originX) / cell));
                int iy0 = Math.Max(0, (int)((tymin - originY) / cell));
                int iy1 = Math.Min(ny - 1, (int)((tymax - originY) / cell));
                for (int iy = iy0; iy <= iy1; iy++)
                    for (int ix = ix0; ix <= ix1; ix++)
                    {
                        // Cells already marked skip the point test.
                        if (occupied[ix + nx * iy]) continue;
                        double gx = originX + (ix + 0.5) * cell;
                        double gy = originY + (iy + 0.5) * cell;
                        if (PointInTriangleXY(gx, gy, t.V0.X, t.V0.Y, t.V1.X, t.V1.Y, t.V2.X, t.V2.Y))
                            occupied[ix + nx * iy] = true;
                    }
            }

            // Flood fill from the border seeds; anything unreachable and unoccupied is a hole inside
            // the outline and is filled silently (plan views show the building as a solid mass).
            var outside = new bool[nx * ny];
            // Each cell joins the queue at most once, so nx*ny slots are always enough.
            var queue = new int[nx * ny];
            int head = 0, tail = 0;
            // The corner cells are seeded by the row loop, so the column loop skips the first
            // and last rows.
            for (int ix = 0; ix < nx; ix++) { Seed(ix, 0); Seed(ix, ny - 1); }
            for (int iy = 1; iy < ny - 1; iy++) { Seed(0, iy); Seed(nx - 1, iy); }
            while (head < tail)
            {
                int c = queue[head++];
                int px = c % nx, py = c / nx;
                if (px > 0) Seed(px - 1, py);
                if (px + 1 < nx) Seed(px + 1, py);
                if (py > 0) Seed(px, py - 1);
                if (py + 1 < ny) Seed(px, py + 1);
            }

            var sb = new StringBuilder("R|");
            int count = 0;
            // The border rows and columns are outside by construction, so they are not scanned.
            for (int iy = 1; iy < ny - 1 && count < 8000; iy++)
            {
                int ix = 1;
                while (ix < nx - 1 && count < 8000)
                {
                    while (ix < nx - 1 && (!occupied[ix + nx * iy] && outside[ix + nx * iy])) ix++;
                    if (ix >= nx - 1) break;
                    int start = ix;
                    while (ix < nx - 1 && (occupied[ix + nx * iy] || !outside[ix + nx * iy])) ix++;
                    double rx = (originX + start * cell) * metersPerUnit;
                    // Each rectangle is one cell high, with its lower-left corner in metres.
                    double ry = (originY + iy * cell) * metersPerUnit;
                    double rw = (ix - start) * cell * metersPerUnit;
                    double rh = cell * metersPerUnit;
                    if (count > 0) sb.Append(';');
                    sb.Append(rx.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                      .Append(ry.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                      .Append(rw.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                      .Append(rh.ToString("0.###", CultureInfo.InvariantCulture));
                    count++;
                }
            }

            // When nothing in the interior is building, no spec is returned.
            return count > 0 ? sb.ToString() : null;

            void Mark(double x, double y)
            {
                int ix = (int)((x - originX) / cell), iy = (int)((y - originY) / cell);
                // Clamping keeps points on the exact max edge inside the grid.
                if (ix < 0) ix = 0; else if (ix >= nx) ix = nx - 1;
                if (iy < 0) iy = 0; else if (iy >= ny) iy = ny - 1;
                occupied[ix + nx * iy] = true;
            }

            void Seed(int ix, int iy)
            {
                int idx = ix + nx * iy;
                if (occupied[idx] || outside[idx]) return;
                outside[idx] = true;
                queue[tail++] = idx;
            }
        }

        static void SampleEdge(double x1, double y1, double x2, double y2, double cell, Action<double, double> mark)
        {
            double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            // Steps at most half a cell apart hit every cell the edge crosses.
            int steps = Math.Max(1, (int)Math.Ceiling(len / (0.5 * cell)));
            for (int i = 0; i <= steps; i++)
            {
                double f = i / (double)steps;
                mark(x1 + f * (x2 - x1), y1 + f * (y2 - y1));
            }
        }

        static bool PointInTriangleXY(double px, double py, double ax, double ay, double bx, double by, double cx, double cy)
        {
            double d1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            double d2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            double d3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            // Points on an edge count as inside, so either winding order works.
            bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
            bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNeg && hasPos);
        }
    }
}
