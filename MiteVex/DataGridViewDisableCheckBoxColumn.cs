/*
 * Checkbox column whose cell template is a disableable checkbox cell, so each new cell can be
 * disabled.
 */
using System.Windows.Forms;
using System.Drawing.Design;

namespace MiteVex
{
    class DataGridViewDisableCheckBoxColumn : DataGridViewCheckBoxColumn 
    {
        public DataGridViewDisableCheckBoxColumn()
        {
            this.CellTemplate = new DataGridViewDisableableCheckBoxCell();
        }
    }
}
