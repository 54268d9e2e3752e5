using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SoftActivate.Licensing;

namespace MiteVex
{
    /// <summary>
    /// Holds the licence state and is the licence dialog: a customer name and key are activated
    /// through ActivationForm, or the FREE version is chosen. Either choice is stored in the
    /// licence file, which StartupCheck reads at the next start.
    /// </summary>
    internal class LicenseForm : Form
    {
        public delegate void RestartGUI_Proc(string txt, Action callback);
        public delegate void StatusReportDelegate(string text, int logFileNum);

        const string LicenseFileName = "License.txt";
        const string FreeVersionTag = "FREE";
        const string LicensedTag = "LICENSED";
        /// <summary>
        /// Minutes the free version may run continuously; negative means no limit (FOREVER).
        /// </summary>
        const double FreeVersionLimitMinutes = -1;

        readonly string trialLicenseKey;
        readonly int productIdStartRange, productIdRange;
        readonly RestartGUI_Proc restartGUI;
        readonly StatusReportDelegate statusReporter;
        readonly bool useLocalHost;
        readonly LicenseTemplate template = new LicenseTemplate();
        string licenseFolder = Preferences.GetAppDataFolderFullPath();
        string customerName, licenseKey, activationKey, hardwareId;
        DateTime expirationDate, lastRunTime;
        bool startupDialog;

        readonly TextBox textBoxCustomerName = new TextBox { Location = new Point(120, 87), Width = 350 };
        readonly TextBox textBoxLicenseKey = new TextBox { Location = new Point(120, 117), Width = 350 };

        public bool IsFreeVersion { get; private set; }
        public bool LicenseValid { get; private set; }
        public bool IsTrial => LicenseValid && licenseKey == trialLicenseKey;
        public bool WeirdDeadlockEncountered { get; private set; }
        public string CustomerName => customerName;
        public int FeatureBits { get; private set; }
        public bool[] HasFeature => Enumerable.Range(0, 4).Select(i => (FeatureBits & (1 << i)) != 0).ToArray();

        string LicenseFile => Path.Combine(licenseFolder, LicenseFileName);

        public LicenseForm(string customerName, string licenseKey, int productIdStartRange, int productIdRange, RestartGUI_Proc restartGUI_Proc, StatusReportDelegate statusReporter, bool useLocalHost)
        {
            this.customerName = customerName;
            this.licenseKey = trialLicenseKey = licenseKey;
            this.productIdStartRange = productIdStartRange;
            this.productIdRange = productIdRange;
            restartGUI = restartGUI_Proc;
            this.statusReporter = statusReporter;
            this.useLocalHost = useLocalHost;
            // The customer name takes the first 800 bits of the validation data, the product id
            // the 32 after it.
            template.AddValidationField("CustomerName", LicenseKeyFieldType.String, 800, 0);
            template.AddValidationField("ProductId", LicenseKeyFieldType.Integer, 32, 800);

            Text = "Register NeuroPhys";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(484, 186);
            textBoxCustomerName.Text = customerName;
            textBoxLicenseKey.Text = licenseKey;
            var buttonActivate = new Button { Text = "Activate", Location = new Point(120, 150), Width = 110 };
            var buttonFree = new Button { Text = "Run FREE version", Location = new Point(240, 150), Width = 130 };
            var buttonClose = new Button { Text = "Close", Location = new Point(380, 150), Width = 90, DialogResult = DialogResult.Cancel };
            buttonActivate.Click += (s, e) => ActivateLicense(textBoxCustomerName.Text.Trim(), textBoxLicenseKey.Text.Trim());
            buttonFree.Click += (s, e) => ChooseFreeVersion();
            buttonClose.Click += (s, e) => Close();
            CancelButton = buttonClose;
            Controls.AddRange(new Control[] {
                new Label { Location = new Point(12, 12), Size = new Size(460, 66), Text =
                    "Enter your customer name and license key to activate this copy (requires internet).\r\n\r\n" +
                    "Or run the FREE version, which is fully functional but with a limited channel count: " +
                    "only 4 channels will allow recording, on one station." },
                new Label { Text = "Customer name:", Location = new Point(12, 90), AutoSize = true },
                new Label { Text = "License key:", Location = new Point(12, 120), AutoSize = true },
                textBoxCustomerName, textBoxLicenseKey, buttonActivate, buttonFree, buttonClose });
        }

        /// <summary>
        /// Loads the stored licence; when it holds neither a valid licence nor the FREE version,
        /// the dialog is shown until the user chooses or closes it.
        /// </summary>
        public void StartupCheck(bool DefaultFolder)
        {
            licenseFolder = DefaultFolder ? Preferences.GetAppDataFolderFullPath() : Directory.GetCurrentDirectory();
            LoadLicense();
            if (LicenseValid || IsFreeVersion)
                return;
            startupDialog = true;
            ShowDialog();
            startupDialog = false;
        }

