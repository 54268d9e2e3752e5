/*
 * Windows version codes 0 to 5; the named releases run oldest to newest, after the undefined and
 * unsupported values.
 */
namespace WinApiNet
{
    public enum WindowsVersionType
    {
        WINDOWS_UNDEFINED = 0,
        WINDOWS_UNSUPPORTED = 1,
        WINDOWS_2K = 2,
        WINDOWS_XP = 3,
        WINDOWS_VISTA = 4,
        WINDOWS_7 = 5,
    }
}
