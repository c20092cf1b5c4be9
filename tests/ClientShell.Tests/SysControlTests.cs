using System;
using GladCoreLib;
using Xunit;

namespace ClientShell.Tests
{
    public class SysControlTests
    {
        [Fact]
        public void InitializeTakesProfileFromNativeAndCreatesInstanceIdOnce()
        {
            string root = TestProfile.New();
            WOSSystemInfo.mClientProfileRoot = null;
            var sys = new SysControlCore();
            WOSRESULT r = sys.Initialize(true);
            Assert.True(r.Success, r.Reason);
            Assert.Equal(root, WOSSystemInfo.ProfilePathRoot);
            string id = ClientCtrl.InstanceId;
            Assert.False(string.IsNullOrEmpty(id));
            Assert.Equal(id, WOSSettings.GetString("DropFolderLocalId"));

            ClientCtrl.InstanceId = null;
            Assert.True(new SysControlCore().Initialize(true).Success);
            Assert.Equal(id, ClientCtrl.InstanceId);

            // Counters and the task views are named shared maps that another mapping sees.
            TraceCounter.SetCounter(70, 42);
            using (var counters = new MemoryMappedFile("WOSSYSTRACECOUNTERS", TraceCounter.MaxCounters * 4))
                Assert.Equal(42, System.Runtime.InteropServices.Marshal.ReadInt32(counters.MemoryBlock, 70 * 4));
            Assert.True(RunningScheduledTask.Initialize());
            Assert.True(TaskScoreBoard.Initialize());
        }

        [Fact]
        public void InitializeNativeOnlyTakesTheProfileAndLeavesSettingsAlone()
        {
            string root = TestProfile.New();
            WOSSystemInfo.mClientProfileRoot = null;
            Assert.True(new SysControlCore().InitializeNativeOnly().Success);
            Assert.Equal(root, WOSSystemInfo.ProfilePathRoot);
            Assert.Null(WOSSettings.GetString("DropFolderLocalId"));
        }
    }
}
