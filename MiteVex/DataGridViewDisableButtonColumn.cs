/*
 * Button column whose cell template is a disableable button cell, so each new cell can be
 * disabled.
 */
using System.Windows.Forms;
using System.Drawing.Design;

namespace MiteVex
{
    class DataGridViewDisableButtonColumn : DataGridViewButtonColumn
    {
        public DataGridViewDisableButtonColumn()
        {
            this.CellTemplate = new DataGridViewDisableableButtonCell();
        }
    }
}
