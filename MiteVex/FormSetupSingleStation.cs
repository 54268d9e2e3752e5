/*
 * Lists every entry of the device dictionary in a list box, shows the selected entry's GetInfo
 * text below it, and on OK writes station descriptors for the chosen device into the map.
 * SetSelection lets the caller preselect a row before showing the dialog, and that also fills the
 * info box through the same handler. OK first checks the choice, then makes sure the map has a
 * descriptor array, then fills it from slot 0. If the check fails, the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace MiteVex
{
    /// <summary>
    /// Basic setup: chooses the device of the first station. A device with several banks (NI-DAQ)
    /// gives one bank to each following station, as the advanced setup does. The map is changed
    /// only on OK; the caller saves it.
    /// </summary>
    internal class FormSetupSingleStation : Form
    {
        readonly DaqMap daqMap;
        readonly DaqDict devices;
        readonly ListBox listBoxDevices = new ListBox { Location = new Point(12, 32), Size = new Size(400, 120) };
        readonly TextBox textBoxDeviceInfo = new TextBox { Location = new Point(12, 160), Size = new Size(400, 110), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

        public FormSetupSingleStation(DaqMap map, DaqDict deviceList)
        {
            daqMap = map;
            devices = deviceList;
            Text = "Basic setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(424, 316);
            // A row is added for every entry, null ones included, so row positions follow the
            // dictionary's order; both handlers look the device up again by that position.
            foreach (ADBoardCollection.DeviceInfo devInfo in devices)
                listBoxDevices.Items.Add(devInfo == null ? "Unknown device - hardware not installed" : devInfo.DeviceShortNameWithSubType);
            listBoxDevices.SelectedIndexChanged += (s, e) =>
                textBoxDeviceInfo.Text = listBoxDevices.SelectedIndex < 0 ? "" : devices[listBoxDevices.SelectedIndex]?.GetInfo();
            var buttonOK = new Button { Text = "OK", Location = new Point(256, 282) };
            var buttonCancel = new Button { Text = "Cancel", Location = new Point(337, 282), DialogResult = DialogResult.Cancel };
            buttonOK.Click += buttonOK_Click;
            CancelButton = buttonCancel;
            Controls.AddRange(new Control[] {
                new Label { Text = "Electrophysiology device for station " + Preferences.FirstBoxID.Value + ":", Location = new Point(12, 10), AutoSize = true },
                listBoxDevices, textBoxDeviceInfo, buttonOK, buttonCancel });
        }

        public void SetSelection(int i)
        {
            listBoxDevices.SelectedIndex = i;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            int deviceIndex = listBoxDevices.SelectedIndex;
            ADBoardCollection.DeviceInfo device = deviceIndex < 0 ? null : devices[deviceIndex];
            if (device == null || !device.Enabled)
            {
                MessageBox.Show("Please select a DAQ device");
                return;
            }
            // A missing or empty array is reset with Clear(1) before the loop below indexes it.
            if (daqMap.DaqBoxDescriptorArray == null || daqMap.DaqBoxDescriptorArray.Length == 0)
                daqMap.Clear(1);
            // Example: an NI-DAQ device with 32 inputs and 16 per bank gives bank mode with 16
            // channels per station. A device at or under its bank size gets one descriptor with
            // all its inputs.
            bool bankMode = device.NumMaxAvailableAnalogInputChannels > device.MaxChannelsPerBank && device.IsNiDAQ();
            int channelCount = bankMode ? device.MaxChannelsPerBank : device.NumMaxAvailableAnalogInputChannels;
            // The loop stops at the array length, so banks beyond the map's stations are dropped,
            // and slots past the last bank are left as they were.
            for (int bank = 0; bank < (bankMode ? device.BanksPerDevice : 1) && bank < daqMap.DaqBoxDescriptorArray.Length; bank++)
                daqMap.DaqBoxDescriptorArray[bank] = new DaqMap.DaqBoxDescriptor(bank, channelCount, bankMode, device.DeviceIdentifier);
            DialogResult = DialogResult.OK;
        }
    }
}
