/*
 * Builds and rebuilds the main window's controls from the current preferences and hardware, and
 * handles the tab, plot and context-menu events that depend on them. CreateUserInterfaceElements
 * is the central routine. It saves and closes the old board collection, then recreates the plot
 * grids, the input and output checkbox grids, and one text output tab and script runner per
 * station. It then loads the channel configuration, initializes EventAggregatorPhys and can start
 * acquisition, with the form hidden throughout. The other methods share the Scripts, textOut and
 * plot grid arrays and the showClassicViewTab offset that the rebuild fills in. The context menus
 * store the clicked unit in mostRecentNeuronClicked for their menu item handlers to act on.
 */
using MiteVex.DataStructures;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using static GalmevanLibrary.Tools;
using static MiteVex.Constants;
using static System.Diagnostics.Process;
using static System.Math;
using static System.Runtime.InteropServices.Marshal;
using SysTimer = System.Windows.Forms.Timer;

namespace MiteVex
{
    /// <summary> Main form for program containing all of the input and output devices tabs, and the plots. </summary>
    internal partial class FormMain : Form
    {
        /// <summary>
        /// Runs on each rebuild. The callback runs only when the method reaches its end: the early
        /// returns at the splash-screen checks leave the form hidden and allowSliceTimer false, and
        /// the callback is not invoked.
        /// </summary>
        private void CreateUserInterfaceElements(Action callback)
        {
            // Nothing is rebuilt while anything runs, because Scripts, textOut and the board
            // collection are all replaced below.
            if (EventAggregatorPhys.AnythingRunning())
                return;

            if (Preferences.FirstRun)
            {
                // The greeting shows only on the first run, because FirstRun is cleared near the
                // end of this method. The wording differs for free or trial licenses.
                string message = "purchasing";
                if (Program.AWSLicenseForm.IsFreeVersion || Program.AWSLicenseForm.IsTrial)
                    message = "evaluating";

                MessageBox.Show(
                    "Thank you for " + message + " Braravex acquisition software!\r\n" +
                    "\r\n" +
                    "Please send feedback and bug reports to feedback@vendor.example",
                    "Thanks!");
            }

            // The form stays hidden and allowSliceTimer stays false until the rebuild is nearly
            // complete; both are restored near the end of this method.
            Visible = false;
            allowSliceTimer = false;
            // The current ephys configuration is saved before the boards are closed. This is
            // skipped on the first run, when the defaults are applied further down instead.
            if (boards != null && !Preferences.FirstRun)
                boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();

            Preferences.CachePreferences();
            // The box number spinner in the timestamp form is limited to the configured first and
            // last box IDs.
            formTimestamp.numericUpDownBoxNum.Minimum = (decimal)Preferences.FirstBoxID.Value;
            formTimestamp.numericUpDownBoxNum.Maximum = (decimal)Preferences.LastBoxID.Value;
            // The old collection is closed and dropped. A new one is created only when at least
            // one DAQ device is in use; otherwise boards stays null and all ephys plot setup below
            // is skipped.
            if (boards != null)
            {
                boards.CloseAllBoards();
                boards = null;
            }
            if (EventAggregatorPhys.daqManager.DaqMapObject.CountDevicesInUse() > 0)
            {
                mostRecentRestartDaqCount = 0;
                boards = new ADBoardCollection();
            }
            // On the first run, every channel is reset to its default configuration before any
            // file is loaded.
            if (Preferences.FirstRun)
                EventAggregatorPhys.daqManager.ChannelConfig.SetAllChannelsDefaultConfiguration(-1);

            MasterClock.ResetState();

            formPreferences.PopulateAll();
            formRawOptions = new FormRawOptions();
            formRawOptions.SetInitialParams();

            // Both arrays have one slot per station, indexed by box index. ScriptsRef shares the
            // same array, so the static helpers below (AnySessionLoadedAndNotStopped,
            // SafeToConnect) see the new scripts.
            Scripts = new ScriptParseAndRun[Preferences.NumBoxes];
            textOut = new RichTextBox[Preferences.NumBoxes];

            EventAggregatorPhys.ScriptsRef = Scripts;
            if (Program.splashScreen != null)
            {
                // If the splash screen reports the application exiting, the rebuild stops here
                // with the form still hidden.
                if (Program.splashScreen.ApplicationExiting) return;
                Program.splashScreen.UpdateLabelText("Creating graphics ....");
            }
            Program.DiagnosticLogWindow.Init(boards, this);
            if (Program.IsBehaviorScriptingEnabled())
                codeViewer = new RuntimeCodeViewer(tabControlCodePages);

            if (formCodeEditor != null)
                formCodeEditor.FormPreferencesReference = formPreferences;

            // The channel scan restarts at the first box and first channel.
            scanEphysBoxIndex = 0;
            scanChanInBox = 0;

            // Panel1 is emptied because either the spikes control or the USV control is added
            // back, depending on the mode.
            splitContainerSpikes.Panel1.Controls.Clear();

            // Each plot control is cleaned up before its Init call below replaces its grid array.
            controlSpikes.CleanUp();
            controlClusters.CleanUp();
            controlRasters.CleanUp();
            controlUSV.CleanUp();
            controlInterspikes.CleanUp();
            controlFieldPotentials1.CleanUp();

            // Two pixels are added to every splitter distance computed from a control's
            // DPI-adjusted size.
            int borderAdjust = 2;
            panelTopBar.Height = toolStrip1.Height + 10;
            //-- determine the pixel adjustment amount based on the screen scalar
            float percentageAdjust = AutoScaleFactor.Height;

            int adjust;
            if (boards != null)
            {
                if (EventAggregatorPhys.daqManager.GetFirstInstalledDevice() != null)
                    if (EventAggregatorPhys.daqManager.GetFirstInstalledDevice().IsJaga())
                        // -------------------------------------------------------------------------
                        // On systems with more than one Intel processor, Windows will, by default,
                        // distribute display update work and other interruption-driven operations
                        // across multiple CPUs. For systems that have only one CPU clocked at
                        // greater than 1.5GHz (2 or 3 GHz--but maybe also for 1 GHz), this can
                        // result in Windows timers losing accuracy as a result of lost timer interrupts
                        // (as you can see by watching a video while showing neural activity; the
                        // video will be accurate, but the neural data will drift relative to the video).
                        // To prevent that from happening, we can change the priority of the application
                        // to a super-high level so that Windows will give these real-time tasks their
                        // full attention.
                        // See http://blogs.msdn.com/oldnewthing/archive/2006/08/01/685326.aspx,
                        // http://support.microsoft.com/kb/895980, and
                        // http://answers.google.com/answers/threadview/id/352857.html for details.
                        try { SetThreadPriority((IntPtr)AppDomain.GetCurrentThreadId(), 31); }
                        catch (TypeLoadException) { } // no kernel32 (Mono on Linux): priority unchanged

                // The selected chamber is cleared. The re-selection further down fires only if one
                // of the Init calls sets this index to a non-negative value.
                EventAggregatorPhys.SelectedEphysChamberIndex = -1;

                // Outside USV mode the spikes control is used; in USV mode the USV control is
                // used. Both fill spikePlotGridArray, so later code treats either one as the spike
                // grid.
                if (!Preferences.Get(Preferences.PreferenceBoolean.USVmode))
                {
                    splitContainerSpikes.Panel1.Controls.Add(controlSpikes);
                    controlSpikes.Dock = DockStyle.Fill;
                    tabPageSpikes.Text = "Show Spikes";
                    // Each Init hands back its per-box grid array through the out parameter. These
                    // arrays are later indexed by box index, for example in
                    // InvalidateSpikeClusterPlots.
                    controlSpikes.Init(out spikePlotGridArray, new GraphGridSetupInfo(boards, tabControlNeuronsOrUSV, "Spikes", contextMenuStripNeurons, null, true, ZoomType.base10friendly, ZoomType.base10friendly));
                }
                else
                {
                    splitContainerSpikes.Panel1.Controls.Add(controlUSV);
                    controlUSV.Dock = DockStyle.Fill;
                    tabPageSpikes.Text = "Show USV";
                    controlUSV.Init(out spikePlotGridArray, new GraphGridSetupInfo(boards, tabControlNeuronsOrUSV, "USV", contextMenuStripNeurons, null, true, ZoomType.base10friendly, ZoomType.base10friendly));
                }
                controlClusters.Init(out clusterPlotGridArray, new GraphGridSetupInfo(boards, tabControlClusters, "Clusters", null, contextMenuStripSortBoxes, true, ZoomType.base2, ZoomType.base2));
                controlInterspikes.Init(out interspikePlotGridArray, new GraphGridSetupInfo(boards, tabControlInterspike, "ISI", null, null, false, ZoomType.base2, ZoomType.base2));
                controlRasters.Init(out rasterPlotGridArray, new GraphGridSetupInfo(boards, tabControlRasters, "Rasters", null, null, false, ZoomType.base2, ZoomType.base2));
                controlFieldPotentials1.Init(out fieldPotentialPlotGridArray, new GraphGridSetupInfo(boards, tabControlFieldPotentials, "LFP", contextMenuStripLFP, null, false, ZoomType.base10friendly, ZoomType.base10friendly));

                SplitContainer obj;
                obj = splitContainerSpikes;
                // The splitter distance and Panel1's minimum size are both set to the control's
                // DPI-adjusted size plus the border. For example, if AdjustHighDPI returns 300,
                // both become 302, so the plot panel cannot be dragged smaller than its control.
                obj.SplitterDistance = adjust = Program.AdjustHighDPI(controlSpikes) + borderAdjust;
                obj.Panel1MinSize = adjust;

                obj = splitContainerSorting;
                obj.SplitterDistance = adjust = Program.AdjustHighDPI(controlClusters) + borderAdjust;
                obj.Panel1MinSize = adjust;

                obj = splitContainerRasters;
                obj.SplitterDistance = adjust = Program.AdjustHighDPI(controlRasters) + borderAdjust;
                obj.Panel1MinSize = adjust;

                obj = splitContainerInterspike;
                obj.SplitterDistance = adjust = Program.AdjustHighDPI(controlInterspikes) + borderAdjust;
                obj.Panel1MinSize = adjust;

                obj = splitContainerFields;
                obj.SplitterDistance = adjust = Program.AdjustHighDPI(controlFieldPotentials1) + borderAdjust;
                obj.Panel1MinSize = adjust;

                // Re-announces the selected chamber with channel -1 so that listeners refresh for
                // the new grids.
                if (EventAggregatorPhys.SelectedEphysChamberIndex >= 0)
                    EventAggregatorPhys.OnChangedSelectedBoxOrChannel(EventAggregatorPhys.SelectedEphysChamberIndex, -1);
            }
            //-- configure the diagnostic / logging window
            FormDiagnosticLog diag = Program.DiagnosticLogWindow;
            // The diagnostic window's splitter follows the same rule as the plot splitters, and it
            // is set whether or not boards exist.
            SplitContainer diagSplit = diag.splitContainerDiagnosticLog;
            diagSplit.SplitterDistance = adjust = Program.AdjustHighDPI(diag.diagnosticControl) + borderAdjust;
            diagSplit.Panel1MinSize = adjust;

            if (EventAggregatorPhys.daqManager.MissingNiDaqDriver)
            {
                var usingNi = EventAggregatorPhys.daqManager.UsingNiDaqBoards;
            }

            // The start button stays disabled here. The USB scan runs without firing update events
            // and without scanning NI devices.
            toolStripButtonStartAcq.Enabled = false;
            if (USB != null)
                USB.ScanDevices(triggerUpdateEvents: false, scanNI: false);

            formLoadStartStopPrograms.Init(Preferences.NumBoxes, this);

            Program.HaveUSB_behavioral_devices = true;
            if (!Program.HaveUSB_behavioral_devices)
            {
                while (tabControlInputsOutputs.TabCount > 1)
                    tabControlInputsOutputs.TabPages.RemoveAt(1); // delete all tabs except the first one, to make sure deletion works when tab pages removed at runtime
                tabPageHardwareInputs.Text = @"Station configuration";
                tabPageHardwareOutputs = null;
            }
            // The code page and the classic grid are shown only when the interpreter preference is
            // on and behavior scripting is enabled.
            bool showClassicGridAndTab = 
                Preferences.Get(Preferences.PreferenceBoolean.EnableMSN_Interpreter)
                && Program.IsBehaviorScriptingEnabled();
            
            if (showClassicGridAndTab)
            {
                // Make the code page visible
                if (tabPageCode == null)
                {
                    // The page is kept in hiddenCodePage while it is removed from the tab control,
                    // so it can be re-added later without being recreated. tabPageCode is null
                    // while the page is hidden.
                    tabPageCode = hiddenCodePage;
                    tabControlMain.TabPages.Add(tabPageCode);
                }
            }
            else
            {
                // Hide the code page
                if (tabPageCode != null)
                {
                    hiddenCodePage = tabPageCode;
                    tabControlMain.TabPages.Remove(tabPageCode);
                    tabPageCode = null;
                }
                // Decides whether the text output tab control keeps a leading classic-view page
                // ahead of the per-station pages.
                showClassicViewTab =
                    (showClassicGridAndTab && Preferences.Get(Preferences.PreferenceBoolean.ShowClassicMedPCGrid))
                    ? 1 : 0;
            }
            // A new grid is built on every rebuild, and its event handlers are attached to the new
            // grid's views.
            checkboxGrid = new CheckBoxGrid(Preferences.NumBoxes, Program.HaveUSB_behavioral_devices, showClassicGridAndTab);
            checkboxGrid.dgvInput.CellContentClick += dgvInput_CellContentClick;
            checkboxGrid.dgvInput.MouseDown += dgvInput_MouseDown;
            checkboxGrid.dgvInput.MouseUp += dgvInput_MouseUp;
            // The top panel of the session status split must be at least the header height plus
            // one row. For example, a 22-pixel header and a 20-pixel row give 42. Panel1MinSize is
            // then fixed at the resulting distance.
            var headerCell = checkboxGrid.dgvInput.Columns[0].HeaderCell;
            var columnSize = headerCell.Size;
            var rowSize = checkboxGrid.dgvInput.Rows[0].Height;
            
            var topPanelHeight = columnSize.Height + rowSize;
            if (splitContainerSessionStatus.SplitterDistance < topPanelHeight)
                splitContainerSessionStatus.SplitterDistance = topPanelHeight;
            
            splitContainerSessionStatus.Panel1MinSize = splitContainerSessionStatus.SplitterDistance;
            
            // The input grid replaces whatever was in the inputs tab. The output grid and its
            // change handler are added only while the outputs tab exists.
            tabPageHardwareInputs.Controls.Clear();
            tabPageHardwareInputs.Controls.Add(checkboxGrid.dgvInput);
            if (tabPageHardwareOutputs != null)
            {
                tabPageHardwareOutputs.Controls.Clear();
                tabPageHardwareOutputs.Controls.Add(checkboxGrid.dgvOutput);
                checkboxGrid.dgvOutput.CellValueChanged += dgvOutput_CellValueChanged;
            }
            // The classic grid is rebuilt as one station column followed by 64 pairs of output and
            // value columns, 129 columns in all.
            if (dataGridViewClassicOutput != null && showClassicGridAndTab)
            {
                dataGridViewClassicOutput.Columns.Clear();
                dataGridViewClassicOutput.Columns.Add("Box", "Station ");
                dataGridViewClassicOutput.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;
                for (int col = 0; col < 64; col++)
                {
                    int nCol = col + 1;
                    string colName = nCol.ToString();
                    int iCol = dataGridViewClassicOutput.Columns.Add(
                        "ColumnOutput" + colName, colName);
                    var medPcOutputColumn = dataGridViewClassicOutput.Columns[iCol];
                    {
                        medPcOutputColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                        medPcOutputColumn.Width = 70;
                    }
                    iCol = dataGridViewClassicOutput.Columns.Add("ColumnValue" + colName, " ");
                    var medPcValueColumn = dataGridViewClassicOutput.Columns[iCol];
                    { 
                        medPcValueColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                        medPcValueColumn.Width = 50;
                        // The "0.###" format shows up to three decimals, so 2.5 shows as "2.5" and
                        // 1.23456 as "1.235".
                        medPcValueColumn.DefaultCellStyle.Format = "0.###";
                    }
                }
            }
            if (USB != null)
                USB.UpdateCheckboxArray();

            // Pages from index showClassicViewTab onward are removed. With an offset of 1 the
            // first page survives; with 0 every page goes. Station k's tab then sits at index k +
            // showClassicViewTab, which is what ShowOutputTab relies on.
            while (tabControlTextOutput.TabPages.Count > showClassicViewTab)
                tabControlTextOutput.TabPages.RemoveAt(showClassicViewTab); // delete all text output pages if "classic view" is hidden

            for (int k = 0; k < Preferences.NumBoxes; k++)
            {
                if (Scripts[k] == null)
                {
                    Scripts[k] = new ScriptParseAndRun();
                }
                // The station ID is the first box ID offset by the index. For example, with a
                // first box of 5, k = 2 gives station 7.
                BoxID cboxID = Preferences.FirstBoxID.AddOffset(k);
                string tabName = "Station  " + cboxID;
                var tabPage = new TabPage(tabName);
                tabControlTextOutput.TabPages.Add(tabPage);
                // Each station gets a fixed-width text box. Its title line is written first so
                // that the tab shows which station it belongs to.
                textOut[k] = new RichTextBox
                {
                    DetectUrls = false, Dock = DockStyle.Fill,
                    Font = Constants.ConstantWidthFont
                };
                tabPage.Controls.Add(textOut[k]);
                textOut[k].AppendText(tabName + "\r\n");
                if (dataGridViewClassicOutput != null)
                {
                    // One classic-grid row is added per station, with the station ID in column 0.
                    dataGridViewClassicOutput.Rows.Add();
                    dataGridViewClassicOutput.Rows[k].Cells[0].Value = cboxID;
                }
                // Binds the station's run environment to the USB devices, its box index, its ID
                // and its text box.
                Scripts[k].RunEnvironment.Initialize(USB, k, cboxID, textOut[k]);
            }

            PerformLayout();
            // The saved or chosen channel configuration is loaded only after the first run,
            // because the first run already applied defaults above.
            if (!Preferences.FirstRun)
                LoadChannelConfig();

            if (boards != null)
                boards.WriteReferenceAllBoxes();

            // A pending reset applies the defaults, saves them, and clears the flag so that the
            // reset happens only once.
            if (Preferences.NeedResetChannelConfig)
            {
                EventAggregatorPhys.daqManager.ChannelConfig.SetAllChannelsDefaultConfiguration(-1);
                EventAggregatorPhys.BoardObjectRef.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
                Preferences.NeedResetChannelConfig = false;
            }

            // Cleared here so that later rebuilds skip the greeting and the first-run defaults.
            Preferences.FirstRun = false;
            try
            {
                // A failure here only disables the behavioral integration (HaveDLL false). The
                // rebuild continues so that ephys stays usable.
                DLL.SetFirstBoxID(Preferences.FirstBoxID.Value);
                Program.HaveDLL = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Behavioral/video integration with Med-PC or Python code is " +
                    "unavailable because program could not communicate with " +
                    "DLL: \"NS_Library.dll\".\r\n" +
                    "\r\n" +
                    "Error: " + ex.Message + ".\r\n" +
                    "\r\n" +
                    "Ephys recording will still be available.");
                Program.HaveDLL = false;
            }
            // The aggregator is sized to the highest available one-based box index, or 0 when
            // there are no boards.
            EventAggregatorPhys.Init(boards != null
                                         ? EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased
                                         : 0);
            // Every station's reconnection time is reset to zero.
            for (int i = 0; i < reconnectionTime.Length; i++)
                reconnectionTime[i] = 0;

