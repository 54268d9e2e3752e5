/*
 * Values are bit positions 12 to 15, not masks; for example USING_TTL corresponds to 1 << 15 =
 * 0x8000.
 */
#region Namespace MiteVex

namespace MiteVex
{
    #region ModeBit

    internal enum ModeBit
    {
        USING_TTL = 15,
        IS_CRC = 14,
        HAS_BACKLOG_INFO = 13,
        HAS_DISCARDED_INFO = 12
    }

    #endregion // ModeBit
}

#endregion // Namespace MiteVex
