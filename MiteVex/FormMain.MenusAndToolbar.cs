/*
 * Handles the main form's menus, toolbar buttons and tab events, and the plot-refresh callbacks
 * that EventAggregatorPhys raises. Most channel handlers act on mostRecentNeuronClicked or on
 * EventAggregatorPhys.SelectedEphysChamberIndex. They change the shared configuration in
 * EventAggregatorPhys.daqManager.ChannelConfig and often persist it through
 * boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages. They then
 * invalidate the per-box plot grid arrays (spike, cluster, interspike, raster, field potential),
 * indexed first by box and then by panel or channel. Closing the form stops scripts, the timer,
 * audio and the DAQ in that order before briefly polling for background work to drain.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using MiteVex;
using MiteVex.Properties;
using MiteVex.DataStructures;
using GalmevanLibrary;
using static MiteVex.Program;
using ClassLibraryShared;
using static ClassLibraryShared.SortInformationGeneric;
using System.IO;
using System.Drawing;

namespace MiteVex
{
internal partial class FormMain : Form
{
    private void EnableChannelMenuItems(bool included)
    {
        // In USV mode the four channel items are disabled whatever included says; otherwise each
        // item simply follows included.
        if (Preferences.Get(Preferences.PreferenceBoolean.USVmode))
        {
            enableRecordingSpikesToolStripMenuItem.Enabled = false;
            toolStripMenuItemUseAsReference.Enabled = false;
            toolStripMenuItemReferenceAllToGround.Enabled = false;
            makeAllThresholdsLikeThisToolStripMenuItem.Enabled = false;
            return;
        }
        enableRecordingSpikesToolStripMenuItem.Enabled = included;
        toolStripMenuItemUseAsReference.Enabled = included;
        toolStripMenuItemReferenceAllToGround.Enabled = included;
        makeAllThresholdsLikeThisToolStripMenuItem.Enabled = included;
    }

    /// <summary>
    /// A negative box index fans out to every box, and a negative channel redraws every panel of
    /// the box. An index out of range, a missing board or a missing spike grid makes the call
    /// return silently. Cluster, interspike and raster grids are null-checked because they may not
    /// exist, while the field-potential grid is used directly once the spike grid exists. Example:
    /// (-1, 3) with two boxes recurses as (0, 3) and (1, 3), and each call redraws panel 3 in every
    /// grid of that box.
    /// </summary>
    private void EventAggregatorPhys_RefreshChannel(int ephysBoxIndex, /* 0-based */ int channel)
    {
        if (boards == null)  // Program has hit EventAggregator before DAQ can even be assigned
            return;
        if (ephysBoxIndex < 0)
        {
            // Each recursive call passes a non-negative box index, so it takes the single-box
            // path; the OneBased count serves as the exclusive upper bound of the 0-based index.
            for (int i = 0; i < EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased; i++)
                EventAggregatorPhys_RefreshChannel(i, channel);
            return;
        }
        else if (ephysBoxIndex >= EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased ||
            EventAggregatorPhys.boardList[ephysBoxIndex] == null ||
            channel >= EventAggregatorPhys.boardList[ephysBoxIndex].MaxTheoreticalChannelsPerStation)
        {
            return;
        }

        // Without a spike grid the plots for this box have not been built, so nothing else is
        // touched.
        if (spikePlotGridArray[ephysBoxIndex] == null)
            return;

        if (channel < 0)
        {

            spikePlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
            if (clusterPlotGridArray != null)
                clusterPlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
            if (interspikePlotGridArray != null)
                interspikePlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
            fieldPotentialPlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();

        }
        else
        {
            spikePlotGridArray[ephysBoxIndex].PanelArray[channel].InvalidateEraseRedraw();
            if (clusterPlotGridArray != null)
                clusterPlotGridArray[ephysBoxIndex].PanelArray[channel].InvalidateEraseRedraw();
            if (interspikePlotGridArray != null)
                interspikePlotGridArray[ephysBoxIndex].PanelArray[channel].InvalidateEraseRedraw();
            fieldPotentialPlotGridArray[ephysBoxIndex].PanelArray[channel].InvalidateEraseRedraw();
        }
        // Status text is refreshed whether one panel or the whole box was redrawn, so the selected
        // panel's text matches the new data.
        spikePlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
        if (clusterPlotGridArray != null)
            clusterPlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
        if (interspikePlotGridArray != null)
            interspikePlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
        fieldPotentialPlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();

        // The raster grid is handled after the others with the same all-or-one rule, and its
        // status text is refreshed only when the grid exists.
        if (rasterPlotGridArray != null)
        {
            if (channel < 0)
            {
                rasterPlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
            }
            else
            {
                rasterPlotGridArray[ephysBoxIndex].PanelArray[channel].InvalidateEraseRedraw();
            }
            rasterPlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
        }
    }

    /// <summary>
    /// erase picks a full redraw over an incremental one. For all channels the non-erasing path
    /// invalidates every panel, and for one channel it appends new data to the existing trace. A
    /// box or channel out of range is ignored.
    /// </summary>
    private void EventAggregator_RefreshFieldPotentialPlots(int boxIndex, int channel, bool erase)
    {
        if (boxIndex < 0 || boxIndex >= fieldPotentialPlotGridArray.Length)
            return;
        if (channel < 0)
        {
            if (erase)
                fieldPotentialPlotGridArray[boxIndex].InvalidateEraseRedrawAll();
            else
                fieldPotentialPlotGridArray[boxIndex].InvalidateAll();
        }
        else
        {
            if (channel >= fieldPotentialPlotGridArray[boxIndex].PanelArray.Length)
                return;
            if (erase)
                fieldPotentialPlotGridArray[boxIndex].PanelArray[channel].InvalidateEraseRedraw();
            else
                fieldPotentialPlotGridArray[boxIndex].PanelArray[channel].Append();
        }
    }

    /// <summary>
    /// restartDaqCount orders DAQ start and stop notifications. A count lower than the latest one
    /// seen is dropped, so a stale event cannot overwrite the button state. An equal or higher
    /// count is applied and recorded. Example: after count 5 is handled, a late 4 is ignored and a
    /// 5 or 6 is applied.
    /// </summary>
    private void EventAggregator_StartedStoppedDaq(bool state, int restartDaqCount, int startBoxIndex, int endBoxIndex)
    {
        // During shutdown no button state is changed.
        if (Program.ShuttingDown)
            return;

        if (restartDaqCount < mostRecentRestartDaqCount)
            return;
        mostRecentRestartDaqCount = restartDaqCount;

        SetButtonState(state, startBoxIndex);
    }

    public void SelectDefaultTab()
    {
        // Experiment types not listed fall through to default and keep the current tab. The
        // field-potential and spike tabs are selected only if they are still in the tab control.
        switch (Preferences.GetExperimentType())
        {
            default:
                break;
            case Preferences.ExperimentType.None:
                tabControlMain.SelectTab(tabPageRunStatus);
                break;
            case Preferences.ExperimentType.EEG_LFP:
            case Preferences.ExperimentType.EEG_sleep:
                if (tabControlMain.Contains(tabPageFieldPotentials))
                    tabControlMain.SelectTab(tabPageFieldPotentials);
                break;
            case Preferences.ExperimentType.Spike:
                if (tabControlMain.Contains(tabPageSpikes))
                    tabControlMain.SelectTab(tabPageSpikes);
                break;
        }
    }

    /// <summary>
    /// The checked state means the channel is excluded. Un-excluding is refused while that box is
    /// recording, but excluding is always allowed. After the toggle, the box's hardware reference
    /// is rewritten only if references validate across all boxes. The configuration is then saved
    /// and the spike and cluster plots are redrawn.
    /// </summary>
    private void excludeChannelToolStripMenuItem_Click(object sender, EventArgs e)
    {
        ToolStripMenuItem mi = (ToolStripMenuItem)sender;

        if (mi.Checked && EventAggregatorPhys.RecordingRunning(mostRecentNeuronClicked.BoxIndex))
        {
            MessageBox.Show("Can't unexclude channel while session is running.");
            return;
        }
        mi.Checked = !mi.Checked;
        mostRecentNeuronClicked.Exclude = mi.Checked;
        if (EventAggregatorPhys.daqManager.ChannelConfig.ValidateReferencesForAllBoxes())
            EventAggregatorPhys.boardList[mostRecentNeuronClicked.BoxIndex].WriteHardwareReference(mostRecentNeuronClicked.BoxIndex, false);
        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        InvalidateSpikeClusterPlots(mostRecentNeuronClicked.BoxIndex, mostRecentNeuronClicked.VirtualChannelIndex);
    }

    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Without a valid or free license the form closes at once: only ShuttingDown is set, with
        // no exit prompt and no device shutdown.
        if (!Program.AWSLicenseForm.LicenseValid && !Program.AWSLicenseForm.IsFreeVersion)
        {
            Program.ShuttingDown = true;
            return;
        }

        // Declining the exit prompt cancels the close and leaves everything running.
        if (!ConfirmExit())
        {
            e.Cancel = true;
            return;
        }

        Program.AppendDiagnosticLogTextTimestamp("Starting to shut down all behavior sessions, DAQ and audio.");

        // Scripts are stopped first, then the timer and slice timer. Setting ShuttingDown makes
        // later DAQ start and stop notifications be ignored by EventAggregator_StartedStoppedDaq.
        EventAggregatorPhys.StopAllScripts();

        millisecondTimer.Stop();
        allowSliceTimer = false;
        Program.ShuttingDown = true;

        if (boards != null)
        {
            // Audio is turned off before the analog connections are dropped. The DAQ is then given
            // a bounded wait to stop before the configuration is saved.
            EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.Off, -1, -1, -1);
            boards.RequestDisconnectAllAnalog();
        }

        if (boards != null)
        {
            boards.WaitDaqStop(1000);
            boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        }

        // Give the threads time to fall through
        int countdownClock = 10;
        // Polls at most 10 times with a 50 ms sleep, about half a second in total. It pumps
        // messages so UI-thread work already in flight can finish, and exits early once the timer
        // has stopped and both counters are zero.
        while (millisecondTimer.IsRunning || timerSliceInstances > 0 || ADBoard.watchdogEntryCount > 0)
        {
            Thread.Sleep(50);
            Application.DoEvents();
            if (--countdownClock == 0)
                break;
        }
        // The startup process held by the preferences form is killed only after the wait, whether
        // or not the counters reached zero.
        formPreferences.KillStartupProcess();
        Program.AppendDiagnosticLogTextTimestamp("Finished shutting down program.  Will now exit.\n\n\n");
    }

    /// <summary>
    /// Copies the clicked channel's time cursors element by element into every other channel of the
    /// box, up to MaxTheoreticalChannelsPerStation. The copy runs over each target's length, so the
    /// source array must be at least as long as every target. Each channel keeps its own array
    /// instance. Only the spike grid is redrawn afterwards.
    /// </summary>
    private void makeAllCursorsLikeThisToolStripMenuItem_Click(object sender, EventArgs e)
    {
        int ephysBoxIndex = mostRecentNeuronClicked.BoxIndex;
        // The warning is shown only while that box is recording; answering No aborts without
        // changes.
        if (EventAggregatorPhys.RecordingRunning(ephysBoxIndex) && MessageBox.Show("Changing threshold while recording session is running is not recommended. Proceed anyway?", "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
            return;

        int[] timeCursor = mostRecentNeuronClicked.TimeCursor;
        int maxTheoreticalChannelsPerStation = EventAggregatorPhys.boardList[ephysBoxIndex].MaxTheoreticalChannelsPerStation;
        for (int i = 0; i < maxTheoreticalChannelsPerStation; i++)
        {
            if (i == mostRecentNeuronClicked.VirtualChannelIndex)
                continue;
            for (int j = 0; j < EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex][i].TimeCursor.Length; j++)
                EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex][i].TimeCursor[j] = timeCursor[j];
        }
        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();

        spikePlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
    }

    /// <summary>
    /// Gives every other channel in the box the clicked channel's threshold voltage. This loop is
    /// bounded by the length of the box's VirtualUnitInfoArray rather than by
    /// MaxTheoreticalChannelsPerStation. The configuration is saved and the spike grid is redrawn.
    /// </summary>
    private void makeAllThresholdsLikeThisToolStripMenuItem_Click(object sender, EventArgs e)
    {
        int ephysBoxIndex = mostRecentNeuronClicked.BoxIndex;
        if (EventAggregatorPhys.RecordingRunning(ephysBoxIndex) && MessageBox.Show("Changing threshold while recording session is running is not recommended. Proceed anyway?", "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
            return;

        double v = mostRecentNeuronClicked.ThresholdVoltage;
        for (int i = 0; i < EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex].Length; i++)
        {
            if (i == mostRecentNeuronClicked.VirtualChannelIndex)
                continue;
            EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex][i].ThresholdVoltage = v;
        }
        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();

        spikePlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
    }

    private void optionsToolStripMenuItem_Click(object sender, EventArgs e)
    {
        ShowPreferencesForm();
    }

    /// <summary>
    /// Enabling LFP recording is refused while the box is recording, but disabling is allowed.
    /// After the toggle, all field-potential plots of the box are redrawn with erase and the
    /// configuration is saved.
    /// </summary>
    private void recordLFPToolStripMenuItem_Click(object sender, EventArgs e)
    {
        ToolStripMenuItem mi = (ToolStripMenuItem)sender;

        if (!mi.Checked && EventAggregatorPhys.RecordingRunning(mostRecentNeuronClicked.BoxIndex))
        {
            MessageBox.Show("Can't enable LFP recording while session is running.");
            return;
        }

        mi.Checked = !mi.Checked;
        mostRecentNeuronClicked.RecordLfp = mi.Checked;
        EventAggregatorPhys.TriggerRefreshFieldPotentialPlots(mostRecentNeuronClicked.BoxIndex, -1, true);
        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
    }

    /// <summary>
    /// whichSortBoxZeroBased names the sort box chosen elsewhere; a negative value means none is
    /// chosen, so nothing is deleted or saved. Only the clicked channel's cluster panel is redrawn.
    /// </summary>
    private void removeThisSortBoxToolStripMenuItem_Click(object sender, EventArgs e)
    {
        VirtualUnitInfo vChannel = mostRecentNeuronClicked;
        if (vChannel == null)
            return;

        if (whichSortBoxZeroBased >= 0)
        {
            vChannel.DeleteSortPolygon(whichSortBoxZeroBased);
            boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
            clusterPlotGridArray[vChannel.BoxIndex].PanelArray[vChannel.VirtualChannelIndex].InvalidateEraseRedraw();
        }
    }

    /// <summary>
    /// Deletes every sort polygon of the clicked channel, saves, and redraws that channel's cluster
    /// panel.
    /// </summary>
    private void removeAllSortBoxesToolStripMenuItem_Click(object sender, EventArgs e)
    {
        VirtualUnitInfo vChannel = mostRecentNeuronClicked;
        vChannel.DeleteAllSortPolygons();

        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        clusterPlotGridArray[vChannel.BoxIndex].PanelArray[vChannel.VirtualChannelIndex].InvalidateEraseRedraw();
    }

    /// <summary>
    /// Requires a detected board. Defaults are applied to the channel configuration, references are
    /// written for all boxes, and a refresh is triggered with -1 for both box and channel.
    /// </summary>
    private void restoreDefaultConfigurationToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (boards == null)
        {
            MessageBox.Show("No DAQ board installed or detected.");
            return;
        }

        EventAggregatorPhys.daqManager.ChannelConfig.SetAllChannelsDefaultConfiguration(-1);
        boards.WriteReferenceAllBoxes();

        EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(-1, -1);
    }

    /// <summary>
    /// Resolves the dialog start values through a fallback chain. An empty file name takes the
    /// startup config preference. If the name is still empty and no directory was given, the
    /// configuration folder is used. Otherwise the directory becomes the file's own folder,
    /// replacing any given directory, and any exception falls back to the configuration folder. A
    /// still-empty name finally becomes config.xml. Example: a name of cfg\a.xml yields the
    /// directory cfg and keeps that name.
    /// </summary>
    static private void GetDefaultConfigFilename(ref string configFile, ref string InitialDirectory)
    {
        if (configFile == "")
            configFile = Preferences.Get(Preferences.PreferenceString.StartupConfigFile);

        if (configFile == "" && InitialDirectory == "")
            InitialDirectory = Preferences.ConfigurationFolder;
        else
        {
            try
            {
                InitialDirectory = Path.GetDirectoryName(configFile);
            }
            catch
            {
                InitialDirectory = Preferences.ConfigurationFolder;
            }
        }

        if (configFile == "")
            configFile = "config.xml";
    }

    /// <summary>
    /// Only the file-name part of the default is put in the dialog; the folder comes from the
    /// InitialDirectory the caller set beforehand. save selects the shared save dialog with an
    /// overwrite prompt, and otherwise the open dialog is used. chosenFile stays empty whenever
    /// false is returned.
    /// </summary>
    static private bool PromptFile(string defaultFilename, out string chosenFile, bool save = true)
    {
        chosenFile = "";
        if (save)
        {
            sfd.FileName = Path.GetFileName(defaultFilename);
            sfd.OverwritePrompt = true;
            sfd.Filter = "Config Files|*.xml|All|*.*";
        }
        else
        {
            ofd.FileName = Path.GetFileName(defaultFilename);
            ofd.Filter = "Config Files|*.xml|All|*.*";
        }
        DialogResult dr;
        // The dialog is shown again for any result other than OK or Cancel, so only those two end
        // the loop.
        do
        {
            dr = save ? sfd.ShowDialog() : ofd.ShowDialog();
            if (dr == DialogResult.Cancel)
                return false;
        }
        while (dr != DialogResult.OK);
        chosenFile = save ? sfd.FileName : ofd.FileName;
        return true;
    }

    /// <summary>
    /// Loading needs a detected board because references are written to hardware after a successful
    /// read.
    /// </summary>
    private void loadEphysConfigurationToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (boards == null)
        {
            MessageBox.Show("No DAQ board installed or detected.");
            return;
        }

        // The open dialog's current folder is the starting point, so a folder chosen earlier is
        // kept unless a configured file name overrides it.
        string InitialDirectory = ofd.InitialDirectory;

        GetDefaultConfigFilename(ref globalConfigFileName, ref InitialDirectory);

        ofd.InitialDirectory = InitialDirectory;

        string chosenFile;
        if (!PromptFile(globalConfigFileName, out chosenFile, false))
            return;

        // The remembered file name is updated before the read, so it changes even when the read
        // fails. Plots are refreshed and references written only when the read succeeds.
        globalConfigFileName = chosenFile;
        {
            if (EventAggregatorPhys.daqManager.ChannelConfig.ReadChannelConfigXml(chosenFile))
            {
                EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(-1, -1);
                boards.WriteReferenceAllBoxes();
            }
        }
    }

    /// <summary>
    /// Unlike loading, saving does not require a detected board. The remembered file name is
    /// updated only after the write call returns.
    /// </summary>
    private void saveEphysConfigurationToolStripMenuItem_Click(object sender, EventArgs e)
    {
        string InitialDirectory = sfd.InitialDirectory;

        GetDefaultConfigFilename(ref globalConfigFileName, ref InitialDirectory);

        sfd.InitialDirectory = InitialDirectory;

        string chosenFile;
        if (!PromptFile(globalConfigFileName, out chosenFile, true))
            return;

        {
            EventAggregatorPhys.daqManager.ChannelConfig.WriteChannelConfigXml(chosenFile, true);
            globalConfigFileName = chosenFile;
        }
    }

    private void ShowPreferencesForm()
    {
        Thread.CurrentThread.Priority = ThreadPriority.Lowest;  // So UI isn't locked by forms spending a lot of time calculating
        // An open window is restored from minimized and raised; otherwise it is shown. The other
        // modeless windows here follow the same pattern.
        if (formPreferences.Visible)
        {
            formPreferences.WindowState = FormWindowState.Normal;
            formPreferences.BringToFront();
        }
        else
            formPreferences.Show();
    }

    /// <summary>
    /// Owner-draws each tab header by filling its bounds with the page's back color and drawing the
    /// text in tabOwnerDrawFont. The selected tab's text gets no vertical offset, while the others
    /// are shifted down by one pixel.
    /// </summary>
    private void tabControlMain_DrawItem(object sender, DrawItemEventArgs e)
    {
        var tabPage = this.tabControlMain.TabPages[e.Index];
        e.Graphics.FillRectangle(new SolidBrush(tabPage.BackColor), e.Bounds);
        Rectangle r = e.Bounds;
        int padding = e.State == DrawItemState.Selected ? 0 : 1;
        // On the first draw, every tab's text is measured. Any text exceeding the current ItemSize
        // in either dimension sets ItemSize to its size plus 12 by 5 pixels. Example: text
        // measuring 80 by 15 against an item size of 60 by 20 gives 92 by 20. The flag keeps this
        // to one pass.
        if (!adjustedOwnerDrawTabSize)
        {
            foreach (TabPage tp in tabControlMain.TabPages)
            {
                SizeF strSize = e.Graphics.MeasureString(tp.Text, tabOwnerDrawFont);
                if (strSize.Width > tabControlMain.ItemSize.Width || strSize.Height > tabControlMain.ItemSize.Height)
                    tabControlMain.ItemSize = new Size((int)strSize.Width + 12, (int)strSize.Height + 5);
            }
            adjustedOwnerDrawTabSize = true;
            tabControlMain.Invalidate(); // tabs drawn before the resize are redrawn at the new size
        }
        r.Offset(1, padding);
        TextRenderer.DrawText(e.Graphics, tabPage.Text, tabOwnerDrawFont, r, tabPage.ForeColor);
    }

    /// <summary>
    /// Refreshes the status text of the grid shown by the newly selected tab for the selected box.
    /// The box index and spike grid are checked first, since the event can fire before any plots
    /// exist. The field-potential tab is also fully redrawn when it is shown.
    /// </summary>
    private void TabControlMain_SelectedIndexChanged(object sender, EventArgs e)
    {
        int ephysBoxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
        if (ephysBoxIndex < 0)
            return;
        if (spikePlotGridArray == null)
            return;
        if (ephysBoxIndex >= spikePlotGridArray.Length)
            return;
        if (spikePlotGridArray[ephysBoxIndex] == null)
            return;

        TabPage tp = tabControlMain.SelectedTab;
        if (ReferenceEquals(tp, tabPageSpikes)) // identity comparison
        {
            spikePlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
        }
        else if (ReferenceEquals(tp, tabPageRasters))
        {
            if (rasterPlotGridArray != null)
                if (rasterPlotGridArray[ephysBoxIndex] != null)
                    rasterPlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
        }
        else if (ReferenceEquals(tp, tabPageClusters))
        {
            clusterPlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
        }
        else if (ReferenceEquals(tp, tabPageInterspike))
        {
            interspikePlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
        }
        else if (ReferenceEquals(tp, tabPageFieldPotentials))
        {
            fieldPotentialPlotGridArray[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
            fieldPotentialPlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
        }
    }

    /// <summary>
    /// The timestamp form is re-initialised with the current scripts on every click. Its box number
    /// is the selected chamber index converted through FirstBoxID.AddOffset.
    /// </summary>
    private void toolStripButtonSendEvent_Click(object sender, EventArgs e)
    {
        formTimestamp.Init(Scripts);
        formTimestamp.numericUpDownBoxNum.Value = Preferences.FirstBoxID.AddOffset(EventAggregatorPhys.SelectedEphysChamberIndex).Value;
        if (formTimestamp.Visible)
        {
            formTimestamp.WindowState = FormWindowState.Normal;
            formTimestamp.BringToFront();
        }
        else
            formTimestamp.Show();
    }

    /// <summary>
    /// Connecting is refused while SafeToConnect reports behavior-only sessions. The stimulation
    /// type is reset to None before connecting.
    /// </summary>
    private void toolStripButtonStartAcq_Click(object sender, EventArgs e)
    {
        if (!SafeToConnect())
        {
            MessageBox.Show("Can't connect while behavior-only sessions are running. Please quit those sessions first.");
            return;
        }

        EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.None);
        toolStripButtonStartAcq.Text = "Pending...";
        // DoEvents lets the Pending text paint before the connect call, which runs on the UI
        // thread.
        Application.DoEvents();
        // A return of zero restores the connect text and leaves both buttons as they were; any
        // other value disables Start and enables Stop.
        if (EventAggregatorPhys.ConnectDisconnectAllDaq(true) == 0)
            toolStripButtonStartAcq.Text = CONNECT_BUTTON_TEXT;
        else
        {
            toolStripButtonStartAcq.Enabled = false;
            toolStripButtonStopAcq.Enabled = true;
        }
    }
    private void toolStripButtonStopAcq_Click(object sender, EventArgs e)
    {
        // Confirmation is asked only while some recording is running.
        if (AnyRecordingRunning() && GalmevanLibrary.Tools.MessageBoxTopMost("You have recording sessions running. Are you sure you want to disconnect?", "", MessageBoxButtons.YesNo) == DialogResult.No)
            return;
        EventAggregatorPhys.ConnectDisconnectAllDaq(false);
    }

    private void toolStripButtonEdit_Click(object sender, EventArgs e)
    {
        // If there is no code editor form, the click does nothing.
        if (formCodeEditor == null)
            return;
        if (formCodeEditor.Visible)
        {
            formCodeEditor.WindowState = FormWindowState.Normal;
            formCodeEditor.BringToFront();
        }
        else
            formCodeEditor.Show();
    }

    private void toolStripButtonPreferences_Click(object sender, EventArgs e)
    {
        ShowPreferencesForm();
    }

    private void toolStripButtonTools_Click(object sender, EventArgs e)
    {
        // Does nothing when no USB object is present.
        if (USB != null)
            USB.ShowDeviceInfoForm();
    }

    /// <summary>
    /// Enabling is refused once the box is recording, and it also needs an OK to the large-file
    /// warning. Disabling needs no prompt. The new value is set on the clicked channel, with no
    /// save or redraw here.
    /// </summary>
    private void toolStripMenuItemRecordAllFilteredSamples_Click(object sender, EventArgs e)
    {
        ToolStripMenuItem mi = (ToolStripMenuItem)sender;
        int boxIndex = mostRecentNeuronClicked.BoxIndex;
        if (!mi.Checked)
        {
            if (IsRecording(boxIndex))
            {
                MessageBox.Show("This option cannot be enabled once a recording session has begun - you must select it BEFORE starting session.");
                return;
            }
            if (MessageBox.Show("Recording all samples could result in very large data files. Are you sure you want to do this?", "Warning", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                return;
        }
        mi.Checked = !mi.Checked;
        mostRecentNeuronClicked.RecordAllFilteredSamples = mi.Checked;
    }

    private void toolStripMenuItemShowDiagnosticWindow_Click(object sender, EventArgs e)
    {

        if (Program.DiagnosticLogWindow.Visible)
        {
            Program.DiagnosticLogWindow.WindowState = FormWindowState.Normal;
            Program.DiagnosticLogWindow.BringToFront();
        }
        else
            Program.DiagnosticLogWindow.Show();
    }

    /// <summary>
    /// Opens the channel manager owned by the DAQ manager.
    /// </summary>
    private void ToolStripButtonShowChannelManager_Click(object sender, EventArgs e)
    {
        EventAggregatorPhys.daqManager.ShowChannelManager();
    }

    /// <summary>
    /// Copies the clicked channel's sort polygons to every other channel of the selected chamber,
    /// not necessarily the clicked channel's box. The loop runs over the number of activated
    /// channels in that station. The configuration is saved and every cluster panel of the box is
    /// redrawn.
    /// </summary>
    private void toolStripMenuItemMakeAllSortBoxesLikeThis_Click(object sender, EventArgs e)
    {
        int ephysBoxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
        if (ephysBoxIndex < 0)
            return;

        VirtualUnitInfo vChannel = mostRecentNeuronClicked;
        for (int i = 0; i < EventAggregatorPhys.boardList[ephysBoxIndex].GetNumActivatedChannelsInStation; i++)
        {
            if (i == mostRecentNeuronClicked.VirtualChannelIndex)
                continue;
            EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex][i].CopySortPolygons(vChannel.SortPolygonList);
        }
        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        clusterPlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
    }

    private void toolStripMenuItemUseAsReference_Click(object sender, EventArgs e)
    {
        VirtualUnitInfo vChannel = mostRecentNeuronClicked;
        if (vChannel == null)
            return;

        // With software referencing the whole box references the clicked channel. Otherwise the
        // channel becomes crosspoint reference 1 and every channel is pointed at that reference.
        // No save happens here; only the spike and cluster plots of the channel's trodal group are
        // refreshed.
        if (vChannel.UseSoftwareReference)
            boards.AssignSoftwareReferenceSpike(vChannel.BoxIndex, -1, vChannel.VirtualChannelIndex); // Set entire box to software reference
        else
        {
            ReferenceID id = ReferenceID.CrossPoint1;
            boards.AssignChannelAsCrosspointReference(vChannel.BoxIndex, vChannel.VirtualChannelIndex, id);
            boards.SetAllChannelsToReferenceID(vChannel, id);
        }
        EventAggregatorPhys.daqManager.ChannelConfig.RefreshSpikeClusterPlotsAllChannelsInTrodalGroup(vChannel);
    }

    private void toolStripMenuItemReferenceAllChannelsToGround_Click(object sender, EventArgs e)
    {
        VirtualUnitInfo vChannel = mostRecentNeuronClicked;
        if (vChannel == null)
            return;

        // Software referencing is reset to ground for the whole box, or all hardware references of
        // the box are reset. The configuration is saved and the box's spike and scatter plots are
        // refreshed.
        if (vChannel.UseSoftwareReference)
            boards.AssignSoftwareReferenceSpike(vChannel.BoxIndex, -1, -1); // Set entire box to true ground
        else
            boards.ResetAllHardwareReferences(vChannel.BoxIndex);

        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        EventAggregatorPhys.TriggerRefreshSpikeAndScatterplots(vChannel.BoxIndex);
    }

    private void toolStripMenuItemClearOnePanelClusterDots_Click(object sender, EventArgs e)
    {
        // The box index comes from the selected cluster tab's Tag, which must hold a boxed int. A
        // negative focused panel index means no panel is focused, so nothing is cleared.
        TabPage tp = tabControlClusters.SelectedTab;
        if (tp == null)
            return; // no selected tab
        int ephysBoxIndex = (int)tp.Tag;
        int virtChan = clusterPlotGridArray[ephysBoxIndex].GridInfo.FocusedPanelIndex;
        if (virtChan < 0)
            return;
        // If no data object exists for this box and channel, the clear is skipped but the panel is
        // still redrawn.
        EventAggregatorPhys.daqManager.EphysData[ephysBoxIndex, virtChan]?.SortPointBuffer.Clear();
        clusterPlotGridArray[ephysBoxIndex].PanelArray[virtChan].InvalidateEraseRedraw();
    }

    public void OnChangeSelectedBoxOrChannel(int ephysBoxIndex, int panel)
    {
        // Box indices outside 0 to NumBoxes-1 are ignored.
        if (ephysBoxIndex < 0 || ephysBoxIndex >= Preferences.NumBoxes)
            return;

        // The chained assignment puts all five per-box tab controls on the same tab index, mapped
        // from the box index.
        tabControlInterspike.SelectedIndex = tabControlClusters.SelectedIndex = tabControlRasters.SelectedIndex = tabControlNeuronsOrUSV.SelectedIndex = tabControlFieldPotentials.SelectedIndex =
            EventAggregatorPhys.daqManager.DaqMapObject.GetEphysTabIndexFromBoxIndex(ephysBoxIndex);

        // Trodalness can be changed only while the box's script is absent or stopped.
        if (Scripts != null && Scripts.Length > ephysBoxIndex && Scripts[ephysBoxIndex] != null &&
            Scripts[ephysBoxIndex].RunEnvironment.LoadedAndNotStopped)
            controlSpikes.comboBoxTrodalness.Enabled = false;
        else
            controlSpikes.comboBoxTrodalness.Enabled = true;

        // The per-station load and save items show the box ID rather than the 0-based index, and
        // are enabled from the first valid selection on.
        int boxID = Preferences.GetBoxIDFromIndex(ephysBoxIndex).Value;
        toolStripMenuItemLoadOneStationConfig.Text = "Load config for station " + boxID;
        toolStripMenuItemSaveOneStationConfig.Text = "Save config for station " + boxID;
        toolStripMenuItemLoadOneStationConfig.Enabled = true;
        toolStripMenuItemSaveOneStationConfig.Enabled = true;
    }

    private void registerProductToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // Raises the license form if it is already visible, otherwise shows it.
        if (Program.AWSLicenseForm.Visible)
            Program.AWSLicenseForm.BringToFront();
        else
            Program.AWSLicenseForm.Show();

    }

    private void aboutNeuroPhysToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // Raises the about dialog if it is already visible, otherwise shows it.
        if (aboutDialog.Visible)
            aboutDialog.BringToFront();
        else
            aboutDialog.Show();
    }

    private void advancedSetupToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // Opens the advanced setup form owned by the DAQ manager.
        EventAggregatorPhys.daqManager.ShowAdvancedSetupForm(true, false);
    }

    private void licenseUsingLocalhostServerToolStripMenuItem_Click(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Deletes all sort polygons from every channel slot of the selected chamber, up to
    /// MaxTheoreticalChannelsPerStation; empty slots are skipped. The configuration is saved and
    /// every cluster panel is redrawn.
    /// </summary>
    private void deleteALLSortBoxesFromALLChannelsToolStripMenuItem_Click(object sender, EventArgs e)
    {
        int ephysBoxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
        if (ephysBoxIndex < 0)
            return;

        for (int i = 0; i < EventAggregatorPhys.boardList[ephysBoxIndex].MaxTheoreticalChannelsPerStation; i++)
        {
            VirtualUnitInfo vChannel = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex][i];
            if (vChannel != null)
                vChannel.DeleteAllSortPolygons();
        }
        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        clusterPlotGridArray[ephysBoxIndex].InvalidateEraseRedrawAll();
    }

    private void basicSetupToolStripMenuItem1_Click(object sender, EventArgs e)
    {
        // Opens the basic setup form owned by the DAQ manager.
        EventAggregatorPhys.daqManager.ShowBasicSetupForm(true);
    }

    private void buttonShowDataFolder_Click(object sender, EventArgs e)
    {
        try
        {
            // Any failure opening the data folder is shown to the user instead of propagating.
            Program.OpenFolder(Preferences.Get(Preferences.PreferenceString.EphysDataFolder));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error");
        }
    }

    private void buttonGenerateGuiDelay_Click(object sender, EventArgs e)
    {
        // Shows the pending-TTL dialog and pumps messages once so it paints. Two one-second sleeps
        // then block the UI thread before the dialog is hidden.
        Program.ModelessWarnings("Generating 2s delay, and also testing pendingTTL dialog");
        Program.pendingTTL.Show();
        Application.DoEvents();
        Thread.Sleep(1000);
        Thread.Sleep(1000);
        Program.pendingTTL.Hide();
    }


    /// <summary>
    /// Mirrors the spike reference handler but uses the EEG software reference and saves the
    /// configuration. It still refreshes the spike and cluster plots of the trodal group.
    /// </summary>
    private void toolStripMenuItemSetReferenceLFP_Click(object sender, EventArgs e)
    {
        VirtualUnitInfo vChannel = mostRecentNeuronClicked;
        if (vChannel == null)
            return;

        if (vChannel.UseSoftwareReference)
            boards.AssignSoftwareReferenceEEG(vChannel.BoxIndex, -1, vChannel.VirtualChannelIndex); // Set entire box to software reference
        else
        {
            ReferenceID id = ReferenceID.CrossPoint1;
            boards.AssignChannelAsCrosspointReference(vChannel.BoxIndex, vChannel.VirtualChannelIndex, id);
            boards.SetAllChannelsToReferenceID(vChannel, id);
        }
        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        EventAggregatorPhys.daqManager.ChannelConfig.RefreshSpikeClusterPlotsAllChannelsInTrodalGroup(vChannel);
    }

    /// <summary>
    /// Mirrors the spike ground handler with the EEG software reference. It refreshes the box's
    /// field-potential plots without erasing them.
    /// </summary>
    private void toolStripMenuItemReferenceAllChannelsToGroundEEG_Click(object sender, EventArgs e)
    {
        VirtualUnitInfo vChannel = mostRecentNeuronClicked;
        if (vChannel == null)
            return;

        if (vChannel.UseSoftwareReference)
            boards.AssignSoftwareReferenceEEG(vChannel.BoxIndex, -1, -1); // Set entire box to true ground
        else
            boards.ResetAllHardwareReferences(vChannel.BoxIndex);

        boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        EventAggregatorPhys.TriggerRefreshFieldPotentialPlots(vChannel.BoxIndex, -1, false);
    }
}
}