            if (Program.splashScreen != null &&
                Program.splashScreen.ApplicationExiting)
                return;

            // The slice timer is allowed again now that the grids and scripts exist.
            allowSliceTimer = true;
            
            // When the NI driver is missing but NI boards are expected, the spikes tab is selected
            // instead of the default tab.
            if (EventAggregatorPhys.daqManager.MissingNiDaqDriver
                && EventAggregatorPhys.daqManager.UsingNiDaqBoards)
            {
                if (tabPageSpikes != null && tabControlMain.Contains(tabPageSpikes))
                    tabControlMain.SelectTab(tabPageSpikes);
            }
            else
            {
                SelectDefaultTab();
            }

            // -1, -1 asks for every panel to be rearranged.
            EventAggregatorPhys.TriggerRearrangePanels(-1, -1);

            // Acquisition starts automatically only when boards exist and the preference is set.
            // Otherwise listeners are told that input is stopped, with -1, -1 meaning no
            // particular box or channel.
            if (boards != null
                && Preferences.Get(Preferences.PreferenceBoolean.AutomaticallyStartEphys))
                boards.StartAllAcquisition();
            else
                EventAggregatorPhys.OnStartedStoppedDaqInput(false, -1, -1);

            Visible = true;

            if (callback != null)
                callback();
        }

