using System;
using System.Linq;
using GladCoreLib;
using user;
using Xunit;

namespace ClientShell.Tests
{
    public class AccountTests
    {
        [Fact]
        public void SessionCallsAnswerForTheSignedInUser()
        {
            using (var cloud = new Cloud())
            {
                NamespaceAPIBase.mSessionToken = "not-a-session";
                NamespaceAPIBase.mAccessPoint = cloud.AccessPoint;
                Assert.Equal("InvalidToken", NamespaceAPIBase.GetDriveLetterList().Reason);

                Assert.True(NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
                DriveLetterListResult dl = NamespaceAPIBase.GetDriveLetterList();
                Assert.Equal("P,S", string.Join(",", dl.DriveLetterList.Select(d => d.DriveLetter)));
                Assert.Equal(@"\\files\projects", dl.DriveLetterList[0].UNC);

                EnumDeviceResult devices = NamespaceAPIBase.XAGetOwnDevices();
                Assert.Equal(new[] { "ANN-LAPTOP", "ANN-DESK" }, devices.Devices.Select(d => d.Name).ToArray());

                // Settings of the device win over those of all devices.
                MetaResult desk = NamespaceAPI.XAGetUserSettings("7c1d3e5f-2a4b-4c6d-8e0f-3a5b7c9d1e02");
                Assert.Equal("512", desk.MetaList.Single(v => v.Name == "BandwidthLimitKB").Value);
                Assert.Equal("true", desk.MetaList.Single(v => v.Name == "ShowNotifications").Value);
                // A device id with no settings of its own sees only the value meant for all
                // devices, here 0.
                MetaResult other = NamespaceAPI.XAGetUserSettings("some-other-device");
                Assert.Equal("0", other.MetaList.Single(v => v.Name == "BandwidthLimitKB").Value);
            }
        }
    }
}
