using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace MiteVex
{
    /// <summary>
    /// One tab per station holding that station's ChannelManagerPage grid. Closing only hides the
    /// form; CleanUp lets it close for good.
    /// </summary>
    internal class FormChannelManager : Form
    {
        /// <summary>
        /// Set while the grids are filled or a configuration is loaded, so cell changes are not
        /// sent to the boards.
        /// </summary>
        public static bool IgnoreCellChanges = false;
        /// <summary>
        /// Set while a loaded configuration is announced channel by channel; the references were
        /// checked once before.
        /// </summary>
        public static bool DontValidateReferences = false;

        readonly Dictionary<int, ChannelManagerPage> pages = new Dictionary<int, ChannelManagerPage>();
        readonly TabControl tabControl = new TabControl { Dock = DockStyle.Fill };
        readonly CheckBox checkBoxAdvanced = new CheckBox { Text = "Show filter and software reference settings", Dock = DockStyle.Top, AutoSize = true };
        EphysChannelConfig configRef;
        bool cleanedUp;

        public FormChannelManager()
        {
            Text = "Channel manager";
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(tabControl);
            Controls.Add(checkBoxAdvanced);
            checkBoxAdvanced.CheckedChanged += (s, e) => RefreshGrids();
            // Boards report from their own threads; the handle lets them post to this thread.
            CreateHandle();
        }

        /// <summary>
        /// A page for every station that has a board.
        /// </summary>
        public void AddGrids(EphysChannelConfig config)
        {
            configRef = config;
            for (int boxIndex = 0; boxIndex < config.VirtualUnitInfoArray.Length; boxIndex++)
            {
                ADBoard board = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
                if (board == null || pages.ContainsKey(boxIndex))
                    continue;
                var page = new ChannelManagerPage(boxIndex);
                page.DataGridViewObject.Dock = DockStyle.Fill;
                var tab = new TabPage("Station " + Preferences.GetBoxIDFromIndex(boxIndex).Value);
                tab.Controls.Add(page.DataGridViewObject);
                tabControl.TabPages.Add(tab);
                pages[boxIndex] = page;
                page.InitializeOneGrid(boxIndex, board, config, checkBoxAdvanced.Checked, checkBoxAdvanced.Checked);
            }
        }

        public void UpdateFromConfig(EphysChannelConfig config)
        {
            configRef = config;
            foreach (ChannelManagerPage page in pages.Values)
                page.UpdateGridForAllChannels();
            FitToGrids();
        }

        /// <summary>
        /// Rebuilds every grid from the configuration, e.g. after a station's channel count changed.
        /// </summary>
        public void RefreshGrids()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshGrids));
                return;
            }
            foreach (ChannelManagerPage page in pages.Values)
                page.ArrangeGrid(true, checkBoxAdvanced.Checked, checkBoxAdvanced.Checked);
            FitToGrids();
        }

        /// <summary>
        /// Called when a station's board has (re)connected, perhaps with another channel count.
        /// </summary>
        public void UpdateOneStation(int boxIndex)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateOneStation(boxIndex)));
                return;
            }
            if (!pages.TryGetValue(boxIndex, out ChannelManagerPage page))
                return;
            page.InitializeOneGrid(boxIndex, EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex), configRef, checkBoxAdvanced.Checked, checkBoxAdvanced.Checked);
            page.UpdateGridForAllChannels();
        }

        public void CleanUp()
        {
            foreach (ChannelManagerPage page in pages.Values)
                page.CleanUp();
            pages.Clear();
            cleanedUp = true;
        }

        void FitToGrids()
        {
            Size size = new Size(300, 100);
            foreach (ChannelManagerPage page in pages.Values)
            {
                Size s = page.GetGridDimensionsPixels();
                size = new Size(Math.Max(size.Width, s.Width), Math.Max(size.Height, s.Height));
            }
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(Math.Min(size.Width + 30, screen.Width - 40),
                Math.Min(size.Height + checkBoxAdvanced.Height + 50, screen.Height - 60));
            Left = Math.Max(screen.Left, Math.Min(Left, screen.Right - Width));
            Top = Math.Max(screen.Top, Math.Min(Top, screen.Bottom - Height));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!cleanedUp && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
