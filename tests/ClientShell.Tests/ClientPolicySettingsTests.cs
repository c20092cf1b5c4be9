/*
 * Checks that device policy settings written one at a time are reported back with the latest value
 * for each name, and that a trace level set through TraceCounterWin is seen both by ClientOSEnv
 * and by the trace counter.
 */
using System;
using System.Linq;
using GladCoreLib;
using Xunit;

namespace ClientShell.Tests
{
    public class ClientPolicySettingsTests
    {
        [Fact]
        public void PolicySettingsAreKeptAndTheTraceLevelFollowsItsSetting()
        {
            TestProfile.New();
            ClientPolicySettings.SetPolicySetting("DisableSettings", "1");
            ClientPolicySettings.SetPolicySetting("BandwidthLimit", "200");
            ClientPolicySettings.SetPolicySetting("DisableSettings", "0");
            user.MetaResult r = ClientPolicySettings.GetDevicePolicySettings();
            Assert.True(r.Success);
            // The second DisableSettings write replaces the first, so two entries remain rather
            // than three. BandwidthLimit is listed first even though DisableSettings was written
            // first.
            Assert.Equal(new[] { "BandwidthLimit=200", "DisableSettings=0" }, r.MetaList.Select(v => v.Name + "=" + v.Value));
            // Policy settings are not stored among the last-session settings.
            Assert.Null(CSSettings.GetSingleSetting("BandwidthLimit", CSSettings.TagLastSession));

            // /clientctrl/setdevicepolicysetting with TraceLevel sets the level that getdevicepolicysettings reports.
            uint level = ClientOSEnv.GetTraceLevel();
            // The trace level outlives this test, so the finally block puts the earlier level back
            // even if an assertion fails.
            try
            {
                TraceCounterWin.SetTraceLevel(1u);
                Assert.Equal(1u, ClientOSEnv.GetTraceLevel());
                Assert.Equal(1u, TraceCounter.GetCounter(TraceCounter.TRACE_LEVEL_ID));
            }
            finally
            {
                TraceCounterWin.SetTraceLevel(level);
            }
        }
    }
}