        void EventAggregatorPhys_ShowPreferencePages(EventAggregatorPhys.PreferencePageType p)
        {
            // Opens the preferences form at the page the aggregator asked for.
            formPreferences.Show(p);
        }

        public void ShowCodeTabs(int boxIndex)
        {
            // Does nothing while the code page is hidden. Otherwise it selects the box's code page
            // only when boxIndex is in range, and leaves the current selection as it is for other
            // values.
            if (!tabControlMain.TabPages.Contains(tabPageCode))
                return;
            tabControlMain.SelectTab(tabPageCode);
            if (boxIndex >= 0 && boxIndex < tabControlCodePages.TabCount)
                tabControlCodePages.SelectedIndex = boxIndex;
        }


        public void ShowRunTab()
        {
            // Index 0 is the classic-view page when showClassicViewTab is 1, and station 0's page
            // otherwise.
            tabControlMain.SelectTab(tabPageRunStatus);
            tabControlTextOutput.SelectedIndex = 0;
        }

        public void ShowOutputTab(int boxIndex)
        {
            var a = tabControlTextOutput.TabPages;
            // Valid box indexes are 0 up to the page count minus the offset, minus one. For
            // example, 8 pages with an offset of 1 allow indexes 0 to 6, and box 2 maps to tab 3.
            if (boxIndex >= (a.Count - showClassicViewTab) || boxIndex < 0)
            {
                MessageBox.Show("Warning: program is trying to show nonexistent tab index " + boxIndex);
                return;
            }
            tabControlTextOutput.SelectedIndex = boxIndex + showClassicViewTab; // index from 0; show text in selected tab
        }

