/*
 * Turns a per-cell time histogram into the compressed arrays of an AcousticField: arrival time,
 * early/mid/late energy, the energy-weighted time sum and quantized decay times. CompressBand
 * handles one band whose bins sit at a given stride and band offset, while CompressChunk handles a
 * run of bands interleaved at stride bandCount, reading each cell's bins once for all of them. Bin
 * i of band b in a cell sits at cell * bins * stride + i * stride + b. Each parallel iteration
 * writes only its own cell's slots in the field arrays, and both methods share Quantize and the
 * same decay-level walk.
 */
using System;
using System.Threading.Tasks;
using Orca.Core.Geometry;

namespace Orca.Core.Field
{
    /// <summary>
    /// Compression of the temporal histogram into display-ready energy bands.
    /// Runs independently per cell in parallel: no shared mutable state.
    ///
    /// Energy windows are relative to the arrival: early up to +0.05 s, mid up
    /// to +0.08 s, late after that. Decay times are stored as 101 quantized
    /// levels at 0 dB, -0.5 dB, ...
    /// </summary>
    public static class FieldCompressor
    {
        /// <summary>Compresses one band of a histogram, cells in parallel.</summary>
        public static void CompressBand(AcousticField field, int band,
            float[] histogram, TimeBinning binning, double[] arrivalHint,
            int stride = 1, int bandOffset = 0)
        {
            var grid = field.Grid;
            int bins = binning.Count;
            int cellCount = grid.CellCount;
            // The product is taken in long so that a large grid cannot wrap around before the
            // comparison.
            if (histogram.Length < (long)cellCount * bins * stride)
                throw new ArgumentException("Histogram length is less than cell count x bins x stride.");

            var arrivalArr = field.Arrival[band];
            var e1Arr = field.EarlyEnergy[band];
            var e2Arr = field.MidEnergy[band];
            var e3Arr = field.LateEnergy[band];
            bool mapReverb = field.MapReverbTime;
            // These stay null without reverb mapping; every later use of them is guarded by
            // mapReverb.
            var tsArr = mapReverb ? field.TsNumerator[band] : null;
            var decayArr = mapReverb ? field.DecayTimes[band] : null;

            Parallel.For(0, cellCount, cell =>
            {
                // Example: with bins = 200, stride = 4 and bandOffset = 2, cell 3 starts at 3 *
                // 200 * 4 + 2 = 2402, and its bin 1 is read at 2406.
                int histBase = cell * bins * stride + bandOffset;
                int levelBase = cell * AcousticField.DecayLevelCount;
                if (mapReverb)
                {
                    // All 101 levels are reset first, so any level the walk below never crosses
                    // reads as NotReached, even where the arrays already held values.
                    for (int d = 0; d < AcousticField.DecayLevelCount; d++)
                        decayArr[levelBase + d] = AcousticField.DecayNotReached;
                }

                double total = 0;
                int first = -1, last = -1;
                // The first scan sums only positive bins and records the first and last of them;
                // zero and negative bins are ignored.
                for (int i = 0; i < bins; i++)
                {
                    double e = histogram[histBase + i * stride];
                    if (e > 0) { total += e; last = i; if (first < 0) first = i; }
                }
                // An unreached cell gets a NaN arrival and zero energies, so IsValid is false and
                // the derived metrics return NaN.
                if (first < 0 || total <= 0)
                {
                    arrivalArr[cell] = float.NaN;
                    e1Arr[cell] = 0f; e2Arr[cell] = 0f; e3Arr[cell] = 0f;
                    if (mapReverb) tsArr[cell] = 0f;
                    return;
                }

                // A non-NaN hint replaces the start of the first positive bin, and the energy
                // windows are then measured from it.
                double arrival = arrivalHint != null && !double.IsNaN(arrivalHint[cell])
                    ? arrivalHint[cell] : binning.StartOf(first);
                // Windows are relative to the arrival.
                double tEarly = arrival + 0.05;
                double tMid = arrival + 0.08;

                double e1 = 0, e2 = 0, e3 = 0, tsAccum = 0;
                // Bins are assigned to windows by their center. Example: with arrival 0.010 s, a
                // bin counts as early while its center is below 0.060 s and as mid while below
                // 0.090 s.
                for (int i = first; i < bins; i++)
                {
                    double e = histogram[histBase + i * stride];
                    if (e <= 0) continue;
                    double center = binning.CenterOf(i);
                    // This sum of center times energy is the numerator that GetMetric divides by
                    // the total energy for Ts.
                    if (mapReverb) tsAccum += center * e;
                    if (center < tEarly) e1 += e;
                    else if (center < tMid) e2 += e;
                    else e3 += e;
                }

                // Decay times: the time at which the remaining energy first falls
                // each 0.5 dB step below the total, interpolated within a bin.
                if (mapReverb)
                {
                    // Level 0 is anchored at the start of the first positive bin, not at the
                    // hinted arrival.
                    double levelStart = binning.StartOf(first);
                    double previousDb = 0;
                    decayArr[levelBase + 0] = Quantize(levelStart);
                    int written = 1;
                    // After each bin is subtracted, remaining is the energy still to come, and its
                    // level is 10 * log10(remaining / total).
                    double remaining = total;
                    // The last positive bin takes the rest of the energy, so its level is minus
                    // infinity: the loop ends before it, and a rounding residue left by the float
                    // energies is never read as a level. The remaining levels stay NotReached.
                    for (int i = first; i < last && written < AcousticField.DecayLevelCount; i++)
                    {
                        remaining -= histogram[histBase + i * stride];
                        if (remaining <= 0) break;
                        double binEnd = binning.StartOf(i + 1);
                        double levelDb = 10.0 * Math.Log10(remaining / total);
                        // A single bin can cross several 0.5 dB steps, so this loop keeps writing
                        // levels until the next target lies below levelDb.
                        while (written < AcousticField.DecayLevelCount && levelDb <= -AcousticField.DecayStepDb * written)
                        {
                            double target = -AcousticField.DecayStepDb * written;
                            // The crossing is interpolated linearly in dB between the previous bin
                            // end and this one. Example: previousDb = -0.2 and levelDb = -1.2 give
                            // fraction 0.3 for the -0.5 dB target and 0.8 for -1.0 dB. When
                            // levelDb is not below previousDb, the bin end is used as is.
                            double fraction = levelDb < previousDb ? (target - previousDb) / (levelDb - previousDb) : 1.0;
                            decayArr[levelBase + written] = Quantize(levelStart + (binEnd - levelStart) * fraction);
                            written++;
                        }
                        // The next bin's interpolation starts where this bin ended, at the level
                        // reached there.
                        levelStart = binEnd;
                        previousDb = levelDb;
                    }
                    // Levels below the recorded range stay NotReached; they are
                    // rejected at read time rather than fabricated by extrapolation.
                    tsArr[cell] = (float)tsAccum;
                }

                // Results are narrowed to float only when they are stored.
                arrivalArr[cell] = (float)arrival;
                e1Arr[cell] = (float)e1;
                e2Arr[cell] = (float)e2;
                e3Arr[cell] = (float)e3;
            });
        }

