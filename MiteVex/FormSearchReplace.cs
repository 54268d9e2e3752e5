/*
 * A reusable find dialog: the caller sets SearchString, shows the form, and afterwards reads
 * SearchString and the two public option checkboxes. Find, Enter in the find box and Cancel each
 * store a value in a private field and hide the form instead of closing it. A user close of a
 * non-modal form is also turned into a hide, so one instance can be shown again.
 */
using System;
using System.Windows.Forms;

namespace MiteVex
{
    internal class FormSearchReplace : Form
    {
        private System.ComponentModel.IContainer components = null;

        private TextBox textBoxFind;
        private TextBox textBoxReplace;
        private Button buttonReplace;
        private Button buttonOK;
        private Button buttonCancel;
        /// <summary>
        /// Public so the caller reads the search options straight from the checkboxes after the
        /// form is hidden.
        /// </summary>
        public CheckBox checkBoxMatchCase;
        public CheckBox checkBoxMatchWholeWord;

        public FormSearchReplace()
        {
            InitializeComponent();
        }

        public string SearchString
        {
            // Returns the text stored by Find, Return or Cancel, not what is currently typed in
            // the box.
            get { return searchString; }
            set
            {
                // Sets both so the box shows the same value the getter returns.
                textBoxFind.Text = value;
                searchString = value;
            }
        }
        /// <summary>
        /// Starts empty, so the getter returns an empty string until a value is stored.
        /// </summary>
        private string searchString = "";

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Cleared so that a cancelled dialog gives the caller an empty string.
            searchString = "";
            DialogResult = DialogResult.Cancel;
            Hide();
        }

        private void FormSearchReplace_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close is turned into a hide, so the same instance can be shown again.
            // Other reasons, such as application exit, let the form really close. A modal dialog
            // is kept anyway, and under Mono a hidden one would leave its owner disabled.
            if (e.CloseReason != CloseReason.UserClosing || Modal)
                return;

            e.Cancel = true;
            Hide();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The OK result lets a ShowDialog caller tell a find from a cancel.
            searchString = textBoxFind.Text;
            DialogResult = DialogResult.OK;
            Hide();
        }

        private void textBoxFind_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter stores the typed text and hides the form like Find, but sets no DialogResult
            // here.
            if (e.KeyCode == Keys.Return)
            {
                searchString = textBoxFind.Text;
                Hide();
            }
        }

        protected override void OnShown(EventArgs e)
        {
            // Focus only takes effect once the control is visible, so it is set here rather than
            // in the constructor.
            textBoxFind.Focus();
            base.OnShown(e);

        }
        private void buttonFind_Click(object sender, EventArgs e)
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
        /// Find is the AcceptButton and has tab index 0, Cancel 1 and the find box 2; the replace
        /// controls are created hidden and disabled.
        /// </summary>
        private void InitializeComponent()
        {
            textBoxFind = new System.Windows.Forms.TextBox();
            textBoxReplace = new System.Windows.Forms.TextBox();
            buttonReplace = new System.Windows.Forms.Button();
            checkBoxMatchCase = new System.Windows.Forms.CheckBox();
            checkBoxMatchWholeWord = new System.Windows.Forms.CheckBox();
            buttonOK = new System.Windows.Forms.Button();
            buttonCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // textBoxFind
            // 
            textBoxFind.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            textBoxFind.Location = new System.Drawing.Point(95, 15);
            textBoxFind.Name = "textBoxFind";
            textBoxFind.Size = new System.Drawing.Size(277, 20);
            textBoxFind.TabIndex = 2;
            textBoxFind.KeyUp += new System.Windows.Forms.KeyEventHandler(textBoxFind_KeyUp);
            // 
            // textBoxReplace
            // 
            textBoxReplace.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            textBoxReplace.Enabled = false;
            textBoxReplace.Location = new System.Drawing.Point(95, 44);
            textBoxReplace.Name = "textBoxReplace";
            textBoxReplace.Size = new System.Drawing.Size(277, 20);
            textBoxReplace.TabIndex = 4;
            textBoxReplace.Text = "Not implemented yet.";
            textBoxReplace.Visible = false;
            // 
            // buttonReplace
            // 
            buttonReplace.Enabled = false;
            buttonReplace.Location = new System.Drawing.Point(13, 42);
            buttonReplace.Name = "buttonReplace";
            buttonReplace.Size = new System.Drawing.Size(75, 23);
            buttonReplace.TabIndex = 5;
            buttonReplace.Text = "Replace";
            buttonReplace.UseVisualStyleBackColor = true;
            buttonReplace.Visible = false;
            // 
            // checkBoxMatchCase
            // 
            checkBoxMatchCase.AutoSize = true;
            checkBoxMatchCase.Location = new System.Drawing.Point(13, 72);
            checkBoxMatchCase.Name = "checkBoxMatchCase";
            checkBoxMatchCase.Size = new System.Drawing.Size(83, 17);
            checkBoxMatchCase.TabIndex = 6;
            checkBoxMatchCase.Text = "Match Case";
            checkBoxMatchCase.UseVisualStyleBackColor = true;
            // 
            // checkBoxMatchWholeWord
            // 
            checkBoxMatchWholeWord.AutoSize = true;
            checkBoxMatchWholeWord.Location = new System.Drawing.Point(12, 95);
            checkBoxMatchWholeWord.Name = "checkBoxMatchWholeWord";
            checkBoxMatchWholeWord.Size = new System.Drawing.Size(119, 17);
            checkBoxMatchWholeWord.TabIndex = 7;
            checkBoxMatchWholeWord.Text = "Match Whole Word";
            checkBoxMatchWholeWord.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            buttonOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            buttonOK.Location = new System.Drawing.Point(104, 127);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new System.Drawing.Size(75, 23);
            buttonOK.TabIndex = 0;
            buttonOK.Text = "Find";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += new System.EventHandler(buttonOK_Click);
            // 
            // buttonCancel
            // 
            buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            buttonCancel.Location = new System.Drawing.Point(207, 127);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(75, 23);
            buttonCancel.TabIndex = 1;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += new System.EventHandler(buttonCancel_Click);
            // 
            // FormSearchReplace
            // 
            AcceptButton = buttonOK;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(384, 162);
            Controls.Add(buttonCancel);
            Controls.Add(buttonOK);
            Controls.Add(checkBoxMatchWholeWord);
            Controls.Add(checkBoxMatchCase);
            Controls.Add(textBoxReplace);
            Controls.Add(buttonReplace);
            Controls.Add(textBoxFind);
            MinimumSize = new System.Drawing.Size(400, 200);
            Name = "FormSearchReplace";
            Text = "Search text";
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(FormSearchReplace_FormClosing);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
