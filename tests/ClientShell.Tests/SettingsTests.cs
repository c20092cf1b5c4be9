/*
 * Checks that settings written through both settings classes persist in the profile database. A
 * second AppDomain, whose static state is aimed at the same profile root, reads them back. The
 * test then checks typed reads, defaults, deletion and boolean text that does not parse.
 */
using System;
using GladCoreLib;
using Xunit;

namespace ClientShell.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsLastInTheProfileDatabase()
        {
            string root = TestProfile.New();
            WOSSettings.Initialize();
            CSSettings.Initialize();
            WOSSettings.SetString("AutoMount", "true");
            WOSSettings.SetString("Mode", "3");
            CSSettings.SetSingleSetting("CurrentUser", CSSettings.TagLastSession, "ann");

            // Another instance of the client, with its own static state, reads them back.
            AppDomain other = AppDomain.CreateDomain("other", null, AppDomain.CurrentDomain.SetupInformation);
            // Domain data carries the root into the second domain and the read values back out,
            // because static state is per domain.
            other.SetData("root", root);
            other.DoCallBack(ReadInOtherInstance);
            Assert.Equal("true|ann", other.GetData("read"));
            AppDomain.Unload(other);

            Assert.True(WOSSettings.GetBoolean("AutoMount", false));
            Assert.Equal(3u, WOSSettings.GetDWORD("Mode", 0u));
            Assert.Equal("ann", CSSettings.GetSingleSetting("CurrentUser", CSSettings.TagLastSession));
            Assert.Null(CSSettings.GetSingleSetting("CurrentUser", "OtherTag"));

            WOSSettings.Delete("Mode");
            Assert.Null(WOSSettings.GetString("Mode"));
            // After Delete, GetString gives null and GetDWORD falls back to the default it was
            // passed.
            Assert.Equal(7u, WOSSettings.GetDWORD("Mode", 7u));
            WOSSettings.SetString("AutoMount", "maybe");
            // With text that is not a boolean stored, the read is expected to give the default
            // passed, which is true here.
            Assert.True(WOSSettings.GetBoolean("AutoMount", true));
            Assert.False(WOSSettings.GetBoolean("Missing", false));
        }

        /// <summary>
        /// Runs inside the second domain, where the profile root field starts unset, so it sets the
        /// root from domain data before reading.
        /// </summary>
        static void ReadInOtherInstance()
        {
            WOSSystemInfo.mClientProfileRoot = (string)AppDomain.CurrentDomain.GetData("root");
            AppDomain.CurrentDomain.SetData("read", WOSSettings.GetString("AutoMount") + "|" + CSSettings.GetSingleSetting("CurrentUser", CSSettings.TagLastSession));
        }
    }
}
