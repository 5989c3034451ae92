using System;
using JabraTelephonyApi;

using System.Runtime.Remoting.Contexts;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace ShoretelIntegration_Part.Integration
{
    // This class is used for synchronizing calls to JabraTelephonyApi.
    // See answer in http://stackoverflow.com/questions/9928873/call-com-control-in-same-thread-every-time
    [Synchronization]
    class CallManager : ContextBoundObject, ICallManager
    {
        // Constants used for timing of hook switch off-delayed events
        private const Int32 ON_HOOK_DELAY_MS = 400;
        private const Int32 OFF_HOOK_EVENT_TIMEOUT_MS = 200;

        // Singleton
        static readonly CallManager instance = new CallManager();
        public static CallManager Instance { get { return instance; } }

        private ITelephonyDevice headset;
        private ISoftphone softphone;

        private Boolean redialPending;                                 // true between the time we heard us place the phone off-hook to make a redial (but before the event is signaled back) and our processing of that event  
        private Boolean offHookEventWindowOpen;                        // true between the time we heard us place the phone on-hook because the last remaining call ended (but before the event is signaled back) and our processing of that event 
        private Boolean muted;                                         // Don't trust the headset to tell us the correct values for microphone mute
        private Boolean resumeCallPending;
        private Boolean hookSwitchPendingForHold;
        private String currentPhoneKeys = "";      // current set of phone keys pressed (0-9 plus * and # are now supported as prefix, but + is not AFAICT)
        private String redialNumber;               // Per Avaya specification: The most recently called number is the number to redial, regardless of outcome ofthat call.
        private readonly System.Object deviceLock = new System.Object();

        private readonly Timer onHookTimer;             // Timer used to send on-hook headset signal after a timeout
        private readonly Timer offHookEventWindowTimer; // Timer used for a timeout window where we are able to discard the on-hook event resulting from the last call ending if the off-hook event comes in after that. 

        private CallManager()
        {
            muted = false;
            onHookTimer = new Timer(SetOnHookDelayed, null, Timeout.Infinite, Timeout.Infinite);
            offHookEventWindowTimer = new Timer(OffHookEventWindowExpired, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void SetSoftphone(ISoftphone softphone)
        {
            this.softphone = softphone;
            if (softphone == null) // clear out all calls.
            {
                foreach (Call call in Call.GetAllCalls())
                {
                    FromSoftphoneCallEnded(call.CallId);
                }
            }
        }

        public void SetHeadset(ITelephonyDevice headset)
        {
            this.headset = headset;

            redialPending = false;

            if (headset != null)
            {
                // Put headset into correct state (if there is time for this)
                Call call = Call.FindCall(CallState.OnLocalHold);
                bool anyCallsActive = AnyCallsActive();
                if (anyCallsActive || call != null)
                {
                    if (headset.Lock())
                    {
                        headset.SetHookState(true); // Change device state to In Call

                        if (headset.IsCallOnHoldSupported && call != null)
                        {
                            headset.SetCallOnHold(true);
                            if (!anyCallsActive)
                            {
                                headset.SetHookState(false);
                            }
                        }
                    }
                }
                else
                {
                    call = Call.FindCall(CallState.IncomingRing);
                    if (call != null)
                    {
                        if (headset.Lock())
                        {
                            headset.SetRinger(true);
                            if (headset.IsCallerIdSupported && call.partnerDisplayName != "")
                            {
                                headset.SetCallerId(call.partnerDisplayName);
                            }
                        }
                    }
                }
            }
            else
            {
                currentPhoneKeys = "";
            }
        }

        public Boolean IsSoftphoneAvailable()
        {
            return (softphone != null);
        }

        //////////////////// Methods called from headset provider object

        public void FromHeadsetMicrophoneMute()
        {
            if (softphone == null)
            {
                return;
            }

            if (!headset.IsLocked)
            {
                return;
            }

            muted = !muted;
        }

        public void FromHeadsetHookSwitch(Boolean offHook)
        {
            if (softphone == null)
            {
                return;
            }

            Logger.Write("SHORETEL FromHeadsetHookSwitch - offHook=" + offHook);

            onHookTimer.Change(Timeout.Infinite, Timeout.Infinite); // Disarm delayed on-hook event

            if (offHook)
            {
                offHookEventWindowOpen = false;

                Call call = Call.FindCall(CallState.IncomingRing);

                if (call != null)
                {
                    softphone.AcceptCall(call.CallId);
                    call.SetCallState(CallState.IncomingRingInProgressPending);
                    return;
                }
                else
                {
                    if(!headset.IsLocked)
                    {
                        if (!headset.Lock())
                        {
                            return; // We have no call, and we can't lock the device, so we bail out direct to avoid grabbing it incorrectly
                        }
                        else
                        {
                            headset.Unlock(); // We have no call, and we could lock the device, so we immediatley unlock it
                        }
                    }
                }

                if (currentPhoneKeys != "")
                {
                    currentPhoneKeys = SpeedDialCleanup();
                    redialNumber = currentPhoneKeys;
                    softphone.Dial(currentPhoneKeys);
                }
            }
            else
            {
                Call inProgressCall = Call.FindCall(CallState.InProgress);
                
                currentPhoneKeys = "";

                if(!resumeCallPending)
                {
                    hookSwitchPendingForHold = false;
                }

                if (resumeCallPending && hookSwitchPendingForHold)
                {
                        resumeCallPending = false;
                        hookSwitchPendingForHold = false;
                        return;
                }
                else
                {
                    foreach (Call call in Call.GetAllCalls())
                    {
                        if (call.GetCallState() != CallState.IncomingRing && call.GetCallState() != CallState.OnLocalHold)
                        {
                            softphone.EndCall(call.CallId);
                            call.SetCallState(CallState.FinishPending);
                        }
                        else
                        {
                            if(inProgressCall != null)
                            {
                                Logger.Write("SHORETEL Opening off-hook event window");
                                offHookEventWindowOpen = true;
                                offHookEventWindowTimer.Change(OFF_HOOK_EVENT_TIMEOUT_MS, Timeout.Infinite);
                            }
                        }
                    }
                }
            }
        }

        public void FromHeadsetRedial()
        {
            if (softphone == null)
            {
                return;
            }

            if (!headset.IsLocked) // We require a call to be able to redial now
            {
                if (!headset.Lock())
                {
                    return; // We have no call, and we can't lock the device, so we bail out direct to avoid grabbing it incorrectly
                }
                else
                {
                    headset.Unlock(); // We have no call, and we could lock the device, so we immediatley unlock it
                }
            }
            softphone.ReDial(redialNumber);
        }

        public void FromHeadsetRejectCall()
        {
            Call call = Call.FindCall(CallState.IncomingRing);

            if (call != null && headset.IsLocked)
            {
                softphone.RejectCall(call.CallId);
                return;
            }
            else
            {
                foreach (Call c in Call.GetAllCalls())
                {
                    if (c.GetCallState() == CallState.OnLocalHold)
                    {
                        softphone.EndCall(c.CallId);
                        c.SetCallState(CallState.FinishPending);
                    }
                }
            }
        }

        public void FromHeadsetFlash()
        {
            Call inProgressCall = Call.FindCall(CallState.InProgress);
            Call incomingCall = Call.FindCall(CallState.IncomingRing);
            Call onHoldCall = Call.GetNextOnHoldCall();  // get any calls that are on hold

            try
            {
                currentPhoneKeys = "";

                if(inProgressCall != null && !inProgressCall.onRemotehold)
                {
                    if (!inProgressCall.IsConferenceCall())
                    {
                        softphone.SetCallOnHold(inProgressCall.CallId);
                        inProgressCall.SetCallState(CallState.OnHoldPending);
                        resumeCallPending = false;
                    }
                    else
                    {
                        foreach (Call call in Call.GetConferenceCalls(inProgressCall.conferenceId))
                        {
                            softphone.SetCallOnHold(call.CallId);
                            call.SetCallState(CallState.OnHoldPending);
                            resumeCallPending = false;
                        }
                    }
                }
                
                if (incomingCall != null)
                {
                    softphone.AcceptCall(incomingCall.CallId);
                    incomingCall.SetCallState(CallState.IncomingRingInProgressPending);
                    return;
                }

                if (onHoldCall != null)
                {
                    if (!onHoldCall.IsConferenceCall())
                    {
                        softphone.ResumeHeldCall(onHoldCall.CallId);
                        onHoldCall.SetCallState(CallState.InProgressPending);
                        resumeCallPending = true;
                    }
                    else
                    {
                        foreach(Call call in Call.GetConferenceCalls(onHoldCall.conferenceId))
                        {
                            softphone.ResumeHeldCall(call.CallId);
                            call.SetCallState(CallState.InProgressPending);
                            resumeCallPending = true;
                        }
                    }
                }

            }
            catch(Exception e)
            {
                Logger.Write("SHORETEL FromHeadsetFlash exception: " + e.Message);
            }
        }

        public void FromHeadsetPhoneKeyNumber(char key, Boolean keyPressed)
        {
            if (!keyPressed)
            {
                currentPhoneKeys += key.ToString();
                if (Call.FindCall(CallState.InProgress) != null) // Phone must be off hook to dial
                {
                    softphone.SetPhoneKeyNumber(currentPhoneKeys);
                    currentPhoneKeys = "";
                }
            }
        }

        public void FromHeadsetPhoneKeyClear(Boolean keyPressed)
        {
            if (!keyPressed && currentPhoneKeys.Length > 0)
            {
                String newStr = "";
                for (Int32 i = 0; i < currentPhoneKeys.Length - 1; ++i)
                {
                    newStr += currentPhoneKeys[i];
                }
                currentPhoneKeys = newStr;
            }
        }

        //////////////////// Methods called from softphone object

        public void FromSoftphoneMicrophoneMute(Boolean mute)
        {
            muted = mute;
            if ((Call.NumberOfCalls() != 0) && (headset != null) && headset.IsLocked)
            {
                headset.SetMicrophoneMuted(mute);
            }
        }

        public void FromSoftphoneOutgoingCall(Int32 callId, String calledNumber)
        {
            try
            {
                redialNumber = calledNumber; // We recalculate this later when we actually make the call.

                if(headset == null)
                {
                    return;
                }

                if(Call.FindCall(callId) != null)
                {
                    return;
                }

                onHookTimer.Change(Timeout.Infinite, Timeout.Infinite); // Disarm delayed on-hook event

                if (!headset.Lock())
                {
                    return; // Failed locking our call will continue below without a headset connection
                }

                new Call(callId, CallState.OutgoingRing, CallType.OutgoingCall);
                headset.SetHookState(true);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL FromSoftphoneOutgoingCall exception: " + e.Message);
            }
        }

        public void FromSoftphoneIncomingCall(Int32 callId, String callerId)
        {
            try
            {
                if (headset == null)
                {
                    return; // We just don't care to hook up with the headset if we don't have a headset that can control this call
                }

                if (Call.FindCall(callId) != null)
                {
                    return;
                }

                if (!headset.Lock())
                {
                    Logger.Write("SHORETEL FromSoftphoneIncomingCall: Unable to lock headset");
                    return; // We just don't care to hook up with the headset if we're not able to lock it
                }

                if (Call.FindCall(CallState.IncomingRing) == null)
                {
                    headset.SetRinger(true);

                    if (headset.IsCallerIdSupported)
                    {
                        headset.SetCallerId(callerId);
                    }
                }

                new Call(callId, CallState.IncomingRing, CallType.IncomingCall);
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL FromSoftphoneIncomingCall exception: " + e.Message);
            }
        }

        public void FromSoftphoneCallInProgress(Int32 callId)
        {
            try
            {
                Boolean correctingDevice = false;

                Call call = Call.FindCall(callId);

                if (call == null)
                {
                    return;
                }

                if (call.onRemotehold)
                {
                    call.onRemotehold = false;
                }
                if (call.GetCallState() == CallState.OnHoldPending || call.GetCallState() == CallState.FinishPending)  // We are waiting for on-hold or finish already, so this is a bogus event
                {
                    return;
                }

                onHookTimer.Change(Timeout.Infinite, Timeout.Infinite); // Disarm delayed on-hook event

                if(call.GetCallState() == CallState.IncomingRingInProgressPending || call.GetCallState() == CallState.IncomingRing)
                {
                    correctingDevice = true;    // This is the case where we are after an SetHeadset() call
                }

                call.SetCallState(CallState.InProgress);
                if (headset != null && headset.IsLocked) // Change device state to In Call
                {
                    headset.SetHookState(true);

                    headset.SetCallOnHold(Call.FindCall(CallState.OnLocalHold) != null);

                    currentPhoneKeys = "";       // Clear keypad buffer

                    if (correctingDevice)
                    {
                        headset.SetRinger(false);
                    }

                    // Check if a new call is incoming or dialling, that should ring...
                    Call ringingCall = Call.FindCall(CallState.IncomingRing);

                    if (ringingCall != null)
                    {
                        headset.SetRinger(true);
                        if (headset.IsCallerIdSupported && !String.IsNullOrEmpty(ringingCall.calledParty))
                        {
                            headset.SetCallerId(ringingCall.calledParty);
                        }
                    }
                }
                hookSwitchPendingForHold = false;
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL FromSoftphoneCallInProgress exception: " + e.Message);
            }
        }

        public void FromSoftphoneCallEnded(Int32 callId)
        {
            lock (deviceLock)
            {
                try
                {
                    Boolean wasRingingCall = false;

                    Call call = Call.FindCall(callId);
                    if (call == null)
                    {
                        return;
                    }

                    CallState callState = call.GetCallState();
                    if (callState == CallState.IncomingRing || callState == CallState.IncomingRingInProgressPending)
                    {
                        if (headset != null && headset.IsLocked)
                        {
                            wasRingingCall = true;
                            headset.SetRinger(false); // Stop headset ringer
                        }
                    }

                    call.DeleteCall();         // kind of a failsafe to make sure we don't end up with stuck calls that inhibit the randomized listener callstate logic

                    if (headset != null && headset.IsLocked)
                    {
                        if (Call.GetNextOnHoldCall() != null)
                        {
                            headset.SetCallOnHold(true);
                            headset.SetHookState(AnyCallsActive());
                        }
                        else
                        {
                            // Check if we have other ringing calls
                            Call nextRingingCall = null;

                            if (wasRingingCall)
                            {
                                nextRingingCall = Call.FindCall(CallState.IncomingRing);
                            }

                            if (nextRingingCall != null)
                            {
                                headset.SetRinger(true);

                                if (headset.IsCallerIdSupported)
                                {
                                    headset.SetCallerId(nextRingingCall.calledParty);
                                }
                            }
                            else if (AnyCallsActive())
                            {
                                headset.SetHookState(true);
                            }
                            else if (offHookEventWindowOpen)
                            {
                                Logger.Write("SHORETEL Starting on-hook timer");
                                onHookTimer.Change(ON_HOOK_DELAY_MS, Timeout.Infinite);
                            }
                            else
                            {
                                headset.SetHookState(false);
                            }

                            headset.SetCallOnHold(false); // May not be supported, but we don't care about return value
                        }

                        if (Call.NumberOfCalls() == 0) // Our original call ended, so we release the device
                        {
                            // Unmute headset microphone
                            headset.SetMicrophoneMuted(false);

                            headset.Unlock(); // Allow other call controls to take direct control of the headset
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("SHORETEL FromSoftphoneCallEnded exception: " + e.Message);
                }
            }
        }

        public void FromSoftphoneCallOnHold(Int32 callId)
        {
            try
            {
                if (headset == null || !headset.IsCallOnHoldSupported)
                {
                    return; // We don't know the call, or are using a device that doesn't support setting call on hold
                }

                Call call = Call.FindCall(callId);
                if (call == null || call.GetCallState() == CallState.OnLocalHold)
                {
                    return; // We know nothing of this call, or the headset already knows it
                }

                Boolean wasRingingCall = (call.GetCallState() == CallState.IncomingRing);

                headset.SetCallOnHold(true);
                call.SetCallState(CallState.OnLocalHold);

                if (Call.FindCall(CallState.IncomingRing) == null)
                {
                    if(AnyCallsActive())
                    {
                        headset.SetHookState(true);
                    }
                    else
                    {
                        Logger.Write("SHORETEL Starting on-hook timer");
                        onHookTimer.Change(ON_HOOK_DELAY_MS, Timeout.Infinite);

                        hookSwitchPendingForHold = true;
                    }

                }
                if (wasRingingCall) // This is only true if we were called with the CALLTYPE_INITIATED_AND_ESTABLISHED from the outside World
                {
                   headset.SetRinger(false);
                }

                if (redialPending && Call.FindCall(CallState.OnHoldPending) == null)
                {
                    redialPending = false; // Headset is on hook
                    redialNumber = currentPhoneKeys;
                    softphone.Dial(currentPhoneKeys);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SHORETEL FromSoftphoneCallOnHold exception: " + e.Message);
            }
        }

        //// Private methods

        private String SpeedDialCleanup()
        {
            if (currentPhoneKeys.Length > 0)
            {
                String newStr = "";
                Boolean found = false;
                
                for (Int32 i = 0; i < currentPhoneKeys.Length; ++i)
                {
                    // Only copy keys up until first '+'
                    if (!found)
                    {
                        newStr += currentPhoneKeys[i];
                    }
                    found = found || (currentPhoneKeys[i] == '+');
                }

                return newStr;
            }

            return "";
        }

        private Boolean AnyCallsActive()
        {
            Boolean inProgress = (Call.FindCall(CallState.InProgress) != null);
            Boolean inProgressPending = (Call.FindCall(CallState.InProgressPending) != null) || (Call.FindCall(CallState.IncomingRingInProgressPending) != null);
            Boolean outgoingRing = (Call.FindCall(CallState.OutgoingRing) != null);
            Boolean localHold = (Call.FindCall(CallState.OnLocalHold) != null);

            if (headset != null && headset.IsCallOnHoldSupported)
            {
                if (!inProgress && !inProgressPending && !outgoingRing) // All calls are on hold at this point
                {
                    
                    return false; // If all calls are on hold, we can turn the hookswitch off and still function correctly
                }
                
                return true; // If not all calls are on hold, we can't turn off the hook switch
            }

            if (!inProgress && !inProgressPending && !outgoingRing && !localHold)
            {
                return false; // No more calls - then we could allow the headset to release
            }

            return true; // Other situations, there's no reason to free the headset
        }

        private void SetOnHookDelayed(Object state)
        {
            onHookTimer.Change(Timeout.Infinite, Timeout.Infinite); // Disable any delayed on-hook event

            if (headset != null)
            {
                if (headset.IsLocked)
                {
                    Logger.Write("SHORETEL Setting hook switch = false delayed");
                    headset.SetHookState(false);
                }
                else
                {
                    Logger.Write("SHORETEL SetOnHookDelayed : Device not locked!");
                }
            }
        }

        private void OffHookEventWindowExpired(Object state)
        {
            offHookEventWindowTimer.Change(Timeout.Infinite, Timeout.Infinite); // Disable any delayed on-hook event

            offHookEventWindowOpen = false;

            Logger.Write("SHORETEL Off-hook event window closed");
        }
    }
}