        public void UpdateEphysTabText(int boxIndex)
        {

            // Returns quietly for negative indexes, missing scripts, and boxes without an ephys
            // tab.
            if (boxIndex < 0) return;
            if (Scripts == null || Scripts.Length <= boxIndex) return;
            if (Scripts[boxIndex] == null) return;
            bool isRunning = Scripts[boxIndex].RunEnvironment.LoadedAndNotStopped;
            BoxID cboxID = Preferences.FirstBoxID.AddOffset(boxIndex);
            // The ephys tab index comes from the DAQ map and can differ from the box index.
            int tabIndex = EventAggregatorPhys.daqManager.DaqMapObject.GetEphysTabIndexFromBoxIndex(boxIndex);
            if (tabIndex < 0)
                return; // no ephys device

            if (tabIndex >= tabControlNeuronsOrUSV.TabPages.Count) // This gives us an index out of range when we don't click record in a multi-session pre-config
            {
                if (Scripts[boxIndex].RunEnvironment.RecordEphys)
                    MessageBox.Show("Warning: You are trying to do recordings in operant box number " + cboxID + " that is not configured for electrophysiology. Please check the number of configured boxes in the settings.");

                return; // no tab to update for this box
            }
            // Builds the suffix ", station N", adding " - Recording" or " - Running" only while
            // the script is loaded and not stopped.
            string mode = ", station " + cboxID;
            if (Scripts[boxIndex].RunEnvironment.RecordEphys)
                mode += isRunning ? " - Recording" : "";
            else
                mode += isRunning ? " - Running" : "";
            if (tabControlClusters.TabPages.Count > tabIndex)
                tabControlClusters.TabPages[tabIndex].Text = "Clusters" + mode;
            // The offline warning is appended after the clusters tab is labelled, so only the
            // rasters, spikes/USV and LFP tabs carry it. For example, station 3 recording with its
            // amplifier offline gives "Clusters, station 3 - Recording" and "Rasters, station 3 -
            // Recording - WARNING: amplifier offline".
            if (EventAggregatorPhys.AmpOfflineFlag(boxIndex))
                mode += " - WARNING: amplifier offline";
            if (tabControlRasters.TabPages.Count > tabIndex)
                tabControlRasters.TabPages[tabIndex].Text = "Rasters" + mode;


            if (Preferences.Get(Preferences.PreferenceBoolean.USVmode))
                tabControlNeuronsOrUSV.TabPages[tabIndex].Text = "USV" + mode;
            else
                tabControlNeuronsOrUSV.TabPages[tabIndex].Text = "Spikes" + mode;

            tabControlFieldPotentials.TabPages[tabIndex].Text = "LFP" + mode;
        }


