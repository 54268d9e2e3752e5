/*
 * Owner-draws a ListBox so that some items look disabled: they are drawn in gray with no
 * background, and they are deselected as soon as they become selected. There are two ways to mark
 * an item disabled. When DisabledColumn is set, DataSource is cast to a DataTable and each row's
 * bool value in that column decides. Otherwise, an item whose text starts with Prefix is disabled,
 * and the prefix is cut off before drawing. The constructor's owner-draw mode is what makes
 * OnDrawItem run for every item.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Data;

namespace MiteVex
{
    public class DisableListBox : ListBox
    {
        #region Private

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// An empty string selects prefix mode in OnDrawItem; any other value is read as a column
        /// name of the DataTable source.
        /// </summary>
        string disabledcolumn = "";
        /// <summary>
        /// In prefix mode, an item "$$Apple" is drawn in gray as "Apple", because the prefix's two
        /// characters are removed first.
        /// </summary>
        string prefix = "$$";
        
        #endregion

        #region Public
        [System.ComponentModel.Description("The Column in the datasource to flag the disabled items.\nMust be a bool column.")]
        public string DisabledColumn
        {
            get { return disabledcolumn; }
            set { disabledcolumn = value; }
        }
        [System.ComponentModel.Description("The Prefix of disabled items if datasource is not used.\nExample: $$.")]
        public string Prefix
        {
            get { return prefix; }
            set { prefix = value; }
        }
        #endregion
        #region Set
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
            this.SuspendLayout();
            this.Size = new System.Drawing.Size(120, 95);
            this.ResumeLayout(false);

        }
        public DisableListBox()
        {
            InitializeComponent();
            // Without an owner-draw mode the base ListBox never calls OnDrawItem, so neither
            // disabled style would appear; Fixed gives every item the same height.
            DrawMode = DrawMode.OwnerDrawFixed;
        }
        #endregion
        #region Overided Event

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            try
            {
                if (disabledcolumn != "")
                {
                    // In the designer there is no bound data to read, so the control's Name is
                    // drawn as a placeholder.
                    if (!this.DesignMode)
                    {
                        DrawMode = DrawMode.OwnerDrawFixed;
                        Brush myBrush = Brushes.Black;

                        if (!Enabled)
                            myBrush = Brushes.Gray;

                        // Column mode requires DataSource to be a DataTable, and the cell at
                        // DisabledColumn to hold a bool; otherwise the casts below throw.
                        DataTable source = (DataTable)this.DataSource;
                        // A negative index means there is no item to draw, so only the base
                        // handling runs.
                        if (e.Index < 0)
                        {
                            base.OnDrawItem(e);
                            return;
                        }

                        // The list holds at most the current index, marking it disabled for the
                        // later checks in this call.
                        List<int> focus = new List<int>();
                        if ((bool)source.Rows[e.Index][disabledcolumn] == true)
                        {
                            myBrush = Brushes.Gray;
                            focus.Add(e.Index);
                        }
                        // Skipping DrawBackground on disabled items keeps the selection highlight
                        // from being painted behind them.
                        if (!focus.Contains(e.Index))
                            e.DrawBackground();
                        e.Graphics.DrawString(source.Rows[e.Index][this.DisplayMember].ToString(), e.Font, myBrush, e.Bounds, StringFormat.GenericDefault);
                        // A selected disabled item clears the selection and forces a repaint, so
                        // disabled items cannot stay selected.
                        if ((e.State & DrawItemState.Selected) == DrawItemState.Selected && focus.Contains(e.Index))
                        {
                            this.SelectedIndex = -1;
                            this.Invalidate(true);
                        }
                        else if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                        {
                            // Text of a selected enabled item is drawn again in white over the
                            // highlight that DrawBackground painted.
                            myBrush = Brushes.White;
                            e.Graphics.DrawString(source.Rows[e.Index][this.DisplayMember].ToString(), e.Font, myBrush, e.Bounds, StringFormat.GenericDefault);
                            e.DrawFocusRectangle();
                        }
                        else if (!focus.Contains(e.Index))
                            e.DrawFocusRectangle();
                    }
                    else
                    {
                        Brush myBrush = Brushes.Black;
                        e.Graphics.DrawString(this.Name.ToString(), e.Font, myBrush, e.Bounds, StringFormat.GenericDefault);
                        e.DrawFocusRectangle();
                    }
                }
                else
                {
                    Brush myBrush = Brushes.Black;
                    if (!this.Enabled)
                        myBrush = Brushes.Gray;

                    // With no items, the else branch draws the control's Name instead.
                    if (this.Items.Count > 0)
                    {
                        string itemText = this.GetItemText(this.Items[e.Index]);
                        bool disabled = itemText.StartsWith(prefix);
                        if (disabled)
                        {
                            // Cuts exactly Prefix.Length characters from the start, leaving the
                            // rest of the text as shown.
                            itemText = itemText.Remove(0, prefix.Length);
                            myBrush = Brushes.Gray;
                        }

                        if (!disabled)
                            e.DrawBackground();
                        e.Graphics.DrawString(itemText, e.Font, myBrush, e.Bounds, StringFormat.GenericDefault);
                        if ((e.State & DrawItemState.Selected) == DrawItemState.Selected && disabled)
                        {
                            this.SelectedIndex = -1;
                            this.Invalidate();
                        }
                        else if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                        {
                            myBrush = Brushes.White;
                            e.Graphics.DrawString(itemText, e.Font, myBrush, e.Bounds, StringFormat.GenericDefault);
                            e.DrawFocusRectangle();
                        }
                        else if (!disabled)
                            e.DrawFocusRectangle();
                    }

                    else
                    {
                        e.Graphics.DrawString(this.Name.ToString(), e.Font, myBrush, e.Bounds, StringFormat.GenericDefault);
                        e.DrawFocusRectangle();
                    }
                }
                // Runs after the custom drawing, so DrawItem subscribers paint on top of it.
                base.OnDrawItem(e);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
