namespace ClassLibraryShared
{
    /// <summary>
    /// A selected range of a file, in ticks; the whole file until narrowed.
    /// </summary>
    public class TrackbarRange
    {
        public long SelectedMinIndex;
        public long SelectedMaxIndex = long.MaxValue;

        public TrackbarRange() { }

        public TrackbarRange(long selectedMinIndex, long selectedMaxIndex)
        {
            SelectedMinIndex = selectedMinIndex;
            SelectedMaxIndex = selectedMaxIndex;
        }
    }
}