        private void LoadChannelConfig()
        {
            if (boards != null)
            {
                // The startup source is 0 for the last session's persistent file, 1 for defaults,
                // and 2 for a user-chosen file. It also sets globalConfigFileName, which is empty
                // when the defaults are used.
                switch (Preferences.Get(Preferences.PreferenceInteger.StartupConfigSource))
                {
                    case 0: //Last_Session
                        {
                            globalConfigFileName = Preferences.GetPersistentEphysConfigFile;
                            // A missing file just keeps the current configuration. An unreadable
                            // one is reported and then deleted, so later loads no longer find it.
                            if (File.Exists(globalConfigFileName) &&
                                !EventAggregatorPhys.daqManager.ChannelConfig.ReadChannelConfigXml(globalConfigFileName))
                            {
                                MessageBox.Show("Unable to read ephys configuration file:\r\n" +
                                                "\r\n" +
                                                "\"" + globalConfigFileName + "\"\r\n" +
                                                "\r\n" +
                                                "It may be corrupted, unreadable, or formatted for an earlier version of this program.\n\n"
                                                + "Will revert to default settings.");
                                try
                                {
                                    File.Delete(globalConfigFileName);
                                }
                                catch (Exception e)
                                {
                                    MessageBox.Show("Error \"" + e.Message + "\" while attempting to delete file \"" + globalConfigFileName + "\".\n\n"
                                                    + " Please delete or overwrite it manually.");
                                }
                            }
                        }
                        break;

                    case 1: //Default_session
                        // An empty name stands for the default configuration.
                        globalConfigFileName = "";
                        break;

                    case 2: //Chosen_file
                        {
                            globalConfigFileName = Preferences.Get(Preferences.PreferenceString.StartupConfigFile);
                            // The user is asked for another file only when a non-empty path fails
                            // to read. Answering No keeps the default settings.
                            if (boards != null && globalConfigFileName != "" &&
                                !EventAggregatorPhys.daqManager.ChannelConfig.ReadChannelConfigXml(globalConfigFileName) &&
                                MessageBoxTopMost("Unable to read config file \"" + globalConfigFileName +
                                                  "\".  Would you like to select a different configuration file?" +
                                                  "  If you answer no, program will start with default settings.",
                                                  "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                while (true)
                                {
                                    // The dialog opens in the folder of the previous file and has
                                    // that file's name preselected.
                                    ofd.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(globalConfigFileName));
                                    ofd.FileName = Path.GetFileName(globalConfigFileName);
                                    ofd.Filter = @"Config Files|*.xml|All|*.*";
                                    // Cancelling clears the name and leaves the method.
                                    if (ofd.ShowDialog() == DialogResult.Cancel)
                                    {
                                        globalConfigFileName = "";
                                        return;
                                    }
                                    if (!File.Exists(ofd.FileName))
                                    {
                                        // Any answer other than No shows the dialog again. No
                                        // clears the name and leaves.
                                        if (MessageBoxTopMost("Selected file \"" + ofd.FileName +
                                                          "\" does not exist, try again?", "Warning",
                                                          MessageBoxButtons.YesNo) != DialogResult.No)
                                            continue;
                                        globalConfigFileName = "";
                                        return;
                                    }
                                    break;
                                }
                                // The file picked in the dialog is stored as the startup file
                                // preference.
                                globalConfigFileName = ofd.FileName;
                                Preferences.Set(Preferences.PreferenceString.StartupConfigFile, globalConfigFileName);
                            }
                        }
                        break;
                }
            }
        }

