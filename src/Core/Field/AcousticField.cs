using System;
using System.Threading;
using Orca.Core.Acoustics;
using Orca.Core.Geometry;

namespace Orca.Core.Field
{
    /// <summary>
    /// Per-band, per-cell compressed acoustic results: arrival, energy windows,
    /// and decay times at 0 dB, -0.5 dB, ... in 0.5 dB steps.
    /// </summary>
    public sealed class AcousticField
    {
        // Monotonic across fields, so revisions never collide between
        // instances.
        static long _nextContentRevision;

        /// <summary>
        /// Unique per instance (set at construction): cache keys may fold this
        /// in so other fields cannot return stale downstream values.
        /// </summary>
        public long ContentRevision { get; private set; }
        /// <summary>
        /// 101 levels at 0.5 dB steps span 0 dB to -50 dB, which covers the -35 dB lower limit of
        /// the T30 fit.
        /// </summary>
        public const int DecayLevelCount = 101;
        public const double DecayStepDb = 0.5;

        /// <summary>Decay times are stored as whole multiples of this quantum.</summary>
        public const double TimeQuantum = 0.0001;

        /// <summary>Sentinel for a level the sound never reached.</summary>
        public const ushort DecayNotReached = ushort.MaxValue;

        /// <summary>
        /// Arrival is NaN for cells the sound never reached, and the energy arrays are 0 there.
        /// </summary>
        internal readonly float[][] Arrival;
        internal readonly float[][] EarlyEnergy;
        internal readonly float[][] MidEnergy;
        internal readonly float[][] LateEnergy;

        /// <summary>Energy-weighted time numerator; T_s = TsNumerator/Total - Arrival.</summary>
        internal readonly float[][] TsNumerator;

        /// <summary>Quantized decay times, [band][cell*101 + level].</summary>
        internal readonly ushort[][] DecayTimes;

        public VoxelGrid Grid { get; }
        public BandDefinition Bands { get; }
        public double MetersPerUnit { get; }
        public double SpeedOfSoundMps { get; }
        /// <summary>
        /// Settable because SPL is computed when it is read, so changing the source power rescales
        /// the map without recompressing.
        /// </summary>
        public double SourcePowerDb { get; set; }
        public Vec3 SourcePosition { get; }
        public int CellCount => Grid.CellCount;
        public int BandCount => Bands.Count;
        public bool MapReverbTime { get; }

        public AcousticField(VoxelGrid grid, BandDefinition bands, double metersPerUnit,
            double speedOfSoundMps, double sourcePowerDb, Vec3 sourcePosition,
            bool mapReverbTime = true)
        {
            Grid = grid ?? throw new ArgumentNullException(nameof(grid));
            // Interlocked keeps the revision unique even when fields are built on several threads
            // at once.
            ContentRevision = Interlocked.Increment(ref _nextContentRevision);
            Bands = bands ?? throw new ArgumentNullException(nameof(bands));
            MetersPerUnit = metersPerUnit;
            SpeedOfSoundMps = speedOfSoundMps;
            SourcePowerDb = sourcePowerDb;
            SourcePosition = sourcePosition;
            MapReverbTime = mapReverbTime;

            int bandCount = bands.Count;
            int cellCount = grid.CellCount;
            Arrival = new float[bandCount][];
            EarlyEnergy = new float[bandCount][];
            MidEnergy = new float[bandCount][];
            LateEnergy = new float[bandCount][];
            TsNumerator = new float[bandCount][];
            DecayTimes = new ushort[bandCount][];
            // DecayTimes is a flat [band][cell * 101] array indexed with an int,
            // so its length must fit in an int.
            if (mapReverbTime && (long)cellCount * DecayLevelCount > int.MaxValue)
                throw new InvalidOperationException(
                    "The grid is too large. Increase the cell width.");
            for (int b = 0; b < bandCount; b++)
            {
                Arrival[b] = new float[cellCount];
                EarlyEnergy[b] = new float[cellCount];
                MidEnergy[b] = new float[cellCount];
                LateEnergy[b] = new float[cellCount];
                // Without reverb mapping these stay empty and the derived
                // metrics return NaN.
                TsNumerator[b] = mapReverbTime ? new float[cellCount] : Array.Empty<float>();
                DecayTimes[b] = mapReverbTime
                    ? new ushort[cellCount * DecayLevelCount] : Array.Empty<ushort>();
            }
        }

        /// <summary>
        /// Adopts <paramref name="previous"/>'s content revision instead of the
        /// per-instance one, for operations that do not change the content.
        /// </summary>
        internal void PreserveContentRevision(AcousticField previous)
        {
            if (previous == null) throw new ArgumentNullException(nameof(previous));
            ContentRevision = previous.ContentRevision;
        }

