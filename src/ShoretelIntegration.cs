/*
 * Exports the ShoreTel softphone part to a MEF host and runs a status form on its own thread.
 * Start creates the MainForm inside a long-running task and runs a Windows Forms message loop
 * there. The host's device and focus calls are passed to that thread through the form, and Stop
 * shuts it down the same way. The form reports ShoreTel status back through UpdateState, which
 * raises PropertyChanged so hosts see CurrentIntegrationState change. The mainForm field is shared
 * across threads: the task in Start sets it, and Stop clears it on the form's thread.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using JabraTelephonyApi;
using SoftphoneIntegrationPartInterface;
using ShoretelIntegration_Part.Integration;

namespace ShoretelIntegration_Part
{
    /// <summary>
    /// The export contract lets a MEF container find this class as an ISoftphoneIntegrationPart
    /// without a direct reference to it.
    /// </summary>
    [Export(typeof(ISoftphoneIntegrationPart))]
    public class ShoretelIntegration : ISoftphoneIntegrationPart, INotifyPropertyChanged
    {
        #region Constants
        public const string SOFTPHONE_NAME = "ShoreTel";
        private const string INTEGRATION_MODULE_NAME = "ShoreTel Integration Module";
        private const int GNP_SP_SHORETEL = 12;
        private static readonly Guid id = new Guid("76a61bfe-73df-4547-89bb-4b8cc8ad8e18");
        #endregion

        #region Fields
        private MainForm mainForm;
        /// <summary>
        /// Cached focus flag, so that Start can pass the current focus to a form that is created
        /// after SoftphoneInFocus was set.
        /// </summary>
        private bool isInFocus;
        private Guid softphoneInFocus;
        private bool isSetPresenceEnabled;
        #endregion

        #region ctor
        /// <summary>
        /// The part starts in the not-connected state with the prompt message, and installation is
        /// checked once here and never re-evaluated.
        /// </summary>
        public ShoretelIntegration()
        {
            softphoneInFocus = Guid.Empty;
            CurrentIntegrationState = new IntegrationState(false, string.Format(ShoreTelClient.NOTCONNECTED, SOFTPHONE_NAME));
            IsSoftphoneInstalled = IsShoretelInstalled();
        }
        #endregion

        #region Thread safe methods
        internal void UpdateState(IntegrationState state)
        {
            // An equal state is dropped so that listeners get PropertyChanged only on a real
            // change; this depends on IntegrationState.Equals.
            if (CurrentIntegrationState.Equals(state))
                return;

            CurrentIntegrationState = state;
            NotifyPropertyChanged("CurrentIntegrationState");
        }
        internal void UpdateCallControlDevice(string usbDevicePath, string deviceName)
        {
            Logger.Write(string.Format("SHORETEL New call control device: {0}", deviceName));
            CallControlDevice = deviceName;
            NotifyPropertyChanged("CallControlDevice");
        }
        internal void UpdateAudioInputDevice(string deviceName)
        {
            Logger.Write(string.Format("SHORETEL New audio input device: {0}", deviceName));
            AudioInputDevice = deviceName;
            NotifyPropertyChanged("AudioInputDevice");
        }

        /// <summary>
        /// Runs the form's DeviceAdded on the form's thread via Invoke, which blocks the caller
        /// until it finishes. If no form exists the paths are dropped. Any exception, including one
        /// thrown on the form side, is logged and not passed to the host.
        /// </summary>
        public void DeviceAdded(List<string> usbDevicePaths)
        {
            try
            {
                // The lambda reads the mainForm field when it runs, not when it is built.
                Action<List<string>> action = new Action<List<string>>(device => mainForm.DeviceAdded(device));
                if (mainForm != null)
                    mainForm.Invoke(action, usbDevicePaths);
            }
            catch (Exception exception)
            {
                Logger.Write("SHORETEL DeviceAdded Exception: " + exception.Message);
            }
        }

        public void DeviceRemoved(List<string> usbDevicePaths)
        {
            try
            {
                Action<List<string>> action = new Action<List<string>>(device => mainForm.DeviceRemoved(device));
                if (mainForm != null)
                    mainForm.Invoke(action, usbDevicePaths);
            }
            catch (Exception exception)
            {
                Logger.Write("SHORETEL DeviceRemoved Exception: " + exception.Message);
            }
        }
        #endregion

        #region Events
        public event ChangedHandler<Exception> ExceptionFromWorkerThread;
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region ISoftphoneIntegrationPart interface
        public Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        public bool IsLyncSoftphone { get { return false; } }

        public bool IsSdkSoftphone { get { return false; } }

        public int GnpPreferredSoftphoneId { get { return GNP_SP_SHORETEL; } }

        public Guid Id { get { return id; } }

        public string Name { get { return INTEGRATION_MODULE_NAME; } }

        public string SoftphoneName { get { return SOFTPHONE_NAME; } }

        public bool IsSetPresenceSupported { get { return false; } }

        public bool IsStarted { get; private set; }

        public bool IsCallControlDeviceSupported { get { return false; } }

        public string CallControlDevice { get; set; }

        public bool IsAudioInputDeviceSupported { get { return false; } }

        public string AudioInputDevice { get; set; }

        public bool IsAudioOutputDeviceSupported { get { return false; } }

        public string AudioOutputDevice { get; set; }

        public Guid SoftphoneInFocus
        {
            get { return softphoneInFocus; }
            // Stores the focused id and recomputes whether it equals this part's Id, so Guid.Empty
            // gives false. The result is pushed to the form if one exists.
            set
            {
                softphoneInFocus = value;
                isInFocus = Id.Equals(softphoneInFocus);
                if (isInFocus)
                    Logger.Write("SHORETEL Shoretel is in focus");
                if (mainForm != null)
                    mainForm.IsInFocus = isInFocus;
            }
        }

        public IntegrationState CurrentIntegrationState { get; private set; }

        public bool IsSoftphoneInstalled { get; private set; }

        private static bool IsShoretelInstalled()
        {
            return ShoreTelClient.IsShoretelInstalled();
        }
        #endregion

        public bool SetPresenceEnabled
        {
            get { return isSetPresenceEnabled; }
            set { isSetPresenceEnabled = value; }
        }

        #region ISoftphoneIntegrationPart interface methods
        public void Start()
        {
            // A second Start while already running does nothing.
            if (IsStarted)
                return;
            Logger.Write("SHORETEL Starting Shoretel Integration thread");
            AutoResetEvent mainFormStartedEvent = new AutoResetEvent(false);
            // Marked started before the task runs, so that the fault continuation's reset is
            // the last word when the form or its thread fails.
            IsStarted = true;

            Task.Factory
                .StartNew(() =>
                {
                    // Creating the form on the task's thread ties its window handle, and so every
                    // later Invoke, to this thread.
                    mainForm = new MainForm(this);
                    // The event is signalled as soon as the form object exists, before connecting,
                    // so Start does not wait for the ShoreTel connection.
                    mainFormStartedEvent.Set();

                    mainForm.IsInFocus = isInFocus;
                    mainForm.ConnectToShoretel();
                    // Runs a message loop with no main form. It keeps running until
                    // Application.ExitThread is called on this thread in Stop, so hiding the form
                    // does not end it.
                    Application.Run();
                }, TaskCreationOptions.LongRunning)
                .ContinueWith(o =>
                {
                    // This continuation runs only when the task faulted. The state falls back to
                    // not connected and IsStarted is cleared, so a later Start can run again.
                    UpdateState(new IntegrationState(false, string.Format(ShoreTelClient.NOTCONNECTED, SoftphoneName)));
                    IsStarted = false;
                    if (o.Exception != null)
                    {
                        // o.Exception is an AggregateException whose InnerException is the
                        // exception thrown inside the task; it is logged and forwarded to
                        // ExceptionFromWorkerThread subscribers.
                        Logger.Write("SHORETEL task exception: " + o.Exception.InnerException.Message);
                        if (ExceptionFromWorkerThread != null)
                            ExceptionFromWorkerThread(this, o.Exception.InnerException);
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);

            // Start returns when the form is created or after 10 seconds, whichever comes first.
            mainFormStartedEvent.WaitOne(10000);    // wait up to 10 seconds for the form to properly init
            Logger.Write("SHORETEL integration is now started");
        }

        public void Stop()
        {
            if (!IsStarted)
                return;

            Logger.Write("SHORETEL Shoretel Integration: Stopping integration thread");

            AutoResetEvent waitEvent = new AutoResetEvent(false);
            // Everything here runs on the form's thread in order. StopAndClose runs first, then
            // the field is cleared so later device and focus calls skip the form, then ExitThread
            // ends the message loop begun in Start.
            mainForm.Invoke((Action)(() =>
            {
                Logger.Write("SHORETEL Shoretel Integration: Calling StopAndClose");
                mainForm.StopAndClose();
                mainForm = null;
                Logger.Write("SHORETEL Shoretel Integration: StopAndClose was called");

                Application.ExitThread();
                waitEvent.Set();
            }));

            // Invoke blocks until the delegate completes, so the event is already set when this
            // wait is reached.
            waitEvent.WaitOne();
            Logger.Write("SHORETEL Shoretel Integration: The integration thread has stopped");
            IsStarted = false;
        }
        #endregion

        /// <summary>
        /// UpdateState reaches here from the form's thread or from the fault continuation, so
        /// subscribers cannot assume a single calling thread.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }   // class
}   // namespace
