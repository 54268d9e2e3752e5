/*
 * Handlers on the main form save or load one ephys station's channel configuration as an XML file,
 * open the app-data and ephys data folders in the shell, and dispose the form. The save and load
 * handlers share a guard: the selected chamber index must be non-negative and have a board in
 * boardList. Both start the file dialog in the ephys data folder preference.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using NAudio.Wave;
using System.Resources;
using ClassLibraryShared;
using MiteVex;

namespace MiteVex
{
    partial class FormMain : Form
    {
        private void toolStripMenuItemSaveOneStationConfig_Click(object sender, EventArgs e)
        {
            int idx = EventAggregatorPhys.SelectedEphysChamberIndex;
            // The idx < 0 test short-circuits before boardList is indexed, so a cleared selection
            // never reaches the array lookup.
            if (idx < 0 || EventAggregatorPhys.boardList[idx] == null)
            {
                MessageBox.Show("No ephys station selected");
                return;
            }

            sfd.InitialDirectory = Preferences.Get(Preferences.PreferenceString.EphysDataFolder);
            // The suggested name is one-based, so idx 0 proposes Station1.xml; cancelling the
            // dialog ends the handler without writing.
            if (!PromptFile($"Station{idx + 1}.xml", out string file, save: true))
                return;

            EventAggregatorPhys.daqManager.ChannelConfig.WriteChannelConfigOneStation(file, idx, showErrors: true);
        }

        private void toolStripMenuItemLoadOneStationConfig_Click(object sender, EventArgs e)
        {
            int idx = EventAggregatorPhys.SelectedEphysChamberIndex;
            if (idx < 0 || EventAggregatorPhys.boardList[idx] == null)
            {
                MessageBox.Show("No ephys station selected");
                return;
            }

            string file = "";
            ofd.InitialDirectory = Preferences.Get(Preferences.PreferenceString.EphysDataFolder);
            // An empty string is passed as the suggested name, and file is overwritten with the
            // chosen path.
            if (!PromptFile(file, out file, save: false))
                return;

            // The plots are refreshed and the board's hardware references rewritten only when the
            // read reports success.
            if (EventAggregatorPhys.daqManager.ChannelConfig.ReadChannelConfigOneStation(file, idx))
            {
                EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(-1, -1);
                EventAggregatorPhys.boardList[idx].WriteHardwareReferenceAllBoxesInBoard();
            }
        }

        private void buttonOpenConfigFolder_Click(object sender, EventArgs e)
        {
            // Any exception from opening the folder is shown in a message box instead of escaping
            // the click handler.
            try
            {
                Program.OpenFolder(Preferences.GetAppDataFolderFullPath());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }

        private void toolStripButtonShowDataFolder_Click(object sender, EventArgs e)
        {
            try
            {
                Program.OpenFolder(Preferences.Get(Preferences.PreferenceString.EphysDataFolder));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }

        private void splitContainerSessionStatus_Resize(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            // The flag is cleared before components are disposed.
            allowSliceTimer = false;
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