        //---------------------------------------------------------------

        public void InvalidateSpikeClusterPlots(int boxIndex, int virtualChannel = -1)
        {
            // Out-of-range boxes and channels are ignored. The default channel of -1 redraws every
            // panel of the box, while any other index redraws just that panel. The cluster grid is
            // handled only when it exists, and status text is refreshed in both cases.
            if (boxIndex < 0 || boxIndex >= spikePlotGridArray.Length)
                return;
            if (virtualChannel >= spikePlotGridArray[boxIndex].PanelArray.Length)
                return;
            if (virtualChannel < 0)
            {
                spikePlotGridArray[boxIndex].InvalidateEraseRedrawAll();
                if (clusterPlotGridArray != null && clusterPlotGridArray[boxIndex] != null)
                    clusterPlotGridArray[boxIndex].InvalidateEraseRedrawAll();
            }
            else
            {
                spikePlotGridArray[boxIndex].PanelArray[virtualChannel].InvalidateEraseRedraw();
                if (clusterPlotGridArray != null && clusterPlotGridArray[boxIndex] != null)
                    clusterPlotGridArray[boxIndex].PanelArray[virtualChannel].InvalidateEraseRedraw();
            }
            spikePlotGridArray[boxIndex].UpdateStatusTextForSelectedPanel();
            if (clusterPlotGridArray != null && clusterPlotGridArray[boxIndex] != null)
                clusterPlotGridArray[boxIndex].UpdateStatusTextForSelectedPanel();
        }

