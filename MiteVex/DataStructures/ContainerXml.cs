/*
 * Two plain data holders pair arrays of VirtualUnitInfo and PhysicalUnitInfo with short values.
 * ContainerXmlOneStation has one array dimension fewer in each of those fields than ContainerXml,
 * keeps a single short instead of an array, and adds a board type string.
 */
namespace MiteVex.DataStructures
{
    public class ContainerXml
    {
        public VirtualUnitInfo[][] VuiArray;
        public PhysicalUnitInfo[][][] ReferenceArray;
        public short[] Trodalness;

        public ContainerXml()
        {
        }

        /// <summary>
        /// Stores the given array references as passed, without copying them, null checks or any
        /// check that their lengths agree.
        /// </summary>
        public ContainerXml(VirtualUnitInfo[][] v, PhysicalUnitInfo[][][] referenceArray, short[] trodalness)
        {
            VuiArray = v;
            ReferenceArray = referenceArray;
            Trodalness = trodalness;
        }
    }

    public class ContainerXmlOneStation
    {
        public VirtualUnitInfo[] VuiArray;
        public PhysicalUnitInfo[][] ReferenceArray;
        public short Trodalness;
        public string BoardType;

        public ContainerXmlOneStation()
        {
        }

        public ContainerXmlOneStation(VirtualUnitInfo[] v, PhysicalUnitInfo[][] referenceArray, short trodalness, string boardType)
        {
            VuiArray = v;
            ReferenceArray = referenceArray;
            Trodalness = trodalness;
            BoardType = boardType;
        }
    }
}
