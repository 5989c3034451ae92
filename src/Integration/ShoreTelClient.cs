/*
 * Connects a headset call manager to the ShoreTel desktop client through the STMLCONTROLLib COM
 * control. A timer created idle in the constructor is started by Connect and runs Reconnect.
 * ShoreTelInterfaceEventReady drains the control's event queue: line-state events open the line
 * and register this object with CallManager, and call-state events are forwarded to CallManager.
 * Commands from the call manager arrive through the ISoftphone methods. Both the forwarding and
 * the commands hand work off with BeginInvoke, so the caller does not wait on the control. The
 * lineId and callId fields are shared by these paths: each event overwrites them, and dialing and
 * digit sending use whatever they hold at that moment.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using STMLCONTROLLib;
using ShoreTelDriver.Properties;

namespace ShoretelIntegration_Part.Integration
{
    #region ShoreTel integration
    internal partial class ShoreTelClient : ISoftphone
    {
        /// <summary>
        /// Status text sent through statusMessageDelegate when the line cannot be used; it holds
        /// one {0} placeholder.
        /// </summary>
        public const string NOTCONNECTED = "Make sure {0} is running and you are logged in";
        public const string CONNECTED = "Connected to ShoreTel";
        public const string NO_HEADSET_AVAILABLE = "No headset available";
        /// <summary>
        /// 10000 ms, so the retry timer fires every 10 seconds while armed.
        /// </summary>
        private const int CONNECT_RETRY_INTERVAL_MS = 10000; // Interval for checking if ShoreTel is running
        /// <summary>
        /// A line-state event array must be longer than this, so that index 2, which holds the new
        /// line state, exists.
        /// </summary>
        private const int LINE_STATE_OBJECT_LENGTH = 2;
        /// <summary>
        /// Call-state and request-complete arrays must be longer than this; a Length of 5 or more
        /// means index 4, the TAPI error of a request-complete event, can be read.
        /// </summary>
        private const int CALL_STATE_OBJECT_LENGTH = 4;
        private IntPtr ourWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Set once the line is open, connected and in service; while it is true,
        /// InitializeShoreTelClient returns at once and the event loop posts CONNECTED on each
        /// pass. Cleared by Connect, Disconnect and ShoreTelUnavailable.
        /// </summary>
        private bool shoreTelProcessFound;
        /// <summary>
        /// Line id from the latest line-state event; used to open and close the line and as the
        /// line for LineMakeCall.
        /// </summary>
        private int lineId;
        /// <summary>
        /// Overwritten by every call-state event, so SendDigitsDel sends digits to whichever call
        /// reported a state most recently.
        /// </summary>
        private int callId;
        /// <summary>
        /// Caller name and called number are fetched from the control for every call-state event,
        /// before its state is examined.
        /// </summary>
        private string callerId;
        private string calledId;
        
        private readonly Timer connectRetryTimer;
        private readonly UpdateStatusMessageDelegate statusMessageDelegate;
        private readonly CallManager callManager;
        /// <summary>
        /// Cached ShoreTel main window. Zero means BringInFocus must search for it again, which is
        /// why initialization and disconnection reset it.
        /// </summary>
        private IntPtr hWndShoreTel;
        private STMLCONTROLLib.Ctl shoreTelInterface;

        /// <summary>
        /// Each operation is kept as a delegate built once in the constructor, so the public
        /// methods can start it with BeginInvoke and return without waiting on the COM control.
        /// </summary>
        private readonly AcceptCallDelegate acceptCallDel;
        private readonly RejectCallDelegate rejectCallDel;
        private readonly EndCallDelegate endCallDel;
        private readonly SetCallOnHoldDelegate setCallOnHoldDel;
        private readonly ResumeHeldCallDelegate resumeHeldCallDel;
        private readonly DialDelegate dialDel;
        private readonly ReDialDelegate reDialDel;
        private readonly SendDigitsDelegate sendDigitsDel;

        /// <summary>
        /// The event delegates carry ShoreTel notifications to CallManager on a separate call, so
        /// the event loop keeps draining.
        /// </summary>
        private delegate void ShoreTelIncomingSessionEventDelegate(int connectionId, string callerId);
        private readonly ShoreTelIncomingSessionEventDelegate shoreTelIncomingSessionEventDel;

        private delegate void ShoreTelSessionCreatedEventDelegate(int connectionId, string callerId);
        private readonly ShoreTelSessionCreatedEventDelegate shoreTelSessionCreatedEventDel;

        private delegate void ShoreTelSessionEndedEventDelegate(int connectionId);
        private readonly ShoreTelSessionEndedEventDelegate shoreTelSessionEndedEventDel;

        private delegate void ShoreTelEstablishedEventDelegate(int connectionId);
        private readonly ShoreTelEstablishedEventDelegate shoreTelEstablishedEventDel;
     
        private delegate void ShoreTelHeldEventDelegate(int connectionId);
        private readonly ShoreTelHeldEventDelegate shoreTelHeldEventDel;

        /// <summary>
        /// Accept takes the call id as text: AcceptCall converts the int with Convert.ToString and
        /// AcceptCallDel parses it back.
        /// </summary>
        private delegate void AcceptCallDelegate(string callId);
        private delegate void RejectCallDelegate(int callId);
        private delegate void EndCallDelegate(int callId);
        private delegate void SetCallOnHoldDelegate(int callId);
        private delegate void ResumeHeldCallDelegate(int callId);
        private delegate void DialDelegate(string number);
        private delegate void ReDialDelegate(string number);
        private delegate void SendDigitsDelegate(string number);
        
        #region Init and Close

        /// <summary>
        /// Takes the callback used for user-visible connection text and binds to the CallManager
        /// singleton.
        /// </summary>
        public ShoreTelClient(UpdateStatusMessageDelegate statusMessageDelegate)
        {
            this.statusMessageDelegate = statusMessageDelegate;
            callManager = CallManager.Instance;

            acceptCallDel = AcceptCallDel;
            rejectCallDel = RejectCallDel;
            endCallDel = EndCallDel;
            setCallOnHoldDel = SetCallOnHoldDel;
            resumeHeldCallDel = ResumeHeldCallDel;
            dialDel = DialDel;
            reDialDel = ReDialDel;
            sendDigitsDel = SendDigitsDel;
            shoreTelEstablishedEventDel = ShoreTelEstablishedEventDel;
            shoreTelHeldEventDel = ShoreTelHeldEventDel;
            shoreTelIncomingSessionEventDel = ShoreTelIncomingSessionEventDel;
            shoreTelSessionCreatedEventDel = ShoreTelSessionCreatedEventDel;
            shoreTelSessionEndedEventDel = ShoreTelSessionEndedEventDel;

            // A due time and period of Infinite create the timer stopped. Connect starts it at
            // once and ShoreTelUnavailable re-arms it, each with a 10 second period.
            connectRetryTimer = new Timer(Reconnect, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Reads events one at a time until the control reports CONTROL_NULL or the interface is
        /// gone, so one call empties everything queued. Any exception ends the loop and is only
        /// logged.
        /// </summary>
        private void ShoreTelInterfaceEventReady()
        {
            try
            {
                while (true)
                {
                    if (shoreTelInterface == null)
                    {
                        return;
                    }

                    if (shoreTelProcessFound)
                    {
                        statusMessageDelegate(CONNECTED);
                    }
                    // Element 0 of the returned array is the event kind; what the later elements
                    // mean depends on that kind, as the case comments below note.
                    object[] objShoreTelEvent = (object[])shoreTelInterface.GetNextEvent();

                    if (objShoreTelEvent != null)
                    {
                        STMLCONTROLLib.ControlEvent shoreTelEvent = (STMLCONTROLLib.ControlEvent)objShoreTelEvent[0];
                        // Event kinds not listed here are read and dropped.
                        switch (shoreTelEvent)
                        {
                            case STMLCONTROLLib.ControlEvent.CONTROL_NULL:
                                return;
                            case STMLCONTROLLib.ControlEvent.CONTROL_LINESTATE:
                                // line id held in objShoreTelEvent[1]
                                // new state held in objShoreTelEvent[2]
                                if (objShoreTelEvent.Length > LINE_STATE_OBJECT_LENGTH)
                                {
                                    ProcessLineState(objShoreTelEvent);
                                }

                                break;
                            case STMLCONTROLLib.ControlEvent.CONTROL_CALLSTATE:
                                // call id held in objShoreTelEvent[2]
                                // new call state held in objShoreTelEvent[3]
                                if (objShoreTelEvent.Length > CALL_STATE_OBJECT_LENGTH)
                                {
                                    ProcessCallState(objShoreTelEvent);
                                }

                                break;
                            case STMLCONTROLLib.ControlEvent.CONTROL_REQUESTCOMPLETE:
                                // call id held in objShoreTelEvent[2]
                                // our request ID held in objShoreTelEvent[3]
                                // TAPI error constant held in objShoreTelEvent[4]
                                if (objShoreTelEvent.Length > CALL_STATE_OBJECT_LENGTH)
                                {
                                    ProcessRequestComplete(objShoreTelEvent);
                                }

                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL UnExpected error from ShoreTel client:" + e.Message);
            }
        }

        /// <summary>
        /// Records the line id. A talking state opens the line; a not-connected state closes it and
        /// falls back to retrying. Other line states only update lineId.
        /// </summary>
        private void ProcessLineState(object[] objEvent)
        {
            try
            {
                lineId = Convert.ToInt32(objEvent[1]);
                ShoreTelLineState lineState = (ShoreTelLineState)objEvent[2];

                switch (lineState)
                {
                    case ShoreTelLineState.LINE_STATE_TALKING:
                        InitializeShoreTelClient(lineState);
                        break;

                    case ShoreTelLineState.LINE_STATE_NOT_CONNECTED:
                        // The line is closed before ShoreTelUnavailable unsubscribes events and
                        // restarts the retry timer.
                        shoreTelInterface.LineClose(lineId);
                        ShoreTelUnavailable(true);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL Error in processing line state:" + e.Message);
            }
        }

        /// <summary>
        /// Opens the line and registers this client with CallManager, but only on the first
        /// successful talking event; while shoreTelProcessFound is true it does nothing.
        /// </summary>
        private void InitializeShoreTelClient(ShoreTelLineState lineState)
        {
            if (shoreTelProcessFound)
            {
                return;
            }

            // All three checks below are required. A zero lineId, a state other than talking, or
            // no running ShoreTel process leaves everything unchanged, so a later event can try
            // again.
            try
            {
                // Open the line, if not opened and is in state talking
                if (lineId != 0 && lineState == ShoreTelLineState.LINE_STATE_TALKING && IsShoreTelSoftphoneRunning())
                {
                    if (shoreTelInterface.LineOpen(lineId) == TAPIError.TAPIERR_NONE)
                    {
                        // A line that opens but is not connected or not in service only posts
                        // NOTCONNECTED. shoreTelProcessFound stays false, so the next talking
                        // event repeats the whole check.
                        if (!shoreTelInterface.LineIsConnected(lineId) || !shoreTelInterface.LineIsInService(lineId))
                        {
                            statusMessageDelegate(NOTCONNECTED);
                        }
                        else
                        {
                            shoreTelProcessFound = true;
                            hWndShoreTel = IntPtr.Zero;
                            statusMessageDelegate(CONNECTED);
                            Logger.Write("SHORETEL Connected to ShoreTel");
                            // From here on, CallManager routes headset actions to this ISoftphone.
                            callManager.SetSoftphone(this);
                        }
                    }
                    else
                    {
                        statusMessageDelegate(NOTCONNECTED);
                        Logger.Write("SHORETEL Not Connected to ShoreTel");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL Failed to initialize the ShoreTel client:" + e.Message);
            }
        }

        /// <summary>
        /// Stores the call id and both party strings in fields, then maps TAPI states to
        /// CallManager notifications. Offering is an incoming call with the caller name; proceeding
        /// is an outgoing call with the called number. Connected means in progress, on hold means
        /// held, and disconnected means ended. Other states are ignored.
        /// </summary>
        private void ProcessCallState(object[] objEvent)
        {
            try
            {
                // A direct unboxing cast, so the element must be a boxed int, unlike the
                // Convert.ToInt32 used for the line id.
                callId = (int)objEvent[2];
                TAPICallState callState = (TAPICallState)objEvent[3];
                callerId = shoreTelInterface.CallGetCallerIDName(callId);
                calledId = shoreTelInterface.CallGetCalledID(callId);
                switch (callState)
                {
                    case TAPICallState.TAPICALLSTATE_OFFERING:
                        ShoreTelIncomingSessionEvent(callId, callerId);
                        break;

                    case TAPICallState.TAPICALLSTATE_CONNECTED:
                        ShoreTelEstablishedEvent(callId);
                        break;

                    case TAPICallState.TAPICALLSTATE_PROCEEDING:
                        ShoreTelSessionCreatedEvent(callId, calledId);
                        break;

                    case TAPICallState.TAPICALLSTATE_ONHOLD:
                        ShoreTelHeldEvent(callId);
                        break;

                    case TAPICallState.TAPICALLSTATE_DISCONNECTED:
                        ShoreTelSessionEndedEvent(callId);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL Error in processing call state:" + e.Message);
            }
        }
        
        /// <summary>
        /// Only failed requests are logged; a result of TAPIERR_NONE produces nothing.
        /// </summary>
        private void ProcessRequestComplete(object[] objEvent)
        {
            try
            {
                TAPIError lastError = (TAPIError)objEvent[4];
                if (lastError != TAPIError.TAPIERR_NONE)
                {
                    // A call id of 0 means the request was not tied to a call, so the message
                    // leaves the call id out.
                    if ((int) objEvent[2] == 0)
                    {
                        Logger.Write("SHORETEL Request " + (int)objEvent[3] + " Failed Async: " + GetTAPIErrorString(lastError));
                    }
                    else
                    {
                        Logger.Write("SHORETEL Request " + (int)objEvent[3] + " (Call ID " + (int)objEvent[2] + ") Failed Aysnc: " + GetTAPIErrorString(lastError));
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Write("SHORETEL ProcessRequestComplete exception: " + e.Message);
            }
        }

        /// <summary>
        /// Drops everything up to and including the first underscore of the enum name, so
        /// TAPIERR_NONE gives "NONE". A name with no underscore gives an IndexOf of -1, so
        /// Substring(0) returns it whole.
        /// </summary>
        private string GetTAPIErrorString(TAPIError tapiError)
        {
            string name = tapiError.ToString();
            return name.Substring(name.IndexOf('_') + 1);
        }

        #endregion

        ////////////////////////////////////////////////////////////////////////////
        #region ShoreTel events

        #region ShoreTel event emitters

        private void ShoreTelIncomingSessionEvent(int connectionId, string incomingCallId)
        {
            // BeginInvoke returns at once, so the event loop does not wait for CallManager.
            // Exceptions thrown by CallManager are caught inside the target method on its own
            // thread; this catch only sees a failure to start the call.
            try
            {
                shoreTelIncomingSessionEventDel.BeginInvoke(connectionId, incomingCallId, null, null);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ShoreTelIncomingSessionEvent exception: " + e.Message);
            }
        }

        private void ShoreTelSessionCreatedEvent(int connectionId, string outgoingCallId)
        {
            try
            {
                // Same hand-off as for incoming calls, but it carries the called number that
                // ProcessCallState read.
                shoreTelSessionCreatedEventDel.BeginInvoke(connectionId, outgoingCallId, null, null);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ShoreTelSessionCreatedEvent exception: " + e.Message);
            }
        }


        private void ShoreTelSessionEndedEvent(int connectionId)
        {
            try
            {
                shoreTelSessionEndedEventDel.BeginInvoke(connectionId, null, null);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ShoreTelSessionEndedEvent exception: " + e.Message);
            }
        }
         
        private void ShoreTelEstablishedEvent(int connectionId)
         {
             try
             {
                 shoreTelEstablishedEventDel.BeginInvoke(connectionId, null, null);
             }
             catch (Exception e)
             {
                 Logger.Write("SHORETEL ShoreTelEstablishedEvent exception: " + e.Message);
             }
         }
        
        private void ShoreTelHeldEvent(int connectionId)
         {
             try
             {
                 shoreTelHeldEventDel.BeginInvoke(connectionId, null, null);
             }
             catch (Exception e)
             {
                 Logger.Write("SHORETEL ShoreTelHeldEvent exception: " + e.Message);
             }
         }
        #endregion

        #region ShoreTel event targets

        // Called when ShoreTel signals a new inbound call
        private void ShoreTelIncomingSessionEventDel(int connectionId, string incomingCallId)
        {
            // Runs on the thread started by BeginInvoke, so a CallManager exception is logged here
            // and never reaches the event loop.
            try
            {
                // Now tell the call manager about new incomming call               
                callManager.FromSoftphoneIncomingCall(connectionId, incomingCallId);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ShoreTelIncomingSessionEventDel exception: " + e.Message);
            }
        }

        // Called when ShoreTel signals a new outbound call
        private void ShoreTelSessionCreatedEventDel(int connectionId, string outgoingCallId)
        {
            try
            {
                // Now tell the call manager about new outgoing call
                callManager.FromSoftphoneOutgoingCall(connectionId, outgoingCallId);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ShoreTelSessionCreatedEventDel exception: " + e.Message);
            }
        }

        // Called when ShoreTel signals that a call has ended
        private void ShoreTelSessionEndedEventDel(int connectionId)
        {
            try
            {
                // Now tell the call manager that the call has ended
                callManager.FromSoftphoneCallEnded(connectionId);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ShoreTelSessionEndedEventDel exception: " + e.Message);
            }
        }

        // Called when ShoreTel signals an in progress event
        private void ShoreTelEstablishedEventDel(int connectionId)
        {
            try
            {
                // Now tell the call manager that the call is in progress
                callManager.FromSoftphoneCallInProgress(connectionId);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ShoreTelEstablishedEventDel exception: " + e.Message);
            }
        }

        // Called when ShoreTel signals a held event 
        private void ShoreTelHeldEventDel(int connectionId)
        {
            try
            {
                // Now tell the call manager about held event
                callManager.FromSoftphoneCallOnHold(connectionId);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ShoreTelHeldEventDel exception: " + e.Message);
            }
        }
        #endregion

        #endregion
        ////////////////////////////////////////////////////////////////////////////
        #region ISoftphone Implementation

        private void AcceptCallDel(string incomingCallId)
        {
            try
            {
                // While there is no control interface, the request is silently skipped.
                if (shoreTelInterface != null)
                {
                    // Parses the id back from the text produced by AcceptCall.
                    shoreTelInterface.CallAnswer(Int32.Parse(incomingCallId));
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL AcceptCall failed. Exception: " + e.Message);
                // A failed answer is reported to CallManager as an ended call, the same handling
                // as for hold, resume and end failures.
                callManager.FromSoftphoneCallEnded(Int32.Parse(incomingCallId));
            }
        }

        private void SetCallOnHoldDel(int holdCallId)
        {
            try
            {
                if (shoreTelInterface != null)
                {
                    shoreTelInterface.CallHold(holdCallId);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL SetCallOnHold failed. Exception: " + e.Message);
                // A hold failure is treated as the call ending.
                callManager.FromSoftphoneCallEnded(holdCallId);
            }
        }

        private void ResumeHeldCallDel(int resumeCallId)
        {
            try
            {
                if (shoreTelInterface != null)
                {
                    shoreTelInterface.CallUnhold(resumeCallId);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ResumeHeldCall failed. Exception: " + e.Message);
                // A resume failure is likewise reported as the call ending.
                callManager.FromSoftphoneCallEnded(resumeCallId);
            }
        }

        private void EndCallDel(int endCallId)
        {
            try
            {
                if (shoreTelInterface != null)
                {
                    // CallDrop is also what RejectCallDel issues; the two differ only in that a
                    // failed drop here is reported to CallManager as ended.
                    shoreTelInterface.CallDrop(endCallId);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL EndCall failed. Exception: " + e.Message);
                callManager.FromSoftphoneCallEnded(endCallId);
            }
        }

        private void DialDel(string number)
        {
            try
            {
                if (shoreTelInterface != null)
                {
                    // Places the call on the line from the latest line-state event. No call id
                    // exists yet, so a failure is only logged.
                    shoreTelInterface.LineMakeCall(lineId, number, null, null, 0);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL Dial failed. Exception: " + e.Message);
            }
        }

        private void ReDialDel(string number)
        {
            try
            {
                if (shoreTelInterface != null)
                {
                    // Same request as DialDel: a redial is a new LineMakeCall with the number the
                    // caller supplies.
                    shoreTelInterface.LineMakeCall(lineId, number, null, null, 0);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL ReDial failed. Exception: " + e.Message);
            }
        }

        private void RejectCallDel(int rejectCallId)
        {
            try
            {
                if (shoreTelInterface != null)
                {
                    // Rejecting drops the offered call, but unlike EndCallDel, a failure is not
                    // reported to CallManager.
                    shoreTelInterface.CallDrop(rejectCallId);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL RejectCall failed. Exception: " + e.Message);
            }
        }

        private void SendDigitsDel(string number)
        {
            try
            {
                if (shoreTelInterface != null)
                {
                    // Digits go to the callId field, which is the call of the last call-state
                    // event.
                    shoreTelInterface.CallGenerateDigits(callId, number);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL Send digits failed. Exception: " + e.Message);
            }
        }
        #endregion
        ////////////////////////////////////////////////////////////////////////////
        #region private functions
        
        private void ShoreTelUnavailable(bool softphoneDisconnected)
        {
            // Without an interface there is nothing to unsubscribe or report, but the retry timer
            // is re-armed either way.
            if (shoreTelInterface != null)
            {
                UnSubscribeShoreTelEvents();
                shoreTelProcessFound = false;
                
                // Only a real disconnection detaches the softphone from CallManager and posts
                // NOTCONNECTED; with false, only the found flag is reset.
                if (softphoneDisconnected)
                {
                    hWndShoreTel = IntPtr.Zero;
                    callManager.SetSoftphone(null);
                    statusMessageDelegate(NOTCONNECTED);
                    Logger.Write("SHORETEL Disconnected from ShoreTel");
                }
            }
            
            // The first retry comes after 10 seconds, then every 10 seconds; this replaces any
            // earlier schedule.
            connectRetryTimer.Change(CONNECT_RETRY_INTERVAL_MS, CONNECT_RETRY_INTERVAL_MS);
        }

        /// <summary>
        /// Counts ShoreTel as running when any process has the name set in Settings.
        /// GetProcessesByName matches the friendly name, without path or extension.
        /// </summary>
        private static bool IsShoreTelSoftphoneRunning()
        {
            // Try by process name default "ShoreTel" 
            // This process name is available in Settings, so can be modified if required.

            Process[] processList = Process.GetProcessesByName(Settings.Default.ShoreTelCommunicatorProcessName);

            return processList.Length != 0;
        }

        /// <summary>
        /// Walks top-level windows of the configured class with FindWindowEx, resuming after the
        /// previous match each time. Returns the first window whose caption contains the configured
        /// match text, or Zero when none does.
        /// </summary>
        private static IntPtr GetShoreTelWindowHandle()
        {
            IntPtr hwnd = IntPtr.Zero;

            string shoreTelClassName = Settings.Default.ShoreTelClassName;
            // Holds as many characters as the class name plus the terminator, and GetWindowText
            // truncates longer captions. So the match text must appear within that many leading
            // characters; for example, a 12-character class name reads at most 12 caption
            // characters.
            StringBuilder windowCaption = new StringBuilder(shoreTelClassName.Length + 1);

            //// We need this loop for findwindowex to keep searching untill we find based on class name
            do
            {
                // Passing the last handle as hwndChildAfter continues the search after it;
                // starting from Zero begins with the first window.
                hwnd = Win32API.FindWindowEx(IntPtr.Zero, hwnd, shoreTelClassName, null);
                Win32API.GetWindowText(hwnd, windowCaption, shoreTelClassName.Length + 1);
                if (windowCaption.Length > 0 && windowCaption.ToString().Contains(Settings.Default.ShoreTelClassNameToMatch))
                {
                    break;
                }
            }
            while (!hwnd.Equals(IntPtr.Zero));

            // Zero here means the enumeration ran out without a caption match.
            return hwnd;
        }

        #endregion

        ////////////////////////////////////////////////////////////////////////////
        #region Interface implementation

        public void Connect(IntPtr ourWindowHandle)
        {
            // Clears the found flag and starts the timer with a due time of 0, so Reconnect runs
            // at once and then every 10 seconds.
            try
            {
                this.ourWindowHandle = ourWindowHandle;
                shoreTelProcessFound = false;

                // Try to connect every CONNECT_RETRY_INTERVAL_MS milliseconds
                connectRetryTimer.Change(0, CONNECT_RETRY_INTERVAL_MS);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL connect exception " + e.Message);
            }
        }

        /// <summary>
        /// Stops and disposes the retry timer, then unsubscribes events and clears the found flag.
        /// The disposed timer cannot be started again by Connect.
        /// </summary>
        public void Disconnect()
        {                
            // Dispose timer
            connectRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            connectRetryTimer.Dispose();

            UnSubscribeShoreTelEvents();
            shoreTelProcessFound = false;
        }

        public void AcceptCall(int incomingCallId)
        {
            // These public methods only start the matching worker delegate and return. Results
            // arrive later as call-state events, or as an ended call on failure.
            acceptCallDel.BeginInvoke(Convert.ToString(incomingCallId), null, null);
        }

        public void RejectCall(int rejectCallId)
        {
            rejectCallDel.BeginInvoke(rejectCallId, null, null);
        }

        public void Dial(string number)
        {
            dialDel.BeginInvoke(number, null, null);
        }

        public void ReDial(string redialNumber)
        {
            reDialDel.BeginInvoke(redialNumber, null, null);
        }

        public void EndCall(int endCallId)
        {
            endCallDel.BeginInvoke(endCallId, null, null);
        }

        public void SetCallOnHold(int holdCallId)
        {
            setCallOnHoldDel.BeginInvoke(holdCallId, null, null);
        }

        public void ResumeHeldCall(int resumeCallId)
        {
            resumeHeldCallDel.BeginInvoke(resumeCallId, null, null);
        }

        public void SetPhoneKeyNumber(string number)
        {
            sendDigitsDel.BeginInvoke(number, null, null);
        }

        public void BringInFocus()
        {
            // Finds the ShoreTel window on first use and caches it for later calls.
            if (hWndShoreTel == IntPtr.Zero)
            {
                hWndShoreTel = GetShoreTelWindowHandle();
            }

            if (hWndShoreTel != IntPtr.Zero)
            {
                // SW_SHOW and then SW_RESTORE make the window visible and bring it back from
                // minimized or maximized size before it is made the foreground window.
                Win32API.ShowWindowAsync(hWndShoreTel, (int)Win32API.ShowWindowConstants.SW_SHOW);
                Win32API.ShowWindowAsync(hWndShoreTel, (int)Win32API.ShowWindowConstants.SW_RESTORE);
                Win32API.SetForegroundWindow(hWndShoreTel);
            }
            else
            {
                Logger.Write("SHORETEL Unable to set the focus");
            }
        }

        #endregion

        ////////////////////////////////////////////////////////////////////////////
        #region Installation detection

        private static bool DoesSubKeyExist(Microsoft.Win32.RegistryKey rootKey, string subKeyAsString)
        {
            // Opens the key read-only; any exception, such as denied access, is treated as the key
            // being absent.
            try
            {
                Logger.Write(string.Format("SHORETEL Check for registry key: {0}\\{1}",
                                             rootKey.Name, subKeyAsString));

                Microsoft.Win32.RegistryKey subKey = rootKey.OpenSubKey(subKeyAsString, false);

                if (subKey != null)
                {
                    // The key is only probed, so it is closed right away.
                    subKey.Close();
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static bool IsShoretelInstalled()
        {
            // Shoretel 10
            string[] localMachinePathsToShoretelRegistryKeys = new string[] { @"Software\Shoreline Communications\InstallState\Products\Shoreware Client",
                                                                              @"Software\Shoreline Communications\InstallState\Products\ShoreTel Connect",
                                                                              @"Software\ShoreTel\ShoreTel Connect"};

            // The local-machine paths are checked first. The current-user paths below are reached
            // only when none of these keys exists, and the first key found returns true.
            foreach (string pathToShoretelRegistryKey in localMachinePathsToShoretelRegistryKeys)
            {
                if (DoesSubKeyExist(Microsoft.Win32.Registry.LocalMachine, pathToShoretelRegistryKey))
                {
                    Logger.Write("SHORETEL is installed");
                    return true;
                }
            }

            // Shoretel 8.2
            string[] currentUserPathsToShoretelRegistryKeys = new string[] { @"Software\Shoreline Teleworks\Shoreware Client", 
                                                                             @"Software\Shoreline Teleworks\ShoreTel Client" };

            foreach (string pathToShoretelRegistryKey in currentUserPathsToShoretelRegistryKeys)
            {
                if (DoesSubKeyExist(Microsoft.Win32.Registry.CurrentUser, pathToShoretelRegistryKey))
                {
                    Logger.Write("SHORETEL is installed");
                    return true;
                }
            }

            Logger.Write("SHORETEL is not installed");
            return false;
        }

        #endregion

        ////////////////////////////////////////////////////////////////////////////
    }
    #endregion
}
