/*
 * Reports a new client version. The CurrentVersion value is read from the 32-bit view of the
 * machine AutoUpdate key at construction. On each change the registry monitor reports, the value
 * is read again and shown in a tray message only if it differs from the last one seen. The
 * remembered version is updated before the message, so repeated notifications for the same value
 * are dropped.
 */
using System;
using Microsoft.Win32;

namespace ClientShell
{
    public class NewClientVersionMonitor
    {
        private RegistryMonitor mMonitor = null;
        private String mCurrentVer = null;
        public NewClientVersionMonitor()
        {
            mCurrentVer = GetValue() as String;
            mMonitor = new RegistryMonitor(
                Microsoft.Win32.RegistryHive.LocalMachine,
                "Software\\Tallanor\\AutoUpdate");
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

        void OnRegChanged(object sender, EventArgs e)
        {
            try
            {
                String ToChkVer = GetValue() as String;
                // String.Compare treats two nulls as equal, so a value that is still missing stays
                // silent, while a value that appears or disappears counts as a change.
                if (String.Compare(ToChkVer, mCurrentVer) == 0) return;

                mCurrentVer = ToChkVer;
                WinOSCore.SysTrayMessage("&&"+mCurrentVer);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the raw value, which may be a non-string type; callers apply "as String", so
        /// such values become null, as does any registry failure.
        /// </summary>
        public static Object GetValue()
        {
            try
            {

                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (hklm != null)
                    {
                        using (RegistryKey AutoUpdateKey = hklm.OpenSubKey("Software\\Tallanor\\AutoUpdate"))
                        {
                            if (AutoUpdateKey != null)
                            {
                                return AutoUpdateKey.GetValue("CurrentVersion");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { 
            }
            return null;
        }
    }
}