        /// <summary>
        /// Compresses the bands starting at <paramref name="bandStart"/> from a
        /// histogram interleaved at stride <paramref name="bandCount"/>, reading
        /// each cell's bins once for all bands, cells in parallel with
        /// per-worker buffers.
        /// </summary>
        public static void CompressChunk(AcousticField field, int bandStart,
            float[] histogram, TimeBinning binning, double[] arrivalHint,
            int bandCount)
        {
            var grid = field.Grid;
            int bins = binning.Count;
            int cellCount = grid.CellCount;
            int stride = bandCount;
            // The length must cover bandCount interleaved values for every bin of every cell.
            if (histogram.Length < (long)cellCount * bins * stride)
                throw new ArgumentException("Histogram length is less than cell count x bins x bands.");
            bool mapReverb = field.MapReverbTime;

            // Each worker gets its own ChunkBuffers from the initializer. The body returns the
            // buffer so that the same worker reuses it for its next cell, and the final step has
            // nothing to merge.
            Parallel.For(0, cellCount,
                () => new ChunkBuffers(bandCount),
                (cell, _, buf) =>
                {
                    // There is no band offset here: band b of bin i is read at histBase + i *
                    // stride + b.
                    int histBase = cell * bins * stride;
                    double[] total = buf.Total, e1 = buf.E1, e2 = buf.E2, e3 = buf.E3;
                    double[] tsAccum = buf.Ts, arrivalT = buf.ArrivalT, tEarly = buf.TEarly, tMid = buf.TMid;
                    int[] first = buf.First;

                    // The buffers carry the previous cell's values, so every per-band accumulator
                    // is cleared before it is used again.
                    for (int b = 0; b < bandCount; b++)
                    {
                        total[b] = 0; e1[b] = 0; e2[b] = 0; e3[b] = 0; tsAccum[b] = 0;
                        first[b] = -1;
                    }

                    // Pass 1: per-band totals and first reached bins.
                    for (int i = 0; i < bins; i++)
                    {
                        int offset = histBase + i * stride;
                        for (int b = 0; b < bandCount; b++)
                        {
                            double e = histogram[offset + b];
                            if (e > 0)
                            {
                                total[b] += e;
                                if (first[b] < 0) first[b] = i;
                            }
                        }
                    }

                    // A single hint per cell serves every band in the chunk.
                    double arrivalHintValue = arrivalHint != null ? arrivalHint[cell] : double.NaN;
                    bool hasHint = arrivalHint != null && !double.IsNaN(arrivalHintValue);
                    int decayBase = cell * AcousticField.DecayLevelCount;

                    // Arrival, windows, and unreached initialization per band.
                    for (int b = 0; b < bandCount; b++)
                    {
                        // The field arrays are indexed by the absolute band, while the histogram
                        // and the buffers use the band's position within the chunk.
                        int bandIdx = bandStart + b;
                        if (mapReverb)
                        {
                            var row = field.DecayTimes[bandIdx];
                            for (int d = 0; d < AcousticField.DecayLevelCount; d++)
                                row[decayBase + d] = AcousticField.DecayNotReached;
                        }

                        // A NaN arrivalT marks the band as unreached, and passes 2 and 3 skip it
                        // because of that.
                        if (first[b] < 0 || total[b] <= 0)
                        {
                            field.Arrival[bandIdx][cell] = float.NaN;
                            field.EarlyEnergy[bandIdx][cell] = 0f;
                            field.MidEnergy[bandIdx][cell] = 0f;
                            field.LateEnergy[bandIdx][cell] = 0f;
                            if (mapReverb) field.TsNumerator[bandIdx][cell] = 0f;
                            arrivalT[b] = double.NaN;
                            continue;
                        }
                        double arrival = hasHint ? arrivalHintValue : binning.StartOf(first[b]);
                        arrivalT[b] = arrival;
                        tEarly[b] = arrival + 0.05;
                        tMid[b] = arrival + 0.08;
                    }

                    // Pass 2: energy windows for every band in one contiguous
                    // bin read.
                    for (int i = 0; i < bins; i++)
                    {
                        double center = binning.CenterOf(i);
                        int offset = histBase + i * stride;
                        for (int b = 0; b < bandCount; b++)
                        {
                            // Bins before the band's first positive bin hold no positive energy,
                            // so they are skipped along with unreached bands.
                            if (i < first[b] || double.IsNaN(arrivalT[b])) continue;
                            double e = histogram[offset + b];
                            if (e <= 0) continue;
                            if (mapReverb) tsAccum[b] += center * e;
                            if (center < tEarly[b]) e1[b] += e;
                            else if (center < tMid[b]) e2[b] += e;
                            else e3[b] += e;
                        }
                    }

                    // Pass 3: decay-level quantization from each band's stored
                    // histogram, per band.
                    for (int b = 0; b < bandCount; b++)
                    {
                        // Unreached bands already had their outputs written in the per-band setup
                        // loop.
                        if (double.IsNaN(arrivalT[b])) continue;
                        int bandIdx = bandStart + b;
                        if (mapReverb)
                        {
                            var row = field.DecayTimes[bandIdx];
                            double levelStart = binning.StartOf(first[b]);
                            double previousDb = 0;
                            row[decayBase + 0] = Quantize(levelStart);
                            int written = 1;
                            double remaining = total[b];
                            // The walk runs until every level is written, the bins run out, or the
                            // remaining energy reaches zero or below.
                            for (int i = first[b]; i < bins
                                && written < AcousticField.DecayLevelCount; i++)
                            {
                                // This subtracts band b's energy in bin i, so levelDb below is the
                                // level at the end of that bin.
                                remaining -= histogram[histBase + i * stride + b];
                                if (remaining <= 0) break;
                                double binEnd = binning.StartOf(i + 1);
                                double levelDb = 10.0 * Math.Log10(remaining / total[b]);
                                while (written < AcousticField.DecayLevelCount
                                    && levelDb <= -AcousticField.DecayStepDb * written)
                                {
                                    double target = -AcousticField.DecayStepDb * written;
                                    double fraction = levelDb < previousDb
                                        ? (target - previousDb) / (levelDb - previousDb) : 1.0;
                                    row[decayBase + written] = Quantize(
                                        levelStart + (binEnd - levelStart) * fraction);
                                    written++;
                                }
                                // Below the recorded range: stay NotReached.
                                levelStart = binEnd;
                                previousDb = levelDb;
                            }
                            // Ts numerator and energies are stored per absolute band, as in the
                            // single-band path.
                            field.TsNumerator[bandIdx][cell] = (float)tsAccum[b];
                        }
                        field.Arrival[bandIdx][cell] = (float)arrivalT[b];
                        field.EarlyEnergy[bandIdx][cell] = (float)e1[b];
                        field.MidEnergy[bandIdx][cell] = (float)e2[b];
                        field.LateEnergy[bandIdx][cell] = (float)e3[b];
                    }
                    // Returning the buffer hands it back to this worker for its next cell.
                    return buf;
                },
                _ => { });
        }

