using System;
using GladCoreLib;
using user;
using Xunit;

namespace ClientShell.Tests
{
    public class LoginTests
    {
        [Fact]
        public void PasswordLoginGivesASessionAndWrongPasswordTheServersReason()
        {
            using (var cloud = new Cloud())
            {
                LoginResult bad = NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "nope");
                Assert.False(bad.Success);
                Assert.Equal("InvalidUserOrPassword", bad.Reason);

                LoginResult lr = NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1");
                Assert.True(lr.Success, lr.Reason);
                Assert.Equal("Ann", lr.User.FirstName);
                Assert.Equal(lr.Token, NamespaceAPIBase.mSessionToken);

                LoginResult again = NamespaceAPI.LoginToCloud(cloud.AccessPoint, lr.Token);
                Assert.True(again.Success, again.Reason);
                Assert.False(NamespaceAPI.LoginToCloud(cloud.AccessPoint, "not-a-token").Success);
            }
        }

        [Fact]
        public void UnreachableAccessPointIsServerNotReachable()
        {
            LoginResult lr = NamespaceAPI.LoginToCloud("http://127.0.0.1:" + CloudServer.CloudServer.FreePort(), "ann@example.com", "x");
            Assert.False(lr.Success);
            Assert.Equal(FAILED_REASON.ServerNotReachable.ToString(), lr.Reason);
        }
    }
}
