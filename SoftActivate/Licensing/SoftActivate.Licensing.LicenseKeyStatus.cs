/*
 * Result codes 0 to 10 with explicit values; Success is 0, so any nonzero value means some other
 * outcome.
 */
namespace SoftActivate.Licensing
{
    internal enum LicenseKeyStatus
    {
        Success = 0,
        GenericError = 1,
        OutOfMemory = 2,
        FieldNotFound = 3,
        BufferTooSmall = 4,
        InvalidXml = 5,
        InvalidLicenseKey = 6,
        InvalidKeyEncoding = 7,
        InvalidParameter = 8,
        InvalidSignatureSize = 9,
        UnsupportedVersion = 10
    }
}