        /// <summary>
        /// Converts seconds into whole multiples of TimeQuantum. Example: 0.0123 s gives 123.
        /// </summary>
        static ushort Quantize(double timeSeconds)
        {
            double q = Math.Round(timeSeconds / AcousticField.TimeQuantum);
            if (q < 0) q = 0;
            // The value is capped at 65534, so a stored time never equals the DecayNotReached
            // sentinel 65535. The longest time that can be stored is therefore 6.5534 s.
            if (q > ushort.MaxValue - 1) q = ushort.MaxValue - 1;
            return (ushort)q;
        }

        /// <summary>
        /// Preallocated per-worker buffers, reused across cells; the per-band
        /// values are reset at the start of each cell.
        /// </summary>
        sealed class ChunkBuffers
        {
            /// <summary>
            /// Scratch values for one cell, one slot per band in the chunk, all indexed by the
            /// band's position within the chunk.
            /// </summary>
            public readonly double[] Total, E1, E2, E3, Ts;
            public readonly double[] ArrivalT, TEarly, TMid;
            public readonly int[] First;

            public ChunkBuffers(int bands)
            {
                Total = new double[bands];
                E1 = new double[bands];
                E2 = new double[bands];
                E3 = new double[bands];
                Ts = new double[bands];
                ArrivalT = new double[bands];
                TEarly = new double[bands];
                TMid = new double[bands];
                First = new int[bands];
            }
        }
    }
}
