using System;
using System.Drawing;

namespace ClassLibraryShared
{
    /// <summary>
    /// Grid line and tick spacings in 1-2-5 steps, and drawing them around the zero line of a plot.
    /// </summary>
    public static class Gridlines
    {
        private const int TICK_LENGTH = 3;

        public static Pen GridPen = new Pen(Color.FromArgb(64, 64, 64));

        /// <summary>
        /// The 1-2-5 spacing nearest to range / divisions. For example, 0.013 over 2 divisions gives 0.005.
        /// </summary>
        public static float GetGridSpacing(decimal range, int divisions, bool isTime)
        {
            return Nice((double)range / Math.Max(1, divisions));
        }

        /// <summary>
        /// Tick spacing for a range: about 10 * density ticks across it, in 1-2-5 steps.
        /// </summary>
        public static float GetTickSpacing(decimal range, decimal density, bool isTime = false)
        {
            return density <= 0 ? 0 : Nice((double)range / (10 * (double)density));
        }

        private static float Nice(double raw)
        {
            if (!(raw > 0) || double.IsInfinity(raw))
                return 0;
            double decade = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double f = raw / decade;
            return (float)((f < 1.5 ? 1 : f < 3.5 ? 2 : f < 7.5 ? 5 : 10) * decade);
        }

        /// <summary>
        /// Vertical lines every xSpacingPx from xOffsetPx (time zero) and horizontal lines every ySpacingPx from yOriginPx (the zero line).
        /// </summary>
        public static void DrawGridLines(int height, int left, int right, Graphics g, Pen pen, double xSpacingPx, double ySpacingPx, double xOffsetPx, double yOriginPx)
        {
            foreach (int x in Steps(left + xOffsetPx, xSpacingPx, left, right))
                g.DrawLine(pen, x, 0, x, height);
            foreach (int y in Steps(yOriginPx, ySpacingPx, 0, height))
                g.DrawLine(pen, left, y, right, y);
        }

        /// <summary>
        /// Short ticks along the zero line every xSpacingPx, and along the time-zero line (or the left edge) every ySpacingPx.
        /// </summary>
        public static void DrawTicks(int height, int left, int right, Graphics g, Pen pen, double xSpacingPx, double ySpacingPx, double xOffsetPx, double yOriginPx)
        {
            int y0 = (int)yOriginPx;
            foreach (int x in Steps(left + xOffsetPx, xSpacingPx, left, right))
                g.DrawLine(pen, x, y0 - TICK_LENGTH, x, y0 + TICK_LENGTH);
            int x0 = left + xOffsetPx >= left && left + xOffsetPx <= right ? (int)(left + xOffsetPx) : left;
            foreach (int y in Steps(yOriginPx, ySpacingPx, 0, height))
                g.DrawLine(pen, x0 - TICK_LENGTH, y, x0 + TICK_LENGTH, y);
        }

        /// <summary>
        /// Positions origin + k * spacing (k of either sign) that fall within min..max; none when spacing is under 2 pixels.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<int> Steps(double origin, double spacing, int min, int max)
        {
            if (!(spacing >= 2) || double.IsInfinity(spacing) || double.IsNaN(origin))
                yield break;
            double p = origin - Math.Floor((origin - min) / spacing) * spacing;
            for (; p <= max; p += spacing)
                yield return (int)p;
        }
    }
}
