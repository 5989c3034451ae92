using System.Collections.Generic;
using System.Linq;

namespace ShoretelIntegration_Part.Integration
{
    /// <summary>
    /// The calls that CallManager knows of. A new Call registers itself and DeleteCall removes it.
    /// The registry is shared by the threads that CallManager is called on, so every access takes
    /// the lock, and GetAllCalls returns a copy that stays valid while calls are deleted.
    /// </summary>
    class Call
    {
        private static readonly List<Call> calls = new List<Call>();
        private static readonly object callsLock = new object();

        private CallState callState;

        public string partnerDisplayName = "";
        public string calledParty = "";
        public bool onRemotehold;
        public int conferenceId;

        public Call(int callId, CallState callState, CallType callType)
        {
            CallId = callId;
            this.callState = callState;
            lock (callsLock)
            {
                calls.Add(this);
            }
        }

        public int CallId { get; private set; }

        public static Call FindCall(int callId)
        {
            lock (callsLock)
            {
                return calls.FirstOrDefault(call => call.CallId == callId);
            }
        }

        /// <summary>The first call in the given state, or null.</summary>
        public static Call FindCall(CallState callState)
        {
            lock (callsLock)
            {
                return calls.FirstOrDefault(call => call.callState == callState);
            }
        }

        public static List<Call> GetAllCalls()
        {
            lock (callsLock)
            {
                return new List<Call>(calls);
            }
        }

        public static Call GetNextOnHoldCall()
        {
            return FindCall(CallState.OnLocalHold);
        }

        public static List<Call> GetConferenceCalls(int conferenceId)
        {
            lock (callsLock)
            {
                return calls.Where(call => call.IsConferenceCall() && call.conferenceId == conferenceId).ToList();
            }
        }

        public static int NumberOfCalls()
        {
            lock (callsLock)
            {
                return calls.Count;
            }
        }

        public bool IsConferenceCall()
        {
            return conferenceId != 0;
        }

        public CallState GetCallState()
        {
            lock (callsLock)
            {
                return callState;
            }
        }

        public void SetCallState(CallState callState)
        {
            lock (callsLock)
            {
                this.callState = callState;
            }
        }

        public void DeleteCall()
        {
            lock (callsLock)
            {
                calls.Remove(this);
            }
        }
    }
}
