/*
 * Tests the field solver on a 10 × 8 × 3 m box whose six faces share absorption 0.2 and scattering
 * 0.3. The box is traced lazily once from seed 1 with 3000 Fibonacci-sphere directions, and that
 * trace is shared by every test. Solve maps it into an AcousticField with 90 dB source power and a
 * 0.5 receiver radius, optionally with reverberation mapping, under a memory cap in GB.
 * ReachedCells lists the cells valid in the 1 kHz band with their distance from the source. The
 * tests compare level falloff with diffuse-field theory and arrival times with the direct-sound
 * time, then check mapped T30 against Sabine and against a repeat solve, the decay end with a tiny
 * residue, and the memory-cap grouping and refusal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Orca.Core.Acoustics;
using Orca.Core.Field;
using Orca.Core.Geometry;
using Orca.Core.Sampling;
using Orca.Core.Scenes;
using Orca.Core.Solver;
using Xunit;

namespace Orca.Tests
{
    public class FieldSolverTests
    {
        const double C = 343.0, Absorption = 0.2, Radius = 0.5;
        const int Band = 3; // 1 kHz
        static readonly Vec3 Source = new Vec3(3.0, 3.0, 1.5);
        static readonly BandDefinition Bands = BandDefinition.OctaveBands125To4k();

        /// <summary>A 10 x 8 x 3 m box, traced once for all tests.</summary>
        static readonly Lazy<(SoundScene Scene, RayPath[] Paths)> Room = new Lazy<(SoundScene, RayPath[])>(() =>
        {
            var scene = new SoundScene(Primitives.Box(new Vec3(0, 0, 0), new Vec3(10, 8, 3)),
                new[] { Material.Uniform(6, Absorption, scattering: 0.3) });
            // A fixed seed keeps the trace, and with it every result compared across tests and
            // repeat solves, the same from run to run.
            var tracer = new RayTracer { SpeedOfSound = C, AirAttenuation = Bands.AirAttenuation, Seed = 1 };
            return (scene, tracer.Trace(scene, Source, FibonacciSphere.Directions(3000)));
        });

        static AcousticField Solve(bool reverb, double maxGb, out FieldSolverStats stats) =>
            FieldSolver.Solve(Room.Value.Scene, Source, Room.Value.Paths, Bands, C, Bands.AirAttenuation,
                1.0, 90.0, reverb, Radius, maxGb, out stats);

        static IEnumerable<(int Cell, double Distance)> ReachedCells(AcousticField field) =>
            Enumerable.Range(0, field.CellCount).Where(i => field.IsValid(Band, i))
                .Select(i => (i, (field.Grid.CellCenter(i) - Source).Length));

        /// <summary>
        /// Only upper bounds are checked, because the cells that overhang the walls are the last
        /// layers along each axis.
        /// </summary>
        static bool IsInRoom(Vec3 p) => p.X < 10 && p.Y < 8 && p.Z < 3;

        [Fact]
        public void SplFallsWithDistanceOnTheDiffuseFieldScale()
        {
            var field = Solve(false, 4.0, out var stats);
            Assert.False(stats.ReverbMapped);
            Assert.Equal(0, stats.EscapedRays);
            // With a 4 GB cap all six bands fit in one group, and at least one worker deposits
            // energy.
            Assert.True(stats.HistogramGb > 0 && stats.BandGroupSize == 6 && stats.DepositWorkers >= 1);
            var cells = ReachedCells(field).ToList();
            // Without reverberation mapping, every cell of the grid must hold a valid 1 kHz value.
            Assert.Equal(field.CellCount, cells.Count);

            double MeanSpl(double from, double to) => cells.Where(c => c.Distance >= from && c.Distance < to)
                .Average(c => field.GetMetric(FieldMetric.Spl, Band, c.Cell));
            double near = MeanSpl(0, 1.5), mid = MeanSpl(1.5, 3), far = MeanSpl(5, 99);
            // The near band must be more than 1 dB above the mid band, for example 82 against 80
            // dB.
            Assert.True(near > mid + 1 && mid > far, $"{near:f1} / {mid:f1} / {far:f1} dB");

            // Far from the source the level approaches Lw + 10 lg(4/R), R = S a / (1 - a).
            double surface = 2 * (10 * 8 + 10 * 3 + 8 * 3);
            // Surface 268 m2 gives R = 268 × 0.2 / 0.8 = 67 and 4 / R ≈ 0.0597; with ρc = 1.2 ×
            // 343 and the 1e-12 W and (2e-5 Pa)² references the level is 90 + 10 lg(0.0614) ≈ 77.9
            // dB, so far must lie between about 74.9 and 78.9 dB.
            double diffuse = 90.0 + 10 * Math.Log10(1.2 * C * 4 * (1 - Absorption) / (surface * Absorption) * 1e-12 / 4e-10);
            Assert.InRange(far, diffuse - 3, diffuse + 1);
        }

        [Fact]
        public void ArrivalIsTheDirectSoundTime()
        {
            var field = Solve(false, 4.0, out _);
            // The last cell layers hang past the walls, so their centres do not see the source.
            var inRoom = ReachedCells(field).Where(c => IsInRoom(field.Grid.CellCenter(c.Cell))).ToList();
            Assert.True(inRoom.Count > 1000);
            foreach (var (cell, distance) in inRoom)
                Assert.InRange(field.GetMetric(FieldMetric.ArrivalTime, Band, cell) - distance / C, -1e-6, 1e-6);
        }

        [Fact]
        public void MappedT30IsNearSabineAndRepeatable()
        {
            var field = Solve(true, 4.0, out var stats);
            Assert.True(stats.ReverbMapped);
            double[] t30 = ReachedCells(field).Select(c => field.GetMetric(FieldMetric.T30, Band, c.Cell)).ToArray();
            Assert.All(t30, t => Assert.True(t > 0 && !double.IsInfinity(t)));
            double surface = 2 * (10 * 8 + 10 * 3 + 8 * 3);
            double sabine = ReverberationEstimate.Sabine(240, surface * Absorption, Bands.AirAttenuation[Band], C);
            Array.Sort(t30);
            // The median T30 of the sorted cell values must lie within 35% of the Sabine value
            // computed with 1 kHz air attenuation.
            Assert.InRange(t30[t30.Length / 2], 0.65 * sabine, 1.35 * sabine);

            var again = Solve(true, 4.0, out _);
            for (int i = 0; i < field.CellCount; i++)
                Assert.Equal(field.GetMetric(FieldMetric.T30, Band, i), again.GetMetric(FieldMetric.T30, Band, i));
        }

        [Fact]
        public void DecayEndsAtTheLastEnergyBinDespiteARoundingResidue()
        {
            // Summed in double, 1 + 1e-10 + 1e-3 (floats) less each bin leaves about 7e-18.
            var field = new AcousticField(new VoxelGrid(new Vec3(0, 0, 0), 1.0, 1, 1, 1), Bands, 1.0, C, 90.0, Source);
            var binning = new TimeBinning();
            var histogram = new float[binning.Count];
            // Only the first three of the binning's bins hold energy, and every later bin stays
            // zero.
            histogram[0] = 1f; histogram[1] = 1e-10f; histogram[2] = 1e-3f;
            FieldCompressor.CompressBand(field, Band, histogram, binning, null);
            // -30 dB is passed in the first bin; the last bin takes the rest, so -40 dB is never reached.
            Assert.InRange(field.GetDecayTime(Band, 0, 20), 0, 0.001);
            Assert.True(double.IsNaN(field.GetDecayTime(Band, 0, 40)));
        }

        [Fact]
        public void AMemoryCapBelowTheNeedRefusesWithTheRequiredGb()
        {
            Solve(false, 4.0, out var stats);
            // HistogramGb covers one group of all six bands at 4 GB, so dividing by the group size
            // gives the need of one band.
            double perBand = stats.HistogramGb / stats.BandGroupSize;
            // Room for three bands runs them in two groups; less than one band is refused.
            Solve(false, 3.5 * perBand, out var grouped);
            Assert.Equal(3, grouped.BandGroupSize);
            var error = Assert.Throws<InvalidOperationException>(() => Solve(false, 0.5 * perBand, out _));
            // The message states the per-band need in three significant figures with invariant
            // culture, for example 0.0123 GB.
            Assert.Contains(perBand.ToString("G3", CultureInfo.InvariantCulture) + " GB", error.Message);
        }
    }
}
