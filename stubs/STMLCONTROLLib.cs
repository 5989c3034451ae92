/*
 * Stand-in for ShoreTel's COM control STMLCONTROLLib, which can't be had here, and for the softphone
 * it talks to: one line and its calls. Each Ctl queues the events its client reads with
 * GetNextEvent and raises EventReady on a pool thread, outside the lock, when its queue turns
 * non-empty. Softphone is the other side: the user logging out, the far end calling in, answering
 * and hanging up, and a view of the calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace STMLCONTROLLib
{
    public enum ControlEvent { CONTROL_NULL, CONTROL_LINESTATE, CONTROL_CALLSTATE, CONTROL_REQUESTCOMPLETE }

    public enum ShoreTelLineState { LINE_STATE_NOT_CONNECTED, LINE_STATE_TALKING }

    public enum TAPICallState { TAPICALLSTATE_OFFERING, TAPICALLSTATE_PROCEEDING, TAPICALLSTATE_CONNECTED, TAPICALLSTATE_ONHOLD, TAPICALLSTATE_DISCONNECTED }

    public enum TAPIError { TAPIERR_NONE, TAPIERR_INVALLINEHANDLE, TAPIERR_INVALLINESTATE, TAPIERR_INVALCALLHANDLE, TAPIERR_INVALCALLSTATE }

    public delegate void EventReadyHandler();

    public class Ctl
    {
        private readonly Queue<object[]> events = new Queue<object[]>();
        private EventReadyHandler eventReady;
        private bool signalled;
        private int lastRequestId;

        internal bool IsLineOpen { get; private set; }

        /// <summary>Listening makes the control report the line's state.</summary>
        public event EventReadyHandler EventReady
        {
            add
            {
                lock (Softphone.Sync)
                {
                    eventReady += value;
                    if (!Softphone.Controls.Contains(this))
                    {
                        Softphone.Controls.Add(this);
                        ReportLineState();
                    }
                }
            }
            remove
            {
                lock (Softphone.Sync)
                {
                    eventReady -= value;
                    if (eventReady == null)
                        Softphone.Controls.Remove(this);
                }
            }
        }

        public object GetNextEvent()
        {
            lock (Softphone.Sync)
            {
                if (events.Count > 0)
                    return events.Dequeue();
                signalled = false;
                return new object[] { ControlEvent.CONTROL_NULL };
            }
        }

        public TAPIError LineOpen(int lineId)
        {
            lock (Softphone.Sync)
            {
                TAPIError error = LineError(lineId);
                IsLineOpen = error == TAPIError.TAPIERR_NONE;
                return error;
            }
        }

        public void LineClose(int lineId)
        {
            lock (Softphone.Sync)
                IsLineOpen = false;
        }

        public bool LineIsConnected(int lineId)
        {
            lock (Softphone.Sync)
                return LineError(lineId) == TAPIError.TAPIERR_NONE;
        }

        public bool LineIsInService(int lineId)
        {
            return LineIsConnected(lineId);
        }

        public int LineMakeCall(int lineId, string number, object reserved1, object reserved2, int reserved3)
        {
            lock (Softphone.Sync)
            {
                TAPIError error = IsLineOpen ? LineError(lineId) : TAPIError.TAPIERR_INVALLINESTATE;
                int newCallId = 0;
                if (error == TAPIError.TAPIERR_NONE)
                    newCallId = Softphone.AddCall(string.Empty, number, TAPICallState.TAPICALLSTATE_PROCEEDING);
                return CompleteRequest(newCallId, error);
            }
        }

        public string CallGetCallerIDName(int callId)
        {
            lock (Softphone.Sync)
                return Softphone.Find(callId).CallerName;
        }

        public string CallGetCalledID(int callId)
        {
            lock (Softphone.Sync)
                return Softphone.Find(callId).Number;
        }

        public int CallAnswer(int callId)
        {
            return Request(callId, TAPICallState.TAPICALLSTATE_CONNECTED, TAPICallState.TAPICALLSTATE_OFFERING);
        }

        public int CallHold(int callId)
        {
            return Request(callId, TAPICallState.TAPICALLSTATE_ONHOLD, TAPICallState.TAPICALLSTATE_CONNECTED);
        }

        public int CallUnhold(int callId)
        {
            return Request(callId, TAPICallState.TAPICALLSTATE_CONNECTED, TAPICallState.TAPICALLSTATE_ONHOLD);
        }

        public int CallDrop(int callId)
        {
            return Request(callId, TAPICallState.TAPICALLSTATE_DISCONNECTED, TAPICallState.TAPICALLSTATE_OFFERING,
                TAPICallState.TAPICALLSTATE_PROCEEDING, TAPICallState.TAPICALLSTATE_CONNECTED, TAPICallState.TAPICALLSTATE_ONHOLD);
        }

        public int CallGenerateDigits(int callId, string digits)
        {
            lock (Softphone.Sync)
            {
                TAPIError error = Softphone.CheckCall(callId, TAPICallState.TAPICALLSTATE_CONNECTED);
                if (error == TAPIError.TAPIERR_NONE)
                    Softphone.Find(callId).Digits += digits;
                return CompleteRequest(callId, error);
            }
        }

        private int Request(int callId, TAPICallState newState, params TAPICallState[] fromStates)
        {
            lock (Softphone.Sync)
                return CompleteRequest(callId, Softphone.ChangeCall(callId, newState, fromStates));
        }

        private int CompleteRequest(int callId, TAPIError error)
        {
            Queue(ControlEvent.CONTROL_REQUESTCOMPLETE, Softphone.LINE_ID, callId, ++lastRequestId, error);
            return lastRequestId;
        }

        private static TAPIError LineError(int lineId)
        {
            if (lineId != Softphone.LINE_ID)
                return TAPIError.TAPIERR_INVALLINEHANDLE;
            return Softphone.LoggedIn ? TAPIError.TAPIERR_NONE : TAPIError.TAPIERR_INVALLINESTATE;
        }

        internal void ReportLineState()
        {
            Queue(ControlEvent.CONTROL_LINESTATE, Softphone.LINE_ID,
                Softphone.LoggedIn ? ShoreTelLineState.LINE_STATE_TALKING : ShoreTelLineState.LINE_STATE_NOT_CONNECTED);
        }

        // Called under Softphone.Sync; the client is told once, and reads until CONTROL_NULL.
        internal void Queue(params object[] controlEvent)
        {
            events.Enqueue(controlEvent);
            if (signalled)
                return;
            signalled = true;
            ThreadPool.QueueUserWorkItem(state =>
            {
                EventReadyHandler handler;
                lock (Softphone.Sync)
                    handler = eventReady;
                if (handler != null)
                    handler();
            });
        }
    }

    public class SoftphoneCall
    {
        public int Id { get; internal set; }
        public string CallerName { get; internal set; }
        public string Number { get; internal set; }
        public string Digits { get; internal set; }
        public TAPICallState State { get; internal set; }
    }

    /// <summary>The softphone's side that the control does not drive: the user and the far end.</summary>
    public static class Softphone
    {
        public const int LINE_ID = 1;
        internal static readonly object Sync = new object();
        internal static readonly List<Ctl> Controls = new List<Ctl>();
        private static readonly List<SoftphoneCall> calls = new List<SoftphoneCall>();
        private static bool loggedIn = true;
        private static int lastCallId;

        /// <summary>Logging out is reported to every listening control.</summary>
        public static bool LoggedIn
        {
            get { lock (Sync) return loggedIn; }
            set
            {
                lock (Sync)
                {
                    loggedIn = value;
                    foreach (Ctl control in Controls)
                        control.ReportLineState();
                }
            }
        }

        public static SoftphoneCall[] Calls
        {
            get
            {
                lock (Sync)
                    return calls.Select(c => new SoftphoneCall { Id = c.Id, CallerName = c.CallerName, Number = c.Number, Digits = c.Digits, State = c.State }).ToArray();
            }
        }

        /// <summary>The far end calls in; returns the new call's id.</summary>
        public static int CallIn(string callerName)
        {
            lock (Sync)
                return AddCall(callerName, string.Empty, TAPICallState.TAPICALLSTATE_OFFERING);
        }

        /// <summary>The far end answers an outgoing call.</summary>
        public static TAPIError Answer(int callId)
        {
            lock (Sync)
                return ChangeCall(callId, TAPICallState.TAPICALLSTATE_CONNECTED, TAPICallState.TAPICALLSTATE_PROCEEDING);
        }

        public static TAPIError HangUp(int callId)
        {
            lock (Sync)
                return ChangeCall(callId, TAPICallState.TAPICALLSTATE_DISCONNECTED, TAPICallState.TAPICALLSTATE_OFFERING,
                    TAPICallState.TAPICALLSTATE_PROCEEDING, TAPICallState.TAPICALLSTATE_CONNECTED, TAPICallState.TAPICALLSTATE_ONHOLD);
        }

        internal static int AddCall(string callerName, string number, TAPICallState state)
        {
            SoftphoneCall call = new SoftphoneCall { Id = ++lastCallId, CallerName = callerName, Number = number, Digits = string.Empty };
            calls.Add(call);
            SetState(call, state);
            return call.Id;
        }

        // A dropped call stays known, so that its caller and number can still be read.
        internal static SoftphoneCall Find(int callId)
        {
            SoftphoneCall call = calls.FirstOrDefault(c => c.Id == callId);
            if (call == null)
                throw new System.ArgumentException("Unknown call " + callId);
            return call;
        }

        internal static TAPIError CheckCall(int callId, params TAPICallState[] fromStates)
        {
            SoftphoneCall call = calls.FirstOrDefault(c => c.Id == callId);
            if (call == null)
                return TAPIError.TAPIERR_INVALCALLHANDLE;
            return fromStates.Contains(call.State) ? TAPIError.TAPIERR_NONE : TAPIError.TAPIERR_INVALCALLSTATE;
        }

        internal static TAPIError ChangeCall(int callId, TAPICallState newState, params TAPICallState[] fromStates)
        {
            TAPIError error = CheckCall(callId, fromStates);
            if (error == TAPIError.TAPIERR_NONE)
                SetState(Find(callId), newState);
            return error;
        }

        private static void SetState(SoftphoneCall call, TAPICallState state)
        {
            call.State = state;
            foreach (Ctl control in Controls.Where(c => c.IsLineOpen))
                control.Queue(ControlEvent.CONTROL_CALLSTATE, LINE_ID, call.Id, state, 0);
        }
    }
}
