/*
 * Parameterless void delegate type for a licensing-complete notification.
 */
namespace SoftActivate.Licensing
{
    internal delegate void LicensingCompleteEventHandler();
}