        /// <summary>Total energy in a cell: early + mid + late.</summary>
        public double TotalEnergy(int band, int cell)
        {
            return (double)EarlyEnergy[band][cell] + MidEnergy[band][cell] + LateEnergy[band][cell];
        }

        /// <summary>Whether the sound reached the cell at all.</summary>
        public bool IsValid(int band, int cell) => TotalEnergy(band, cell) > 0;

        /// <summary>
        /// Time from arrival until the level drops <paramref name="levelDb"/> below
        /// the arrival level. The magnitude is used, so "the level drops 10 dB" reads
        /// as 10; +5 dB is equivalent to -5. NaN when the level is beyond the mapped
        /// range or was not reached.
        /// </summary>
        public double GetDecayTime(int band, int cell, double levelDb)
        {
            if (!MapReverbTime) return double.NaN;
            // Example: -12.3 dB becomes level 24.6, so the result lies between stored levels 24
            // and 25, 60% of the way to 25.
            double level = Math.Abs(levelDb) / DecayStepDb;
            if (level > DecayLevelCount - 1) return double.NaN;
            var row = DecayTimes[band];
            int offset = cell * DecayLevelCount;
            int i = (int)Math.Floor(level);
            double fraction = level - i;
            ushort t0 = row[offset + i];
            if (t0 == DecayNotReached) return double.NaN;
            // The last stored level has nothing above it to interpolate toward, so its value is
            // returned as is.
            if (fraction <= 1e-9 || i >= DecayLevelCount - 1) return t0 * TimeQuantum;
            ushort t1 = row[offset + i + 1];
            if (t1 == DecayNotReached) return double.NaN; // Do not interpolate toward an unmapped level.
            return (t0 + (t1 - t0) * fraction) * TimeQuantum;
        }

        /// <summary>
        /// ISO 3382 decay time from a least-squares line over the stored decay curve
        /// between <paramref name="upperDb"/> and <paramref name="lowerDb"/> (both
        /// negative), extrapolated to -60 dB. NaN when either level is unmapped.
        /// </summary>
        public double RegressReverbTime(int band, int cell, double upperDb, double lowerDb)
        {
            if (!MapReverbTime) return double.NaN;
            if (!(upperDb > lowerDb)) return double.NaN;
            var row = DecayTimes[band];
            int offset = cell * DecayLevelCount;
            // Ceiling for the upper level and floor for the lower one keep every fitted level
            // inside the requested range.
            int first = (int)Math.Ceiling(Math.Abs(upperDb) / DecayStepDb);
            int last = (int)Math.Floor(Math.Abs(lowerDb) / DecayStepDb);
            if (last > DecayLevelCount - 1) last = DecayLevelCount - 1;
            // The fit spans only the stored levels [upperDb, lowerDb].
            double sumT = 0, sumL = 0, sumTT = 0, sumTL = 0;
            int n = 0;
            for (int level = first; level <= last; level++)
            {
                ushort q = row[offset + level];
                if (q == DecayNotReached) return double.NaN;
                double t = q * TimeQuantum;
                // Levels are negative dB, so a decaying curve gives a negative slope of dB against
                // time.
                double l = -DecayStepDb * level;
                sumT += t;
                sumL += l;
                sumTT += t * t;
                sumTL += t * l;
                n++;
            }
            // Too few levels are too narrow to support the -60 dB extrapolation.
            if (n < 5) return double.NaN;
            // det is n times the variance of the times, so it is 0 when every level was stored at
            // the same time.
            double det = n * sumTT - sumT * sumT;
            if (!(det > 0)) return double.NaN;
            double slope = (n * sumTL - sumT * sumL) / det; // dB per second, negative
            if (!(slope < 0)) return double.NaN;
            // Example: a slope of -60 dB/s gives a reverberation time of 1 s.
            return -60.0 / slope;
        }

