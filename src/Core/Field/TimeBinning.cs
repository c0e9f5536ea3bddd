/*
 * Maps times to bin indices and back over two uniform segments. The constructor rounds the fine
 * span up to a whole number of fine bins and covers the rest, up to maxTime, with coarse bins.
 */
using System;
using System.Linq;

namespace Orca.Core.Field
{
    /// <summary>
    /// Variable time binning: fine bins near t = 0 and coarse bins later.
    /// This reproduces the effective tap density of a per-hit impulse response without
    /// millions of bins.
    /// </summary>
    public sealed class TimeBinning
    {
        public double FineWidth { get; }
        public double CoarseWidth { get; }
        public double FineUntil { get; }
        public double MaxTime { get; }
        public int FineCount { get; }
        public int CoarseCount { get; }
        public int Count { get; }

        public TimeBinning(double fineWidth = 0.001, double fineUntil = 0.3, double coarseWidth = 0.01, double maxTime = 3.0)
        {
            // The negated comparisons also reject NaN.
            if (!(fineWidth > 0) || !(coarseWidth > 0)) throw new ArgumentOutOfRangeException(nameof(fineWidth));
            if (!(maxTime > 0)) throw new ArgumentOutOfRangeException(nameof(maxTime));
            FineWidth = fineWidth;
            CoarseWidth = coarseWidth;
            double fineEnd = Math.Min(fineUntil, maxTime);
            // The 1e-9 tolerance stops an exact multiple from gaining an extra bin through
            // rounding. The defaults give 300 fine bins ending at 0.3, then 270 coarse bins ending
            // at 3.0, for 570 in all.
            FineCount = Math.Max(1, (int)Math.Ceiling(fineEnd / fineWidth - 1e-9));
            FineUntil = FineCount * fineWidth;
            double remaining = maxTime - FineUntil;
            CoarseCount = remaining > 1e-12 ? (int)Math.Ceiling(remaining / coarseWidth - 1e-9) : 0;
            // MaxTime may exceed the requested maxTime, because the last coarse bin is always
            // whole.
            MaxTime = FineUntil + CoarseCount * coarseWidth;
            Count = FineCount + CoarseCount;
        }

        /// <summary>
        /// Negative times land in bin 0 and times past MaxTime in the last bin; for example, with
        /// the defaults t = 0.355 gives bin 300 + 5 = 305.
        /// </summary>
        public int BinOf(double t)
        {
            if (t < 0) t = 0;
            int bin = t < FineUntil
                ? (int)(t / FineWidth)
                : FineCount + (int)((t - FineUntil) / CoarseWidth);
            return bin >= Count ? Count - 1 : bin;
        }

        /// <summary>
        /// Bin FineCount starts at FineUntil under either branch; with the defaults, bin 305 starts
        /// at 0.35.
        /// </summary>
        public double StartOf(int bin) => bin > FineCount ? FineUntil + (bin - FineCount) * CoarseWidth : bin * FineWidth;

        public double WidthOf(int bin) => bin >= FineCount ? CoarseWidth : FineWidth;

        public double CenterOf(int bin) => StartOf(bin) + 0.5 * WidthOf(bin);
    }
}
