/*
 * Runs a modal wait dialog that checks a license key locally and, if it passes, asks a licensing
 * server to activate it on a background worker. The dialog closes when the server answers or the
 * user cancels. The constructor does all the setup and then blocks in ShowDialog. The client's
 * completion and failure events arrive off the UI thread and are marshalled back with Invoke. A
 * shared lock guards the done and canceled flags, so Cancel steps aside once a server reply has
 * been recorded.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MiteVex
{
    internal class ActivationForm : Form
    {
        private SoftActivate.Licensing.LicensingClient licensingClient;
        public const int DEFUNCT_PRODUCT_ID = -1;
        public bool RetryFlag = false;
        public string ActivationKey { get; private set; }
        public string HardwareId { get; private set; }
        public DateTime LicenseExpirationDate { get; private set; }
        public bool IsActivated { get; private set; }
        private bool userCanceled;
        private bool serverCommunicationDone;

        private int autoRetryLimit = 3;
        private object licenseCancelLock = new object();
        private MiteVex.LicenseForm.StatusReportDelegate statusReporter;

        private System.ComponentModel.IContainer components = null;
        private Label actionLabel;
        private ProgressBar progressBar;
        private Button buttonCancel;

        public ActivationForm(string actionText, string licenseKey, string userName, SoftActivate.Licensing.LicenseTemplate template, int validationProductId, bool useLocalHost, LicenseForm.StatusReportDelegate _statusReporter)
        {
            InitializeComponent();
            actionLabel.Text = actionText + " (requires internet. May take a couple of minutes.)";
            statusReporter = _statusReporter;

            IsActivated = false;

            // The 32-bit integer ProductId field is added only when the template lacks it and the
            // id is positive; with an id of 0 or below the template is left unchanged.
            if (!template.ContainsValidationField("ProductId") && validationProductId >0)
            {
                template.AddValidationField("ProductId",
                    SoftActivate.Licensing.LicenseKeyFieldType.Integer, 32, 800);
            }

            SoftActivate.Licensing.KeyValidator kv;
            // If the key cannot be parsed against the template, setup ends here with a message:
            // the dialog is never shown and IsActivated stays false.
            try
            {
                kv = new SoftActivate.Licensing.KeyValidator(template, licenseKey);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message + "\r\n\r\nCannot activate product.\r\n\r\nPlease contact support@licensing-vendor.example for a valid license.");
                IsActivated = false;
                return;
            }

            byte[] validationData = null;
            kv.SetValidationData("CustomerName", userName);
            kv.SetValidationData("ProductId", (int)validationProductId);
            // The key is checked against the customer name and product id set above; on failure
            // the constructor returns without contacting the server, and otherwise the validation
            // data read back is sent with the request.
            bool isValid = kv.IsKeyValid();
            if (isValid)
            {
                validationData = kv.QueryValidationData(null);
            }
            else
            {
                MessageBox.Show("License key is not valid, or is for the wrong Customer or Product ID.");
                return;
            }

            string activationUrl;
            // useLocalHost sends the request to a service on the local machine instead of the
            // remote endpoint.
            if (useLocalHost)
            {
                activationUrl = "http://localhost/LicensingService/";
            }
            else
            {
                activationUrl = "http://203.0.113.10/LicensingService/";
            }
            template.SetSigningServiceParameters(@"ActivationName=" + userName);
            licensingClient = new SoftActivate.Licensing.LicensingClient(activationUrl, template, licenseKey, validationData, validationProductId);
            licensingClient.OnLicensingException += new SoftActivate.Licensing.LicensingExceptionEventHandler(this.OnLicensingException);
            licensingClient.OnLicensingComplete += new SoftActivate.Licensing.LicensingCompleteEventHandler(this.OnLicensingComplete);
            if (statusReporter != null)
            {
                statusReporter("Contacting server at URL " + activationUrl +" to activate product ID " + validationProductId.ToString() + " for username " + userName, 0);
            }
            // The flag is cleared before the request starts so that Cancel stays effective until a
            // reply arrives.
            serverCommunicationDone = false;
            // The handle must exist before the client's worker thread can Invoke onto this form.
            CreateHandle();
            // The request runs asynchronously, and ShowDialog blocks the constructor until a
            // handler or Cancel closes the form, so callers read IsActivated and the results once
            // construction returns.
            licensingClient.BeginAcquireLicense();
            this.ShowDialog();
        }

        /// <summary>
        /// This runs on the client's worker thread. The results are copied under the lock so Cancel
        /// sees the done flag and the results together, and the form is left alone if the user has
        /// already canceled.
        /// </summary>
        private void OnLicensingComplete()
        {
            lock (licenseCancelLock)
            {
                serverCommunicationDone = true;
                IsActivated = true;
                ActivationKey = licensingClient.ActivationKey;
                HardwareId = licensingClient.HardwareId;
                LicenseExpirationDate = licensingClient.LicenseExpirationDate;
            }
            if (statusReporter != null)
            {
                statusReporter("Activation successful", 0);
            }
            if (userCanceled)
                return;

            this.Invoke(new SoftActivate.Licensing.LicensingCompleteEventHandler(this.OnLicensingCompleteUI));
        }

        private void OnLicensingCompleteUI()
        {
            Close();
        }

        /// <summary>
        /// This runs on the worker thread. It records the failure under the lock and, unless the
        /// user canceled, hands the exception to the UI thread.
        /// </summary>
        private void OnLicensingException(System.Exception ex)
        {
            lock (licenseCancelLock)
            {
                serverCommunicationDone = true;
                IsActivated = false;

                if (userCanceled)
                    return;
            }
            this.Invoke(new SoftActivate.Licensing.LicensingExceptionEventHandler(this.OnLicensingExceptionUI), new object[] { ex });
        }

        /// <summary>
        /// autoRetryLimit starts at 3, so the first two failures retry silently (3→2, 2→1) and the
        /// third reaches the prompts. A Forbidden or connection failure is reported and the form
        /// closes; any other error offers Retry. The count is not reset, so every later failure
        /// prompts again (0, -1, and so on).
        /// </summary>
        private void OnLicensingExceptionUI(System.Exception ex)
        {
            autoRetryLimit--;
            if (autoRetryLimit > 0)
            {
                RetryFlag = true;
            }
            else
            {
                RetryFlag = false;
                if (ex.Message.Contains("Forbidden"))
                {
                    MessageBox.Show(ex.Message);
                }
                else if (ex.Message.Contains("Unable to connect"))
                {
                    MessageBox.Show(ex.Message + "\r\n\r\nIs the internet connected and working?");
                }
                else if (MessageBox.Show("Error: " + ex.Message + ".\r\n\r\nIf this is due to a timeout, then perhaps server has been idle. Retry?", "Error", MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                {
                    RetryFlag = true;
                }
            }


            if (RetryFlag)
            {
                // The flag is reset so Cancel works again during the new request.
                serverCommunicationDone = false;
                licensingClient.BeginAcquireLicense();
                return;
            }

            Close();
        }

        /// <summary>
        /// A click is ignored once a reply has been recorded, because the handler is already
        /// closing the form; otherwise the request is canceled and userCanceled stops later
        /// callbacks from touching the form.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            lock (licenseCancelLock)
            {
                if (serverCommunicationDone)
                    return;
                else
                {
                    userCanceled = true;
                    licensingClient.CancelAcquiringLicense();
                    IsActivated = false;
                    Close();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout has no title-bar close box, so Cancel is the visible way to leave the dialog
        /// while the marquee bar runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.actionLabel = new Label();
            this.progressBar = new ProgressBar();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            // 
            // actionLabel
            // 
            this.actionLabel.AutoSize = true;
            this.actionLabel.Location = new Point(7, 5);
            this.actionLabel.Name = "actionLabel";
            this.actionLabel.Size = new Size(82, 13);
            this.actionLabel.TabIndex = 0;
            this.actionLabel.Text = "xxxxxxxxxxxxxxx";
            // 
            // progressBar
            // 
            this.progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar.Location = new Point(7, 25);
            this.progressBar.MarqueeAnimationSpeed = 20;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(476, 23);
            this.progressBar.Style = ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 1;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new Point(200, 69);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // ActivationForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(492, 104);
            this.ControlBox = false;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.actionLabel);
            this.Name = "ActivationForm";
            this.Text = "Please Wait";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
