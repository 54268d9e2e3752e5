/*
 * Wraps a LicenseForm built in the constructor and forwards its licence status, visibility,
 * startup and clock checks, expiry check and deletion. The wrapper adds feature-number constants,
 * a free-version channel limit and two answers of its own. HaveAllDaq is worked out from the
 * form's feature bits, and Gain250 is fixed.
 */
using System;
using System.Windows.Forms;
using ClassLibraryShared;

namespace MiteVex
{
    class LicenseChecker
    {
        public const int FEATURE_DISABLEBEHAVIOR = 0;
        public const int FEATURE_NIDAQ = 1;
        public const int FEATURE_JAGA = 2;
        public const int FEATURE_OPENEPHYS = 3;
        public const int MAX_CHANNELS_IN_FREE_VERSION = 4;

        /// <summary>
        /// Every property and method reads or drives this single form.
        /// </summary>
        readonly LicenseForm lf;

        public LicenseChecker(string customerName, string licenseKey, int _productIdStartRange, int _productIdRange, LicenseForm.RestartGUI_Proc _restartGUI_Proc, LicenseForm.StatusReportDelegate _logReporter,bool _useLocalHost=false)
        {
            // Passes every argument on unchanged; the local-host flag is false unless given.
            lf = new LicenseForm(customerName, licenseKey, _productIdStartRange, _productIdRange, _restartGUI_Proc, _logReporter,_useLocalHost);
        }
        public bool IsFreeVersion
        {
            get
            {
                return lf.IsFreeVersion;
            }
        }
        public bool[] HasFeature
        {
            get
            {
                return lf.HasFeature;
            }
        }
        public bool IsTrial
        {
            get
            {
                return lf.IsTrial;
            }
        }
        public bool LicenseValid
        {
            get
            {
                return lf.LicenseValid;
            }
        }
        public bool Visible
        {
            get
            {
                return lf.Visible;
            }
            set
            {
                lf.Visible = value;
            }
        }
        public bool WeirdDeadlockEncountered
        {
            get
            {
                return lf.WeirdDeadlockEncountered;
            }
        }
        public bool HaveAllDaq
        {
            get
            {
                // True only when bits 1 to 7 of FeatureBits are clear, while bit 0 is ignored; for
                // example, 0x01 gives true and 0x02 gives false.
                return (lf.FeatureBits & 0xFE) == 0;
            }
        }
        public bool Gain250
        {
            get
            {
                // Always true, whatever the licence says.
                return true;
            }
        }
        public string CustomerName
        {
            get
            {
              return lf.CustomerName;
            }
        }
        public void Show()
        {
            lf.Show();
        }
        public void BringToFront()
        {
            lf.BringToFront();
        }
        public void CheckClockManipulationAsynchronous()
        {
            lf.CheckClockManipulationAsynchronous();
        }
        public void StartupCheck(bool DefaultFolder)
        {
            lf.StartupCheck(DefaultFolder);
        }
        public bool CheckFreeVersionExpired(TimeSpan ts)
        {
            return lf.CheckFreeVersionExpired(ts);
        }
        public void DeleteLicense(bool suppressRelaunch = false)
        {
            lf.DeleteLicense(suppressRelaunch);
        }
    }
}
