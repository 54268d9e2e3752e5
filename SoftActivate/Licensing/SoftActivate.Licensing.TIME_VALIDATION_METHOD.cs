/*
 * Time source choices 0 to 2: prefer internet time, internet only, or local.
 */
namespace SoftActivate.Licensing
{
    internal enum TIME_VALIDATION_METHOD
    {
        PreferInternetTime = 0,
        UseInternetTime = 1,
        UseLocalTime = 2
    }
}
