/*
 * License status codes; the values are explicit and non-contiguous: 0, then 12 to 14.
 */
namespace SoftActivate.Licensing
{
    internal enum LICENSE_STATUS
    {
        Valid = 0,
        InvalidHardwareId = 12,
        Expired = 13,
        InvalidActivationKey = 14
    }
}
