/*
 * Integer constants: three negative labelled values, and a reference count with an index derived
 * from it.
 */
namespace MiteVex.DataStructures
{
    public class ReferenceConstants
    {
        public const int GROUND = -1;
        public const int AVERAGE = -2;
        public const int ERROR = -3;

        public const int NumUserConfigurableHardwareReferences = 6;
        /// <summary>
        /// This evaluates to 7 (6 plus 1).
        /// </summary>
        public const int MaxArrayIndex = NumUserConfigurableHardwareReferences + 1;
    }
}