        /// <summary>Computes a display-only metric at a cell.</summary>
        public double GetMetric(FieldMetric metric, int band, int cell)
        {
            // Only the band is checked; the cell index relies on the arrays' own bounds.
            if (band < 0 || band >= BandCount) throw new ArgumentOutOfRangeException(nameof(band));
            double early = EarlyEnergy[band][cell];
            double mid = MidEnergy[band][cell];
            double late = LateEnergy[band][cell];
            double total = early + mid + late;

            switch (metric)
            {
                case FieldMetric.Spl:
                {
                    if (total <= 0) return double.NaN;
                    double rho = AcousticConstants.AirDensity; // air density, kg/m3
                    double c = SpeedOfSoundMps;
                    double pRef = AcousticConstants.ReferencePressure;
                    // The 1e-12 factor and the source power offset place the stored energy on an
                    // absolute SPL scale; a cell with no energy has no level.
                    return SourcePowerDb + 10.0 * Math.Log10(rho * c * c * total * 1e-12 / (pRef * pRef));
                }
                case FieldMetric.C50:
                    // Both sides of the ratio must be positive, otherwise the log would be
                    // infinite or undefined.
                    return early > 0 && mid + late > 0
                        ? 10.0 * Math.Log10(early / (mid + late))
                        : double.NaN;
                case FieldMetric.C80:
                    return (early + mid) > 0 && late > 0
                        ? 10.0 * Math.Log10((early + mid) / late)
                        : double.NaN;
                case FieldMetric.D50:
                    return total > 0 ? early / total : double.NaN;
                case FieldMetric.Ts:
                {
                    if (!MapReverbTime) return double.NaN;
                    double t0 = Arrival[band][cell];
                    // Ts is the energy-weighted centre time measured from the arrival, not from
                    // the emission.
                    return total > 0 && !float.IsNaN(Arrival[band][cell])
                        ? TsNumerator[band][cell] / total - t0 : double.NaN;
                }
                // EDT is fitted from 0 to -10 dB; T20 and T30 both start at -5 dB.
                case FieldMetric.Edt: return RegressReverbTime(band, cell, 0, -10);
                case FieldMetric.T20: return RegressReverbTime(band, cell, -5, -25);
                case FieldMetric.T30: return RegressReverbTime(band, cell, -5, -35);
                // Returns cached data: no recomputation.
                case FieldMetric.ArrivalTime: return Arrival[band][cell];
                default: throw new ArgumentOutOfRangeException(nameof(metric));
            }
        }

        /// <summary>
        /// Trilinear sample at a world point over cell centers, already in field
        /// units (SPL in dB, dimensionless ratios, seconds). NaN outside the grid
        /// or when all eight cells are unreached; otherwise invalid cells are
        /// dropped from the blend and the weight renormalized, so the sample
        /// reaches the wall instead of shrinking toward 0 near it.
        /// </summary>
        public double SampleMetric(FieldMetric metric, int band, Vec3 point)
        {
            var b = Grid.Bounds;
            // Allow a one-cell margin on either side of the grid to tolerate
            // floating-point rounding on shared boundaries.
            double cell = Grid.CellSize;
            // Points outside the margin return NaN instead of being clamped onto edge values.
            if (point.X < b.Min.X - cell || point.X > b.Max.X + cell ||
                point.Y < b.Min.Y - cell || point.Y > b.Max.Y + cell ||
                point.Z < b.Min.Z - cell || point.Z > b.Max.Z + cell)
                return double.NaN;

            // Position relative to cell centers (centers sit at 0.5, 1.5, ...).
            double fx = (point.X - Grid.Origin.X) / cell - 0.5;
            double fy = (point.Y - Grid.Origin.Y) / cell - 0.5;
            double fz = (point.Z - Grid.Origin.Z) / cell - 0.5;
            // Floor rather than truncation, so points just below a centre on the low side land on
            // index -1 and are clamped.
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy), z0 = (int)Math.Floor(fz);
            double tx = fx - x0, ty = fy - y0, tz = fz - z0;

            double value = 0;
            double weight = 0;
            for (int dz = 0; dz <= 1; dz++)
            {
                for (int dy = 0; dy <= 1; dy++)
                {
                    for (int dx = 0; dx <= 1; dx++)
                    {
                        double w = (dx == 0 ? 1 - tx : tx) * (dy == 0 ? 1 - ty : ty) * (dz == 0 ? 1 - tz : tz);
                        // Corners with zero weight are skipped so they do not evaluate a metric at
                        // clamped neighbour indices.
                        if (w <= 0) continue;
                        // At the grid edge the clamped index can repeat a cell, which then carries
                        // the combined weight.
                        int ix = Clamp(x0 + dx, Grid.Nx - 1);
                        int iy = Clamp(y0 + dy, Grid.Ny - 1);
                        int iz = Clamp(z0 + dz, Grid.Nz - 1);
                        double v = GetMetric(metric, band, Grid.Index(ix, iy, iz));
                        if (double.IsNaN(v)) continue;
                        value += w * v;
                        weight += w;
                    }
                }
            }
            return weight > 0 ? value / weight : double.NaN;
        }

        static int Clamp(int i, int max) => i < 0 ? 0 : (i > max ? max : i);
    }
}
