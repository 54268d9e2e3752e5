namespace MiteVex.DataStructures
{
    /// <summary>
    /// A physical input of a DAQ device: the device instance (board), the bank of channels on it and
    /// the channel number on the device.
    /// </summary>
    public class PhysicalUnitInfo
    {
        public short BoardNum;
        public short BankNum;
        public short ChanNum;

        public PhysicalUnitInfo() { }

        public PhysicalUnitInfo(int board, int bank, int chan)
        {
            BoardNum = (short)board;
            BankNum = (short)bank;
            ChanNum = (short)chan;
        }
    }
}
