/*
 * Logs in to a local Cloud server and checks the LoginResult fields for each outcome: a password
 * login, a token login, an unreachable server, and a two-step login whose code the server writes
 * to a mail file. A successful login also stores its token in NamespaceAPIBase.mSessionToken. The
 * last test saves a session through ClientCtrl into a fresh profile and restores it from the saved
 * token and settings, as the next start of the client would.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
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
                // A refused password comes back as Success false, with the server's reason text
                // passed through in Reason.
                Assert.Equal("InvalidUserOrPassword", bad.Reason);

                LoginResult lr = NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1");
                Assert.True(lr.Success, lr.Reason);
                Assert.Equal("Ann", lr.User.FirstName);
                Assert.Equal(lr.Token, NamespaceAPIBase.mSessionToken);

                // The token from the password login is enough to log in again on its own; a token
                // the server never issued fails.
                LoginResult again = NamespaceAPI.LoginToCloud(cloud.AccessPoint, lr.Token);
                Assert.True(again.Success, again.Reason);
                Assert.False(NamespaceAPI.LoginToCloud(cloud.AccessPoint, "not-a-token").Success);
            }
        }

        [Fact]
        public void UnreachableAccessPointIsServerNotReachable()
        {
            // FreePort gives a port with nothing listening on it, so the request cannot connect
            // and reports ServerNotReachable.
            LoginResult lr = NamespaceAPI.LoginToCloud("http://127.0.0.1:" + CloudServer.CloudServer.FreePort(), "ann@example.com", "x");
            Assert.False(lr.Success);
            Assert.Equal(FAILED_REASON.ServerNotReachable.ToString(), lr.Reason);
        }

        [Fact]
        public void SecondFactorLoginNeedsTheMailedCode()
        {
            using (var cloud = new Cloud())
            {
                // Bob's account needs a second factor, so the first step fails with
                // SecondAuthRequired in Context; Context1 carries what SecondStepAuth needs, and
                // an empty code fails.
                LoginResult first = NamespaceAPI.LoginToCloud(cloud.AccessPoint, "bob@example.com", "bob-secret-2");
                Assert.False(first.Success);
                Assert.Equal(FAILED_REASON.SecondAuthRequired.ToString(), first.Context);
                Assert.False(NamespaceAPI.SecondStepAuth(cloud.AccessPoint, first.Context1, "").Success);

                // The server writes the mailed code to a file under its data folder, and the first
                // standalone six-digit number in it is taken as the code.
                Assert.True(NamespaceAPIBase.Send2FCodeToEmail(cloud.AccessPoint, first.SecondAuthToken).Success);
                string mail = File.ReadAllText(Path.Combine(cloud.DataDir, "mail", "bob@example.com.txt"));
                string code = Regex.Match(mail, @"\b\d{6}\b").Value;

                // Picks a code that is certain to differ from the real one, so this attempt must
                // fail with InvalidSecondAuthCode.
                LoginResult wrong = NamespaceAPI.SecondStepAuth(cloud.AccessPoint, first.Context1, code == "000000" ? "111111" : "000000");
                Assert.False(wrong.Success);
                Assert.Equal(FAILED_REASON.InvalidSecondAuthCode.ToString(), wrong.Reason);

                LoginResult lr = NamespaceAPI.SecondStepAuth(cloud.AccessPoint, first.Context1, code);
                Assert.True(lr.Success, lr.Reason);
                Assert.Equal("Bob", lr.User.FirstName);
                Assert.Equal(lr.Token, NamespaceAPIBase.mSessionToken);
            }
        }

        [Fact]
        public void ASavedLoginIsFoundByTheNextStart()
        {
            // A fresh profile with both settings stores initialised starts with no saved token.
            TestProfile.New();
            WOSSettings.Initialize();
            CSSettings.Initialize();
            Assert.Null(WOSSecurity.GetSavedLoginToken());
            using (var cloud = new Cloud())
            {
                LoginResult lr = NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1");
                // Saving records the user's e-mail as CurrentUser under the last-session tag and
                // stores the access point with the token.
                ClientCtrl.SaveLoginSession(lr);
                Assert.Equal("ann@example.com", CSSettings.GetSingleSetting("CurrentUser", CSSettings.TagLastSession));

                SavedTokenInfo saved = WOSSecurity.GetSavedLoginToken();
                Assert.Equal(cloud.AccessPoint, saved.AccessPoint);
                Assert.Equal(lr.Token, saved.Token);
                Assert.True(NamespaceAPI.LoginToCloud(saved.AccessPoint, saved.Token).Success);

                // Clearing ClientCtrl's session fields first shows that LoadSavedLoginSession
                // fills them back from what was saved.
                ClientCtrl.mCurrentAccessPoint = ClientCtrl.mCurrentSessionToken = ClientCtrl.mUserId = null;
                ClientCtrl.LoadSavedLoginSession();
                Assert.Equal(cloud.AccessPoint, ClientCtrl.AccessPoint);
                Assert.Equal(lr.Token, ClientCtrl.SessionToken);
                Assert.Equal(lr.User.UserGuid.ToString(), ClientCtrl.SessionUserId);
                Assert.Equal("ann@example.com", ClientCtrl.CurrentUser.Email);
            }
        }
    }
}
