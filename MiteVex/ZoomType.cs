/*
 * Two zoom step styles, base10friendly (0) and base2 (1), numbered by declaration order.
 */
#region Namespaces


#endregion // Namespaces

#region Namespace MiteVex

namespace MiteVex
{
    #region ZoomType

    internal enum ZoomType
    {
        base10friendly,
        base2
    };

    #endregion // ZoomType
}

#endregion // Namespace MiteVex
