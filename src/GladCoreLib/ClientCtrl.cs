using System;
using Newtonsoft.Json;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// Where the client's start and login stand.
    /// </summary>
    public enum ClientState
    {
        None,
        Logining,
        TokenTried,
        Local2FA,
        LoginFailed,
        LoginSucceeded,
        Logined,
        Mounted,
    }

    /// <summary>
    /// How the current login was started.
    /// </summary>
    public enum LoginMethod
    {
        Password,
        TokenLogin,
        TicketLogin,
    }

    public enum ClientCmdResult
    {
        ClientCmd_OK,
        ClientCmd_NotFound,
    }

    /// <summary>
    /// The client's control and session state (MelnoLin.WindowsClientControl builds on it).
    /// </summary>
    public class ClientCtrl
    {
        /// <summary>
        /// The WOSSettings value that keeps the last successful login (the LoginResult as JSON).
        /// </summary>
        public const string SavedSessionSetting = "LastLoginSession";

        public static string mUserName = null;

        // The signed-in session; SaveLoginSession and LoadSavedLoginSession fill them.
        public static string mCurrentAccessPoint = null;
        public static string mCurrentSessionToken = null;
        public static string mCurrentChangeId = null;
        public static string mNSEndpoint = null;
        public static string mBackupNSEndpoint = null;
        public static string mUserId = null;
        public static string mFirstName = null;
        public static string mLastName = null;
        public static LoginResult mLastLoginResult = null;

        // The login being made: how, with what, and whether the command line asked for it.
        public static LoginMethod mLoginMethod = LoginMethod.Password;
        public static bool mCmdLineLogin = false;
        public static bool mAutoLogin = false;
        public static string mPassword = null;

        /// <summary>
        /// The worker that runs the login calls, one at a time.
        /// </summary>
        public static AsynTaskPool mSTAPool = null;

        /// <summary>
        /// The access point an installer named (HandleInitialBranding).
        /// </summary>
        public static string DefaultAccessPoint { get; set; }

        /// <summary>
        /// A reason that replaces the next login failure's.
        /// </summary>
        public static string LastError { get; set; }

        /// <summary>
        /// This installation's id, kept in the settings as DropFolderLocalId.
        /// </summary>
        public static string InstanceId { get; set; }

        public static ClientState ClientShellState { get; set; } = ClientState.None;

        public static UserInfo CurrentUser { get; protected set; }

        public static string AccessPoint
        {
            get { return mCurrentAccessPoint; }
        }

        public static string SessionToken
        {
            get { return mCurrentSessionToken; }
        }

        public static string SessionUserId
        {
            get { return mUserId; }
        }

        public static string SessionUserName
        {
            get { return mUserName; }
        }

        /// <summary>
        /// Starts the parts the client needs before a login: the login worker and the local web
        /// server that takes logins and the console's calls.
        /// </summary>
        public static void InitializeClientControl()
        {
            if (mSTAPool == null)
                mSTAPool = new AsynTaskPool(1);
            WOSRESULT wr = LocalWebServer.Start();
            if (!wr.Success)
                GTrace.TraceE("[ClientCtrl][InitializeClientControl]web server:" + wr.Reason);
        }

        /// <summary>
        /// Starts what works in the signed-in user's profile.
        /// </summary>
        public static void StartClientControl()
        {
            TaskScheduler.Initialize();
            ClientBackupMgr.RunDueBackupSets();
            GTrace.TraceI("[ClientCtrl][StartClientControl]" + mUserName);
        }

        /// <summary>
        /// Ends the session; with DeleteToken the saved login is forgotten, so the next start asks
        /// for a login.
        /// </summary>
        public static void StopClientControl(bool DeleteToken)
        {
            if (DeleteToken)
                WOSSettings.Delete(SavedSessionSetting);
            ClientShellState = ClientState.None;
            GTrace.TraceI("[ClientCtrl][StopClientControl]" + DeleteToken);
        }

        public static void UninitializeControl()
        {
            LocalWebServer.Stop();
        }

        /// <summary>
        /// Logs in with the token that the last session saved.
        /// </summary>
        public static bool StartTokenLogin(SavedTokenInfo Token)
        {
            GTrace.TraceI("[ClientCtrl][StartTokenLogin]" + Token.UserName + "," + Token.AccessPoint);
            mLoginMethod = LoginMethod.TokenLogin;
            mCurrentAccessPoint = Token.AccessPoint;
            return MelnoLin.WindowsClientControl.OnLoginDone(NamespaceAPI.LoginToCloud(Token.AccessPoint, Token.Token));
        }

        /// <summary>
        /// Logs in with a one-time ticket (from the installer or the web login).
        /// </summary>
        public static bool TicketLogin(string AccessPoint, string Ticket)
        {
            GTrace.TraceI("[ClientCtrl][TicketLogin]" + AccessPoint);
            mLoginMethod = LoginMethod.TicketLogin;
            mCurrentAccessPoint = AccessPoint;
            return MelnoLin.WindowsClientControl.OnLoginDone(NamespaceAPI.TicketLogin(AccessPoint, Ticket));
        }

        /// <summary>
        /// Makes a successful login the client's session and keeps it for the next start: the user
        /// and access point in the last-session settings, the login itself in WOSSettings.
        /// </summary>
        public static void SaveLoginSession(LoginResult lr)
        {
            if (!string.IsNullOrEmpty(NamespaceAPIBase.mAccessPoint))
                mCurrentAccessPoint = NamespaceAPIBase.mAccessPoint;
            SetSession(lr);
            TraceCounter.WOS_IS_OFFLINE_EX = false;
            try
            {
                CSSettings.SetSingleSetting("CurrentUser", CSSettings.TagLastSession, mUserName);
                CSSettings.SetSingleSetting("LastAccessPoint", CSSettings.TagLastSession, mCurrentAccessPoint);
                WOSSettings.SetString(SavedSessionSetting, JsonConvert.SerializeObject(lr));
            }
            catch (Exception e)
            {
                GTrace.TraceException("[ClientCtrl][SaveLoginSession]", e);
            }
            GTrace.TraceI("[ClientCtrl][SaveLoginSession]" + mUserName + "," + mCurrentAccessPoint);
        }

        /// <summary>
        /// Takes up the session saved by the last successful login (an offline start).
        /// </summary>
        public static void LoadSavedLoginSession()
        {
            try
            {
                string json = WOSSettings.GetString(SavedSessionSetting);
                if (string.IsNullOrEmpty(json))
                {
                    GTrace.TraceI("[ClientCtrl][LoadSavedLoginSession]none");
                    return;
                }
                mCurrentAccessPoint = CSSettings.GetSingleSetting("LastAccessPoint", CSSettings.TagLastSession);
                SetSession(JsonConvert.DeserializeObject<LoginResult>(json));
            }
            catch (Exception e)
            {
                GTrace.TraceException("[ClientCtrl][LoadSavedLoginSession]", e);
            }
        }

        private static void SetSession(LoginResult lr)
        {
            mCurrentSessionToken = lr.Token;
            mCurrentChangeId = lr.CurrentChangeId.ToString();
            mNSEndpoint = lr.NSEndPoint;
            mBackupNSEndpoint = lr.BackupNSEndPoint;
            CurrentUser = lr.User;
            if (lr.User != null)
            {
                mUserId = lr.User.UserGuid.ToString();
                mUserName = lr.User.Email;
                mFirstName = lr.User.FirstName;
                mLastName = lr.User.LastName;
            }
        }
    }
}
