/*
 * Field type codes 0 to 5, including three distinct date variants.
 */
using System;

namespace SoftActivate.Licensing
{
    internal enum LicenseKeyFieldType
    {
        Raw = 0,
        Integer = 1,
        String = 2,
        Date14 = 3,
        Date16 = 4,
        Date13 = 5
    }
}
