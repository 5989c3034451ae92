/*
 * Stand-in for the Jabra headset SDK (JabraTelephonyApi), which can't be had here: a plain headset
 * that keeps what the code sets on it (lock, hook, ringer, caller id, hold, mute) where a run can
 * read it, and lets a run press its buttons. Devices are found by their USB path.
 */
using System;
using System.Collections.Generic;

namespace JabraTelephonyApi
{
    public enum ButtonId
    {
        Hook_Switch, Mute, Redial, Reject_Call, Flash,
        Key_0, Key_1, Key_2, Key_3, Key_4, Key_5, Key_6, Key_7, Key_8, Key_9, Key_Star, Key_Pound,
        Dialpad___, Dialpad_Clear
    }

    public class ButtonInputEventArgs : EventArgs
    {
        public ButtonInputEventArgs(ButtonId button, bool? value)
        {
            Button = button;
            Value = value;
        }

        public ButtonId Button { get; private set; }
        public bool? Value { get; private set; }
    }

    public interface ITelephonyDevice : IDisposable
    {
        string Name { get; }
        string UsbDevicePath { get; }
        string FirmwareVersion { get; }
        string DeviceInstanceId { get; }
        int ProductId { get; }
        bool IsLocked { get; }
        bool IsCallOnHoldSupported { get; }
        bool IsCallerIdSupported { get; }
        bool Lock();
        void Unlock();
        bool SetHookState(bool offHook);
        bool SetRinger(bool ringing);
        bool SetCallerId(string callerId);
        bool SetCallOnHold(bool onHold);
        bool SetMicrophoneMuted(bool muted);
        event EventHandler<ButtonInputEventArgs> ButtonInput;
    }

    public class TelephonyDeviceFactory
    {
        private static readonly Dictionary<string, Headset> devices = new Dictionary<string, Headset>();

        /// <summary>Returns null where no device can be made: an empty path.</summary>
        public ITelephonyDevice CreateInstance(string usbDevicePath, string[] otherUsbDevicePaths, object options)
        {
            if (string.IsNullOrEmpty(usbDevicePath))
                return null;
            Headset headset = new Headset(usbDevicePath);
            lock (devices)
                devices[usbDevicePath] = headset;
            return headset;
        }

        public static Headset Find(string usbDevicePath)
        {
            lock (devices)
                return devices.ContainsKey(usbDevicePath) ? devices[usbDevicePath] : null;
        }
    }

    public class Headset : ITelephonyDevice
    {
        public Headset(string usbDevicePath)
        {
            UsbDevicePath = usbDevicePath;
            CallerId = string.Empty;
        }

        public string Name { get { return "Headset " + UsbDevicePath; } }
        public string UsbDevicePath { get; private set; }
        public string FirmwareVersion { get { return "1.0"; } }
        public string DeviceInstanceId { get { return UsbDevicePath; } }
        public int ProductId { get { return 1; } }
        public bool IsCallOnHoldSupported { get { return true; } }
        public bool IsCallerIdSupported { get { return true; } }
        public bool IsLocked { get; private set; }
        public bool IsOffHook { get; private set; }
        public bool IsRinging { get; private set; }
        public string CallerId { get; private set; }
        public bool IsOnHold { get; private set; }
        public bool IsMicrophoneMuted { get; private set; }

        /// <summary>Whether a handler listens to the buttons, so that a press reaches it.</summary>
        public bool HasButtonHandler { get { return ButtonInput != null; } }

        public event EventHandler<ButtonInputEventArgs> ButtonInput;

        public bool Lock() { IsLocked = true; return true; }
        public void Unlock() { IsLocked = false; }
        public bool SetHookState(bool offHook) { IsOffHook = offHook; return true; }
        public bool SetRinger(bool ringing) { IsRinging = ringing; return true; }
        public bool SetCallerId(string callerId) { CallerId = callerId; return true; }
        public bool SetCallOnHold(bool onHold) { IsOnHold = onHold; return true; }
        public bool SetMicrophoneMuted(bool muted) { IsMicrophoneMuted = muted; return true; }
        public void Dispose() { }

        /// <summary>A press (true) or release (false) of a button, as the device reports it.</summary>
        public void Press(ButtonId button, bool? value)
        {
            EventHandler<ButtonInputEventArgs> handler = ButtonInput;
            if (handler != null)
                handler(this, new ButtonInputEventArgs(button, value));
        }
    }
}
