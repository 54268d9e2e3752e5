/*
 * Flag values 1, 2 and 4 use one bit each, so they combine.
 */
using System;

namespace WinApiNet
{
    [Flags()]
    public enum DevKeyType
    {
        DEV = 0x00000001,
        DRV = 0x00000002,
        BOTH = 0x00000004,
    }
}
