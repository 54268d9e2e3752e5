// Stand-in for the licensing vendor's SDK (SoftActivate.Licensing.LicensingClient), which no
// registry here serves. It stands for the vendor's licence server, and that server always refuses:
// no network call is made, and every request ends in OnLicensingException on a worker thread.
using System;
using System.Threading;

namespace SoftActivate.Licensing
{
    internal class LicensingClient
    {
        public event LicensingExceptionEventHandler OnLicensingException;
        public event LicensingCompleteEventHandler OnLicensingComplete;

        readonly string url;
        readonly int productId;
        volatile bool canceled;

        public string ActivationKey { get; private set; }
        public string HardwareId { get; private set; }
        public DateTime LicenseExpirationDate { get; private set; }

        public LicensingClient(string url, LicenseTemplate template, string key, byte[] validationData, int productId)
        {
            this.url = url;
            this.productId = productId;
        }

        public void BeginAcquireLicense()
        {
            canceled = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (!canceled)
                    OnLicensingException?.Invoke(new Exception("The licensing server at " + url + " refused the activation of product " + productId + ": (403) Forbidden."));
            });
        }

        public void CancelAcquiringLicense()
        {
            canceled = true;
        }
    }
}
