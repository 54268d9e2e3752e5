/*
 * A dialog that keeps one native-format flag per box index and lets the user edit the flag for one
 * box at a time. SetInitialParams seeds the flags from the board list, SetBoxIndex picks the box
 * and loads its flag into the checkbox, and OK writes the checkbox back. A user close only hides
 * the form, so one instance keeps its flags between showings. Callers read the result with
 * UseNativeFormat.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace MiteVex
{
    class FormRawOptions : Form
    {
        private System.ComponentModel.IContainer components = null;
        private CheckBox checkBoxUseNative;
        private CheckBox checkBoxSeparateFileEachChannel;
        private Button buttonOK;
        private Label label2;
        private TextBox textBoxInfoString;

        /// <summary>
        /// -1 means no box has been chosen yet; SetBoxIndex or the range check run by the Shown
        /// handler replaces it.
        /// </summary>
        int boxIndex = -1;
        /// <summary>
        /// One flag per box index, so indices must stay below MAX_STATIONS.
        /// </summary>
        readonly bool[] useNativeFormat = new bool[Constants.MAX_STATIONS];
        public FormRawOptions()
        {
            InitializeComponent();
        }
        public bool UseNativeFormat(int boxIndex)
        {
            // There is no bounds check here, so an index outside the array throws
            // IndexOutOfRangeException.
            return useNativeFormat[boxIndex];
        }

        public void SetInitialParams()
        {
            // Each box defaults to native format when its board reports IsJaga; empty slots keep
            // their flag. The board list must not exceed 64 entries.
            if(EventAggregatorPhys.boardList != null)
            {
                for(int i=0; i< EventAggregatorPhys.boardList.Length; i++)
                {
                    ADBoard board = EventAggregatorPhys.boardList[i];
                    if(board != null)
                    {
                        // The board's position in the list is used directly as the box index.
                        // Calling this again overwrites the flag of every non-null board,
                        // including one the user changed.
                        useNativeFormat[i] = board.IsJaga();  
                    }
                }
            }
        }
        public void SetBoxIndex(int _boxIndex)
        {
            boxIndex = _boxIndex;
            // Clamp first so the label names a valid box.
            CheckBoxRange();
            textBoxInfoString.Text = "Raw recording options for box " + Preferences.GetBoxIDFromIndex(boxIndex);
            // CheckBoxRange compares box IDs, not array bounds, so this check is still needed;
            // when it fails, the checkbox keeps whatever state it had before.
            if (boxIndex >= 0 && boxIndex < useNativeFormat.Length)
                checkBoxUseNative.Checked = useNativeFormat[boxIndex];

        }
        public void SetEnableStatus(int boxIndex, bool enabled)
        {
            checkBoxUseNative.Enabled = enabled;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // An out-of-range index is reported and not stored; the dialog hides either way.
            if (boxIndex >= 0 && boxIndex < useNativeFormat.Length)
            {
                useNativeFormat[boxIndex] = checkBoxUseNative.Checked;
            }
            else
            {
                MessageBox.Show("Station  number is out of range");
            }

            Hide();

        }

        private void FormRawOptions_Shown(object sender, EventArgs e)
        {
            // Runs the clamp again on display, in case the form is shown without a prior
            // SetBoxIndex call.
            CheckBoxRange();

        }

        private void FormRawOptions_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancels a user close so the instance and its flags stay usable; other closes proceed.
            if (e.CloseReason != CloseReason.UserClosing)
                return;
            e.Cancel = true;
            Hide();
        }
        void CheckBoxRange()
        {
            // Compares box ID values and moves an out-of-range index to the first or last box.
            BoxID boxID = Preferences.GetBoxIDFromIndex(boxIndex);
            // An index whose ID lies below FirstBoxID becomes the index of FirstBoxID, and one
            // above LastBoxID becomes the index of LastBoxID; an index in between is left
            // unchanged.
            if (boxID.Value < Preferences.FirstBoxID.Value)
            {
                boxIndex = Preferences.GetBoxIndexFromID(Preferences.FirstBoxID.Value);

            }
            else if (boxID.Value > Preferences.LastBoxID.Value)
            {
                boxIndex = Preferences.GetBoxIndexFromID(Preferences.LastBoxID.Value);
            }
        }

        private void checkBoxUseNative_CheckedChanged(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires the OK click, Shown and FormClosing handlers that drive the dialog's behaviour;
        /// the separate-file checkbox is created disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkBoxUseNative = new CheckBox();
            this.checkBoxSeparateFileEachChannel = new CheckBox();
            this.buttonOK = new Button();
            this.label2 = new Label();
            this.textBoxInfoString = new TextBox();
            this.SuspendLayout();
            // 
            // checkBoxUseNative
            // 
            this.checkBoxUseNative.AutoSize = true;
            this.checkBoxUseNative.Location = new Point(8, 49);
            this.checkBoxUseNative.Margin = new Padding(2);
            this.checkBoxUseNative.Name = "checkBoxUseNative";
            this.checkBoxUseNative.Size = new Size(315, 17);
            this.checkBoxUseNative.TabIndex = 0;
            this.checkBoxUseNative.Text = "Record raw data in native format (JAGA .dat) instead of PLX?";
            this.checkBoxUseNative.UseVisualStyleBackColor = true;
            this.checkBoxUseNative.CheckedChanged += new EventHandler(this.checkBoxUseNative_CheckedChanged);
            // 
            // checkBoxSeparateFileEachChannel
            // 
            this.checkBoxSeparateFileEachChannel.AutoSize = true;
            this.checkBoxSeparateFileEachChannel.Enabled = false;
            this.checkBoxSeparateFileEachChannel.Location = new Point(8, 68);
            this.checkBoxSeparateFileEachChannel.Margin = new Padding(2);
            this.checkBoxSeparateFileEachChannel.Name = "checkBoxSeparateFileEachChannel";
            this.checkBoxSeparateFileEachChannel.Size = new Size(235, 17);
            this.checkBoxSeparateFileEachChannel.TabIndex = 1;
            this.checkBoxSeparateFileEachChannel.Text = "Record each raw channel in a separate file?";
            this.checkBoxSeparateFileEachChannel.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonOK.Location = new Point(145, 124);
            this.buttonOK.Margin = new Padding(2);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(50, 21);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(8, 97);
            this.label2.Margin = new Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(296, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "If session is running, changes will take effect on next session.";
            // 
            // textBoxInfoString
            // 
            this.textBoxInfoString.BorderStyle = BorderStyle.None;
            this.textBoxInfoString.Location = new Point(8, 13);
            this.textBoxInfoString.Name = "textBoxInfoString";
            this.textBoxInfoString.ReadOnly = true;
            this.textBoxInfoString.Size = new Size(315, 13);
            this.textBoxInfoString.TabIndex = 7;
            // 
            // FormRawOptions
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(346, 153);
            this.Controls.Add(this.textBoxInfoString);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.checkBoxSeparateFileEachChannel);
            this.Controls.Add(this.checkBoxUseNative);
            this.Margin = new Padding(2);
            this.Name = "FormRawOptions";
            this.Text = "Raw sample recording options";
            this.FormClosing += new FormClosingEventHandler(this.FormRawOptions_FormClosing);
            this.Shown += new EventHandler(this.FormRawOptions_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
