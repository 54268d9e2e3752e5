/*
 * Key encoding codes with explicit, gapped values: 0, 5 and 6.
 */
namespace SoftActivate.Licensing
{
    internal enum LicenseKeyEncoding
    {
        None = 0,
        Base32X = 5,
        Base64 = 6
    }
}
