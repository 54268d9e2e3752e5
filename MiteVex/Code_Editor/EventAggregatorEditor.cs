/*
 * Holds only a delegate type for key events that carry an ephys box index and a channel number;
 * the static class has no other members.
 */
#region Namespaces


#endregion // Namespaces

#region MiteVex.Code_Editor

namespace MiteVex.Code_Editor
{
    #region EventAggregatorEditor

    internal static class EventAggregatorEditor
    {
        #region KeyEventHandler

        public delegate void KeyEventHandler(int ephysBoxIndex, int channel);

        #endregion // KeyEventHandler
    }

    #endregion // EventAggregatorEditor
}

#endregion // MiteVex.Code_Editor
