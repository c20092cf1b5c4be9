using System;
using GladCoreLib;

namespace MelnoLin
{
    /// <summary>
    /// A password login, run on ClientCtrl's login worker; its result goes to
    /// WindowsClientControl.OnLoginDone.
    /// </summary>
    public class AsyncNativeLoginWorker : AsyncWorkItem
    {
        private readonly string mAccessPoint;
        private readonly string mUserName;
        private readonly string mPassword;

        public AsyncNativeLoginWorker(string AccessPoint, string UserName, string Password)
        {
            mAccessPoint = AccessPoint;
            mUserName = UserName;
            mPassword = Password;
        }

        public void DoWork()
        {
            GTrace.TraceI("[AsyncNativeLogin]" + mUserName + "," + mAccessPoint);
            ClientCtrl.mLoginMethod = LoginMethod.Password;
            WindowsClientControl.OnLoginDone(NamespaceAPI.LoginToCloud(mAccessPoint, mUserName, mPassword));
        }
    }

    /// <summary>
    /// A ticket login (from the web login), run on ClientCtrl's login worker.
    /// </summary>
    public class AsyncWebLoginWorker : AsyncWorkItem
    {
        private readonly string mAccessPoint;
        private readonly string mTicket;

        public AsyncWebLoginWorker(string AccessPoint, string Ticket)
        {
            mAccessPoint = AccessPoint;
            mTicket = Ticket;
        }

        public void DoWork()
        {
            ClientCtrl.TicketLogin(mAccessPoint, mTicket);
        }
    }
}
