namespace ClassLibraryShared
{
    /// <summary>
    /// Sorting settings of a trodal group of a file being sorted offline.
    /// </summary>
    public class SortInformationTrodalGroup : SortInformationGeneric
    {
        /// <summary>
        /// [wire 0..3, cursor 0..1], in samples after the threshold crossing.
        /// </summary>
        public int[,] TimeCursor = new int[4, 2];

        /// <summary>
        /// The line drawn across the waveform plot to select waveforms (null: none drawn).
        /// </summary>
        public Segment IntersectionSegment;

        /// <summary>
        /// A line on the waveform plot: x in samples after the threshold crossing, y in quanta.
        /// </summary>
        public class Segment
        {
            public double X1, Y1, X2, Y2;

            public Segment(double x1, double y1, double x2, double y2)
            {
                X1 = x1;
                Y1 = y1;
                X2 = x2;
                Y2 = y2;
            }

            /// <summary>
            /// True if the waveform, drawn as straight lines between its samples, crosses the segment.
            /// </summary>
            public bool IntersectsWave(short[] raw, int preSpikeSamples)
            {
                if (raw == null)
                    return false;
                for (int i = 1; i < raw.Length; i++)
                {
                    if (SegmentsCross(i - 1 - preSpikeSamples, raw[i - 1], i - preSpikeSamples, raw[i]))
                        return true;
                }
                return false;
            }

            private bool SegmentsCross(double ax, double ay, double bx, double by)
            {
                double d1 = Side(X1, Y1, X2, Y2, ax, ay), d2 = Side(X1, Y1, X2, Y2, bx, by);
                double d3 = Side(ax, ay, bx, by, X1, Y1), d4 = Side(ax, ay, bx, by, X2, Y2);
                return ((d1 <= 0 && d2 >= 0) || (d1 >= 0 && d2 <= 0)) && ((d3 <= 0 && d4 >= 0) || (d3 >= 0 && d4 <= 0));
            }

            private static double Side(double x1, double y1, double x2, double y2, double px, double py)
            {
                return (x2 - x1) * (py - y1) - (y2 - y1) * (px - x1);
            }
        }
    }
}
