/*
 * A DataGridView bound to a box index that can be greyed out into a read-only state and restored.
 * It commits cell edits as soon as they happen, suppresses data-error exceptions, draws blank
 * cells, and turns combo-box selections into item positions or reference codes. ParseReference
 * maps text that starts with "g" or "a" to the ground or average constants, and a leading number
 * to a zero-based channel index.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MiteVex
{
    class DataGridViewX : DataGridView
    {
        public int boxIndex;
        /// <summary>
        /// GreyOut saves these four colours and Restore writes them back; a second GreyOut without
        /// a Restore in between saves the grey values instead. Before any GreyOut they are
        /// Color.Empty.
        /// </summary>
        Color originalBackColor;
        Color originalForeColor;
        Color originalHeaderBackColor;
        Color originalHeaderForeColor;
        public DataGridViewX(int _boxIndex) : base()
        {
            boxIndex = _boxIndex;
            SelectionMode = DataGridViewSelectionMode.CellSelect;
            MultiSelect = true;
            CurrentCellDirtyStateChanged += new EventHandler(DataGridViewX_CurrentCellDirtyStateChanged);
            CellValidating += new DataGridViewCellValidatingEventHandler(DataGridViewX_CellValidating);
            DataError += new DataGridViewDataErrorEventHandler(DataGridViewX_DataError);
        }
        public void GreyOut(bool doButtons = false)
        {
            // Suspends layout so that the many style changes cause a single layout pass.
            SuspendLayout();
            originalBackColor = DefaultCellStyle.BackColor;
            originalForeColor = DefaultCellStyle.ForeColor;
            originalHeaderBackColor = ColumnHeadersDefaultCellStyle.BackColor;
            originalHeaderForeColor = ColumnHeadersDefaultCellStyle.ForeColor;

            DefaultCellStyle.BackColor = SystemColors.Control;
            DefaultCellStyle.ForeColor = SystemColors.GrayText;
            ColumnHeadersDefaultCellStyle.BackColor = SystemColors.Control;
            ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.GrayText;

            RowHeadersDefaultCellStyle.BackColor = SystemColors.Control;
            RowHeadersDefaultCellStyle.ForeColor = SystemColors.GrayText;

            ReadOnly = true;
            // Clearing the current cell leaves no cell selected or in edit while the grid is
            // read-only.
            CurrentCell = null;
            // Per-cell styles override the defaults, so every cell is greyed one by one.
            for (int rr = 0; rr < RowCount; rr++)
                for (int cc = 0; cc < ColumnCount; cc++)
                {
                    DataGridViewCell c = Rows[rr].Cells[cc];
                    c.Style.ForeColor = SystemColors.GrayText;
                    c.Style.BackColor = SystemColors.Control;
                    if (doButtons)
                    {
                        // The exact type is compared, so subclasses of these cell types are not
                        // restyled.
                        if (c.GetType() == typeof(DataGridViewButtonCell))
                            ((DataGridViewButtonCell)c).FlatStyle = FlatStyle.Popup;
                        else if (c.GetType() == typeof(DataGridViewCheckBoxCell))
                            ((DataGridViewCheckBoxCell)c).FlatStyle = FlatStyle.Popup;
                        else if (c.GetType() == typeof(DataGridViewComboBoxCell))
                            ((DataGridViewComboBoxCell)c).FlatStyle = FlatStyle.Popup;
                    }
                }

            ResumeLayout();
        }
        public void Restore()
        {
            DefaultCellStyle.BackColor = originalBackColor;
            DefaultCellStyle.ForeColor = originalForeColor;
            ColumnHeadersDefaultCellStyle.BackColor = originalHeaderBackColor;
            ColumnHeadersDefaultCellStyle.ForeColor = originalHeaderForeColor;
            RowHeadersDefaultCellStyle.BackColor = originalHeaderBackColor;
            RowHeadersDefaultCellStyle.ForeColor = originalHeaderForeColor;

            ReadOnly = false;
        }
        private void DataGridViewX_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Suppresses the default exception for data errors such as a combo value that is not
            // in its item list.
            e.ThrowException = false;
        }
        /// <summary>
        /// Fills the cell, then draws its bottom and right grid lines one pixel inside; for bounds
        /// (0,0,100,20) that is y=19 from x 0 to 99 and x=99 from y 0 to 20.
        /// </summary>
        public void DrawBlankCell(Graphics Graphics, Rectangle CellBounds, Color BackColor)
        {
            Graphics.FillRectangle(new SolidBrush(BackColor),
            CellBounds);

            Pen pen = new Pen(new SolidBrush(this.GridColor));
            Graphics.DrawLine(pen,
            CellBounds.Left, CellBounds.Bottom - 1,
            CellBounds.Right - 1, CellBounds.Bottom - 1);
            Graphics.DrawLine(pen,
            CellBounds.Right - 1, CellBounds.Top,
            CellBounds.Right - 1, CellBounds.Bottom);
        }
        private void DataGridViewX_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Header cells have negative indices and are skipped; every path returns without
            // setting Cancel, so no value is rejected.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            if (Rows[e.RowIndex].Cells[e.ColumnIndex].GetType() == typeof(DataGridViewComboBoxCell))
                return;
        }
        /// <summary>
        /// Returns the position of the cell's value in its own combo item list, or -1 for a
        /// non-combo cell or an unmatched value.
        /// </summary>
        public int FindIndex(DataGridViewCell cc)
        {
            if (cc.GetType() != typeof(DataGridViewComboBoxCell))
                return -1;

            string sel = (string)cc.Value;

            DataGridViewComboBoxCell.ObjectCollection items = ((DataGridViewComboBoxCell)cc).Items;
            for (int ii = 0; ii < items.Count; ii++)
            {
                if ((string)(items[ii]) == sel)
                    return ii;
            }
            return -1;
        }
        public int ParseReference(DataGridViewCell cc)
        {
            if (cc.GetType() != typeof(DataGridViewComboBoxCell))
                return DataStructures.ReferenceConstants.ERROR;

            // Only the lower-cased first word counts: "Ground ..." gives GROUND, "avg" gives
            // AVERAGE, "3 (left)" gives "3", and any other text gives ERROR.
            string sel = ((string)cc.Value).ToLower();
            sel = GetFirstFromSplit(sel);
            if (sel.StartsWith("g")) //grounded
                return DataStructures.ReferenceConstants.GROUND;
            if (sel.StartsWith("a")) //arbitrary reference (to all channels common)
                return DataStructures.ReferenceConstants.AVERAGE;
            if (!int.TryParse(sel, out int chanRef))
                return DataStructures.ReferenceConstants.ERROR;
            // The shown numbers are one-based, so "3" becomes channel index 2.
            return chanRef - 1;
        }
        public string GetFirstFromSplit(string input)
        {
            // Text without a space is returned whole, including the empty string.
            int firstSpace = input.IndexOf(' ');
            if (firstSpace != -1)
                return input.Substring(0, firstSpace);
            else
                return input;
        }
        public int MaxChannelInGrid()
        {
            // For example, a grid with 8 rows returns 7.
            return Rows.Count - 1;
        }
        private void DataGridViewX_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Commit the checkbox changes immediately
            if (IsCurrentCellDirty)
                CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }
}
