/*
 * Tests drive the part end to end against the stub softphone and the stub headset. Field
 * initializers start the softphone and then the part, and the constructor adds headset "usb-A".
 * Dispose stops the part before ending the softphone. Input comes from two places: Softphone,
 * which plays the far end and the user's login, and Headset.Press, which plays the buttons. The
 * stub control reports its events on pool threads, so every check waits through Host.Until. A wait
 * usually checks the softphone's call state first, then the part's Call registry, then the
 * headset's flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JabraTelephonyApi;
using ShoretelIntegration_Part.Integration;
using SoftphoneIntegrationPartInterface;
using STMLCONTROLLib;
using Xunit;

namespace Tests
{
    /// <summary>The part started in focus with the softphone running and one headset added.</summary>
    public class CallTests : IDisposable
    {
        /// <summary>
        /// Field initializers run in textual order before the constructor body, so the softphone is
        /// running before the part starts.
        /// </summary>
        private readonly int softphone = Host.StartSoftphone();
        private readonly ISoftphoneIntegrationPart part = Host.StartConnected();
        private readonly Headset headset;

        public CallTests()
        {
            // The headset is added only after the part has started, so DeviceAdded reaches a
            // started part.
            headset = Add("usb-A");
        }

        public void Dispose()
        {
            Host.StopConnected(part);
            Host.EndSoftphone(softphone);
        }

        private Headset Add(string path)
        {
            part.DeviceAdded(new List<string> { path });
            // The stub factory records each device it creates by path, so this returns the Headset
            // the part opened for that path, or null if it opened none.
            return TelephonyDeviceFactory.Find(path);
        }

        private static SoftphoneCall Find(int callId)
        {
            // Softphone.Calls returns fresh copies, so each call re-reads the current state;
            // Single throws if the softphone never knew the id.
            return Softphone.Calls.Single(call => call.Id == callId);
        }

        private static void UntilTracked(int callId, CallState state)
        {
            // The null check comes first because the part may not have registered the call yet
            // when the first poll runs.
            Host.Until(() => Call.FindCall(callId) != null && Call.FindCall(callId).GetCallState() == state);
        }

        private static void UntilState(int callId, TAPICallState state)
        {
            Host.Until(() => Find(callId).State == state);
        }

        private int Ringing(string callerName)
        {
            int callId = Softphone.CallIn(callerName);
            UntilTracked(callId, CallState.IncomingRing);
            return callId;
        }

        private int Answered(string callerName)
        {
            int callId = Ringing(callerName);
            AnswerOffHook(callId);
            return callId;
        }

        private void AnswerOffHook(int callId)
        {
            // Headset.Press does nothing while no handler is attached, so pressing before the part
            // subscribes would lose the press.
            Host.Until(() => headset.HasButtonHandler);
            headset.Press(ButtonId.Hook_Switch, true);
            UntilState(callId, TAPICallState.TAPICALLSTATE_CONNECTED);
            UntilTracked(callId, CallState.InProgress);
            Host.Until(() => headset.IsOffHook && !headset.IsRinging && headset.IsLocked);
        }

        /// <summary>
        /// Typed keys are sent with the value false and the hook with true, the same values the
        /// other tests use for these buttons.
        /// </summary>
        private int Dialled(params ButtonId[] keys)
        {
            Host.Until(() => headset.HasButtonHandler);
            // The count is taken before dialling because the stub appends each new call with a
            // rising id; the last entry is then the call this method made.
            int before = Softphone.Calls.Length;
            foreach (ButtonId key in keys)
                headset.Press(key, false);
            headset.Press(ButtonId.Hook_Switch, true);
            Host.Until(() => Softphone.Calls.Length > before);
            int callId = Softphone.Calls.Last().Id;
            UntilTracked(callId, CallState.OutgoingRing);
            Host.Until(() => headset.IsLocked && headset.IsOffHook);
            return callId;
        }

        private void UntilReleased()
        {
            Host.Until(() => !headset.IsLocked && !headset.IsOffHook && !headset.IsRinging && !headset.IsMicrophoneMuted);
        }

        [Fact]
        public void IncomingCallRingsWithTheCallersNameAndIsAnsweredOffHook()
        {
            int callId = Ringing("Alice");
            Assert.True(headset.IsRinging);
            Assert.Equal("Alice", headset.CallerId);

            AnswerOffHook(callId);
        }

        [Fact]
        public void IncomingCallIsRejected()
        {
            int callId = Ringing("Bob");
            Host.Until(() => headset.HasButtonHandler);

            headset.Press(ButtonId.Reject_Call, true);
            UntilState(callId, TAPICallState.TAPICALLSTATE_DISCONNECTED);
            UntilReleased();
        }

        [Fact]
        public void CallEndsOnHookOrWhenTheFarEndHangsUp()
        {
            int callId = Answered("Carol");
            headset.Press(ButtonId.Hook_Switch, false);
            UntilState(callId, TAPICallState.TAPICALLSTATE_DISCONNECTED);
            UntilReleased();

            callId = Answered("Dave");
            Softphone.HangUp(callId);
            UntilReleased();
            Assert.Null(Call.FindCall(callId));
        }

        [Fact]
        public void KeypadDialsTheTypedNumberAndTheHeadsetFollows()
        {
            // The test expects Dialpad_Clear to drop the last typed key, so keys 5, 5, 1, 2
            // followed by Clear dial "551".
            int callId = Dialled(ButtonId.Key_5, ButtonId.Key_5, ButtonId.Key_1, ButtonId.Key_2, ButtonId.Dialpad_Clear);

            Assert.Equal("551", Find(callId).Number);
            Softphone.Answer(callId);
            UntilTracked(callId, CallState.InProgress);
        }

        [Fact]
        public void KeysAfterTheFirstPlusAreNotDialled()
        {
            // The test expects typing to stop at the first plus key, so 1, 2, +, 3, 4 dial "12+".
            int callId = Dialled(ButtonId.Key_1, ButtonId.Key_2, ButtonId.Dialpad___, ButtonId.Key_3, ButtonId.Key_4);

            Assert.Equal("12+", Find(callId).Number);
        }

        [Fact]
        public void RedialCallsTheLastNumberAgain()
        {
            int first = Dialled(ButtonId.Key_4, ButtonId.Key_2);
            // The first call is hung up and the headset fully released before Redial, so Redial
            // starts a new call rather than acting on a live one.
            headset.Press(ButtonId.Hook_Switch, false);
            UntilState(first, TAPICallState.TAPICALLSTATE_DISCONNECTED);
            UntilReleased();

            headset.Press(ButtonId.Redial, true);
            Host.Until(() => Softphone.Calls.Last().Id != first);
            Assert.Equal("42", Softphone.Calls.Last().Number);
        }

        [Fact]
        public void FlashHoldsResumesAndAnswersAWaitingCall()
        {
            int first = Answered("Erin");
            // Flash is expected to toggle hold on the single call. When another call is ringing,
            // Flash is expected to hold the current call and answer the ringing one.
            headset.Press(ButtonId.Flash, true);
            UntilState(first, TAPICallState.TAPICALLSTATE_ONHOLD);
            UntilTracked(first, CallState.OnLocalHold);
            Assert.True(headset.IsOnHold);

            headset.Press(ButtonId.Flash, true);
            UntilState(first, TAPICallState.TAPICALLSTATE_CONNECTED);
            UntilTracked(first, CallState.InProgress);
            Host.Until(() => !headset.IsOnHold && headset.IsOffHook);

            int waiting = Ringing("Frank");
            headset.Press(ButtonId.Flash, true);
            UntilState(first, TAPICallState.TAPICALLSTATE_ONHOLD);
            UntilState(waiting, TAPICallState.TAPICALLSTATE_CONNECTED);
        }

        [Fact]
        public void KeysInACallAreSentAsTones()
        {
            int callId = Answered("Grace");
            headset.Press(ButtonId.Key_9, false);

            // The stub adds digits only to a connected call, so "9" shows the key went out as a
            // tone and not into a typed number.
            Host.Until(() => Find(callId).Digits == "9");
        }

        [Fact]
        public void RemovingTheCurrentHeadsetSwitchesToTheNextAndBadPathsAreLogged()
        {
            Headset second = Add("usb-B");
            part.DeviceRemoved(new List<string> { "usb-A" });
            // This check does not wait, so the test expects DeviceRemoved to move the button
            // handler to usb-B before it returns.
            Assert.True(second.HasButtonHandler);

            int callId = Softphone.CallIn("Heidi");
            Host.Until(() => second.IsRinging);
            UntilTracked(callId, CallState.IncomingRing);
            second.Press(ButtonId.Hook_Switch, true);
            UntilState(callId, TAPICallState.TAPICALLSTATE_CONNECTED);
            // The first headset is gone, so only the second headset may ring.
            Assert.False(headset.IsRinging);

            // The test expects an empty list to make DeviceAdded log an exception instead of
            // throwing it to the caller.
            part.DeviceAdded(new List<string>());
            Assert.True(Host.Log.Contains("SHORETEL DeviceAdded Exception"));
        }

        [Fact]
        public void OutOfFocusOnlyALockedHeadsetActs()
        {
            part.SoftphoneInFocus = Guid.NewGuid();
            Host.Until(() => headset.HasButtonHandler);
            // These presses happen out of focus. The "8" asserted below shows that the 7 typed
            // here was not kept.
            headset.Press(ButtonId.Key_7, false);
            headset.Press(ButtonId.Hook_Switch, true);

            part.SoftphoneInFocus = part.Id;
            int callId = Dialled(ButtonId.Key_8);
            Assert.Equal("8", Find(callId).Number);
            headset.Press(ButtonId.Hook_Switch, false);
            UntilReleased();

            part.SoftphoneInFocus = Guid.NewGuid();
            // The last step expects a ringing call to still be answerable off hook while another
            // softphone has focus.
            AnswerOffHook(Ringing("Ivan"));
        }

        [Fact]
        public void StatusFormFollowsTheMessagesAndOnlyHidesWhenTheUserClosesIt()
        {
            Form form = Host.StatusForm(part);
            // WinForms controls must be used on the thread that created them, so each read goes
            // through form.Invoke.
            Func<string, string> text = name => (string)form.Invoke((Func<string>)(() => form.Controls[name].Text));
            Assert.Equal("Connected to ShoreTel", text("textBoxSoftphoneStatus"));

            form.Invoke((Action)form.Close);
            // The form must not be disposed by Close, because it has to go on showing the status
            // messages that follow.
            Assert.False(form.IsDisposed);
            part.DeviceRemoved(new List<string> { "usb-A" });
            Assert.Equal("No headset available", text("textBoxDeviceStatus"));
            Softphone.LoggedIn = false;
            Host.Until(() => text("textBoxSoftphoneStatus") == "Make sure {0} is running and you are logged in");
        }

        [Fact]
        public void LoggingOutOrQuittingTheSoftphoneDisconnectsAndClearsTheHeadset()
        {
            Ringing("Judy");
            Softphone.LoggedIn = false;
            Host.Until(() => !part.CurrentIntegrationState.IsConnected);
            UntilReleased();
            // Logging out is expected to empty the part's Call registry, including the call that
            // was still ringing.
            Assert.Equal(0, Call.NumberOfCalls());
            Softphone.LoggedIn = true;

            // This wait uses a longer limit of 12000 because reconnecting depends on the retry
            // timer firing again.
            Host.Until(() => part.CurrentIntegrationState.IsConnected && CallManager.Instance.IsSoftphoneAvailable(), 12000);
            Ringing("Ken");
            Host.EndSoftphone(softphone);
            // Ending the softphone process is expected to disconnect the part. The message
            // asserted below names ShoreTel.
            Host.Until(() => !part.CurrentIntegrationState.IsConnected, 12000);
            UntilReleased();
            Assert.Equal("Make sure ShoreTel is running and you are logged in", part.CurrentIntegrationState.Message);
        }
    }
}
