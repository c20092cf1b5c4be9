/*
 * Runs one background thread that retries a cloud login with the saved session token when the
 * client starts offline. It keeps trying until a login succeeds or a stop is requested. A
 * ManualResetEvent shared by both threads carries the stop request: StopMonitor signals it and
 * then joins the worker.
 */
using System;
using System.Linq;
using System.Threading;

namespace ClientShell
{
    public class SystemStatusMonitor
    {
        private Thread mWorker = null;
        private ManualResetEvent mStopEvent = new ManualResetEvent(false);
        public SystemStatusMonitor()
        {
            
        }

        public void StartMonitor()
        {
            mWorker = new Thread(new ThreadStart(this.MonitorFunc));
            mStopEvent.Reset();
            mWorker.Start();
        }

        public void StopMonitor()
        {
            mStopEvent.Set();
            if (mWorker == null) return;
            mWorker.Join();
            mWorker = null;
        }

        public void MonitorFunc()
        {
            // If the client is not offline, the thread ends at once, and StopMonitor still joins
            // it without waiting.
            if (PelleNex.TraceCounter.WOS_IS_OFFLINE_EX) RetryTokenLogin();
        }

        private void RetryTokenLogin()
        {
            while (true)
            {
                try
                {
                    // Each attempt is preceded by an interruptible 10 s wait, so the first try
                    // comes 10 s after start. A null result just loops back to this wait.
                    if (mStopEvent.WaitOne(10000)) return;

                    user.LoginResult ret = PelleNex.NamespaceAPI.LoginToCloud(
                        PelleNex.ClientCtrl.AccessPoint,
                        PelleNex.ClientCtrl.SessionToken);
                    if (ret == null) continue;
                    if (ret.Success)
                    {
                        PelleNex.ClientCtrl.SaveLoginSession(ret);
                        return;
                    }

                    WinOSCore.SysTrayMessage("failed to login");

                    // This sleep ignores the stop event, so a stop requested during it can take up
                    // to 5 s longer.
                    Thread.Sleep(5000);
                    WinOSCore.PostClientMessage(0x0111, (IntPtr)980, IntPtr.Zero);//ID_MENU_OPTAPPS_SPECIAL_LINK=980
                }
                catch (Exception)
                {
                    // Any exception waits 50 s, and returns at once if a stop is signalled in the
                    // meantime.
                    if (mStopEvent.WaitOne(50000)) return;
                }
            }
        }

        private void PollSystemStatus()
        {
        }
    }
}
