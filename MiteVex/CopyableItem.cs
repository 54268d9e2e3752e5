/*
 * Generic interface whose one method, CopyFrom, takes a source item of type T.
 */
#region Namespace MiteVex

namespace MiteVex
{
    #region CopyableItem

    internal interface CopyableItem<T>
    {
        void CopyFrom(T sourceItem);
    }

    #endregion // CopyableItem
}

#endregion // Namespace MiteVex
