using System.Collections.Generic;

namespace ClassLibraryShared
{
    /// <summary>
    /// Snapshots of one trodal group's spikes taken before each reclassification, so that the
    /// sort can be undone and redone.
    /// </summary>
    public class UndoRedoInfo
    {
        private class Snapshot
        {
            public int GroupIndex;
            public EphysDataArray.TrodalGroup Group;
        }

        /// <summary>
        /// Memory kept free beyond the snapshot itself.
        /// </summary>
        private const long MEMORY_RESERVE = 50000000;

        private readonly List<Snapshot> undoList = new List<Snapshot>();
        private readonly List<Snapshot> redoList = new List<Snapshot>();

        /// <summary>
        /// Returns false when there is not enough memory for the snapshot.
        /// </summary>
        public bool SaveUndo(EphysDataArray.TrodeGroupID groupID, EphysDataArray data)
        {
            EphysDataArray.TrodalGroup group = data.TrodeArray[groupID.TrodalGroupIndex];
            if ((long)GalmevanLibrary.Tools.GetAvailableVirtualMemory() < group.GetSize() + MEMORY_RESERVE)
                return false;

            undoList.Add(new Snapshot { GroupIndex = groupID.TrodalGroupIndex, Group = new EphysDataArray.TrodalGroup(group) });
            redoList.Clear();
            UpdateMenuItems();
            return true;
        }

        public void DiscardLatestUndo()
        {
            if (undoList.Count > 0)
                undoList.RemoveAt(undoList.Count - 1);
            UpdateMenuItems();
        }

        public bool Undo(ref EphysDataArray data) => Swap(undoList, redoList, data);

        public bool Redo(ref EphysDataArray data) => Swap(redoList, undoList, data);

        public void Clear()
        {
            undoList.Clear();
            redoList.Clear();
            UpdateMenuItems();
        }

        /// <summary>
        /// Restores the newest snapshot of one list and keeps the state it replaces in the other.
        /// </summary>
        private bool Swap(List<Snapshot> from, List<Snapshot> to, EphysDataArray data)
        {
            if (from.Count == 0 || data == null)
                return false;

            Snapshot s = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            EphysDataArray.TrodalGroup current = data.TrodeArray[s.GroupIndex];
            to.Add(new Snapshot { GroupIndex = s.GroupIndex, Group = new EphysDataArray.TrodalGroup(current) });
            current.CopyDataFrom(s.Group);

            // The snapshot holds units, not counts: count the restored units again.
            foreach (EphysDataArray.SpikeChannel wire in current.WireList)
            {
                wire.ClearSubunitCounts();
                for (int i = 0; i < wire.NumTotalReadSpikes && i < wire.Spikes.Length; i++)
                {
                    short unit = wire.Spikes[i].SortUnitID;
                    if (unit < 0 || unit >= wire.NumCountedSpikes.Length)
                        continue;
                    wire.NumCountedSpikes[unit]++;
                    if (wire.Spikes[i].RawWaveform != null)
                        wire.NumCountedWaveforms[unit]++;
                    if (unit > wire.HighestSortUnit)
                        wire.HighestSortUnit = unit;
                }
            }

            UpdateMenuItems();
            return true;
        }

        private void UpdateMenuItems()
        {
            EventAggregator.SetEnableUndoMenuItem(undoList.Count > 0);
            EventAggregator.SetEnableRedoMenuItem(redoList.Count > 0);
        }
    }
}
