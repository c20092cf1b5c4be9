/*
 * Drives the Windows client's life cycle. StartClient initializes the optional native system core,
 * the settings and the local HTTP login handlers. It then signs in by command line, by the
 * installer's branding file name, by a saved token or by a clean login. Every login outcome ends
 * in OnLoginDone, which on success runs StartClientSystem; that mounts configured share drive
 * letters over folders of the home drive and may hide the home drive through the Explorer policy.
 * StopClient reverses this, unmounting recorded share drives first. WindowsClient must be set by
 * StartClient before any other method runs, because nearly all of them call through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

using GladCoreLib;
using Microsoft.Win32;
using Newtonsoft.Json;


namespace MelnoLin
{
    /// <summary>
    /// Static controller layered on ClientCtrl, whose session fields (user name, access point,
    /// login method, shell state) are read and written here directly.
    /// </summary>
    public class WindowsClientControl : ClientCtrl
    {
        /// <summary>
        /// Native system core; it stays null for a .NET-only client, so every use outside the
        /// native-only paths is guarded by a null check.
        /// </summary>
        static ClientShell.SysControlCore mSysCtrl = null;
        /// <summary>
        /// Share drive entries mounted by MountDriveLetter, kept so UnMountShareDrives can remove
        /// them and restore any letters they replaced; cleared after each unmount.
        /// </summary>
        static List<user.GladDriveLetter> mMountedShareDrive = new List<user.GladDriveLetter>();

        /// <summary>
        /// Error code that marks a login as failed for lack of connectivity; OnLoginFailed compares
        /// against it to choose offline mode for token logins.
        /// </summary>
        const uint LoginErrorOffline = 0xDEAD006F;
        /// <summary>
        /// Error code for every other login failure; it carries the server's reason text.
        /// </summary>
        const uint LoginErrorFailed = 0xDEAD0001;


        [DllImport("mpr.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WNetCancelConnection(string Name, // drive letter or UNC name
  bool Force // force for disconnection of unsaved files
  );


        /// <summary>
        /// Cancels the network connection on a letter; ResolveDriveLetterForce passes flags 0 and
        /// force true so the mapping is dropped even with open files.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Managed mirror of the Win32 USE_INFO_2 record that NetUseEnum returns at level 2; field
        /// order and the Unicode string layout must match the native struct, or PtrToStructure
        /// reads shifted fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct USE_INFO_2
        {
            internal string ui2_local;
            internal string ui2_remote;
            internal string ui2_password;
            internal uint ui2_status;
            internal uint ui2_asg_type;
            internal uint ui2_refcount;
            internal uint ui2_usecount;
            internal string ui2_username;
            internal string ui2_domainname;
        }

        /// <summary>
        /// Enumerates the current user's network connections; GetUNCPathForDrive reads local letter
        /// and remote path from the returned buffer.
        /// </summary>
        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint NetUseEnum(
            string UncServerName,
            uint Level,
            ref IntPtr Buf,
            uint PreferedMaximumSize,
            out int EntriesRead,
            out int TotalEntries,
            IntPtr resumeHandle);

        /// <summary>
        /// Releases the buffer that NetUseEnum allocates.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);



        /// <summary>
        /// The host's implementation for UI, native client and login prompts; assigned in
        /// StartClient and then used by almost every method below.
        /// </summary>
        public static IWindowsClientInterface WindowsClient
        {
            get;
            set;
        }
        public static ClientShell.SysControlCore SystemControl
        {
            get { return mSysCtrl; }
        }


        /// <summary>
        /// Startup order: initialize, then try in turn command line login, branding from the
        /// installer file name, and finally the normal cloud login; the first path that reports
        /// true ends the sequence.
        /// </summary>
        public static bool StartClient(IWindowsClientInterface wcw)
        {
            // The same interface is also published to ClientOSEnv so code outside this class can
            // reach the host.
            ClientOSEnv.GladClient = wcw;

            WindowsClient = wcw;

            if (Initialize() == false)
            {
                GTrace.TraceE("[wcctrl]init failed");
                return false;
            }

            if (WindowsClient.HandleCommandLineLogion() == true)
            {
                return true;
            }

            GTrace.TraceI("[wcctrl]init done");
            if (HandleInitialBranding() == true)
                return true;

            return LoginToCloud();
        }
        /// <summary>
        /// Tears down initialization first, then stops the running system, drives and UI;
        /// DeleteToken and Restart are passed through to the control and UI shell.
        /// </summary>
        public static bool StopClient(bool DeleteToken, bool Restart)
        {
            Uninitialize();
            StopClientSystem(DeleteToken, Restart);

            return true;
        }

        #region PasiveClientControl

        /// <summary>
        /// Builds the environment in dependency order: trace counters, the native core when
        /// allowed, settings and instance id, the control server, devices, MMC handlers, HTTP
        /// handlers and last the host's native client. Any failing step stops startup with false.
        /// </summary>
        static bool Initialize()
        {
            Trace.WriteLine("[wcctrl]Initialize");
            if (WindowsClient.CanStart() == false)
            {
                Trace.WriteLine("[wcctrl]can notstart");
                return false;
            }

            InitializeTraceCounters();

            if (ClientOSEnv.DotNetOnlyClient == false)
            {

                Trace.WriteLine("[wcctrl]initial sys control");
                // The native core also becomes the device task scheduler, so it must exist before
                // the devices manager is initialized below.
                mSysCtrl = new ClientShell.SysControlCore();
                ClientOSEnv.DeviceTaskScheduler = mSysCtrl;

                WOSRESULT wResult = mSysCtrl.InitializeNativeOnly();
                if (wResult.Success == false)
                {
                    Trace.WriteLine("[wcctrl][HybridWCInstance][InitNativeClient]failed to inistal sys control:" + wResult.Reason);
                    return false;
                }
            }
            else
            {
                Trace.WriteLine("[wcctrl]pure dot net client");
            }

            // Settings must be loaded before the control server starts, since its port comes from
            // the profile.
            if (InitializeSettings() == false)
            {
                Trace.WriteLine("[wcctrl]StartClient, failed set instance id");
                return false;
            }

            // The control server's port is a setting of the profile, known from here on.
            InitializeClientControl();

            ClientDevicesMgr.Initialize();

            ClientShell.WinMMCHandlers.Initialize();

            // The local web server gets the login endpoints here, so the HTTP login flow works
            // before any login has been attempted.
            RegsiterHttpHandlers();

            return WindowsClient.InitializeNativeClient();
        }

        /// <summary>
        /// Undoes Initialize roughly in reverse, starting with the host's native client; always
        /// reports true.
        /// </summary>
        public static bool Uninitialize()
        {
            WindowsClient.UninitializeNativeClient();

            ClientShell.WinMMCHandlers.Uninitialize();

            ClientDevicesMgr.Uninitialize();

            UninitializeControl();

            return true;
        }

        /// <summary>
        /// Brings the signed-in client to the running state. It starts the native system when
        /// present, then loads the database configuration, event source, control server, devices
        /// and UI shell, mounts share drives, applies the home drive hiding policy and finally
        /// marks the shell Logined.
        /// </summary>
        public static bool StartClientSystem()
        {
            if (ClientOSEnv.DotNetOnlyClient == false)
            {
                WOSRESULT wResult = null;
                wResult = mSysCtrl.StartSystem();
                if (wResult.Success == false)
                {
                    GTrace.TraceE("[wcctrl][StartNativeDev]failed:" + wResult.Reason);
                    return false;
                }

                GTrace.TraceE("[wcctrl][StartNativeDev]");
            }

            ClientShell.DBManager.LoadUserDBConfigure();
            ClientShell.WinLogEvent.InstallDataSourece(BrandingMgrBase.ProductName);
            StartClientControl();
            ClientDevicesMgr.Start();

            WindowsClient.StartUIShell();

            // Both switches default to off; hiding the home drive only applies when share drives
            // are mounted too.
            bool MountShareDrive = WOSSettings.GetBoolean("MountShareDrive", false);
            bool HideHomeDrive = WOSSettings.GetBoolean("HideHomeDrive", false);

            // Clears the cached letter string under this UI string id before a fresh list may fill
            // it again.
            ClientShell.BrandingMgrWin.AddGladBrandingUIString(9999, null);

            // When mounting is enabled the list is fetched again below, so the result used
            // afterwards is the later one.
            user.DriveLetterListResult GladDriveLetterList = NamespaceAPIBase.GetDriveLetterList();
            if (MountShareDrive == true)
            {
                ///Start Sharedrives
                GTrace.TraceI("[MountShareDrives]prepare list");
                GladDriveLetterList = NamespaceAPIBase.GetDriveLetterList();
                if (GladDriveLetterList == null || GladDriveLetterList.Success == false)
                {
                    GTrace.TraceI("[MountShareDrives]prepare list, failed");
                }
                else if (GladDriveLetterList.DriveLetterList == null || GladDriveLetterList.DriveLetterList.Count == 0)
                {
                    GTrace.TraceI("[MountShareDrives]prepare list, none");
                }
                else
                {
                    // Concatenates the upper-cased letters, for example entries "x" and "y" give
                    // "XY"; an entry whose letter is null is skipped by the empty catch.
                    string XLetters = "";
                    foreach (var item in GladDriveLetterList.DriveLetterList)
                    {
                        try
                        {
                            XLetters += item.DriveLetter.ToUpper();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    GTrace.TraceI("[MountShareDrives]prepare list:" + XLetters);

                    ClientShell.BrandingMgrWin.AddGladBrandingUIString(9999, XLetters);

                    // The whole successful result is cached as JSON under a second UI string id,
                    // so a later start that cannot reach the server can still mount the same
                    // drives.
                    string Json = JsonConvert.SerializeObject(GladDriveLetterList, GladDriveLetterList.GetType(), Formatting.None,
        new JsonSerializerSettings() { DefaultValueHandling = DefaultValueHandling.Include });

                    ClientShell.BrandingMgrWin.AddGladBrandingUIString(19999, Json);
                }

            }
            else
            {
                GTrace.TraceI("[MountShareDrives]not enabled");
            }

            if (MountShareDrive == true)
            {
                //try to buffer the drive letter list
                if (GladDriveLetterList == null || GladDriveLetterList.Success == false)
                {
                    string Json = ClientShell.BrandingMgrWin.GetUIString(null, 19999);
                    if (string.IsNullOrEmpty(Json) == true)
                    {
                        GTrace.TraceI("[MountShareDrives]prepare list, no cache");
                    }
                    else
                    {
                        GTrace.TraceI("[MountShareDrives]prepare list, has cache");
                        GladDriveLetterList = JsonConvert.DeserializeObject<user.DriveLetterListResult>(Json);
                    }
                }
                MountShareDrives(GladDriveLetterList);
            }

            //SetHideHomeDrive
            if ((HideHomeDrive & MountShareDrive) && GladDriveLetterList != null && GladDriveLetterList.Success == true)
            {
                string HomeDrvLetter = TraceCounter.GetDriveLetter();
                if (string.IsNullOrEmpty(HomeDrvLetter) == true)
                {
                    GTrace.TraceI("[SetHideHomeDrive]home drive not available");
                }
                else
                {
                    HomeDrvLetter = HomeDrvLetter.ToUpper();
                    char c = HomeDrvLetter[0];
                    // Explorer's NoDrives mask has bit 0 for A; a home drive "g" becomes 'G' and
                    // 'G' minus 'A' is 6, so the mask is 1 shifted left 6, which is 64.
                    int bitmask = 1 << (c - 'A');
                    GTrace.TraceI(string.Format("[SetHideHomeDrive]{0}:{1}", c, bitmask));
                    SetHideHomeDrive(bitmask);
                }
            }
            else
            {
                GTrace.TraceI("[SetHideHomeDrive]remove");
                SetHideHomeDrive(0);
            }

            // Set only after drives and policy are in place; auto-upgrade and the tray icon need
            // the native core and are skipped without it.
            ClientShellState = ClientState.Logined;

            ClientShell.MonitorsMgr.StartMonitor();

            if (mSysCtrl != null)
            {
                mSysCtrl.ConfigureAutoUpgrade(AccessPoint, SessionUserId);

                if (ClientOSEnv.ClientEnvType == EnvOSType.WinClient)
                    mSysCtrl.FixupSystrayIcon();
            }

            return true;
        }

        /// <summary>
        /// Passes the mask to the native core when one exists, then writes the NoDrives value under
        /// the current user's Explorer policies in the 32-bit registry view. A mask of 0 removes
        /// all hiding. Any exception is only traced.
        /// </summary>
        public static void SetHideHomeDrive(int bitmask)
        {
            try
            {
                if (mSysCtrl != null)
                    SystemControl.ExecuteCmd(ClientCmd.UpdateHomeDriveBitMask, bitmask.ToString());
                string regPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                {
                    if (root != null)
                    {
                        RegistryKey key = root.OpenSubKey(regPath, true);
                        // The policy key may not exist yet on a fresh profile, so it is created on
                        // demand.
                        if (key == null)
                            key = root.CreateSubKey(regPath);
                        using (key)
                        {
                            if (key != null)
                            {
                                key.SetValue("NoDrives", bitmask);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI(string.Format("[SetHideHomeDrive][ex]{0}", ex));
            }
        }

        /// <summary>
        /// Unmounts share drives before devices and the control server stop, so replaced network
        /// letters are restored while the system is still up.
        /// </summary>
        public static void StopClientSystem(bool DeleteToke, bool Restart)
        {
            UnMountShareDrives();
            ClientDevicesMgr.Stop();
            StopClientControl(DeleteToke);
            ClientShell.MonitorsMgr.StopMonitor();
            WindowsClient.StopUIShell(Restart);
           
        }

        /// <summary>
        /// Initializes the counter and scheduler state used by the native layer and resets two
        /// counters to zero before anything else runs.
        /// </summary>
        static void InitializeTraceCounters()
        {
            ClientShell.TraceCounterWin.Initialize(true);
            ClientShell.TaskScoreBoard.Initialize();
            ClientShell.RunningScheduledTask.Initialize();
            TraceCounter.SetCounter(70u, 0u);
            TraceCounter.SetCounter(71u, 0u);
        }

        /// <summary>
        /// Only a failed instance id makes this return false. Exceptions from loading settings are
        /// traced and startup continues.
        /// </summary>
        static bool InitializeSettings()
        {
            try
            {
                CSSettings.Initialize();
                WOSSettings.Initialize();

                if (SetupInstanceId() == false)
                {
                    GTrace.TraceI("StartClient, failed set instance id");
                    return false;
                }

                // Removes the same setting under three name spellings so none of them lingers.
                WOSSettings.Delete("{ConflictRes}");
                WOSSettings.Delete("ConflictRes");
                WOSSettings.Delete("[ConflictRes]");
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[InitializeSettings]", ex);
            }
            return true;
        }

        /// <summary>
        /// Reuses the persisted local id if there is one; otherwise it stores a new GUID and reads
        /// it back, returning false when the value did not persist, so the id is known to survive
        /// restarts.
        /// </summary>
        static bool SetupInstanceId()
        {
            string LocalId = WOSSettings.GetString("DropFolderLocalId");
            if (string.IsNullOrEmpty(LocalId) == false)
            {
                InstanceId = LocalId;
                return true;
            }

            LocalId = Guid.NewGuid().ToString();
            WOSSettings.SetString("DropFolderLocalId", LocalId);

            LocalId = WOSSettings.GetString("DropFolderLocalId");
            if (string.IsNullOrEmpty(LocalId) == true)
                return false;

            InstanceId = LocalId;
            return true;
        }


        /// <summary>
        /// Opens a cloud file through the shell on the mounted client drive: drive "G" and File
        /// "/docs/a.txt" give "G:\docs\a.txt". Nothing happens without a drive letter, and failures
        /// are swallowed.
        /// </summary>
        public static void OpenFile(string File)
        {
            GTrace.TraceI("[ch]Openfile:" + File);
            try
            {
                String DriveLetter = GladCoreLib.TraceCounter.GetDriveLetter();
                if (String.IsNullOrEmpty(DriveLetter) == false)
                {
                    ProcessStartInfo p = new ProcessStartInfo((DriveLetter + ":" + File).Replace("/", "\\"));
                    p.UseShellExecute = true;
                    Process.Start(p);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Opens the root of the mounted client drive in the shell, for example "G:"; it is skipped
        /// silently without a letter.
        /// </summary>
        public static void OpenClientDrive()
        {
            try
            {
                String DriveLetter = GladCoreLib.TraceCounter.GetDriveLetter();
                if (String.IsNullOrEmpty(DriveLetter) == false)
                {
                    ProcessStartInfo p = new ProcessStartInfo(DriveLetter + ":");
                    p.UseShellExecute = true;
                    Process.Start(p);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the folder that holds the given file: "G" and "/docs/a.txt" open "G:\docs". Unlike
        /// OpenFile, this has no catch, so a failing start reaches the caller.
        /// </summary>
        public static void OpenFolder(string File)
        {
            GTrace.TraceI("[ch]Openfolder:" + File);
            String DriveLetter = GladCoreLib.TraceCounter.GetDriveLetter();
            if (String.IsNullOrEmpty(DriveLetter) == false)
            {
                ProcessStartInfo p = new ProcessStartInfo(Path.GetDirectoryName((DriveLetter + ":" + File).Replace("/", "\\")));
                p.UseShellExecute = true;
                Process.Start(p);
            }
        }

        /// <summary>
        /// Credential and option commands only store values for a later login. The two start
        /// commands queue a login worker on the STA pool and return at once, so OK means queued,
        /// not signed in. Unknown commands report NotFound.
        /// </summary>
        public static ClientCmdResult ExecuteClientCmd(ClientCmd cmd, string Para)
        {
            // The password and ticket values are masked in the trace; every other parameter is
            // logged as given.
            GTrace.TraceI("[ExecuteClientCmd]" + cmd + "," + ((cmd == ClientCmd.Password || cmd == ClientCmd.StartTicketLogin) ? "***" : Para));

            if (cmd == ClientCmd.UserName)
            {
                mUserName = Para;
                return ClientCmdResult.ClientCmd_OK;
            }
            if (cmd == ClientCmd.AccessPoint)
            {
                mCurrentAccessPoint = Para;
                return ClientCmdResult.ClientCmd_OK;
            }
            if (cmd == ClientCmd.Password)
            {
                mPassword = Para;
                return ClientCmdResult.ClientCmd_OK;
            }
            if (cmd == ClientCmd.AutoLogin)
            {
                // Boolean.Parse accepts only "true" or "false" in any case and throws on any other
                // text.
                mAutoLogin = Boolean.Parse(Para);
                return ClientCmdResult.ClientCmd_OK;
            }

            if (cmd == ClientCmd.StartCloudLogin)
            {
                // Uses the user name and password stored by earlier UserName and Password
                // commands, so those must come first.
                mSTAPool.AddTaskItem(new AsyncNativeLoginWorker(AccessPoint, mUserName, mPassword));
                return ClientCmdResult.ClientCmd_OK;
            }
            if (cmd == ClientCmd.StartTicketLogin)
            {
                mSTAPool.AddTaskItem(new AsyncWebLoginWorker(AccessPoint, Para));
                return ClientCmdResult.ClientCmd_OK;
            }

            return ClientCmdResult.ClientCmd_NotFound;
        }

        /// <summary>
        /// These three pass straight through to the sync engine.
        /// </summary>
        public static bool MountClientDefaltDrive(String DriveLetter)
        {
            return SyncEngine.MountClientDefaltDrive(DriveLetter);
        }

        public static void UnMountClientDrive()
        {
            SyncEngine.UnMountClientDrive();
        }

        public static void ForceRefresh(String CloudPath)
        {
            GTrace.TraceI("[ForceRefresh]" + CloudPath);
            SyncEngine.ForceRefresh(CloudPath);
        }


        #endregion //Passive

        #region ServerFunctions


        /// <summary>
        /// Maps the four login paths on the local web server to their handlers; each handler
        /// answers the same request it reads.
        /// </summary>
        public static void RegsiterHttpHandlers()
        {
            LocalWebServer.AddRequestHandler("/nativelogin", new HttpRequestHandler(HandleNativeLogin));
            LocalWebServer.AddRequestHandler("/2falogin", new HttpRequestHandler(HandleTwofactorLogin));
            LocalWebServer.AddRequestHandler("/email2facode", new HttpRequestHandler(HandleEmailCode));
            LocalWebServer.AddRequestHandler("/cancel2fa", new HttpRequestHandler(Cancel2FALogin));
        }

        /// <summary>
        /// Expects a body of exactly three newline separated lines, access point, user and
        /// password, such as "ap\nbob\nsecret". Each part is trimmed before login, while the stored
        /// access point and user name keep the raw text.
        /// </summary>
        static void HandleNativeLogin(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);

                string User = reader.ReadToEnd();

                string[] UserItems = User.Split('\n');
                if (UserItems.Length != 3)
                {
                    GTrace.TraceE("[RecvNLogin][badpara]" + UserItems.Length);
                    LocalWebServer.SendResponse(context, WebResultCode.InternalError, "Bad parameter");
                    return;
                }
                mCurrentAccessPoint = UserItems[0];
                mUserName = UserItems[1];
                user.LoginResult lResult = NamespaceAPI.LoginToCloud(UserItems[0].Trim(), UserItems[1].Trim(), UserItems[2].Trim());
                // A null result is still passed to OnLoginDone, which treats it as offline.
                if (lResult == null)
                {
                    LocalWebServer.SendResponse(context, WebResultCode.InternalError, "failed to login");
                    OnLoginDone(lResult);
                    return;
                }

                if (lResult.Success == false)
                {
                    // OnLoginDone runs before the reply, so when it switched the shell into
                    // Local2FA the caller receives "2fa" and is expected to continue with the
                    // second step endpoints.
                    OnLoginDone(lResult);

                    if (ClientShellState == ClientState.Local2FA)
                        LocalWebServer.SendResponse(context, WebResultCode.InternalError, "2fa");
                    else
                        LocalWebServer.SendResponse(context, WebResultCode.InternalError, "failed to login:" + lResult.Reason);
                    return;
                }

                OnLoginDone(lResult);
               

                LocalWebServer.SendResponse(context, WebResultCode.Ok, "");
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecvNLogin][ex]" + ex.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.InternalError, ex.ToString());
            }
        }

        /// <summary>
        /// Abandons a pending second step: dropping the saved first result and leaving Local2FA
        /// makes later code and email requests fail their state check.
        /// </summary>
        static void Cancel2FALogin(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;


                mLastLoginResult = null;
                ClientShellState = ClientState.TokenTried;

                LocalWebServer.SendResponse(context, WebResultCode.Ok, "");
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecvNLogin][ex]" + ex.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.InternalError, ex.ToString());
            }
        }
        /// <summary>
        /// Asks the server to email a second factor code, using the token from the pending first
        /// step result. It is only allowed while the shell is in Local2FA with that result present.
        /// </summary>
        static void HandleEmailCode(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);

                string User = reader.ReadToEnd();

                if (ClientShellState != ClientState.Local2FA || mLastLoginResult == null)
                {
                    LocalWebServer.SendResponse(context, WebResultCode.InternalError, "bad state:" + ClientShellState);
                    return;
                }

                user.Result Result = NamespaceAPIBase.Send2FCodeToEmail(AccessPoint, mLastLoginResult.SecondAuthToken);
                if (Result == null)
                {
                    LocalWebServer.SendResponse(context, WebResultCode.InternalError, "failed to send");
                    return;
                }

                if (Result.Success == false)
                {
                    LocalWebServer.SendResponse(context, WebResultCode.InternalError, "failed to send:" + Result.Reason);
                    return;
                }

                LocalWebServer.SendResponse(context, WebResultCode.Ok, "");
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecvNLogin][ex]" + ex.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.InternalError, ex.ToString());
            }
        }

        /// <summary>
        /// The request body is the code itself, sent with the first step's Context1. A failed check
        /// does not call OnLoginDone and leaves the shell in Local2FA, so the user can retry with
        /// another code.
        /// </summary>
        static void HandleTwofactorLogin(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);

                string Code = reader.ReadToEnd();
                GTrace.TraceI("[RecvNLogin][Twofactor]");

                if (ClientShellState != ClientState.Local2FA || mLastLoginResult == null)
                {
                    LocalWebServer.SendResponse(context, WebResultCode.InternalError, "bad state:" + ClientShellState);
                    return;
                }
                user.LoginResult lResult = NamespaceAPI.SecondStepAuth(AccessPoint, mLastLoginResult.Context1, Code);
                if (lResult == null)
                {
                    LocalWebServer.SendResponse(context, WebResultCode.InternalError, "failed to login");
                    return;
                }

                if (lResult.Success == false)
                {
                    LocalWebServer.SendResponse(context, WebResultCode.InternalError, "failed to login:" + lResult.Reason);
                    return;
                }

                OnLoginDone(lResult);
               
                LocalWebServer.SendResponse(context, WebResultCode.Ok, "");
                
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecvNLogin][ex]" + ex.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.InternalError, ex.ToString());
            }
        }

        /// <summary>
        /// Reads the recorded installer path and parses its file name: "(" is removed, text after
        /// the first ")" is dropped and the rest is split on "_". For "abc_1_host_tkt).msi" the
        /// fields are abc, 1, host and tkt. The second field "1" selects https, any other value
        /// http. Returns true only when the host accepts the access point or the ticket login
        /// succeeds; every exception yields false, so StartClient falls back to the normal login.
        /// </summary>
        static bool HandleInitialBranding()
        {
            //{ACCEDFEE-1C74-415a-BFDC-14D529B5DC57}_1_<accesspoint>[_<tictetpath)] for branding
            try
            {
                String MsiPath = ClientShell.CommonUtils.GetGladRegValue("MsiPath") as string;

                if (String.IsNullOrEmpty(MsiPath) == true)
                {
                    GTrace.TraceI("[wcctrl][HandleInitialBranding]no msi path");
                    return false;
                }

                String FileNameOnly = Path.GetFileName(MsiPath);
                FileNameOnly = FileNameOnly.Replace("(", "");
                GTrace.TraceI("[wcctrl][HandleInitialBranding]" + FileNameOnly);

                string[] Items = FileNameOnly.Split(')');
                Items = Items[0].Split('_');
                if (Items.Length < 3)
                {
                    GTrace.TraceI("[wcctrl][HandleInitialBranding]invalid:" + FileNameOnly);
                    return false;
                }

                if (Items[1] == "1")
                    DefaultAccessPoint = "https://" + Items[2];
                else
                    DefaultAccessPoint = "http://" + Items[2];

                // A fourth field is passed to the host as the ticket; if the host handles the
                // access point itself, branding and ticket login here are skipped.
                if (WindowsClient.OnCheckAccessPoint(DefaultAccessPoint, Items[0], (Items.Length >= 4) ? Items[3].Replace(")", "") : null) ==true)
                {
                    return true;
                }

                GTrace.TraceI("[wcctrl][HandleInitialBranding]" + DefaultAccessPoint + "," + Items[0]);

                // Branding is loaded using the first field as the second argument before any
                // ticket login is tried.
                ClientShell.BrandingMgrWin.LoadBrandingSettinsFromCoud(DefaultAccessPoint, Items[0]);

                if (Items.Length >= 4)
                {                              
                    return TicketLogin(DefaultAccessPoint, Items[3].Replace(")", ""));
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }
        
       

        #endregion //ServerFunctions

        #region Login

        /// <summary>
        /// Resets the last error and pending second step, restores user and access point from the
        /// last session, and marks the shell Logining. A saved token starts a token login;
        /// otherwise the host shows a clean login.
        /// </summary>
        public static bool LoginToCloud()
        {
            GTrace.TraceI("[wcctrl][LoginToCloud]");
            LastError = null;
            mLastLoginResult = null;

            mUserName = CSSettings.GetSingleSetting("CurrentUser", CSSettings.TagLastSession);
            string LastAccessPoint = CSSettings.GetSingleSetting("LastAccessPoint", CSSettings.TagLastSession);
            // An empty last access point leaves the current one unchanged rather than clearing it.
            if (string.IsNullOrEmpty(LastAccessPoint) == false)
                mCurrentAccessPoint = LastAccessPoint;

            ClientShellState = ClientState.Logining;

            SavedTokenInfo SavedToken = WOSSecurity.GetSavedLoginToken();
            if (SavedToken != null)
                return StartTokenLogin(SavedToken);

            return WindowsClient.StartCleanLogin();
        }

        /// <summary>
        /// Single place every login attempt reports to. On success it saves the session, hands the
        /// session details to the native core, loads domain branding and starts the client system.
        /// Failures are routed to second factor, two factor setup or OnLoginFailed. Its return
        /// value is StartClientSystem's result on success and mostly true otherwise.
        /// </summary>
        public static bool OnLoginDone(user.LoginResult lr)
        {
            // A server agent accepts only tenant admins, so a successful non-admin login is turned
            // into a failure here before the checks below.
            if (ClientOSEnv.ClientEnvType == EnvOSType.ServerAgent)
            {
                if (lr != null && lr.Success == true && lr.User.IsAdmin == false)
                {
                    lr.Success = false;
                    lr.Reason = "Only tenant admin can login to server agent";
                }
            }

            WOSRESULT wResult;
            if (lr == null)
            {
                GTrace.TraceI("[OnLoginDone]null ret");
                // A command line login has no UI to fall back to, so a null or failed result ends
                // the process with exit code 99.
                if (mCmdLineLogin == true)
                {
                    GTrace.TraceI("[OnLoginDone]null ret, exit for command line login");
                    Environment.Exit(99);
                    return true;
                }

                wResult = new WOSRESULT(LoginErrorOffline);
                OnLoginFailed(wResult);
                return true;
            }

            if (lr.Success == false)
            {
                // Context carries the failure reason name; a second step requirement hands the
                // result to the host, whose return value becomes this method's result.
                if (string.IsNullOrEmpty(lr.Context) == false && lr.Context == user.FAILED_REASON.SecondAuthRequired.ToString())
                {
                    return WindowsClient.StartSecondAuthLogin(lr);
                }

                // Missing two factor setup is only routed to the host when Context1 is also
                // present; otherwise it falls through to the generic failure below.
                if (string.IsNullOrEmpty(lr.Context) == false && lr.Context == user.FAILED_REASON.TwoFactorNotConfigured.ToString()
                    && string.IsNullOrEmpty(lr.Context1) == false)
                {
                    WindowsClient.OnLoginFailedWith2FAConfig(lr);
                    return true;
                }

                GTrace.TraceI("[OnLoginDone][failed]" + lr.Reason);
                if (mCmdLineLogin == true)
                {
                    GTrace.TraceI("[OnLoginDone]null ret, exit for command line login");
                    Environment.Exit(99);
                    return true;
                }

                // An unreachable server maps to the offline code so a token login can continue
                // offline; any other reason keeps its text.
                if (lr.Reason == user.FAILED_REASON.ServerNotReachable.ToString())
                    wResult = new WOSRESULT(LoginErrorOffline);
                else
                    wResult = new WOSRESULT(LoginErrorFailed, lr.Reason);

                OnLoginFailed(wResult);
                return true;
            }

            GTrace.TraceI("[OnLoginDone][succeed]" + lr.Reason);
            // The session is saved before the native core gets it, so an offline start can later
            // reload the same values.
            SaveLoginSession(lr);

            if (mSysCtrl != null)
            {
                mSysCtrl.SetSessionInfo(AccessPoint,
                    lr.CurrentChangeId.ToString(),
                    lr.NSEndPoint,
                    lr.Cookie,
                    lr.BackupNSEndPoint,
                    lr.User.UserGuid.ToString(),
                    lr.User.Email,
                    lr.User.FirstName,
                    lr.User.LastName);
            }

            ClientShellState = ClientState.LoginSucceeded;

            ClientShell.BrandingMgrWin.LoadBrandingSettinsFromCoud(AccessPoint, lr.User.DomainId.ToString());

            return StartClientSystem();
        }

        /// <summary>
        /// Picks the fallback by how the login was attempted: a failed ticket login starts the
        /// normal login; a failed token login goes offline when the failure was connectivity, else
        /// to a clean login; any other method reports the failure to the host.
        /// </summary>
        public static void OnLoginFailed(WOSRESULT wResult)
        {
            if (mLoginMethod == LoginMethod.TicketLogin)
            {
                LoginToCloud();
            }
            else if (mLoginMethod == LoginMethod.TokenLogin)
            {
                if (wResult.mErrorCode == LoginErrorOffline)
                    StartClientInOfflineMode();
                else
                    WindowsClient.StartCleanLogin();
            }
            else
            {
                ClientShellState = ClientState.LoginFailed;
                // A pending LastError replaces the reason once and is then cleared, so it is not
                // shown again on a later failure.
                if (string.IsNullOrEmpty(LastError) == false)
                {
                    wResult.Reason = LastError;
                    LastError = null;
                }
                WindowsClient.OnLoginFailed(wResult);
            }
        }

        /// <summary>
        /// Runs the client from the saved session without contacting the server: it sets the
        /// offline flag, reloads the saved session values, hands them to the native core and starts
        /// the client system as after a login.
        /// </summary>
        public static void StartClientInOfflineMode()
        {
            TraceCounter.WOS_IS_OFFLINE_EX = true;
            LoadSavedLoginSession();

            if (mSysCtrl != null)
            {
                mSysCtrl.SetSessionInfo(AccessPoint,
                    mCurrentChangeId,
                    mNSEndpoint,
                    mCurrentSessionToken,
                    mBackupNSEndpoint,
                    mUserId,
                    mUserName,
                    mFirstName,
                    mLastName);
            }

            StartClientSystem();

            WindowsClient.ShowNotificationMessage("Started in offline mode");
        }

        /// <summary>
        /// Only has effect when a native core exists.
        /// </summary>
        public static void SetAppProxyToken()
        {
            if (mSysCtrl != null)
                mSysCtrl.SetProxyToken();
        }

        #endregion //Login

        #region ShareDrives

        /// <summary>
        /// Clears the recorded letter mappings, then mounts each listed entry in list order onto
        /// folders of the home drive. Nothing is mounted without a home drive or a successful,
        /// non-empty list.
        /// </summary>
        public static void MountShareDrives(user.DriveLetterListResult dl)
        {
            ResetGladDrvLetter();

            string HomeDrv = TraceCounter.GetDriveLetter();
            if (string.IsNullOrEmpty(HomeDrv) == true)
            {
                GTrace.TraceI("[MountShareDrives]home drive not available");
                return;
            }

            if (dl == null)
            {
                GTrace.TraceI("[MountShareDrives]failed to get drive letter list");
                return;
            }

            if (dl.Success == false)
            {
                GTrace.TraceI("[MountShareDrives]failed to get drive letter list:" + dl.Reason);
                return;
            }

            if (dl.DriveLetterList == null || dl.DriveLetterList.Count == 0)
            {
                GTrace.TraceI("[MountShareDrives]no share drive letter defined");
                return;
            }

            // Lookup of the requested letters, ignoring case; a duplicate letter throws on Add and
            // is skipped, so the first entry wins. The fallback resolver uses this map to avoid
            // letters other entries still want.
            Dictionary<string, user.GladDriveLetter> DriveLetters = new Dictionary<string, user.GladDriveLetter>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in dl.DriveLetterList)
            {
                try
                {
                    DriveLetters.Add(item.DriveLetter, item);
                }
                catch (Exception)
                {
                }
            }

            foreach (var item in dl.DriveLetterList)
            {
                MountDriveLetter(HomeDrv, item, DriveLetters);
            }
        }

        /// <summary>
        /// Frees or picks a letter, maps it to HomeDrv:\FolderName, sets its label and icon and
        /// records it. For home "G", folder "Shared" and letter "X", "X:" is mapped to "G:\Shared".
        /// A resolve failure also shows a tray message; a failed mapping is only traced.
        /// </summary>
        public static void MountDriveLetter(string HomeDrv, user.GladDriveLetter gdl, Dictionary<string, user.GladDriveLetter> gdls)
        {
            string Info = gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + "," + HomeDrv;

            // ResolveDriveLetter may change gdl.DriveLetter, so the letter is read only after this
            // call.
            if (ResolveDriveLetter(gdl, gdls) == false)
            {
                GTrace.TraceE("[MountShareDrives][DriveLtter]" + Info + ", not available");
                ClientShell.WinOSCore.SysTrayMessage("failed to mount drive letter:" + gdl.DriveLetter + "," + gdl.FolderName);
                return;
            }

            string MountPath = HomeDrv + ":\\" + gdl.FolderName;
            if (ClientShell.VirtualDisk.DefineDosDevice(0, gdl.DriveLetter + ":", MountPath) == false)
            {
                GTrace.TraceE("[MountShareDrives][DriveLtter]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + "," + HomeDrv + ", failed");
                return;
            }

            // The UNC path is used as the label when the UNCDriveLabel setting allows it (default
            // on) and the entry has one; otherwise the folder name is used.
            if (WOSSettings.GetBoolean("UNCDriveLabel", true) == true && string.IsNullOrEmpty(gdl.UNC) == false)
                ClientShell.BrandingMgrWin.SetDriveLabel(gdl.DriveLetter, gdl.UNC);
            else
                ClientShell.BrandingMgrWin.SetDriveLabel(gdl.DriveLetter, gdl.FolderName);

            ClientShell.BrandingMgrWin.SetDriveIcon(gdl.DriveLetter);

            AddGladDrvLetter(gdl.DriveLetter, MountPath);

            // Only successfully mapped entries are recorded, so unmount touches no letter that
            // this code did not map.
            mMountedShareDrive.Add(gdl);

            GTrace.TraceI("[MountShareDrives][DriveLtter]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + "," + HomeDrv + ", done");
        }

        /// <summary>
        /// Records or removes a letter's mount path under the current user's ShareDrive key in both
        /// the 64-bit and the 32-bit registry views. A null MountPath deletes the value. Failures
        /// in either view are ignored so the other view is still written.
        /// </summary>
        public static void AddGladDrvLetter(string DrvLetter, string MountPath)
        {
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    {
                        if (root != null)
                        {
                            RegistryKey key = root.OpenSubKey("Tallanor\\ShareDrive", true);
                            if (key == null)
                                key = root.CreateSubKey("Tallanor\\ShareDrive");
                            using (key)
                            {
                                if (MountPath == null)
                                    key.DeleteValue(DrvLetter);
                                else
                                    key.SetValue(DrvLetter, MountPath);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Deletes the whole ShareDrive key in both registry views; a missing key throws and is
        /// ignored, so calling this when nothing was recorded is harmless.
        /// </summary>
        public static void ResetGladDrvLetter()
        {
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    {
                        if (root != null)
                        {
                            root.DeleteSubKeyTree("Tallanor\\ShareDrive");
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Removes every recorded mapping; entries marked Replaced get their letter mapped back to
        /// the entry's UNC path. The list and the registry record are then cleared.
        /// </summary>
        public static void UnMountShareDrives()
        {
            GTrace.TraceI("[MountShareDrives][UnMountShareDrives]");

            GetDriveLetters();

            foreach (var item in mMountedShareDrive)
            {
                GTrace.TraceI("[MountShareDrives][UnMountShareDrives]" + item.DriveLetter + "," + item.FolderName + "," + item.UNC);
                ClientShell.VirtualDisk.DefineDosDevice(2, item.DriveLetter + ":", null);
                if (item.Replaced == true)
                {
                    ClientShell.VirtualDisk.DefineDosDevice(0, item.DriveLetter + ":", item.UNC);
                }
            }
            mMountedShareDrive.Clear();

            ResetGladDrvLetter();
        }

        /// <summary>
        /// A letter that is not in use is accepted as is. A taken letter is resolved by the
        /// DriveLetterConflict setting: 0 (default) moves to a free letter, 2 forcibly takes over a
        /// network drive, 3 takes over only a dead network drive on the same share. Any other value
        /// refuses the letter.
        /// </summary>
        public static bool ResolveDriveLetter(user.GladDriveLetter gdl, Dictionary<string, user.GladDriveLetter> gdls)
        {
            Dictionary<string, DriveInfo> exists = GetDriveLetters();
            // DriveInfo names have the form "X:\", so the requested letter is extended the same
            // way before the lookup.
            if (exists.ContainsKey(gdl.DriveLetter + ":\\") == false)
            {
                GTrace.TraceE("[MountShareDrives][ResolveDriveLetter]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ", available");
                return true;
            }

            Dictionary<string, string> NetPaths = GetUNCPathForDrive();

            switch (WOSSettings.GetDWORD("DriveLetterConflict", 0u))
            {
                case 0:
                    return ResolveDriveLetterAnyOneAvailable(gdl, gdls, exists);
                case 2:
                    return ResolveDriveLetterForce(gdl, gdls, exists, NetPaths);
                case 3:
                    return ResolveDriveLetterSmart(gdl, gdls, exists, NetPaths);
            }

            return false;
        }

        /// <summary>
        /// Takes over the letter only if it holds a network drive. It cancels that connection
        /// forcibly, removes any remaining definition and marks the entry Replaced so unmount maps
        /// the letter back. Local drives are never taken.
        /// </summary>
        public static bool ResolveDriveLetterForce(user.GladDriveLetter gdl, Dictionary<string, user.GladDriveLetter> gdls, Dictionary<string, DriveInfo> exists, Dictionary<string, string> NetPaths)
        {
            try
            {
                DriveInfo Drive = exists[gdl.DriveLetter + ":\\"];
                if (Drive.DriveType != DriveType.Network)
                {
                    GTrace.TraceE("[MountShareDrives][ResolveDriveLetterForce]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ", not available: not network drive");
                    return false;
                }

                int ret = WNetCancelConnection2(gdl.DriveLetter + ":", 0, true);
                GTrace.TraceE("[MountShareDrives][ResolveDriveLetterForce]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ", net use delete:" + ret);

                ClientShell.VirtualDisk.DefineDosDevice(2, gdl.DriveLetter + ":", null);
                gdl.Replaced = true;

                GTrace.TraceE("[MountShareDrives][ResolveDriveLetterForce]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ", removed");
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[MountShareDrives][ResolveDriveLetterForce]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ex);
                return false;
            }
        }

        /// <summary>
        /// Takes over a network letter only when it is not ready, its remote path is known and
        /// IsSameShare matches it to the entry's UNC path. A live or different share keeps its
        /// letter. Any exception counts as not available.
        /// </summary>
        public static bool ResolveDriveLetterSmart(user.GladDriveLetter gdl, Dictionary<string, user.GladDriveLetter> gdls, Dictionary<string, DriveInfo> exists, Dictionary<string, string> NetPaths)
        {
            try
            {
                DriveInfo Drive = exists[gdl.DriveLetter + ":\\"];
                if (Drive.DriveType != DriveType.Network)
                {
                    GTrace.TraceE("[MountShareDrives][ResolveDriveLetterSmart]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ", not available: not network drive");
                    return false;
                }

                if (Drive.IsReady == true)
                {
                    GTrace.TraceE("[MountShareDrives][ResolveDriveLetterSmart]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ", not available: stil alive");
                    return false;
                }

                if (NetPaths.ContainsKey(gdl.DriveLetter + ":\\") == false)
                {
                    GTrace.TraceE("[MountShareDrives][ResolveDriveLetterSmart]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ", not available: can not find net path");
                    return false;
                }

                string NetPath = NetPaths[gdl.DriveLetter + ":\\"];
                GTrace.TraceE("[MountShareDrives][ResolveDriveLetterSmart]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + "," + NetPath);

                if (IsSameShare(gdl.UNC, NetPath) == false)
                {
                    GTrace.TraceE("[MountShareDrives][ResolveDriveLetterSmart]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + "," + NetPath + ", not same share");
                    return false;
                }

                // Only the letter's definition is removed here, with no net use cancel as in the
                // forced path; Replaced makes unmount restore the mapping.
                ClientShell.VirtualDisk.DefineDosDevice(2, gdl.DriveLetter + ":", null);
                gdl.Replaced = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Scans D to Z for the first letter that is neither in use nor requested by any list entry
        /// and rewrites the entry's letter to it. For example, with D in use and E requested by
        /// another entry, F is chosen. Returns false when no letter is left.
        /// </summary>
        public static bool ResolveDriveLetterAnyOneAvailable(user.GladDriveLetter gdl, Dictionary<string, user.GladDriveLetter> gdls, Dictionary<string, DriveInfo> exists)
        {
            for (char c = 'D'; c <= 'Z'; c++)
            {
                string Letter = c.ToString();
                if (exists.ContainsKey(Letter + ":\\") == true)
                    continue;

                if (gdls.ContainsKey(Letter) == true)
                    continue;

                GTrace.TraceE("[MountShareDrives][ResolveDriveLetter]" + gdl.DriveLetter + "," + gdl.FolderName + "," + gdl.UNC + ", swicth to:" + Letter);
                gdl.DriveLetter = Letter;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Two UNC paths match when they are equal ignoring case, or when their share paths are
        /// equal and their hosts resolve to at least one common IP address. For "\\srv\data" the
        /// leading two characters are dropped, then the text splits at the first backslash into
        /// host "srv" and path "\data". A path without a backslash after the host, or a failed DNS
        /// lookup, throws and yields false.
        /// </summary>
        static bool IsSameShare(string Unc1, string Unc2)
        {
            if (string.Compare(Unc1, Unc2, true) == 0)
            {
                GTrace.TraceI("[MountShareDrives][IsSameShare]" + Unc1 + "," + Unc2 + ", exact");
                return true;
            }

            try
            {
                Unc1 = Unc1.Substring(2);
                Unc2 = Unc2.Substring(2);

                int Pos = Unc1.IndexOf("\\");
                string Host1 = Unc1.Substring(0, Pos);
                string Path1 = Unc1.Substring(Pos);

                Pos = Unc2.IndexOf("\\");
                string Host2 = Unc2.Substring(0, Pos);
                string Path2 = Unc2.Substring(Pos);

                GTrace.TraceI("[MountShareDrives][IsSameShare]" + Host1 + "," + Path1 + "<==>" + Host2 + "," + Path2);

                if (string.Compare(Path1, Path2, true) != 0)
                {
                    GTrace.TraceI("[MountShareDrives][IsSameShare]" + Unc1 + "," + Unc2 + ", path not match");
                    return false;
                }

                IPAddress[] Addresses1 = Dns.GetHostAddresses(Host1);
                IPAddress[] Addresses2 = Dns.GetHostAddresses(Host2);
                if (Addresses1 == null)
                {
                    GTrace.TraceI("[MountShareDrives][IsSameShare]" + Unc1 + "," + Unc2 + ", nost host1 ip:" + Host1);
                    return false;
                }
                if (Addresses2 == null)
                {
                    GTrace.TraceI("[MountShareDrives][IsSameShare]" + Unc1 + "," + Unc2 + ", nost host2 ip:" + Host2);
                    return false;
                }

                foreach (IPAddress Ip1 in Addresses1)
                {
                    GTrace.TraceI("[MountShareDrives][IsSameShare]" + Unc1 + "," + Unc2 + ",host1:" + Host1 + "," + Ip1.ToString());
                    foreach (IPAddress Ip2 in Addresses2)
                    {
                        GTrace.TraceI("[MountShareDrives][IsSameShare]" + Unc1 + "," + Unc2 + ",host2:" + Host2 + "," + Ip2.ToString());
                        // Addresses are compared by their string forms, so each pair of the two
                        // lists is tried until one matches.
                        if (string.Compare(Ip1.ToString(), Ip2.ToString(), true) == 0)
                        {
                            GTrace.TraceI("[MountShareDrives][IsSameShare][match]" + Host1 + "," + Ip1.ToString() + "<===>" + Host2 + "," + Ip2.ToString());
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[MountShareDrives][IsSameShare]" + Unc1 + "," + Unc2, ex);
                return false;
            }
        }

        /// <summary>
        /// Maps each drive's root name, such as "C:\", to its DriveInfo, ignoring case. An
        /// enumeration error is traced and returns the drives gathered so far.
        /// </summary>
        public static Dictionary<string, DriveInfo> GetDriveLetters()
        {
            Dictionary<string, DriveInfo> Drives = new Dictionary<string, DriveInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (DriveInfo Drive in DriveInfo.GetDrives())
                {
                    GTrace.TraceI("[MountShareDrives][GetDriveLetters]" + Drive.Name + "," + Drive.DriveType + "," + Drive.RootDirectory);
                    Drives.Add(Drive.Name, Drive);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[MountShareDrives][GetDriveLetters]", ex);
            }
            return Drives;
        }

        /// <summary>
        /// Lists the user's network connections as local root to remote path, with keys such as
        /// "Z:\" to match the GetDriveLetters names. A failed enumeration returns an empty map.
        /// </summary>
        public static Dictionary<string, string> GetUNCPathForDrive()
        {
            IntPtr Buf = IntPtr.Zero;
            int EntriesRead;
            int TotalEntries;
            IntPtr ResumeHandle = IntPtr.Zero;
            Dictionary<string, string> NetPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Level 2 selects USE_INFO_2 records, and uint.MaxValue asks the API to allocate
                // as much as it needs so all entries come back in one call.
                uint ret = NetUseEnum(null, 2, ref Buf, uint.MaxValue, out EntriesRead, out TotalEntries, ResumeHandle);
                if (ret != 0)
                {
                    Trace.WriteLine("[MountShareDrives][UNCNetUseEnum]net use failed:" + ret);
                    return NetPaths;
                }

                int ItemSize = Marshal.SizeOf(typeof(USE_INFO_2));
                for (int i = 0; i < EntriesRead; i++)
                {
                    // Records sit back to back in the buffer, so entry i starts ItemSize times i
                    // bytes past its start.
                    IntPtr ItemPtr = new IntPtr(Buf.ToInt64() + ItemSize * i);
                    USE_INFO_2 Info = (USE_INFO_2)Marshal.PtrToStructure(ItemPtr, typeof(USE_INFO_2));
                    Trace.WriteLine("[MountShareDrives][netenum]get share:" + Info.ui2_remote + "," + Info.ui2_refcount + "," + Info.ui2_usecount + "," + Info.ui2_username + "," + Info.ui2_local);
                    try
                    {
                        // The first connection seen for a letter is kept; a null local name would
                        // give the key "\", which does not match any drive root.
                        if (NetPaths.ContainsKey(Info.ui2_local + "\\") == false)
                        {
                            NetPaths[Info.ui2_local + "\\"] = Info.ui2_remote;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                NetApiBufferFree(Buf);
            }
            catch (Exception)
            {
            }
            return NetPaths;
        }

        #endregion //ShareDrives
    }
}