        void LoadLicense()
        {
            if (!File.Exists(LicenseFile))
                return;
            string[] lines = File.ReadAllLines(LicenseFile);
            if (lines.Length > 0 && lines[0] == FreeVersionTag)
            {
                IsFreeVersion = true;
                return;
            }
            if (lines.Length < 7 || lines[0] != LicensedTag)
                return;
            textBoxCustomerName.Text = lines[1];
            textBoxLicenseKey.Text = lines[2];
            expirationDate = new DateTime(long.Parse(lines[5]));
            // A stored licence holds only while its key still passes the key check and it has
            // not expired.
            if (FindProductId(lines[1], lines[2]) < 0 || expirationDate <= DateTime.Now)
                return;
            customerName = lines[1];
            licenseKey = lines[2];
            activationKey = lines[3];
            hardwareId = lines[4];
            lastRunTime = new DateTime(long.Parse(lines[6]));
            LicenseValid = true;
        }

        void SaveLicense()
        {
            if (IsFreeVersion)
                File.WriteAllLines(LicenseFile, new[] { FreeVersionTag });
            else
                File.WriteAllLines(LicenseFile, new[] { LicensedTag, customerName, licenseKey, activationKey, hardwareId,
                    expirationDate.Ticks.ToString(), lastRunTime.Ticks.ToString() });
        }

        /// <summary>
        /// The first product id in the range for which the key is valid, or -1 (also for a
        /// malformed key).
        /// </summary>
        int FindProductId(string name, string key)
        {
            KeyValidator kv;
            try
            {
                kv = new KeyValidator(template, key);
            }
            catch (Exception)
            {
                return -1;
            }
            kv.SetValidationData("CustomerName", name);
            for (int id = productIdStartRange; id < productIdStartRange + productIdRange; id++)
            {
                kv.SetValidationData("ProductId", id);
                if (kv.IsKeyValid())
                    return id;
            }
            return -1;
        }

        /// <summary>
        /// ActivationForm checks the key and reports a malformed or invalid one itself; with no id
        /// in the range valid, it is given the first, so that its check refuses the key.
        /// </summary>
        void ActivateLicense(string name, string key)
        {
            int productId = FindProductId(name, key);
            using (var af = new ActivationForm("Activating license", key, name, template,
                productId >= 0 ? productId : productIdStartRange, useLocalHost, statusReporter))
            {
                if (!af.IsActivated)
                    return;
                customerName = name;
                licenseKey = key;
                activationKey = af.ActivationKey;
                hardwareId = af.HardwareId;
                expirationDate = af.LicenseExpirationDate;
            }
            lastRunTime = DateTime.Now;
            LicenseValid = true;
            IsFreeVersion = false;
            SaveLicense();
            Done();
        }

        void ChooseFreeVersion()
        {
            if (!IsFreeVersion)
            {
                IsFreeVersion = true;
                LicenseValid = false;
                SaveLicense();
            }
            Done();
        }

        /// <summary>
        /// At startup the dialog just closes; later the interface is relaunched under the new
        /// licence.
        /// </summary>
        void Done()
        {
            if (startupDialog)
            {
                DialogResult = DialogResult.OK;
                return;
            }
            Hide();
            restartGUI?.Invoke("", null);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Shown modelessly from the menu, the form is kept for the next Show.
            if (!startupDialog && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// A licence last used later than now means the clock was set back: the licence then no
        /// longer holds. Otherwise the time of this run is stored.
        /// </summary>
        public void CheckClockManipulationAsynchronous()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (DateTime.Now < lastRunTime)
                {
                    LicenseValid = false;
                    statusReporter?.Invoke("License: the system clock is earlier than the last run; the license is no longer valid", 0);
                    Program.ModelessWarnings("The system clock appears to have been set back. The license is no longer valid.");
                    return;
                }
                lastRunTime = DateTime.Now;
                SaveLicense();
            });
        }

        public bool CheckFreeVersionExpired(TimeSpan elapsed)
        {
            return IsFreeVersion && FreeVersionLimitMinutes >= 0 && elapsed.TotalMinutes > FreeVersionLimitMinutes;
        }

        /// <summary>
        /// Removes the stored licence, so the dialog comes back at the next start.
        /// </summary>
        public void DeleteLicense(bool suppressRelaunch)
        {
            File.Delete(LicenseFile);
            LicenseValid = false;
            IsFreeVersion = false;
            if (!suppressRelaunch)
                restartGUI?.Invoke("", null);
        }
    }
}
