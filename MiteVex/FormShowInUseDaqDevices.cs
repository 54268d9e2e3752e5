/*
 * A Windows Forms dialog that lists DAQ devices in a combo box above a text report. Callers fill
 * the list with Populate, set the report text with ShowAssignedBoards, and read or set the choice
 * through SelectedIndex. OK hides rather than closes the form, so one instance can be shown again.
 */
using ClassLibraryShared;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    class FormShowInUseDaqDevices : Form
    {
        private System.ComponentModel.IContainer components = null;
        private RichTextBox richTextBoxDaqReport;
        private ComboBox comboBoxSelectDaq;
        private Button buttonOK;
        private Label labelChooseDaq;

        public FormShowInUseDaqDevices()
        {
            InitializeComponent();
            // Tab stops at 150, 300 and 450 pixels line up tab-separated columns in the report
            // text.
            richTextBoxDaqReport.SelectionTabs = new int[] { 150, 300, 450 };
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            this.Hide();
        }
        public void ShowAssignedBoards(string s)
        {
            richTextBoxDaqReport.Text = s;

        }
        public void Populate(List<ADBoardCollection.DeviceInfo> deviceList)
        {
            comboBoxSelectDaq.Items.Clear();
            foreach (ADBoardCollection.DeviceInfo di in deviceList)
            {
                // Each entry is the subtype name followed by the identifier in parentheses, added
                // in list order, so a combo index matches the deviceList index.
                comboBoxSelectDaq.Items.Add(di.DevSubTypeName + "(" + di.DeviceIdentifier + ")");
            }
        }
        public int SelectedIndex
        {
            get { return comboBoxSelectDaq.SelectedIndex; }
            set { comboBoxSelectDaq.SelectedIndex = value; }
        }
        private void FormSelectDaqDevices_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Lets Application.Exit, Windows shutdown and Task Manager close the form; any other
            // close only hides it, keeping the selection.
            if (e.CloseReason == CloseReason.ApplicationExitCall
                || e.CloseReason == CloseReason.WindowsShutDown
                || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                return;
            }
            // Cancelling keeps the form from being disposed, so later Populate or SelectedIndex
            // calls still reach live controls.
            e.Cancel = true;
            Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.richTextBoxDaqReport = new RichTextBox();
            this.comboBoxSelectDaq = new ComboBox();
            this.buttonOK = new Button();
            this.labelChooseDaq = new Label();
            this.SuspendLayout();
            // 
            // richTextBoxDaqReport
            // 
            this.richTextBoxDaqReport.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.richTextBoxDaqReport.Location = new Point(13, 70);
            this.richTextBoxDaqReport.Name = "richTextBoxDaqReport";
            this.richTextBoxDaqReport.Size = new Size(450, 87);
            this.richTextBoxDaqReport.TabIndex = 0;
            this.richTextBoxDaqReport.Text = "";
            // 
            // comboBoxSelectDaq
            // 
            this.comboBoxSelectDaq.FormattingEnabled = true;
            this.comboBoxSelectDaq.Location = new Point(13, 33);
            this.comboBoxSelectDaq.Name = "comboBoxSelectDaq";
            this.comboBoxSelectDaq.Size = new Size(231, 21);
            this.comboBoxSelectDaq.TabIndex = 1;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = AnchorStyles.Bottom;
            this.buttonOK.Location = new Point(201, 209);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // labelChooseDaq
            // 
            this.labelChooseDaq.AutoSize = true;
            this.labelChooseDaq.Location = new Point(261, 36);
            this.labelChooseDaq.Name = "labelChooseDaq";
            this.labelChooseDaq.Size = new Size(136, 13);
            this.labelChooseDaq.TabIndex = 3;
            this.labelChooseDaq.Text = "Choose DAQ device to use";
            // 
            // FormSelectDaqDevices
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(475, 244);
            this.Controls.Add(this.labelChooseDaq);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.comboBoxSelectDaq);
            this.Controls.Add(this.richTextBoxDaqReport);
            this.Name = "FormSelectDaqDevices";
            this.Text = "FormSelectDaqDevices";
            this.FormClosing += new FormClosingEventHandler(this.FormSelectDaqDevices_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
