/*
 * Watches the current user's Explorer MountPoints2 registry key and re-applies the drive label
 * whenever a change is reported. Nothing is reported until StartMonitor runs.
 */
using System;
using Microsoft.Win32;

namespace ClientShell
{
    public class DriveLabelMonitor
    {
        private RegistryMonitor mMonitor = null;
        public DriveLabelMonitor()
        {
            mMonitor = new RegistryMonitor(
                 Microsoft.Win32.RegistryHive.CurrentUser,
                 "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2");
            mMonitor.RegChangeNotifyFilter = RegChangeNotifyFilter.Value;
            mMonitor.RegChanged += new System.EventHandler(this.OnRegChanged);
        }

        public void StartMonitor()
        {
            mMonitor.Start();
        }

        public void StopMonitor()
        {
            mMonitor.Stop();
        }

        /// <summary>
        /// Raised by the registry monitor on each change; the label is reset whichever value
        /// changed.
        /// </summary>
        void OnRegChanged(object sender, EventArgs e)
        {
            BrandingMgrWin.SetDriveLabel();
        }
    }
}
