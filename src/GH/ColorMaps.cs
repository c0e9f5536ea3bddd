using System;
using System.Drawing;

namespace Orca.GH
{
    // Colour maps for scalar fields.
    internal static class ColorMaps
    {
        public static readonly Color Invalid = Color.FromArgb(90, 90, 90);

        // Classic "jet" ramp.
        public static Color Jet(double t)
        {
            if (double.IsNaN(t)) return Invalid;
            if (t < 0) t = 0; else if (t > 1) t = 1;

            // Piecewise-linear blue → cyan → green → yellow → red.
            double r = Clamp01(1.5 - Math.Abs(4.0 * t - 3.0));
            double g = Clamp01(1.5 - Math.Abs(4.0 * t - 2.0));
            double b = Clamp01(1.5 - Math.Abs(4.0 * t - 1.0));

            // Truncation maps t = 1 to (127, 0, 0), a dark red, because r is at most 0.5 there.
            return Color.FromArgb((int)(255.0 * r), (int)(255.0 * g), (int)(255.0 * b));
        }

        // Low = light grey, high = dark grey; the span stops short of white and black.
        public static Color Gray(double t)
        {
            if (double.IsNaN(t)) return Invalid;
            t = Clamp01(t);
            // At t = 0.5 this gives 122.
            int c = (int)(205.0 - 165.0 * t); // 205 → 40 grey
            return Color.FromArgb(c, c, c);
        }

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
