namespace MiteVex
{
    /// <summary>
    /// The number of an operant station as the user sees it (stations are numbered from
    /// Preferences.FirstBoxID). Two BoxIDs are equal when their numbers are.
    /// </summary>
    public class BoxID
    {
        public int Value { get; set; }

        public BoxID() { }

        public BoxID(int value)
        {
            Value = value;
        }

        public BoxID AddOffset(int offset)
        {
            return new BoxID(Value + offset);
        }

        /// <summary>
        /// The distance between two station numbers, i.e. a box index when b is the first station.
        /// </summary>
        public static int operator -(BoxID a, BoxID b)
        {
            return a.Value - b.Value;
        }

        public static bool operator ==(BoxID a, BoxID b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if ((object)a == null || (object)b == null)
                return false;
            return a.Value == b.Value;
        }

        public static bool operator !=(BoxID a, BoxID b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is BoxID other && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
