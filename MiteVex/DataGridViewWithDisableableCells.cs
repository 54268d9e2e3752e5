/*
 * Grid that wires its own event handlers in the constructor to host button and checkbox cells that
 * can be disabled one cell at a time. Edits commit at once: dirty-state changes and content clicks
 * both call CommitEdit, so a new value is stored without leaving the cell. Selection is cleared
 * when the first selected cell is a disableable cell. Read-only disableable button cells are
 * painted blank. Error text is emptied as soon as it is set, and data errors go to an empty
 * handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Design;

namespace MiteVex
{
	class DataGridViewWithDisableableCells : DataGridView
	{
		public DataGridViewWithDisableableCells()
			: base()
		{
				SelectionMode = DataGridViewSelectionMode.CellSelect;
				MultiSelect = true;
				CellPainting += new DataGridViewCellPaintingEventHandler(DataGridViewDisableableCheckBoxes_CellPainting);
				CurrentCellDirtyStateChanged += new EventHandler(DataGridViewWithDisableableCells_CurrentCellDirtyStateChanged);
				// Mono's checkbox cells take a click without marking the cell dirty: it is committed here.
				CellContentClick += (sender, e) => CommitEdit(DataGridViewDataErrorContexts.Commit);
				CellValidating += new DataGridViewCellValidatingEventHandler(DataGridViewX_CellValidating);
				DataError += new DataGridViewDataErrorEventHandler(DataGridViewX_DataError);
				SelectionChanged += new EventHandler(DataGridViewDisableableCheckBoxes_SelectionChanged);
				ReadOnlyChanged += new EventHandler(DataGridViewDisableableCheckBoxes_ReadOnlyChanged);
				CellErrorTextChanged += new DataGridViewCellEventHandler(DataGridViewDisableableCells_CellErrorTextChanged);
		}
		
		/// <summary>
		/// The cell at row, column must be a DataGridViewDisableableCheckBoxCell, or the cast
		/// throws InvalidCastException.
		/// </summary>
		public void SetEnableCheckBoxStatus(int row, int column, bool enabled)
		{
			DataGridViewDisableableCheckBoxCell c = (DataGridViewDisableableCheckBoxCell)Rows[row].Cells[column];
			c.Enabled = enabled;
		}
		/// <summary>
		/// Same rule for buttons: the cell must be a DataGridViewDisableableButtonCell.
		/// </summary>
		public void SetEnableButtonStatus(int row, int column, bool enabled)
		{
			DataGridViewDisableableButtonCell c = (DataGridViewDisableableButtonCell)Rows[row].Cells[column];
			c.Enabled = enabled;
		}
		void DataGridViewDisableableCells_CellErrorTextChanged(object sender, DataGridViewCellEventArgs e)
		{
			// Any error text set on a cell is emptied at once, and the grid is repainted.
			Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = "";
			Invalidate();
		}
		void DataGridViewDisableableCheckBoxes_ReadOnlyChanged(object sender, EventArgs e)
		{
			// Repaint so read-only changes show, including the blank drawing in CellPainting.
			Invalidate();
		}
		private void DataGridViewDisableableCheckBoxes_SelectionChanged(object sender, EventArgs e)
		{
			DataGridViewSelectedCellCollection selectedCells = this.SelectedCells;
			if (selectedCells == null || selectedCells.Count == 0)
				return;
			// Only the first selected cell is tested, so with MultiSelect a mixed selection is
			// kept or cleared depending on which cell comes first.
			if (typeof(DataGridViewDisableableButtonCell).IsAssignableFrom(selectedCells[0].GetType()) || typeof(DataGridViewDisableableCheckBoxCell).IsAssignableFrom(selectedCells[0].GetType()))
			{
				ClearSelection();
			}
		}
		private void DataGridViewDisableableCheckBoxes_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
		{
			// Negative indexes mean header cells, which are left to default painting.
			if (e.RowIndex < 0 || e.ColumnIndex < 0)
				return;
			DataGridViewCell c = Rows[e.RowIndex].Cells[e.ColumnIndex];
			Type type = c.GetType();
			// Read-only checkbox cells fall through to default painting. Handled stops the default
			// button drawing.
			if (c.ReadOnly && typeof(DataGridViewDisableableButtonCell).IsAssignableFrom(type))
			{
				DrawBlankCell(e.Graphics, e.CellBounds, DefaultCellStyle.BackColor);
				e.Handled = true;
			}
		}
		private void DataGridViewX_DataError(object sender, DataGridViewDataErrorEventArgs e)
		{
		}
		private void DrawBlankCell(Graphics graphics, Rectangle cellBounds, Color backColor)
		{
			// Only the bottom and right borders are drawn, one pixel inside the bounds. For bounds
			// 0,0,100,20 the lines are y=19 for x 0 to 99, and x=99 for y 0 to 20.
			graphics.FillRectangle(new SolidBrush(backColor), cellBounds);
			Pen borderPen = new Pen(new SolidBrush(GridColor));
			graphics.DrawLine(borderPen, cellBounds.Left, cellBounds.Bottom - 1, cellBounds.Right - 1, cellBounds.Bottom - 1);
			graphics.DrawLine(borderPen, cellBounds.Right - 1, cellBounds.Top, cellBounds.Right - 1, cellBounds.Bottom);
		}
		private void DataGridViewX_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
		{
			// No check follows for any cell, so e.Cancel is never set.
			if (e.RowIndex < 0 || e.ColumnIndex < 0)
				return;
		}
		private void DataGridViewWithDisableableCells_CurrentCellDirtyStateChanged(object sender, EventArgs e)
		{
			// allow user to change combo box selection without clicking on the arrow
			if (IsCurrentCellDirty)
			{
				// The value is committed on every change, before the cell loses focus.
				CommitEdit(DataGridViewDataErrorContexts.Commit);
			}
		}

	}
}
