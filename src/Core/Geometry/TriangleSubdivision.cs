using System;
using System.Collections.Generic;

namespace Orca.Core.Geometry
{
    /// <summary>
    /// Uniform refinement of room meshes, so that large faces are traced and mapped with
    /// triangles of about the target edge length instead of a few long slivers.
    /// </summary>
    public static class TriangleSubdivision
    {
        /// <summary>
        /// Splits every triangle of an element into n x n smaller ones, with one n per element
        /// chosen from the element's mean triangle area: n is the target length divided into the
        /// edge of a right isosceles triangle of that area, at least 1. Material, element id and
        /// winding are kept. <paramref name="divisionsByElement"/> is indexed by element id.
        /// </summary>
        public static Triangle[] RefineByElementMeanArea(List<Triangle> triangles, int elementCount,
            double targetLength, out int[] divisionsByElement)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            if (!(targetLength > 0)) throw new ArgumentOutOfRangeException(nameof(targetLength));

            var area = new double[elementCount];
            var count = new int[elementCount];
            foreach (var t in triangles)
            {
                area[t.ElementId] += t.Area;
                count[t.ElementId]++;
            }

            divisionsByElement = new int[elementCount];
            for (int e = 0; e < elementCount; e++)
            {
                double mean = count[e] > 0 ? area[e] / count[e] : 0.0;
                double edge = Math.Sqrt(2.0 * mean);
                divisionsByElement[e] = Math.Max(1, (int)Math.Ceiling(edge / targetLength - 1e-9));
            }

            var refined = new List<Triangle>(triangles.Count);
            foreach (var t in triangles)
            {
                int n = divisionsByElement[t.ElementId];
                if (n == 1) { refined.Add(t); continue; }
                // Barycentric lattice: point (i, j) = V0 + E1 * i/n + E2 * j/n, i + j <= n. Each
                // lattice cell gives an upright and, except on the diagonal, an inverted triangle,
                // both wound as the parent.
                Vec3 P(int i, int j) => t.V0 + t.E1 * ((double)i / n) + t.E2 * ((double)j / n);
                for (int j = 0; j < n; j++)
                {
                    for (int i = 0; i < n - j; i++)
                    {
                        refined.Add(new Triangle(P(i, j), P(i + 1, j), P(i, j + 1), t.MaterialIndex, t.ElementId));
                        if (i + j + 1 < n)
                            refined.Add(new Triangle(P(i + 1, j), P(i + 1, j + 1), P(i, j + 1), t.MaterialIndex, t.ElementId));
                    }
                }
            }
            return refined.ToArray();
        }
    }
}
