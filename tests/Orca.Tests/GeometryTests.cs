/*
 * Tests the geometry core on the 10 × 8 × 3 m box that Room builds from Primitives.Box. The first
 * test checks that a uniform triangle grid answers nearest-hit and occlusion queries as a BVH
 * does, including excluded triangles, minimum distances, misses and rays from outside. The second
 * checks voxel volume estimation on the closed box and on the box without its ceiling. The third
 * checks that subdivision by element mean area keeps each element's area, material and facing.
 */
using System.Collections.Generic;
using System.Linq;
using Orca.Core.Geometry;
using Xunit;

namespace Orca.Tests
{
    public class GeometryTests
    {
        static Triangle[] Room() => Primitives.Box(new Vec3(0, 0, 0), new Vec3(10, 8, 3)).ToArray();

        [Fact]
        public void TriangleGridAnswersAsBvhDoes()
        {
            var tris = Room();
            // An inner obstacle, so that rays meet nearer and farther faces.
            tris = tris.Concat(Primitives.Box(new Vec3(4, 3, 1), new Vec3(5, 4, 2), 0, 1)).ToArray();
            IRayAccel grid = TriangleGrid.Build(tris, 8.0, 8000000);
            IRayAccel bvh = Bvh.Build(tris);
            var origin = new Vec3(2, 2, 1.5);
            for (int i = 0; i < 200; i++)
            {
                // Golden-angle spiral: z is evenly spaced over (-1, 1), r = √(1 − z²) keeps each
                // direction at unit length, and 2.399963 rad steps phi, so the 200 rays spread
                // evenly over the sphere.
                double u = (i + 0.5) / 200.0, phi = i * 2.399963;
                double z = 1 - 2 * u, r = System.Math.Sqrt(1 - z * z);
                var d = new Vec3(r * System.Math.Cos(phi), r * System.Math.Sin(phi), z);
                Assert.Equal(bvh.NearestHit(origin, d, -1, 1e-9, out int tb, out double db),
                    grid.NearestHit(origin, d, -1, 1e-9, out int tg, out double dg));
                Assert.Equal(db, dg, 9);
                // Element IDs are compared rather than triangle indices, so the two structures may
                // report different triangles of the same element.
                Assert.Equal(tris[tb].ElementId, tris[tg].ElementId);
                // Occlusion is tested out to 4 units along each direction.
                Assert.Equal(bvh.IsOccluded(origin, d, 4.0), grid.IsOccluded(origin, d, 4.0));
            }

            // The excluded triangle and minDistance are skipped; a ray pointing away misses.
            var toX = new Vec3(1, 0, 0);
            Assert.True(grid.NearestHit(new Vec3(1, 3.5, 1.5), toX, -1, 1e-9, out int first, out double d1));
            // From x = 1 along +x, the obstacle's near face at x = 4 is 3 units away.
            Assert.Equal(3.0, d1, 9);
            Assert.True(grid.NearestHit(new Vec3(1, 3.5, 1.5), toX, first, 1e-9, out int second, out double d2));
            Assert.NotEqual(first, second);
            // A minimum distance of 3.5 skips the x = 4 face, so the obstacle's far face at x = 5
            // is hit at 4.
            Assert.True(grid.NearestHit(new Vec3(1, 3.5, 1.5), toX, -1, 3.5, out _, out double d3));
            Assert.Equal(4.0, d3, 9);
            // Starting at x = 20, beyond the room's x = 10 wall and pointing away from it, the ray
            // finds nothing: index -1 and infinite distance.
            Assert.False(grid.NearestHit(new Vec3(20, 3.5, 1.5), toX, -1, 1e-9, out int none, out double inf));
            Assert.Equal(-1, none);
            Assert.True(double.IsPositiveInfinity(inf));

            // A ray from outside is clipped to the grid and finds the outer wall first.
            Assert.True(grid.NearestHit(new Vec3(-5, 3.5, 1.5), toX, -1, 1e-9, out _, out double d4));
            // From x = -5, the outer wall at x = 0 is 5 units ahead, so it is hit before any inner
            // face.
            Assert.Equal(5.0, d4, 9);
        }

        [Fact]
        public void VoxelVolumeOfClosedAndLeakingBox()
        {
            // Every face of the box faces out.
            Assert.All(Room(), t => Assert.True(Vec3.Dot(t.Normal, t.Centroid - new Vec3(5, 4, 1.5)) > 0));
            var closed = VoxelVolume.Estimate(Room(), 0.25);
            Assert.False(closed.Leaked);
            Assert.InRange(closed.Volume, 240 * 0.9, 240 * 1.1);

            // Without its ceiling the box leaks and has no volume.
            var open = Room().Where(t => t.Normal.Z < 0.5).ToList();
            var leaked = VoxelVolume.Estimate(open, 0.25);
            Assert.True(leaked.Leaked);
            Assert.Equal(0.0, leaked.Volume);
        }

        [Fact]
        public void SubdivisionKeepsAreaElementsAndWinding()
        {
            var tris = Primitives.Box(new Vec3(0, 0, 0), new Vec3(10, 8, 3), 0, 0)
                .Concat(Primitives.Box(new Vec3(20, 0, 0), new Vec3(21, 1, 1), 1, 1)).ToList();
            var refined = TriangleSubdivision.RefineByElementMeanArea(tris, 2, 1.0, out int[] divisions);
            // The big box, 268 m2, is far above the mean element area and gets split, while the 6
            // m2 unit box keeps a division of 1.
            Assert.True(divisions[0] > 1);
            Assert.Equal(1, divisions[1]);
            for (int e = 0; e < 2; e++)
            {
                Assert.Equal(tris.Where(t => t.ElementId == e).Sum(t => t.Area),
                    refined.Where(t => t.ElementId == e).Sum(t => t.Area), 9);
                Assert.All(refined.Where(t => t.ElementId == e), t => Assert.Equal(e, t.MaterialIndex));
            }
            // Each of the big box's 12 triangles becomes divisions[0]² smaller ones, and the unit
            // box keeps its 12; a division of 3 gives 12 × 9 + 12 = 120.
            Assert.Equal(12 * divisions[0] * divisions[0] + 12, refined.Length);
            // Every small triangle faces the way its parent does.
            Assert.All(refined.Where(t => t.ElementId == 0), t =>
                Assert.Contains(tris, p => p.ElementId == 0 && Vec3.Dot(p.Normal, t.Normal) > 0.999 &&
                    System.Math.Abs(Vec3.Dot(p.Normal, t.Centroid - p.V0)) < 1e-9));
        }
    }
}
