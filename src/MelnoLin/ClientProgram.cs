using System;
using System.Threading;
using GladCoreLib;

namespace MelnoLin
{
    /// <summary>
    /// The client program: starts WindowsClientControl with itself as the client, and stands for
    /// the tray and the Explorer shell by printing what they would show.
    ///
    ///   ClientShell.exe [--ap URL (--user NAME --password PASSWORD | --ticket TICKET)] [--drive LETTER]
    ///                   [--agent server]
    ///
    /// With an access point, user and password it logs in at once and exits with 99 when that
    /// fails; with an access point and a login ticket it logs in with the ticket; otherwise it
    /// logs in with the saved token, or waits for a login on /nativelogin. "--agent server" runs it
    /// as a server agent, which only a tenant admin may sign in to.
    /// </summary>
    public class ClientProgram : IWindowsClientInterface
    {
        // Signals and sign-out ask the main thread to stop the client, so a sign-out's reply is
        // sent before the control server goes.
        private static readonly ManualResetEvent mStopRequested = new ManualResetEvent(false);
        private static bool mForgetLogin = false;
        private readonly string mAccessPoint;
        private readonly string mUserName;
        private readonly string mPassword;
        private readonly string mTicket;
        private readonly string mDriveLetter = "G";

        public ClientProgram(string[] Args)
        {
            for (int i = 0; i + 1 < Args.Length; i += 2)
            {
                switch (Args[i])
                {
                    case "--ap": mAccessPoint = Args[i + 1]; break;
                    case "--user": mUserName = Args[i + 1]; break;
                    case "--password": mPassword = Args[i + 1]; break;
                    case "--drive": mDriveLetter = Args[i + 1]; break;
                    case "--ticket": mTicket = Args[i + 1]; break;
                    case "--agent": ClientOSEnv.ClientEnvType = Args[i + 1] == "server" ? EnvOSType.ServerAgent : EnvOSType.WinClient; break;
                }
            }
        }

        public static int Main(string[] Args)
        {
            var client = new ClientProgram(Args);
            ClientShell.WinOSCore.TrayMessage += m => Print("tray: " + m);
            ClientShell.WinOSCore.ClientMessage += (m, w, l) => Print("window message 0x" + m.ToString("X4") + " (" + w + ")");
            // Ctrl-C or a termination request stops the client as a sign-out would, keeping the
            // saved login.
            new Thread(() =>
            {
                Mono.Unix.UnixSignal.WaitAny(new[] { new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT), new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM) });
                mStopRequested.Set();
            }) { IsBackground = true, Name = "Signals" }.Start();
            if (!WindowsClientControl.StartClient(client))
            {
                Print("the client could not start");
                return 1;
            }
            mStopRequested.WaitOne();
            WindowsClientControl.StopClient(mForgetLogin, false);
            return 0;
        }

        private static void Print(string Msg)
        {
            Console.WriteLine("[client] " + Msg);
        }

        public bool CanStart()
        {
            return true;
        }

        public bool InitializeNativeClient()
        {
            Print("control server on http://127.0.0.1:" + LocalWebServer.Port);
            return true;
        }

        public bool UninitializeNativeClient()
        {
            return true;
        }

        public bool HandleCommandLineLogion()
        {
            if (!string.IsNullOrEmpty(mAccessPoint) && !string.IsNullOrEmpty(mTicket))
            {
                WindowsClientControl.ExecuteClientCmd(ClientCmd.AccessPoint, mAccessPoint);
                WindowsClientControl.ExecuteClientCmd(ClientCmd.StartTicketLogin, mTicket);
                return true;
            }
            if (string.IsNullOrEmpty(mAccessPoint) || string.IsNullOrEmpty(mUserName) || mPassword == null)
                return false;
            ClientCtrl.mCmdLineLogin = true;
            WindowsClientControl.ExecuteClientCmd(ClientCmd.AccessPoint, mAccessPoint);
            WindowsClientControl.ExecuteClientCmd(ClientCmd.UserName, mUserName);
            WindowsClientControl.ExecuteClientCmd(ClientCmd.Password, mPassword);
            WindowsClientControl.ExecuteClientCmd(ClientCmd.StartCloudLogin, null);
            return true;
        }

        public bool StartCleanLogin()
        {
            ClientCtrl.mLoginMethod = LoginMethod.Password;
            Print("waiting for a login: POST access point, user and password (one per line) to http://127.0.0.1:" + LocalWebServer.Port + "/nativelogin");
            return true;
        }

        /// <summary>
        /// Mounts the client drive; the shell, on its own thread as the tray would be, counts the
        /// client as mounted once the client system is up (Logined).
        /// </summary>
        public bool StartUIShell()
        {
            if (!WindowsClientControl.MountClientDefaltDrive(mDriveLetter))
            {
                Print("signed in as " + ClientCtrl.SessionUserName + ", the drive could not be mounted");
                return false;
            }
            new Thread(() =>
            {
                for (int i = 0; i < 600 && ClientCtrl.ClientShellState != ClientState.Logined; i++)
                    Thread.Sleep(100);
                ClientCtrl.ClientShellState = ClientState.Mounted;
                Print("signed in as " + ClientCtrl.SessionUserName + " at " + ClientCtrl.AccessPoint + ", drive " + mDriveLetter + ": mounted");
            }) { IsBackground = true, Name = "UIShell" }.Start();
            return true;
        }

        public void StopUIShell(bool Restart)
        {
            WindowsClientControl.UnMountClientDrive();
            Print("stopped");
            if (Restart)
                WindowsClientControl.StartClient(this);
        }

        public bool StartSecondAuthLogin(user.LoginResult lr)
        {
            ClientCtrl.mLastLoginResult = lr;
            ClientCtrl.ClientShellState = ClientState.Local2FA;
            Print("second factor needed: POST to /email2facode for a code, then the code to /2falogin (or /cancel2fa)");
            return true;
        }

        public void OnLoginFailedWith2FAConfig(user.LoginResult lr)
        {
            Print("login needs a second factor set up first: " + lr.Reason);
        }

        public void OnLoginFailed(WOSRESULT wResult)
        {
            Print("login failed: " + wResult.Reason);
        }

        public void ShowNotificationMessage(string Msg)
        {
            Print(Msg);
        }

        public bool OnCheckAccessPoint(string AccessPoint, string DomainId, string Ticket)
        {
            Print("installed for " + AccessPoint);
            return false;
        }

        public void LogoutClient(bool DeleteToken)
        {
            mForgetLogin = DeleteToken;
            mStopRequested.Set();
        }
    }
}
