/*
 * Status window that owns the ShoreTel client and the headset provider and lives on the
 * integration thread. Both objects report text through callbacks that may arrive on other threads.
 * The Update methods re-invoke themselves on the form's thread and show the text there. For
 * softphone messages they also turn known strings into an IntegrationState on the owning
 * ShoretelIntegration. Device and focus calls are forwarded to the headset provider.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SoftphoneIntegrationPartInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace ShoretelIntegration_Part.Integration
{
    partial class MainForm : Form
    {
        #region Fields
        private HeadsetProvider headsetProvider;
        private ShoreTelClient shoreTelClient;
        private ShoretelIntegration shoretelIntegration;
        #endregion

        #region Constructor
        /// <summary>
        /// The ShoreTel client is created first and connected with this.Handle, which forces the
        /// window handle to be created on the constructing thread. A failure there is only logged
        /// and construction continues. Focus is set after the provider exists so that the value
        /// reaches it.
        /// </summary>
        public MainForm(ShoretelIntegration shoretelIntegration)
        {
            this.shoretelIntegration = shoretelIntegration;
            InitializeComponent();

            try
            {
                shoreTelClient = new ShoreTelClient(UpdateSoftphoneStatus);
                shoreTelClient.Connect(this.Handle);
            }
            catch (Exception)
            {
                Logger.Write("SHORETEL Unable to obtain ShoreTel COM interface");
            }

            headsetProvider = new HeadsetProvider(UpdateDeviceServiceStatus);
            IsInFocus = shoretelIntegration.Id.Equals(shoretelIntegration.SoftphoneInFocus);
            headsetProvider.Start();
        }
        #endregion

        #region GUI events
        void MainFormClosing(object sender, FormClosingEventArgs e)
        {
            // A close by the user hides the window and cancels the close, which keeps the form and
            // its message loop alive. Other close reasons proceed.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                this.Hide();
                e.Cancel = true;
            }
        }
        #endregion

        #region Thread-safe interaction with UI
        public void UpdateSoftphoneStatus(string msg)
        {
            Logger.Write(string.Format("SHORETEL UpdateSoftphoneStatus msg='{0}'", msg));

            // Logging runs on the caller's thread before marshalling, so the re-invoked call logs
            // the message again on the form's thread.
            if (InvokeRequired)
            {
                Invoke(new UpdateStatusMessageDelegate(UpdateSoftphoneStatus), msg);
                return;
            }
            else
                textBoxSoftphoneStatus.Text = msg;

            // Only these exact strings change the integration state. For example, "Connected to
            // ShoreTel" yields a connected state with an empty message, and any other text only
            // updates the text box.
            switch (msg)
            {
                case ShoreTelClient.CONNECTED:
                    shoretelIntegration.UpdateState(new IntegrationState(true, string.Empty));
                    break;
                case ShoreTelClient.NOTCONNECTED:
                    // The matched text holds a {0} placeholder, which is filled here with
                    // SOFTPHONE_NAME.
                    shoretelIntegration.UpdateState(new IntegrationState(false, string.Format(msg, ShoretelIntegration.SOFTPHONE_NAME)));
                    break;
                case ShoreTelClient.NO_HEADSET_AVAILABLE:
                    shoretelIntegration.UpdateState(new IntegrationState(false, msg));
                    break;
            }
        }

        public void UpdateDeviceServiceStatus(string msg)
        {
            if (InvokeRequired)
                Invoke(new UpdateStatusMessageDelegate(UpdateDeviceServiceStatus), msg);
            else
                textBoxDeviceStatus.Text = msg;
        }
        #endregion

        #region Public methods
        public void ConnectToShoretel()
        {
            Logger.Write("SHORETEL Initial connect attempt started");
            if (shoreTelClient != null)
                shoreTelClient.Connect(this.Handle);
            Logger.Write("SHORETEL Initial connect attempt completed");
        }

        public void DeviceAdded(List<string> usbDevicePaths)
        {
            if (headsetProvider != null)
                headsetProvider.DeviceAdded(usbDevicePaths);
        }

        public void DeviceRemoved(List<string> usbDevicePaths)
        {
            if (headsetProvider != null)
                headsetProvider.DeviceRemoved(usbDevicePaths);
        }

        /// <summary>
        /// Called on the form's thread from ShoretelIntegration.Stop. The provider and the client
        /// are stopped before the form closes. A call to Close reports a user close, so the
        /// handler that only hides the form is detached first.
        /// </summary>
        public void StopAndClose()
        {
            headsetProvider.Stop(true);
            if (shoreTelClient != null)
                shoreTelClient.Disconnect();
            FormClosing -= MainFormClosing;
            Close();
        }

        public bool IsInFocus
        {
            set
            {
                if (headsetProvider != null)
                    headsetProvider.IsInFocus = value;
            }
        }
        #endregion
    }   // class
}   // namespace
