using System;
using System.IO;
using Xunit;

// The client keeps process-wide state (profile root, registry, settings): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClientShell.Tests
{
    /// <summary>
    /// A fresh profile folder for a test, handed to the client as the native engine would.
    /// </summary>
    public static class TestProfile
    {
        public static string New()
        {
            string root = Path.Combine(Path.GetTempPath(), "cshell-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("WOS_PROFILE_ROOT", root);
            WOSSystemInfo.mClientProfileRoot = root;
            GladCoreLib.ClientCtrl.mUserName = "ann.lee@example.com";
            return root;
        }
    }
}