        //---------------------------------------------------------------
        private bool ConfirmExit()
        {
            // With an invalid license that is not the free version, the app exits without asking.
            if (Program.AWSLicenseForm.LicenseValid == false && !Program.AWSLicenseForm.IsFreeVersion)
                return true;

            if (Program.DiagnosticLogWindow != null)
                Program.DiagnosticLogWindow.Hide();

            // The warning text gathers unsaved editor changes and running scripts. With any
            // warning the user gets a Yes/No prompt; without one, a plain top-most OK/Cancel
            // confirmation.
            string message = "";
            if (formCodeEditor != null && formCodeEditor.AnyUnsaved())
                message += @"You have unsaved edits in the code editor." + "\r\n";
            if (EventAggregatorPhys.AnythingRunning())
                message += @"Scripts are still running in one or more chambers." + "\r\n";

            if (message.Length > 0)
                message += "\r\nDo you still want to exit, and lose unsaved/uncompleted work?";

            if (message.Length > 0)
            {
                if (MessageBox.Show(message, @"Warning:", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    return true;
            }
            else if (MessageBoxTopMost("Really exit?", "Exit", MessageBoxButtons.OKCancel) == DialogResult.OK)
                return true;
            return false;
        }

        /// <summary> Returns true if any of the scripts are loaded and not stopped.
        /// </summary>
        public static bool AnySessionLoadedAndNotStopped()
        {
            // Scans the shared ScriptsRef array. A null entry ends the scan with false, so entries
            // after it are not examined.
            foreach (ScriptRunner cScriptInstance in EventAggregatorPhys.ScriptsRef)
            {
                if (cScriptInstance == null)
                    return false;
                if (cScriptInstance.RunEnvironment.LoadedAndNotStopped)
                    return true;
            }
            return false;
        }

        /// <summary> Returns true if it is ok to force an automatic reconnect of one or more ephys boxes, or more time-consuming reconnect of a box,
        /// i.e. no recording is running (including fake recording), and no behavioral script in idle*, kill, or free run states.
        /// </summary>
        public static bool SafeToConnect()
        {
            // Checks each box in order until the first null script entry. It returns true when
            // every checked box passes, including when the array is empty.
            for (int boxIndex = 0; boxIndex < EventAggregatorPhys.ScriptsRef.Length; boxIndex++)
            {
                if (EventAggregatorPhys.ScriptsRef[boxIndex] == null)
                    break;
                if (!SafeToConnect(boxIndex))
                    return false;
            }
            return true;
        }


        /// <summary> Returns true if it is ok to force an automatic reconnect of an ephys box, i.e. no recording is running (including fake recording), 
        /// and no behavioral script in idle*, kill, or free run states.
        /// </summary>
        public static bool SafeToConnect(int boxIndex)
        {
            // Returns false only when the box's script is loaded and not stopped, is not recording
            // ephys, and the box has a DAQ instance in use; every other case returns true.
            ScriptRunner scriptInstance = EventAggregatorPhys.ScriptsRef[boxIndex];
            if (scriptInstance == null)
                return true;
            if (!scriptInstance.RunEnvironment.LoadedAndNotStopped)
                return true;
            if (scriptInstance.RunEnvironment.RecordEphys)
                return true;
            if (EventAggregatorPhys.daqManager.DaqInstancesInUse[boxIndex] == null)
                return true;
            return false;
        }

        /// <summary> Returns true if any of the scripts are loaded and in record mode. If no scripts are recording, it is
        /// then safe to try changing the input channels.
        /// </summary>
        private bool AnyRecordingRunning()
        {
            // Same scan as AnySessionLoadedAndNotStopped but over Scripts, and it requires
            // RecordEphys as well. A null entry ends it with false.
            foreach (ScriptRunner cScriptInstance in Scripts)
            {
                if (cScriptInstance == null)
                    return false;
                if (cScriptInstance.RunEnvironment.LoadedAndNotStopped && cScriptInstance.RunEnvironment.RecordEphys)
                    return true;
            }
            return false;
        }

        /// <summary> Returns true if the script in the specified box is loaded and in record mode. If not recording, it is
        /// then safe to try changing the input channels. It also returns true for the corner case where the script is about to
        /// enter record mode, but the "start run" trigger script verb hasn't been executed yet.
        /// </summary>
        private bool IsRecording(int boxIndex)
        {
            // A missing script counts as not recording.
            ScriptRunner scriptInstance = Scripts[boxIndex];
            if (scriptInstance == null)
                return false;
            return (scriptInstance.RunEnvironment.LoadedAndNotStopped && scriptInstance.RunEnvironment.RecordEphys);
        }

        private void checkBoxKeepOnTop_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps the main window above other windows while the box is checked.
            TopMost = checkBoxKeepOnTop.Checked;
        }

        private void checkBoxPauseScreen_CheckedChanged(object sender, EventArgs e)
        {
            // The pause flag is shared through the aggregator. The loop is bounded by the spike
            // grid length and sets Paused on each raster grid that exists.
            EventAggregatorPhys.ScreenPaused = checkBoxPauseScreen.Checked;
            if (spikePlotGridArray == null)
                return;
            for (int i = 0; i < spikePlotGridArray.Length; i++)
                if (rasterPlotGridArray != null && rasterPlotGridArray[i] != null)
                    rasterPlotGridArray[i].GridInfo.Paused = EventAggregatorPhys.ScreenPaused;
        }

        private void contextMenuStripSortBoxes_Opening(object sender, CancelEventArgs e)
        {
            ContextMenuStrip theSender = (ContextMenuStrip)sender;
            VirtualUnitInfo vui;
            // The clicked panel's unit is remembered so that the menu item handlers know which box
            // and channel to act on. Mono leaves SourceControl unset when the panel opens the menu
            // with Show(); the panel's mouse-down has just selected its channel, so the selected
            // unit is the clicked one.
            this.mostRecentNeuronClicked = vui = ((PanelClusterPlot)theSender.SourceControl)?.VUI ?? EventAggregatorPhys.GetSelectedVirtualUnit();
            if (vui != null)
            {
                bool isVertical;
                // The hit test writes the zero-based index of the sort box nearest the cursor into
                // whichSortBoxZeroBased, or a negative value when none is near. The remove item is
                // enabled only for a hit.
                clusterPlotGridArray[vui.BoxIndex].PanelArray[vui.VirtualChannelIndex].IsCurrentCursorPositionNearBox(out whichSortBoxZeroBased, out isVertical);
                removeThisSortBoxToolStripMenuItem.Enabled = whichSortBoxZeroBased >= 0;
            }
        }

        private void contextMenuStripNeurons_Opening(object sender, CancelEventArgs e)
        {
            ContextMenuStrip theSender = (ContextMenuStrip)sender;
            VirtualUnitInfo vui;
            // Same lookup as in the sort-box menu: the clicked spike panel's unit, or else the
            // selected unit. Nothing is updated when neither exists.
            this.mostRecentNeuronClicked = vui = ((PanelSpikePlot)theSender.SourceControl)?.VUI ?? EventAggregatorPhys.GetSelectedVirtualUnit();
            if (vui == null)
                return;
            // An excluded channel disables its recording items. The check marks mirror the unit's
            // current flags.
            EnableChannelMenuItems(!vui.Exclude);
            enableRecordingSpikesToolStripMenuItem.Enabled = !vui.Exclude;
            enableRecordingSpikesToolStripMenuItem.Checked = vui.RecordSpikes;
            excludeChannelToolStripMenuItem.Checked = vui.Exclude;
            toolStripMenuItemRecordAllFilteredSamples.Enabled = !vui.Exclude;
            toolStripMenuItemRecordAllFilteredSamples.Checked = vui.RecordAllFilteredSamples;
            // The reference item wording depends on whether the unit uses software referencing,
            // which applies to spike channels only, or whether the reference applies to both spike
            // and LFP channels.
            if (vui.UseSoftwareReference)
            {
                toolStripMenuItemUseAsReference.Text = "Reference all spike channels to this one";
                toolStripMenuItemReferenceAllToGround.Text = "Reference all spike channels to ground";
            }
            else
            {
                toolStripMenuItemUseAsReference.Text = "Reference all channels (spike and LFP) to this one";
                toolStripMenuItemReferenceAllToGround.Text = "Reference all channels (spike and LFP) to ground";
            }
        }

        private void contextMenuStripLFP_Opening(object sender, CancelEventArgs e)
        {
            ContextMenuStrip theSender = (ContextMenuStrip)sender;
            VirtualUnitInfo vui;
            // Uses the same unit lookup as the spike menu. The LFP enable item is disabled for
            // excluded channels.
            this.mostRecentNeuronClicked = vui = ((PanelLfpPlot)theSender.SourceControl)?.VUI ?? EventAggregatorPhys.GetSelectedVirtualUnit();
            if (vui == null)
                return;

            toolStripMenuItemLFP_EnableLFP.Enabled = !vui.Exclude;
            toolStripMenuItemLFP_EnableLFP.Checked = vui.RecordLfp;
            if (vui.UseSoftwareReference)
            {
                toolStripMenuItemSetReferenceLFP.Text = "Reference all LFP channels to this one";
                toolStripMenuItemReferenceAllChannelsToGroundEEG.Text = "Reference all LFP channels to ground";
            }
            else
            {
                toolStripMenuItemSetReferenceLFP.Text = "Reference all channels (spike and LFP) to this one";
                toolStripMenuItemReferenceAllChannelsToGroundEEG.Text = "Reference all channels (spike and LFP) to ground";
            }
        }

        private void dgvOutput_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            int rowIndex = e.RowIndex;
            int columnIndex = e.ColumnIndex;

            // Columns before the first TTL checkbox column are ignored. The output number is
            // one-based: if the first TTL column were 2, column 4 would set output 3.
            if (columnIndex < CheckBoxGrid.COL_FIRST_TTL_CHECKBOX_OUTPUT)
                return;

            var dgvCell = checkboxGrid.dgvOutput.Rows[rowIndex].Cells[columnIndex];
            // A null cell value counts as unchecked.
            bool isChecked = dgvCell.Value != null &&
                                (bool)dgvCell.Value;

            if (USB != null)
                USB.VirtualOutputsForAllBoxes.SetState(rowIndex,
                    columnIndex - CheckBoxGrid.COL_FIRST_TTL_CHECKBOX_OUTPUT + 1,
                    isChecked);
        }

