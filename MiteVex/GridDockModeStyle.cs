/*
 * Two grid modes, Dock (0) and Float (1), numbered by declaration order.
 */
#region Namespace MiteVex

namespace MiteVex
{
    #region GridDockModeStyle

    internal enum GridDockModeStyle
    {
        Dock,
        Float
    }

    #endregion // enum GridDockModeStyle
}

#endregion // Namespace MiteVex
