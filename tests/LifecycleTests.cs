/*
 * Drives the part's lifecycle through the Host helpers. It checks the part's identity and first
 * state after MEF composition, and whether the softphone counts as installed based on registry
 * keys. It also covers starting with and without the stub softphone running, what Stop leaves
 * behind, and how a failure on the integration thread is reported. Tests that connect finish with
 * Host.StopConnected and Host.EndSoftphone so that CallManager's singleton and the stub process
 * are left idle for the next test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using JabraTelephonyApi;
using Microsoft.Win32;
using ShoretelIntegration_Part.Integration;
using SoftphoneIntegrationPartInterface;
using Xunit;

namespace Tests
{
    public class LifecycleTests
    {
        /// <summary>
        /// Expected state both for a freshly composed part and after a failed start.
        /// </summary>
        private static readonly IntegrationState NotConnected = new IntegrationState(false, "Make sure ShoreTel is running and you are logged in");

        [Fact]
        public void HostFindsThePartWithItsIdentityAndFirstState()
        {
            ISoftphoneIntegrationPart part = Host.Compose();

            Assert.Equal("ShoreTel Integration Module", part.Name);
            Assert.Equal("ShoreTel", part.SoftphoneName);
            Assert.Equal(new Guid("76a61bfe-73df-4547-89bb-4b8cc8ad8e18"), part.Id);
            Assert.Equal(12, part.GnpPreferredSoftphoneId);
            Assert.Equal(NotConnected, part.CurrentIntegrationState);
            Assert.False(part.IsStarted);
        }

        [Fact]
        public void IsSoftphoneInstalledFollowsTheRegistryKeys()
        {
            const string machineKey = @"Software\ShoreTel\ShoreTel Connect";
            const string userKey = @"Software\Shoreline Teleworks\ShoreTel Client";
            // Both keys are cleared first so a leftover key cannot make the first check pass;
            // passing false avoids a throw when a key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(machineKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(userKey, false);
            Assert.False(Host.Compose().IsSoftphoneInstalled);

            // The machine key is deleted again before the user key is created, so each True
            // assertion rests on one key alone.
            Registry.LocalMachine.CreateSubKey(machineKey).Close();
            Assert.True(Host.Compose().IsSoftphoneInstalled);
            Registry.LocalMachine.DeleteSubKeyTree(machineKey);

            Registry.CurrentUser.CreateSubKey(userKey).Close();
            Assert.True(Host.Compose().IsSoftphoneInstalled);
            Registry.CurrentUser.DeleteSubKeyTree(userKey);
        }

        [Fact]
        public void StartConnectsOnceAndStopDropsLaterCalls()
        {
            int softphone = Host.StartSoftphone();
            ISoftphoneIntegrationPart part = Host.Compose();
            int changes = 0;
            ((INotifyPropertyChanged)part).PropertyChanged += (sender, e) => changes++;

            part.Start();
            // The second Start must not connect again; the single counted PropertyChanged shows
            // this.
            part.Start();
            Host.Until(() => part.CurrentIntegrationState.IsConnected && CallManager.Instance.IsSoftphoneAvailable());
            Assert.True(part.IsStarted);
            Assert.Equal(1, changes);
            Assert.True(Host.Log.Contains("SHORETEL Connected to ShoreTel"));
            // Taken before stopping so its disposal can be checked afterwards.
            Form form = Host.StatusForm(part);

            Host.StopConnected(part);
            Assert.False(part.IsStarted);
            Assert.True(form.IsDisposed);
            // After Stop, a device arrival and a focus change must not register a telephony
            // device.
            part.DeviceAdded(new List<string> { "usb-late" });
            part.SoftphoneInFocus = part.Id;
            Assert.Null(TelephonyDeviceFactory.Find("usb-late"));
            Host.EndSoftphone(softphone);
        }

        [Fact]
        public void StartWithoutTheSoftphoneConnectsOnceItRuns()
        {
            ISoftphoneIntegrationPart part = Host.Compose();
            part.Start();
            Assert.Equal(NotConnected, part.CurrentIntegrationState);

            int softphone = Host.StartSoftphone();
            // Allows more than the default 5000 ms for the part to notice the newly started
            // process.
            Host.Until(() => part.CurrentIntegrationState.IsConnected, 12000);
            Host.StopConnected(part);
            Host.EndSoftphone(softphone);
        }

        [Fact]
        public void FailingIntegrationThreadIsReported()
        {
            ISoftphoneIntegrationPart part = Host.Compose();
            Exception cause = null;
            part.ExceptionFromWorkerThread += (sender, exception) => cause = exception;
            // The listener throws when the part logs this line, which makes the part's own thread
            // fail.
            Host.Log.FailOn = line => line.StartsWith("SHORETEL HeadsetProvider started");
            try
            {
                part.Start();
                Host.Until(() => cause != null);
            }
            finally
            {
                // Resets the shared listener even if the wait times out, so later tests can log.
                Host.Log.FailOn = line => false;
            }

            // The reported exception comes from LogListener, whose message embeds the logged line.
            Assert.Contains("SHORETEL HeadsetProvider started", cause.Message);
            Assert.Equal(NotConnected, part.CurrentIntegrationState);
            Assert.False(part.IsStarted);
            part.Stop();
        }
    }
}
