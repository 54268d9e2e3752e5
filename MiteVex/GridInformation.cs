using System.Windows.Forms;

namespace MiteVex {
  /// <summary>
  /// This is used to decouple the panel object from BoardInfo and MultiGridControl, so we can aggregate a bunch of
  /// settings into one object that can be passed around.  If we had access to FormMain, it would be a better place for this object to live
  /// </summary>
  internal class GridInformation {
    public int EphysBoxIndex = -1;
    public int FocusedPanelIndex;
    public bool ShowingFullScreenGroupPanels;
    public bool DisableToggleFullScreen;
    public bool UseWin32Graphics;
// ReSharper disable once InconsistentNaming
    public double xMagnificationIndex, yMagnificationIndex;   // For FormMain controls
// ReSharper disable once InconsistentNaming
    public double xMagnificationValue = 1, yMagnificationValue = 1;
    public bool Paused;
    public ADBoardCollection BoardRef;
    public ContextMenuStrip RightClickMenu, SortBoxContextMenu;
    public int TargetNumberOfColumns;
    public int DefaultZoomIndex;


    public bool InSelectedGroup(int chan) {
      int chamberIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      if (chamberIndex < 0) {
        return false;
      }
      int t = GetTrodalness(chamberIndex), selchan = EventAggregatorPhys.SelectedChannel[chamberIndex];
      // This rounds the selected channel down to the first channel of its group. For example,
      // channel 6 with trodalness 4 gives 4, so channels 4 to 7 count as selected.
      int firstChan = selchan - selchan % t;
      return (chan >= firstChan && chan < firstChan + t);
    }

    public int GetTrodalness(int boxIndex) {
      if (EventAggregatorPhys.daqManager.ChannelConfig == null) {
        return 1;
      }
      int v = EventAggregatorPhys.daqManager.ChannelConfig.Trodalness[boxIndex];
      // A missing configuration or a value of zero or less becomes 1, so callers can divide by the
      // result and take modulo with it.
      if (v <= 0) {
        return 1;
      }
      return v;
    }
  }
}
