namespace ShoretelIntegration_Part.Integration
{
    interface ISoftphone
    {
        void AcceptCall(int callId);
        void BringInFocus();
        /// <summary>
        /// Reject an incoming call. 
        /// Note: Should be used to tell the softphone that the call as rejected locally and we should not display it any longer. 
        /// Does not always end the call on the softphone. 
        /// </summary>
        void RejectCall(int callId);
        /// <summary>
        /// Force end call. 
        /// Note: Should end the call on the soft phone even if the softphone does not want it to end.
        /// </summary>
        void EndCall(int callId);
        void SetCallOnHold(int callId);
        void ResumeHeldCall(int callId);
        void Dial(string number);
        void ReDial(string redialNumber);
        void SetPhoneKeyNumber(string number);
    }
}
