/*
 * Drives the registry and status monitors by writing registry values and then waiting for their
 * effects. NewClientVersionMonitor raises WinOSCore.TrayMessage when the AutoUpdate version
 * changes. DriveLabelMonitor puts the product name back into drive Q's label values. MonitorsMgr
 * starts and stops these two together. SystemStatusMonitor logs an offline client back in with its
 * saved token once the cloud answers. WaitFor polls until a condition holds, and fixed sleeps of
 * three poll intervals show that nothing more happens after a monitor stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GladCoreLib;
using Microsoft.Win32;
using user;
using Xunit;

namespace ClientShell.Tests
{
    public class MonitorTests
    {
        /// <summary>
        /// Per-user registry key of drive Q, where the label values are read and written.
        /// </summary>
        const string MountPoint = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\Q";

        [Fact]
        public void ANewClientVersionRaisesOneTrayMessage()
        {
            TestProfile.New();
            // The version is written before the monitor starts, so 1.0 is its baseline and only
            // the later 1.1 counts as a change.
            SetAutoUpdate("CurrentVersion", "1.0");
            var seen = new List<string>();
            // The event is raised from the monitor's thread, so the list is locked on every add.
            Action<string> tray = m => { lock (seen) seen.Add(m); };
            WinOSCore.TrayMessage += tray;
            var monitor = new NewClientVersionMonitor();
            try
            {
                monitor.StartMonitor();
                SetAutoUpdate("CurrentVersion", "1.1");
                Assert.True(WaitFor(() => seen.Count > 0));
                // Another value of the key changes; the version does not.
                SetAutoUpdate("LastCheck", "today");
                Thread.Sleep(3 * RegistryMonitor.PollInterval);
                Assert.Equal(new[] { "&&1.1" }, seen.ToArray());

                // After StopMonitor the change to 1.2 must not raise a message.
                monitor.StopMonitor();
                SetAutoUpdate("CurrentVersion", "1.2");
                Thread.Sleep(3 * RegistryMonitor.PollInterval);
                Assert.Single(seen);
            }
            finally
            {
                monitor.StopMonitor();
                WinOSCore.TrayMessage -= tray;
            }
        }

        [Fact]
        public void AChangedDriveLabelIsSetAgain()
        {
            TestProfile.New();
            TraceCounter.SetDriveLetter("Q");
            BrandingMgrBase.ProductName = "Harbor Drive";
            var monitor = new DriveLabelMonitor();
            monitor.StartMonitor();
            try
            {
                // Overwriting the label with another name must lead the monitor to write the
                // product name back into both label values.
                SetMountPoint("_LabelFromReg", "Local Disk");
                Assert.True(WaitFor(() => "Harbor Drive".Equals(BrandingTests.Value(MountPoint, "_LabelFromReg"))
                    && "Harbor Drive".Equals(BrandingTests.Value(MountPoint, "_LabelFromDesktopINI"))));
            }
            finally
            {
                monitor.StopMonitor();
                // Clears the drive letter so later tests do not see drive Q.
                TraceCounter.SetDriveLetter(null);
            }
        }

        [Fact]
        public void MonitorsMgrStartsAndStopsAllThree()
        {
            TestProfile.New();
            TraceCounter.SetDriveLetter("Q");
            BrandingMgrBase.ProductName = "Harbor Drive";
            var seen = new List<string>();
            Action<string> tray = m => { lock (seen) seen.Add(m); };
            WinOSCore.TrayMessage += tray;
            try
            {
                MonitorsMgr.StartMonitor();
                // A unique version string makes sure this counts as a change whatever an earlier
                // run left in the registry.
                SetAutoUpdate("CurrentVersion", "mgr-" + Guid.NewGuid().ToString("N"));
                SetMountPoint("_LabelFromReg", "Local Disk");
                Assert.True(WaitFor(() => seen.Count == 1 && "Harbor Drive".Equals(BrandingTests.Value(MountPoint, "_LabelFromReg"))));

                var clock = Stopwatch.StartNew();
                MonitorsMgr.StopMonitor();
                // Stopping every monitor must return within three seconds.
                Assert.True(clock.ElapsedMilliseconds < 3000);
                SetAutoUpdate("CurrentVersion", "mgr-stopped");
                SetMountPoint("_LabelFromReg", "Local Disk");
                Thread.Sleep(3 * RegistryMonitor.PollInterval);
                // After stopping, the version change raises no message and the overwritten label
                // stays as written.
                Assert.Single(seen);
                Assert.Equal("Local Disk", BrandingTests.Value(MountPoint, "_LabelFromReg"));
            }
            finally
            {
                WinOSCore.TrayMessage -= tray;
                TraceCounter.SetDriveLetter(null);
            }
        }

        /// <summary>
        /// A client that started offline with a saved session logs in with its token once the
        /// cloud answers; the status worker then ends, and StopMonitor ends it while it waits.
        /// </summary>
        [Fact]
        public void AnOfflineClientLogsInAgainOnceTheCloudAnswers()
        {
            TestProfile.New();
            WOSSettings.Initialize();
            CSSettings.Initialize();
            string dataDir;
            int port;
            LoginResult lr;
            using (var cloud = new Cloud())
            {
                lr = NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1");
                ClientCtrl.SaveLoginSession(lr);
                dataDir = cloud.DataDir;
                // The data folder and port are kept so the same server can be started again after
                // the cloud has gone down.
                port = cloud.Server.Port;
            }

            // The next start finds the cloud down and goes offline on the saved session.
            NamespaceAPIBase.mSessionToken = null;
            // The flag and the cleared token make the client come up offline on the saved session.
            TraceCounter.WOS_IS_OFFLINE_EX = true;
            ClientCtrl.LoadSavedLoginSession();
            var monitor = new SystemStatusMonitor();
            var clock = Stopwatch.StartNew();
            monitor.StartMonitor();
            // Starting and stopping while the cloud is down must finish within three seconds and
            // must not set a token.
            monitor.StopMonitor();
            Assert.True(clock.ElapsedMilliseconds < 3000);
            Assert.Null(NamespaceAPIBase.mSessionToken);

            monitor.StartMonitor();
            // The server comes back at the same port with the same data, so the saved token is
            // still valid there.
            var server = new CloudServer.CloudServer(dataDir);
            server.Start(port);
            try
            {
                // Up to 20 seconds are allowed for the monitor to log in and clear the offline
                // flag, which also sets the token in both places.
                Assert.True(WaitFor(() => !TraceCounter.WOS_IS_OFFLINE_EX, 20000));
                Assert.Equal(lr.Token, NamespaceAPIBase.mSessionToken);
                Assert.Equal(lr.Token, ClientCtrl.SessionToken);
                clock.Restart();
                monitor.StopMonitor();
                Assert.True(clock.ElapsedMilliseconds < 3000);
            }
            finally
            {
                monitor.StopMonitor();
                server.Stop();
            }
        }

        /// <summary>
        /// Polls done every 100 ms and returns false once more than ms milliseconds have passed;
        /// the default wait is 5000 ms.
        /// </summary>
        internal static bool WaitFor(Func<bool> done, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        static void SetAutoUpdate(string name, string value)
        {
            // The value is written in the 32-bit registry view of HKLM; CreateSubKey opens the
            // key, creating it first if it is missing.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = hklm.CreateSubKey(@"SOFTWARE\Tallanor\AutoUpdate"))
                key.SetValue(name, value);
        }

        static void SetMountPoint(string name, string value)
        {
            using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            using (var key = hkcu.CreateSubKey(MountPoint))
                key.SetValue(name, value);
        }
    }
}
