/*
 * Panel contract: Init takes grid information, a SizeablePanel array and a subpanel index;
 * TriggerErase and StatusText at an x, y point follow.
 */
#region Using Directives

using MiteVex;
using ClassLibraryShared;

#endregion // Using Directives

#region Namespace MiteVex

namespace MiteVex
{
    #region InterfacePanel Code

    internal interface InterfacePanel
    {
        void Init(GridInformation gridInfo, SizeablePanel[] panelArray, int subpanelIndex);
        void TriggerErase();
        void StatusText(int x, int y);
    }

    #endregion // InterfacePanel Code
}

#endregion // Namespace MiteVex
