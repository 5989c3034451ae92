/*
 * Stand-in for the softphone-integration host's contract, which can't be had here: the part's
 * interface that the host finds through MEF, the state it reports and the handler it raises.
 */
using System;
using System.Collections.Generic;

namespace SoftphoneIntegrationPartInterface
{
    public delegate void ChangedHandler<T>(object sender, T value);

    public class IntegrationState
    {
        public IntegrationState(bool isConnected, string message)
        {
            IsConnected = isConnected;
            Message = message;
        }

        public bool IsConnected { get; private set; }

        public string Message { get; private set; }

        public override bool Equals(object obj)
        {
            IntegrationState other = obj as IntegrationState;
            return other != null && other.IsConnected == IsConnected && other.Message == Message;
        }

        public override int GetHashCode()
        {
            return IsConnected.GetHashCode() ^ (Message ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} \"{1}\"", IsConnected ? "connected" : "not connected", Message);
        }
    }

    public interface ISoftphoneIntegrationPart
    {
        Version Version { get; }
        bool IsLyncSoftphone { get; }
        bool IsSdkSoftphone { get; }
        int GnpPreferredSoftphoneId { get; }
        Guid Id { get; }
        string Name { get; }
        string SoftphoneName { get; }
        bool IsSetPresenceSupported { get; }
        bool IsStarted { get; }
        bool IsCallControlDeviceSupported { get; }
        string CallControlDevice { get; set; }
        bool IsAudioInputDeviceSupported { get; }
        string AudioInputDevice { get; set; }
        bool IsAudioOutputDeviceSupported { get; }
        string AudioOutputDevice { get; set; }
        Guid SoftphoneInFocus { get; set; }
        IntegrationState CurrentIntegrationState { get; }
        bool IsSoftphoneInstalled { get; }

        void Start();
        void Stop();
        void DeviceAdded(List<string> usbDevicePaths);
        void DeviceRemoved(List<string> usbDevicePaths);

        event ChangedHandler<Exception> ExceptionFromWorkerThread;
    }
}
