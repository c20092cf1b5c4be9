/*
 * Runs the client executable under mono as a child process against a test cloud server and checks
 * sign-in paths, control routes, registry effects and logging from outside that process. Each Run
 * gets its own profile through WOS_PROFILE_ROOT and collects every stdout and stderr line under a
 * lock. Tests wait for printed lines with WaitFor before acting on them. The first Post reads the
 * control server's port from the "control server on" line, so it blocks until the program prints
 * that line. NewProfile writes settings into the profile before the process starts. Disposing a
 * Run sends SIGINT and kills the process if it is still alive five seconds later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using GladCoreLib;
using MelnoLin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using user;
using Xunit;

namespace ClientShell.Tests
{
    /// <summary>
    /// The client program (ClientShell.exe) run as a user runs it: a child process against the
    /// cloud stand-in, sharing this run's registry, watched through its printed lines, its
    /// control server and its log.
    /// </summary>
    public class ClientProgramTests
    {
        /// <summary>
        /// The seeded account's credentials; AddTickets also makes this address the owner of every
        /// ticket it adds.
        /// </summary>
        const string Ann = "ann@example.com", AnnPassword = "ann-secret-1";
        /// <summary>
        /// Both keys live under HKCU and are read through BrandingTests.Value. ShareDriveKey maps
        /// each mapped letter to its folder, and PoliciesKey holds the NoDrives mask.
        /// </summary>
        const string ShareDriveKey = @"Tallanor\ShareDrive", PoliciesKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

        /// <summary>
        /// One run of the program; disposing it stops it (Ctrl-C, then a kill).
        /// </summary>
        sealed class Run : IDisposable
        {
            public readonly string Profile;
            readonly Process mProc;
            /// <summary>
            /// Every line from both output streams in arrival order. The list is its own lock and
            /// also the monitor that WaitFor waits on.
            /// </summary>
            readonly List<string> mLines = new List<string>();
            /// <summary>
            /// Stays 0 until the first Post reads the port from the program's output.
            /// </summary>
            int mPort;

            public Run(string profile, params string[] args)
            {
                Profile = profile;
                // ClientShell.exe must sit in the test assembly's base directory. Each argument is
                // wrapped in double quotes.
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientShell.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // Makes mono resolve paths case-insensitively and accept backslashes, so that
                // Windows-style paths work.
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                // Points the child at this test's profile, so its settings, saved login and log
                // all land there.
                psi.EnvironmentVariables["WOS_PROFILE_ROOT"] = profile;
                // The fallback profile (LocalApplicationData), which a start with a profile leaves alone.
                psi.EnvironmentVariables["XDG_DATA_HOME"] = profile + "-appdata";
                mProc = new Process { StartInfo = psi };
                // A null Data value marks the end of a stream and is dropped. PulseAll wakes any
                // WaitFor that is blocked on the list.
                DataReceivedEventHandler take = (s, e) => { if (e.Data != null) lock (mLines) { mLines.Add(e.Data); Monitor.PulseAll(mLines); } };
                mProc.OutputDataReceived += take;
                mProc.ErrorDataReceived += take;
                mProc.Start();
                // Asynchronous reading can only begin after Start. Lines then arrive on background
                // threads.
                mProc.BeginOutputReadLine();
                mProc.BeginErrorReadLine();
            }

            public string Output { get { lock (mLines) return string.Join("\n", mLines); } }

            /// <summary>
            /// The first printed line that holds the text, waited for.
            /// </summary>
            public string WaitFor(string text, int ms = 15000)
            {
                var clock = Stopwatch.StartNew();
                lock (mLines)
                {
                    while (true)
                    {
                        // Scans the whole list each time, so a line printed before the call still
                        // counts. If the text appears on several lines, the earliest one wins.
                        string line = mLines.FirstOrDefault(l => l.Contains(text));
                        if (line != null) return line;
                        // Fails with the full output once the time is up. Because the clock is
                        // checked before each wait, the real wait can run up to 200 ms past ms.
                        Assert.True(clock.ElapsedMilliseconds < ms, "no \"" + text + "\" in:\n" + string.Join("\n", mLines));
                        // Wait releases the lock so the handlers can add lines. The 200 ms cap
                        // makes the loop recheck the clock even when no new output arrives.
                        Monitor.Wait(mLines, 200);
                    }
                }
            }

            public int Exit(int ms = 15000)
            {
                Assert.True(mProc.WaitForExit(ms), "still running:\n" + Output);
                // WaitForExit with a timeout can return before the redirected output has been read
                // to the end. The call without arguments waits for that, so Output is complete
                // after Exit.
                mProc.WaitForExit();
                return mProc.ExitCode;
            }

            /// <summary>
            /// Ctrl-C; gives the exit code.
            /// </summary>
            public int Stop()
            {
                // Sends SIGINT through the system's kill command, which the program receives as
                // Ctrl-C.
                Process.Start("kill", "-INT " + mProc.Id).WaitForExit();
                return Exit();
            }

            public string Post(string route, string body, out int status)
            {
                // Takes the digits after the last colon at the end of the line; for example, a
                // line ending in ":52311" gives port 52311.
                if (mPort == 0) mPort = int.Parse(Regex.Match(WaitFor("control server on"), @":(\d+)$").Groups[1].Value);
                return Http.Post("http://127.0.0.1:" + mPort + route, body, out status);
            }

            public string Post(string route, string body, int status)
            {
                int got;
                string text = Post(route, body, out got);
                // On a wrong status the failure message shows the route, the status received and
                // the response body.
                Assert.True(got == status, route + ": " + got + " " + text);
                return text;
            }

            public void Dispose()
            {
                // Nothing is left to stop after Exit or Stop has already seen the process end.
                if (mProc.HasExited) return;
                Process.Start("kill", "-INT " + mProc.Id).WaitForExit();
                // Kills the process if it ignores the interrupt for five seconds.
                if (!mProc.WaitForExit(5000)) mProc.Kill();
            }
        }

        static class Http
        {
            public static string Post(string url, string body, out int status)
            {
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "POST";
                request.Timeout = 15000;
                byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
                using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
                System.Net.HttpWebResponse response;
                try { response = (System.Net.HttpWebResponse)request.GetResponse(); }
                catch (System.Net.WebException e) when (e.Response != null) { response = (System.Net.HttpWebResponse)e.Response; }
                using (response)
                {
                    status = (int)response.StatusCode;
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
        }

        /// <summary>
        /// A fresh profile whose control server takes a free port, with the given settings.
        /// </summary>
        static string NewProfile(params string[] settings)
        {
            // TestProfile.New makes a fresh profile root. WOSSettings must be initialized for that
            // profile before any SetString call.
            string root = TestProfile.New();
            WOSSettings.Initialize();
            // A free port keeps concurrent runs from colliding. This value is also the one the
            // control-server test expects the program to print.
            WOSSettings.SetString("LocalWebServerPort", "" + CloudServer.CloudServer.FreePort());
            // Reads settings as name and value pairs; for example,
            // ("MountShareDrive","1","HideHomeDrive","1") writes two settings. A trailing name
            // without a value is ignored.
            for (int i = 0; i + 1 < settings.Length; i += 2) WOSSettings.SetString(settings[i], settings[i + 1]);
            return root;
        }

        static string[] Login(Cloud cloud, string user, string password, params string[] more)
        {
            // The login options come first and any extra arguments follow them.
            return new[] { "--ap", cloud.AccessPoint, "--user", user, "--password", password }.Concat(more).ToArray();
        }

        static string SignedIn(Cloud cloud, string user, string drive = "G")
        {
            // The exact line a signed-in run prints; for example, drive "H" gives "... drive H:
            // mounted".
            return "signed in as " + user + " at " + cloud.AccessPoint + ", drive " + drive + ": mounted";
        }

        static object UserValue(string path, string name)
        {
            return BrandingTests.Value(path, name);
        }

        static void AddTickets(Cloud cloud, params string[] tickets)
        {
            string path = Path.Combine(cloud.DataDir, "tickets.json");
            var all = JObject.Parse(File.ReadAllText(path));
            // tickets.json maps each ticket to a user's address. The file must already exist in
            // the cloud's data directory, or parsing fails.
            foreach (string t in tickets) all[t] = Ann;
            File.WriteAllText(path, all.ToString());
        }

        [Fact]
        public void CommandLineLoginSignsInAndAWrongPasswordExitsWith99()
        {
            using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            using (var key = hkcu.CreateSubKey(PoliciesKey))
                key.SetValue("NoDrives", 5);
            using (var cloud = new Cloud())
            using (var good = new Run(NewProfile(), Login(cloud, Ann, AnnPassword)))
            using (var bad = new Run(NewProfile(), Login(cloud, Ann, "nope")))
            {
                good.WaitFor(SignedIn(cloud, Ann));
                // A command-line login with a wrong password ends the process with exit code 99,
                // and the process never prints a sign-in line.
                Assert.Equal(99, bad.Exit());
                Assert.DoesNotContain("signed in", bad.Output);
                // Share drives are off: no drive is hidden.
                Assert.True(MonitorTests.WaitFor(() => 0.Equals(UserValue(PoliciesKey, "NoDrives"))));
                // Ctrl-C ends a signed-in run with code 0. Exit has already drained the output, so
                // the stop line must be there.
                Assert.Equal(0, good.Stop());
                good.WaitFor("[client] stopped");
            }
        }

        [Fact]
        public void NativeLoginSignsInAndABadRequestIsRefused()
        {
            using (var cloud = new Cloud())
            using (var run = new Run(NewProfile()))
            {
                run.WaitFor("waiting for a login");
                // A body with only two lines, with no password, is refused as a bad parameter.
                Assert.Equal("Bad parameter", run.Post("/nativelogin", cloud.AccessPoint + "\n" + Ann, 500));
                // /2falogin is refused while no login is waiting for a second factor; the answer
                // names the current state.
                Assert.Equal("bad state:Logining", run.Post("/2falogin", "123456", 500));
                // A wrong password is reported both in the response body and on a printed line.
                Assert.Equal("failed to login:InvalidUserOrPassword", run.Post("/nativelogin", cloud.AccessPoint + "\n" + Ann + "\nnope", 500));
                run.WaitFor("login failed: InvalidUserOrPassword");
                run.Post("/nativelogin", cloud.AccessPoint + "\n" + Ann + "\n" + AnnPassword, 200);
                run.WaitFor(SignedIn(cloud, Ann));
            }
        }

        [Fact]
        public void SecondFactorSignsInWithTheMailedCode()
        {
            using (var cloud = new Cloud())
            using (var run = new Run(NewProfile()))
            {
                string bob = cloud.AccessPoint + "\nbob@example.com\nbob-secret-2";
                // This user needs a second factor, so nativelogin answers 500 with "2fa" rather
                // than signing in.
                Assert.Equal("2fa", run.Post("/nativelogin", bob, 500));
                run.WaitFor("second factor needed");
                run.Post("/cancel2fa", "", 200);
                // After a cancel the state is TokenTried, so the code cannot be mailed until a new
                // nativelogin starts again.
                Assert.Equal("bad state:TokenTried", run.Post("/email2facode", "", 500));

                Assert.Equal("2fa", run.Post("/nativelogin", bob, 500));
                run.Post("/email2facode", "", 200);
                // The cloud writes each mail to a file named after the address. The first
                // standalone six-digit number in it is the code.
                string code = Regex.Match(File.ReadAllText(Path.Combine(cloud.DataDir, "mail", "bob@example.com.txt")), @"\b\d{6}\b").Value;
                // Picks a wrong code that is sure to differ from the real one.
                Assert.Equal("failed to login:InvalidSecondAuthCode", run.Post("/2falogin", code == "000000" ? "111111" : "000000", 500));
                run.Post("/2falogin", code, 200);
                run.WaitFor(SignedIn(cloud, "bob@example.com"));
            }
        }

        [Fact]
        public void ARestartSignsInWithTheLoginThatCtrlCKept()
        {
            using (var cloud = new Cloud())
            {
                string profile = NewProfile();
                using (var first = new Run(profile, Login(cloud, Ann, AnnPassword)))
                {
                    first.WaitFor(SignedIn(cloud, Ann));
                    // Stopping with Ctrl-C keeps the saved login, so the second run below signs in
                    // without any arguments.
                    Assert.Equal(0, first.Stop());
                }
                using (var again = new Run(profile))
                {
                    again.WaitFor(SignedIn(cloud, Ann));
                    Assert.DoesNotContain("waiting for a login", again.Output);
                    // The log line shows that the second run signed in with the kept token.
                    Assert.Contains("[ClientCtrl][StartTokenLogin]" + Ann, File.ReadAllText(Path.Combine(profile, "logging", "client.log")));
                }
            }
        }

        [Fact]
        public void AStartWithTheCloudDownGoesOfflineAndSignsInOnceItAnswers()
        {
            // Share drives on, with no list from the cloud and none kept.
            string profile = NewProfile("MountShareDrive", "1");
            CSSettings.Initialize();
            string log = Path.Combine(profile, "logging", "client.log");
            string dataDir, accessPoint;
            int port;
            using (var cloud = new Cloud())
            {
                // Saves a session while the cloud is up. The cloud is then disposed, so the run
                // starts with it down; its port and data directory are kept so a server can be
                // brought back at the same address.
                ClientCtrl.SaveLoginSession(NamespaceAPI.LoginToCloud(cloud.AccessPoint, Ann, AnnPassword));
                dataDir = cloud.DataDir;
                port = cloud.Server.Port;
                accessPoint = cloud.AccessPoint;
            }
            // Counts the SaveLoginSession lines in the log. The save above already wrote some, so
            // growth is measured against that baseline.
            Func<int> saves = () => Regex.Matches(File.ReadAllText(log), Regex.Escape("[ClientCtrl][SaveLoginSession]")).Count;
            int saved = saves();
            using (var run = new Run(profile))
            {
                run.WaitFor("Started in offline mode");
                run.WaitFor("signed in as " + Ann + " at " + accessPoint);
                // Signing in while offline uses the kept session and does not save a new one.
                Assert.Equal(saved, saves());
                var server = new CloudServer.CloudServer(dataDir);
                server.Start(port);
                try
                {
                    // A new save after the server comes back shows that the client signed in
                    // online. The wait allows up to 25 seconds.
                    Assert.True(MonitorTests.WaitFor(() => saves() > saved, 25000), run.Output);
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        [Fact]
        public void AnInstallersMsiNameNamesTheAccessPointAndATicket()
        {
            using (var cloud = new Cloud())
            {
                AddTickets(cloud, "msi-ticket-1");
                // After a braced id and a 0, the installer's file name carries the test cloud's
                // host and port and a ticket, joined by underscores. The program derives the
                // access point and the login from that name.
                TallanorKey.Set("MsiPath", @"C:\dl\({ACCEDFEE-1C74-415a-BFDC-14D529B5DC57}_0_127.0.0.1:" + cloud.Server.Port + "_msi-ticket-1).msi");
                try
                {
                    using (var run = new Run(NewProfile()))
                    {
                        run.WaitFor("installed for " + cloud.AccessPoint);
                        run.WaitFor(SignedIn(cloud, Ann));
                    }
                }
                finally
                {
                    // Clears MsiPath so that later runs do not pick up the installer name.
                    TallanorKey.Set("MsiPath", null);
                }
            }
        }

        [Fact]
        public void TheTicketOptionSignsInAndAnUnknownTicketWaitsForALogin()
        {
            using (var cloud = new Cloud())
            {
                AddTickets(cloud, "cmd-ticket-1");
                using (var good = new Run(NewProfile(), "--ap", cloud.AccessPoint, "--ticket", "cmd-ticket-1"))
                using (var bad = new Run(NewProfile(), "--ap", cloud.AccessPoint, "--ticket", "no-such-ticket"))
                {
                    good.WaitFor(SignedIn(cloud, Ann));
                    // An unknown ticket does not end the process; the program falls back to
                    // waiting for a login.
                    bad.WaitFor("waiting for a login");
                    Assert.DoesNotContain("signed in", bad.Output);
                }
            }
        }

        [Fact]
        public void ShareDrivesAreMappedFromTheCloudsListAndRemovedOnStop()
        {
            using (var cloud = new Cloud())
            using (var run = new Run(NewProfile("MountShareDrive", "1", "HideHomeDrive", "1"), Login(cloud, Ann, AnnPassword, "--drive", "H")))
            {
                run.WaitFor(SignedIn(cloud, Ann, "H"));
                // Bit n of NoDrives hides the nth letter counting from A at bit 0, so 1 << 7 = 128
                // hides only H.
                Assert.True(MonitorTests.WaitFor(() => (1 << 7).Equals(UserValue(PoliciesKey, "NoDrives"))), "home drive H not hidden");
                Assert.Equal(@"H:\Projects", UserValue(ShareDriveKey, "P"));
                Assert.Equal(@"H:\Shared", UserValue(ShareDriveKey, "S"));
                // Share drive P is labelled with its network path, while S is labelled "Shared",
                // both as the cloud's list gives them.
                Assert.Equal(@"\\files\projects", UserValue(@"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\P", "_LabelFromReg"));
                Assert.Equal("Shared", UserValue(@"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\S", "_LabelFromReg"));
                foreach (string letter in new[] { "P", "S" })
                    Assert.False(string.IsNullOrEmpty((string)UserValue(@"SoftWare\Classes\Applications\explorer.exe\Drives\" + letter + @"\DefaultIcon", null)));

                Assert.Equal(0, run.Stop());
                // Removal can lag behind the process exit, so the check is polled.
                Assert.True(MonitorTests.WaitFor(() => UserValue(ShareDriveKey, "P") == null && UserValue(ShareDriveKey, "S") == null), "share drives left");
            }
        }

        [Fact]
        public void ATakenLetterIsSwitchedToTheFirstFreeOne()
        {
            // Keys are root paths such as "D:\" and are compared without regard to case. Only the
            // keys matter here, so the values are null.
            var exists = new Dictionary<string, DriveInfo>(StringComparer.OrdinalIgnoreCase) { { @"D:\", null }, { @"E:\", null }, { @"P:\", null } };
            var shares = new Dictionary<string, GladDriveLetter>(StringComparer.OrdinalIgnoreCase);
            var p = new GladDriveLetter { DriveLetter = "P", FolderName = "Projects" };
            shares["P"] = p;
            shares["F"] = new GladDriveLetter { DriveLetter = "F", FolderName = "Finance" };
            // D, E and P exist, and F is claimed by another share, so P moves to G.
            Assert.True(WindowsClientControl.ResolveDriveLetterAnyOneAvailable(p, shares, exists));
            Assert.Equal("G", p.DriveLetter);

            for (char c = 'D'; c <= 'Z'; c++) exists[c + @":\"] = null;
            var q = new GladDriveLetter { DriveLetter = "Q", FolderName = "Q" };
            // With every letter from D to Z taken, the call fails and the letter stays Q.
            Assert.False(WindowsClientControl.ResolveDriveLetterAnyOneAvailable(q, shares, exists));
            Assert.Equal("Q", q.DriveLetter);

            // With no native system control (as in a managed-only client) the drive is still hidden.
            WindowsClientControl.SetHideHomeDrive(1 << 6);
            Assert.Equal(1 << 6, UserValue(PoliciesKey, "NoDrives"));
        }

        [Fact]
        public void AServerAgentRefusesAUserWhoIsNotATenantAdmin()
        {
            using (var cloud = new Cloud())
            {
                // A user without a second factor who is no admin.
                string users = Path.Combine(cloud.DataDir, "users.json");
                var all = JArray.Parse(File.ReadAllText(users));
                // Copies the first user's DomainId, so the new user belongs to the same tenant but
                // is not an admin.
                all.Add(new JObject { ["Email"] = "carl@example.com", ["Password"] = "carl-3", ["FirstName"] = "Carl", ["IsAdmin"] = false, ["UserGuid"] = Guid.NewGuid(), ["DomainId"] = all[0]["DomainId"] });
                File.WriteAllText(users, all.ToString());

                using (var carl = new Run(NewProfile(), Login(cloud, "carl@example.com", "carl-3", "--agent", "server")))
                using (var ann = new Run(NewProfile(), Login(cloud, Ann, AnnPassword, "--agent", "server")))
                {
                    // The non-admin user is refused with exit code 99, while the admin user below
                    // signs in as a server agent.
                    Assert.Equal(99, carl.Exit());
                    Assert.DoesNotContain("signed in", carl.Output);
                    Assert.Contains("[OnLoginDone][failed]Only tenant admin can login to server agent", File.ReadAllText(Path.Combine(carl.Profile, "logging", "client.log")));
                    ann.WaitFor(SignedIn(cloud, Ann));
                }
            }
        }

        [Fact]
        public void SignOutStopsTheClientAndForgetsTheLogin()
        {
            using (var cloud = new Cloud())
            {
                string profile = NewProfile();
                using (var run = new Run(profile, Login(cloud, Ann, AnnPassword)))
                {
                    run.WaitFor(SignedIn(cloud, Ann));
                    int status;
                    // Signout answers "true" with 200, and the program then stops on its own with
                    // code 0.
                    Assert.Equal("true", run.Post("/clientctrl/signout", "", out status));
                    Assert.Equal(200, status);
                    run.WaitFor("[client] stopped");
                    Assert.Equal(0, run.Exit());
                }
                // Points this process at the child's profile so GetSavedLoginToken reads that
                // profile's token; null means signout deleted it.
                WOSSystemInfo.mClientProfileRoot = profile;
                Assert.Null(WOSSecurity.GetSavedLoginToken());
            }
        }

        [Fact]
        public void TheControlServerTakesThePortOfTheProfilesSettingsAndTheFallbackProfileStaysUntouched()
        {
            using (var cloud = new Cloud())
            using (var run = new Run(NewProfile(), Login(cloud, Ann, AnnPassword)))
            {
                // The printed port matches the one NewProfile wrote, and WOSSettings still refers
                // to that profile.
                Assert.EndsWith(":" + WOSSettings.GetString("LocalWebServerPort"), run.WaitFor("control server on"));
                run.WaitFor(SignedIn(cloud, Ann));
                run.Post("/clientctrl/status", "", 200);
                // XDG_DATA_HOME pointed at this directory. Its absence shows that a run with a
                // given profile does not create the fallback profile.
                Assert.False(Directory.Exists(run.Profile + "-appdata"));
            }
        }

        [Fact]
        public void ALoggedEventGoesToTheBrandedEventLog()
        {
            using (var cloud = new Cloud())
            using (var run = new Run(NewProfile(), Login(cloud, Ann, AnnPassword)))
            {
                run.WaitFor(SignedIn(cloud, Ann));
                string text = "hello " + Guid.NewGuid();
                // The body is the message text with a number on a second line.
                run.Post("/clientctrl/logevent", text + "\n4", 200);
                using (var log = new EventLog("Harbor Drive Events"))
                    Assert.Contains(log.Entries.Cast<EventLogEntry>(), e => e.Message == text && e.Source == "Harbor Drive Cloud Server Agent");
            }
        }

        [Fact]
        public void EveryControlRouteAnswersOnceSignedIn()
        {
            // The routes the program registers, as WinMMCHandlers registers them here.
            WinMMCHandlers.Initialize();
            // Reads LocalWebServer's private static route table by reflection; it is keyed by
            // route.
            var handlers = (System.Collections.IDictionary)typeof(LocalWebServer).GetField("mHandlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string[] routes;
            // Signout is left out because it would stop the program partway through the loop. The
            // lock guards the table while it is copied.
            lock (handlers) routes = handlers.Keys.Cast<string>().Where(r => r.StartsWith("/clientctrl/") && r != "/clientctrl/signout").ToArray();
            // Uninitialize removes the routes from this process again.
            WinMMCHandlers.Uninitialize();
            // Confirms that the reflection found the full table rather than an empty one.
            Assert.True(routes.Length > 50);

            using (var cloud = new Cloud())
            using (var run = new Run(NewProfile(), Login(cloud, Ann, AnnPassword)))
            {
                run.WaitFor(SignedIn(cloud, Ann));
                var missing = new List<string>();
                foreach (string route in routes)
                {
                    int status;
                    run.Post(route, "", out status);
                    // Any status other than 404 passes, including errors caused by the empty body.
                    // Only a route the program did not register fails.
                    if (status == 404) missing.Add(route);
                }
                Assert.Empty(missing);
                Assert.Equal(0, run.Stop());
            }
        }
    }
}
