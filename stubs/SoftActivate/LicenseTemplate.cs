// Stand-in for the licensing vendor's SDK (SoftActivate.Licensing.LicenseTemplate), which no
// registry here serves. It only records the validation fields and signing parameters; the key
// check (KeyValidator) finds no key valid and the licence server (LicensingClient) always refuses.
using System.Collections.Generic;

namespace SoftActivate.Licensing
{
    internal class LicenseTemplate
    {
        internal class ValidationField
        {
            public LicenseKeyFieldType Type;
            public int Bits;
            public int StartPos;
        }

        internal readonly Dictionary<string, ValidationField> ValidationFields = new Dictionary<string, ValidationField>();

        public string SigningServiceParameters { get; private set; }

        public bool ContainsValidationField(string name) => ValidationFields.ContainsKey(name);

        public void AddValidationField(string name, LicenseKeyFieldType type, int bits, int startPos)
        {
            ValidationFields[name] = new ValidationField { Type = type, Bits = bits, StartPos = startPos };
        }

        public void SetSigningServiceParameters(string parameters)
        {
            SigningServiceParameters = parameters;
        }
    }
}