        private void disableAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Acts on the box of the unit stored when the context menu opened. Every channel slot
            // up to the theoretical maximum is visited and null entries are skipped. The
            // configuration is then saved and the box's spike grid redrawn.
            int boxIndex = mostRecentNeuronClicked.BoxIndex;
            for (int i = 0; i < EventAggregatorPhys.boardList[boxIndex].MaxTheoreticalChannelsPerStation; i++)
            {
                if (EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[boxIndex][i] != null)
                    EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[boxIndex][i].RecordSpikes = false;
            }
            boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
            spikePlotGridArray[boxIndex].InvalidateEraseRedrawAll();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void enableSpikeRecordingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The check mark is toggled here by the handler itself, and the new state is applied
            // to every channel in the clicked unit's trodal group before saving.
            ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
            if (!menuItem.Checked)
                EventAggregatorPhys.RecordingRunning(mostRecentNeuronClicked.BoxIndex); //this will check if recording is running and notify
            menuItem.Checked = !menuItem.Checked;
            EventAggregatorPhys.daqManager.ChannelConfig.SetRecordingStateForAllChannelsInTrodalGroup(mostRecentNeuronClicked, menuItem.Checked);
            boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        }

        private void enableAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Refused while the box is recording. Otherwise spike recording is turned on for each
            // activated channel that has a unit, each one is redrawn, and the configuration is
            // saved once at the end.
            int boxIndex = mostRecentNeuronClicked.BoxIndex;
            if (EventAggregatorPhys.RecordingRunning(boxIndex))
            {
                MessageBox.Show("Can't change this setting while session is running.");
                return;
            }
            for (int i = 0; i < EventAggregatorPhys.boardList[boxIndex].GetNumActivatedChannelsInStation; i++)
            {
                VirtualUnitInfo vui = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[boxIndex][i];
                if (vui != null)
                {
                    vui.RecordSpikes = true;
                    InvalidateSpikeClusterPlots(boxIndex, i);
                }
            }
            boards.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        }
    } // class
} // namespace MiteVex
