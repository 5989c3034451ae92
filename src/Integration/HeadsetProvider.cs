/*
 * Keeps track of attached telephony devices, picks one as the current headset and forwards its
 * button events to the CallManager singleton. DeviceAdded builds each device through the factory
 * and stores it, and the first one becomes current: it is handed to CallManager.SetHeadset and its
 * button handler is attached. DeviceRemoved disposes the detached device, and if it was current,
 * switches to the first remaining one. Button handling and device-list changes all run under one
 * lock, so a button event never interleaves with a device swap. Start clears the state; Stop
 * unhooks the current device, clears CallManager's headset and disposes every stored device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JabraTelephonyApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace ShoretelIntegration_Part.Integration
{
    class HeadsetProvider
    {
        /// <summary>
        /// Invoked with ShoreTelClient status constants so the user sees whether a headset is
        /// connected or available.
        /// </summary>
        private readonly UpdateStatusMessageDelegate statusMessageDelegate;
        /// <summary>
        /// Every device created by DeviceAdded and not yet removed; this class disposes them on
        /// removal or in Stop.
        /// </summary>
        private readonly List<ITelephonyDevice> availableDevices;
        /// <summary>
        /// Created on the first DeviceAdded and reused for all later devices.
        /// </summary>
        private TelephonyDeviceFactory telephonyDeviceFactory;
        /// <summary>
        /// Device whose buttons drive CallManager; null while no device is attached.
        /// </summary>
        private ITelephonyDevice currentDevice;

        /// <summary>
        /// When true, button events pass the filter in OnButtonInput even from an unlocked device.
        /// </summary>
        public Boolean IsInFocus { get; set; }

        /// <summary>
        /// Guards availableDevices and currentDevice, and serializes button handling against device
        /// changes.
        /// </summary>
        private readonly Object deviceLock = new Object();

        public HeadsetProvider(UpdateStatusMessageDelegate statusMessageDelegate)
        {
            this.statusMessageDelegate = statusMessageDelegate;
            availableDevices = new List<ITelephonyDevice>();
        }

        public void Start()
        {
            Logger.Write("SHORETEL HeadsetProvider started");

            // Show message so user knows what's going on
            statusMessageDelegate.Invoke(ShoreTelClient.NOTCONNECTED);

            // Only drops the references; devices are not disposed or unsubscribed here and
            // CallManager's headset is left as is.
            lock (deviceLock)
            {
                currentDevice = null;
                availableDevices.Clear();
            }
        }

        public void Stop(Boolean serverIsShuttingDown)
        {
            Logger.Write("SHORETEL HeadsetProvider stopped");

            lock (deviceLock)
            {
                if (currentDevice != null)
                {
                    // Unsubscribe before dropping the reference so the old device no longer
                    // reaches this provider; SetHeadset(null) also empties CallManager's keypad
                    // buffer.
                    currentDevice.ButtonInput -= OnButtonInput;
                    currentDevice = null;
                    CallManager.Instance.SetHeadset(null);
                }

                // Disposes every stored device, including the one that was current.
                foreach (ITelephonyDevice d in availableDevices)
                {
                    d.Dispose();
                }
                availableDevices.Clear();
            }

            statusMessageDelegate.Invoke(ShoreTelClient.NOTCONNECTED);
            Logger.Write("SHORETEL Disconnected from Jabra Device Service");
        }

        private void SetEventHandlers()
        {
            lock (deviceLock)
            {
                if (currentDevice != null)
                {
                    Logger.Write("SHORETEL Setting button event handler for " + currentDevice.Name);

                    // Removing first and then adding leaves exactly one subscription, whether or
                    // not the handler was already attached.
                    currentDevice.ButtonInput -= OnButtonInput; // never twice, whichever call comes last
                    currentDevice.ButtonInput += OnButtonInput;
                }
                else
                {
                    Logger.Write("SHORETEL SetEventHandlers(): currentDevice is null");
                }
            }
        }

        private void OnButtonInput(object sender, ButtonInputEventArgs args)
        {
            lock (deviceLock)
            {
                ITelephonyDevice dev = sender as ITelephonyDevice;
                // Events from a sender that is not a telephony device are logged and dropped.
                if (dev == null)
                {
                    Logger.Write("SHORETEL button event device is null!");
                    return;
                }
                // Events are ignored unless this application is in focus or the device is locked
                // to a call.
                if (IsInFocus || dev.IsLocked)
                {
                    // GetValueOrDefault(true) logs a missing value as true, matching how the cases
                    // below treat null.
                    Logger.Write("SHORETEL " + dev.Name + String.Format(" button event: {0} = {1} IsInFocus='{2}' IsLocked='{3}'", args.Button, args.Value.GetValueOrDefault(true), IsInFocus, dev.IsLocked));
                    try
                    {
                        switch (args.Button)
                        {
                            case ButtonId.Hook_Switch:
                            {
                                // A null value counts as off-hook, so a hook event without a value
                                // calls FromHeadsetHookSwitch(true).
                                CallManager.Instance.FromHeadsetHookSwitch(args.Value == null || (Boolean) args.Value);
                                break;
                            }
                            case ButtonId.Mute:
                            {
                                CallManager.Instance.FromHeadsetMicrophoneMute();
                                break;
                            }
                            case ButtonId.Redial:
                            {
                                CallManager.Instance.FromHeadsetRedial();
                                break;
                            }
                            case ButtonId.Reject_Call:
                            {
                                CallManager.Instance.FromHeadsetRejectCall();
                                break;
                            }
                            case ButtonId.Flash:
                            {
                                CallManager.Instance.FromHeadsetFlash();
                                break;
                            }
                                // Key 0-9 plus * and # supported as prefix, but + is not AFAICT
                            case ButtonId.Key_0:
                            {
                                // FromHeadsetPhoneKeyNumber acts only when keyPressed is false, so
                                // a digit is recorded on release, not on press.
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('0', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_1:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('1', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_2:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('2', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_3:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('3', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_4:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('4', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_5:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('5', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_6:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('6', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_7:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('7', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_8:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('8', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_9:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('9', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_Star:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('*', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            case ButtonId.Key_Pound:
                            {
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('#', (args.Value == null || (Boolean)args.Value));
                                break;
                            }
                            // Passing false makes CallManager append '+' at once; on going
                            // off-hook its SpeedDialCleanup keeps keys up to and including the
                            // first '+', e.g. "12+34" dials "12+".
                            case ButtonId.Dialpad___:
                            {
                                // The button marked '+' is only reported as held down, since it's used to put the device in speakerphone mode, which keeps the status light blinking instead of going solid
                                CallManager.Instance.FromHeadsetPhoneKeyNumber('+', false); // Always valued false, even on-push, see note above
                                break;
                            }
                            case ButtonId.Dialpad_Clear:
                            {
                                // Like the digits, clearing acts on release and removes the last
                                // buffered key.
                                CallManager.Instance.FromHeadsetPhoneKeyClear(args.Value == null || (Boolean) args.Value);
                                break;
                            }
                        }
                        return;
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged here and do not propagate back to the device's
                        // event source.
                        Logger.Write("SHORETEL OnButtonInput exception: " + e);
                    }
                }
            }
        }

        public void DeviceAdded(List<String> usbDevicePaths)
        {
            lock (deviceLock)
            {
                String path = String.Empty;
                List<String> pathlist = new List<String>();
                ITelephonyDevice dev;

                // The first non-empty path becomes the primary path and every later path goes into
                // pathlist, e.g. ["A","B","C"] gives path "A" and pathlist ["B","C"].
                foreach (String s in usbDevicePaths)
                {
                    if (String.IsNullOrEmpty(path))
                    {
                        path = s;
                    }
                    else
                    {
                        pathlist.Add(s);
                    }
                }

                if (telephonyDeviceFactory == null)
                {
                    telephonyDeviceFactory = new TelephonyDeviceFactory();
                }
                // The remaining paths are passed as extra paths of the same device.
                dev = telephonyDeviceFactory.CreateInstance(path, pathlist.ToArray(), null);

                if (dev == null)
                {
                    // Throwing leaves the lock through the lock statement, and the device is not
                    // added to the list.
                    throw new Exception("Unable to create instance");
                }

                Logger.Write("SHORETEL Device attached: " + dev.Name + ", device path: " + dev.UsbDevicePath);
                availableDevices.Add(dev);

                // Devices added while one is current are stored only as fallbacks for
                // DeviceRemoved.
                if (currentDevice == null)
                {
                    Logger.Write(String.Format("SHORETEL Using device {0}, FW ver: {1}, handle: {2}", dev.Name, dev.FirmwareVersion, dev.DeviceInstanceId));
                    currentDevice = dev;
                    // SetHeadset puts the new headset into the state of any calls that already
                    // exist, such as in-call, on hold or ringing.
                    CallManager.Instance.SetHeadset(currentDevice);
                    // Runs SetEventHandlers on a pool thread; it blocks on deviceLock until this
                    // method leaves the lock, then attaches the handler.
                    new MethodInvoker(SetEventHandlers).BeginInvoke(null, null);
                }
            }
        }

        public void DeviceRemoved(List<String> usbDevicePaths)
        {
            lock (deviceLock)
            {
                ITelephonyDevice dev = null;

                // Find device
                foreach (ITelephonyDevice d in availableDevices)
                {
                    // A device matches if its path is any of the removed paths; only the first
                    // match is handled per call.
                    if (usbDevicePaths.Contains(d.UsbDevicePath))
                    {
                        dev = d;
                        break;
                    }
                }

                if (dev != null)
                {
                    Logger.Write("SHORETEL Device detached: " + dev.Name + ", device path: " + dev.UsbDevicePath);
                    availableDevices.Remove(dev);
                    // Removing a fallback device only disposes it; the current device and
                    // CallManager stay unchanged.
                    if (currentDevice != null && currentDevice == dev)
                    {
                        Logger.Write("SHORETEL Current headset detached: " + dev.Name);
                        currentDevice = null;

                        // Change device
                        if (availableDevices.Count > 0)
                        {
                            // The oldest remaining device takes over as the current headset.
                            currentDevice = availableDevices[0];
                            Logger.Write("SHORETEL Switch over to device " + currentDevice.ProductId);
                        }
                        else
                        {
                            statusMessageDelegate.Invoke(ShoreTelClient.NO_HEADSET_AVAILABLE);
                        }
                        // Called with null when no device is left, which clears the keypad buffer;
                        // otherwise the new device is brought into the current call state.
                        CallManager.Instance.SetHeadset(currentDevice);
                        // Called directly here because the lock is reentrant for this thread, so
                        // the nested lock in SetEventHandlers succeeds.
                        SetEventHandlers();
                    }
                    // The detached device is disposed after the switch, once nothing refers to it
                    // as current.
                    dev.Dispose();
                }
            }
        }
    }
}
