using System;
using GladCoreLib;

namespace ClientShell
{
    /// <summary>
    /// Messages to the running client program: tray messages and window messages (such as
    /// WM_COMMAND with a menu id). Each is traced and handed to the client that subscribed.
    /// </summary>
    public static class WinOSCore
    {
        public static event Action<string> TrayMessage;

        public static event Action<uint, IntPtr, IntPtr> ClientMessage;

        public static void SysTrayMessage(string msg)
        {
            GTrace.TraceI("[WinOSCore][SysTrayMessage]" + msg);
            TrayMessage?.Invoke(msg);
        }

        public static void PostClientMessage(uint msg, IntPtr wParam, IntPtr lParam)
        {
            GTrace.TraceI("[WinOSCore][PostClientMessage]" + msg + "," + wParam + "," + lParam);
            ClientMessage?.Invoke(msg, wParam, lParam);
        }
    }
}
