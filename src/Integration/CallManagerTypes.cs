/*
 * Declares the states a call can be in and the two call directions, and the ICallManager contract.
 * Through that contract a headset is attached with SetHeadset and softphone availability is
 * queried. Headset button events such as hook switch, mute, redial, reject, flash and keypad
 * presses are also passed in through it.
 */
using System.ComponentModel.Composition;
using JabraTelephonyApi;
using SoftphoneIntegrationPartInterface;

namespace ShoretelIntegration_Part.Integration
{
    #region Enums
    /// <summary>
    /// The call state
    /// </summary>
    enum CallState
    {
        OutgoingRing,
        IncomingRing,
        InProgress,
        OnLocalHold,
        FinishPending,
        InProgressPending,
        OnHoldPending,
        IncomingRingInProgressPending
    }

    internal enum CallType
    {
        IncomingCall,
        OutgoingCall
    }

    #endregion

    #region Interfaces

    internal interface ICallManager
    {
        void SetHeadset(ITelephonyDevice headset);
        bool IsSoftphoneAvailable();

        // Actions from headset
        void FromHeadsetHookSwitch(bool offHook);
        void FromHeadsetMicrophoneMute();
        void FromHeadsetRedial();
        void FromHeadsetRejectCall();
        void FromHeadsetFlash();
        void FromHeadsetPhoneKeyNumber(char key, bool keyPressed);
        void FromHeadsetPhoneKeyClear(bool keyPressed);
    }
    #endregion
}
