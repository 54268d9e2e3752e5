/*
 * Interface for a control that sets X and Y label text per box index, using a VirtualUnitInfo for
 * Y, shows a status string and enables zoom buttons.
 */
#region Namespaces

using MiteVex.DataStructures;

#endregion // Namespaces

#region Namespace MiteVex

namespace MiteVex
{
    #region IControlGeneric Code

    internal interface IControlGeneric
    {
        void SetXLabelText(int boxIndex);
        void SetYLabelText(int boxIndex, VirtualUnitInfo vui);
        void UpdateStatusText(string s);
        void SetZoomXButtonsEnabled();
        void SetZoomYButtonsEnabled();
    }

    #endregion // IControlGeneric Code
}

#endregion // Namespace MiteVex
