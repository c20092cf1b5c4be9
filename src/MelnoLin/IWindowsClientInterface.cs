/*
 * Declares what a Windows client adds to IGladClientInterface: start checks, native client setup
 * and teardown, login entry points with their failure callbacks, UI shell start and stop,
 * notifications and an access point check.
 */
namespace MelnoLin
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceProcess;
    using System.Windows;
    using GladCoreLib;
    using GladDebug;
    using GladPPDefLib;

    public interface IWindowsClientInterface : IGladClientInterface
    {
        bool CanStart();  

        bool InitializeNativeClient();

        bool UninitializeNativeClient();

        bool HandleCommandLineLogion();

        bool StartCleanLogin();
        bool StartUIShell();

        void StopUIShell(bool Restart);

        bool StartSecondAuthLogin(user.LoginResult lr);
        void OnLoginFailedWith2FAConfig(user.LoginResult lr);

        /// <summary>
        /// Unlike the two methods above, this failure arrives as a WOSRESULT code rather than a
        /// login result.
        /// </summary>
        void OnLoginFailed(GladCoreLib.WOSRESULT wResult);

        void ShowNotificationMessage(String Msg);


        bool OnCheckAccessPoint(String AccessPolint, String DomainId, String st);
    }   // IWindowsClientInterface

}
