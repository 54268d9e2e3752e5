// Stand-in for the licensing vendor's SDK (SoftActivate.Licensing.KeyValidator), which no registry
// here serves. It refuses: a malformed key throws, and the key check finds no well-formed key
// valid, because the vendor's signature check is not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SoftActivate.Licensing
{
    internal class KeyValidator
    {
        const string KeyCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        readonly LicenseTemplate template;
        readonly Dictionary<string, byte[]> validationData = new Dictionary<string, byte[]>();

        /// <summary>
        /// A well-formed key is one or more groups of the key characters, separated by dashes.
        /// </summary>
        public KeyValidator(LicenseTemplate template, string key)
        {
            this.template = template;
            string[] groups = (key ?? "").Trim().ToUpperInvariant().Split('-');
            if (groups.Any(g => g.Length == 0 || g.Any(c => KeyCharacters.IndexOf(c) < 0)))
                throw new ArgumentException("The license key is not in the expected format");
        }

        public void SetValidationData(string fieldName, string data)
        {
            validationData[fieldName] = Encoding.UTF8.GetBytes(data ?? "");
        }

        public void SetValidationData(string fieldName, int data)
        {
            validationData[fieldName] = BitConverter.GetBytes(data);
        }

        /// <summary>
        /// Always false: the stand-in has no signature check, so it finds no key valid.
        /// </summary>
        public bool IsKeyValid() => false;

        /// <summary>
        /// The data set for one field, or for a null name the data of every field of the template
        /// in start-position order.
        /// </summary>
        public byte[] QueryValidationData(string fieldName)
        {
            if (fieldName != null)
                return validationData.TryGetValue(fieldName, out byte[] d) ? d : null;
            return template.ValidationFields.OrderBy(f => f.Value.StartPos)
                .Where(f => validationData.ContainsKey(f.Key))
                .SelectMany(f => validationData[f.Key]).ToArray();
        }
    }
}
