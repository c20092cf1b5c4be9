/*
 * Posts to the local web server's /clientctrl/ routes as the console does and checks their replies
 * and side effects. The constructor creates a fresh profile, initialises settings and the task
 * scheduler, stores a free port, starts the server and registers the WinMMCHandlers routes.
 * Dispose removes the routes, stops the server and resets the static client state that the tests
 * change. Post checks the HTTP status of each call. Tests then read the JSON replies or inspect
 * settings, the scheduler, the sub-task store, named shared memory, local folders and the Windows
 * event log, and start a Cloud and sign in where a route reaches the cloud.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GladCoreLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClientShell.Tests
{
    /// <summary>
    /// The console's status, task, folder, policy and device routes (WinMMCHandlers on the local
    /// web server), posted as the console posts them.
    /// </summary>
    public class ControlRoutesTests : IDisposable
    {
        /// <summary>
        /// The client program as far as the console's sign-out reaches it.
        /// </summary>
        class Client : IGladClientInterface
        {
            /// <summary>
            /// Records the argument of each LogoutClient call, so a test can see that sign-out
            /// reached the client and with which flag.
            /// </summary>
            public readonly List<bool> Logouts = new List<bool>();
            public void LogoutClient(bool DeleteToken) { Logouts.Add(DeleteToken); }
        }

        /// <summary>
        /// The profile folder from TestProfile.New, used as the base for local folders and the
        /// cache.
        /// </summary>
        readonly string mRoot;

        public ControlRoutesTests()
        {
            mRoot = TestProfile.New();
            WOSSettings.Initialize();
            TaskScheduler.Initialize();
            WOSSettings.SetString("LocalWebServerPort", "" + CloudServer.CloudServer.FreePort());
            Assert.True(LocalWebServer.Start().Success);
            // The routes are registered on the started server. Dispose and the last test remove
            // them with Uninitialize.
            WinMMCHandlers.Initialize();
        }

        public void Dispose()
        {
            WinMMCHandlers.Uninitialize();
            LocalWebServer.Stop();
            // These statics are reset because later tests expect the defaults: no client, the
            // native engine present, no shell state, the default branding.
            ClientOSEnv.GladClient = null;
            ClientOSEnv.DotNetOnlyClient = false;
            ClientCtrl.ClientShellState = ClientState.None;
            BrandingMgrBase.ProductName = BrandingMgrBase.DefaultProductName;
            BrandingMgrBase.ProductIcon = null;
        }

        /// <summary>
        /// Posts to a route, asserts the status and gives the text.
        /// </summary>
        static string Post(string route, string body = "", int status = 200)
        {
            int got;
            string text = LocalWebServerTests.Post("/clientctrl/" + route, body, out got);
            // The failure message carries the route, the status and the reply text.
            Assert.True(got == status, route + ": " + got + " " + text);
            return text;
        }

        static JToken Json(string route, string body = "")
        {
            return JToken.Parse(Post(route, body));
        }

        /// <summary>
        /// Takes one string field from each element of a JSON array, Name by default.
        /// </summary>
        static IEnumerable<string> Names(JToken list, string field = "Name")
        {
            return list.Select(t => (string)t[field]);
        }

        static JToken Task(string id)
        {
            // Single fails the test when the task is missing or listed twice.
            return Json("getscheduledtasks").Single(t => (string)t["TaskId"] == id);
        }

        [Fact]
        public void StatusSysInfoIconAndSignOutFollowTheSession()
        {
            // With no session there is no AccessPoint, prodicon replies " " with 500, and signout
            // replies "false" with 500.
            Assert.Null((string)Json("status")["AccessPoint"]);
            Assert.Equal(" ", Post("prodicon", "", 500));
            Assert.Equal("false", Post("signout", "", 500));

            using (var cloud = new Cloud())
            {
                user.LoginResult lr = NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1");
                // The saved session is what the status and sign-out routes report and act on.
                ClientCtrl.SaveLoginSession(lr);
                TaskScheduler.Initialize(); // the signed-in user's own sync tasks
                ClientCtrl.ClientShellState = ClientState.Mounted;
                BrandingMgrBase.ProductName = "Harbor Drive";
                BrandingMgrBase.ProductIcon = "/portal/icons/brand.ico";

                JToken status = Json("status");
                Assert.Equal((int)ClientState.Mounted, (int)status["ClientShellState"]);
                Assert.Equal(lr.Token, (string)status["SessionToken"]);
                Assert.Equal("ann@example.com", (string)status["UserName"]);
                Assert.Equal("127.0.0.1", (string)status["CookieDomain"]);
                // status gives the icon as the access point followed by the icon path, while
                // prodicon gives the bare path.
                Assert.Equal(cloud.AccessPoint + "/portal/icons/brand.ico", (string)status["ProductIcon"]);
                Assert.Equal("/portal/icons/brand.ico", Post("prodicon"));

                // A saved quota of "0" is shown as Unlimited; 1536 bytes used is shown as 1.5 KB.
                WOSSettings.SetString("SavedQuota", "0");
                WOSSettings.SetString("SavedQuotaUsed", "1536");
                WOSSettings.SetString("DisableClientAttach", "1");
                // UI string 25 is returned as SyncStatus with the built-in product name replaced
                // by the current ProductName.
                BrandingMgrWin.AddGladBrandingUIString(25, "Everything is in Tallanor Cloud.");
                // UI string 29 is the paused text; %d is filled with the number of sub-tasks left,
                // 2 below.
                BrandingMgrWin.AddGladBrandingUIString(29, "Paused, %d left");
                // Counter 86 at 2048 shows as CacheSize "2 KB". Outbound bandwidth at 2560 shows
                // as UploadSpeed "2.5", which is 2560 / 1024.
                TraceCounter.SetCounter(86u, 2048u);
                TraceCounter.SetCounter(TraceCounter.BANDWIDTH_OUTBOUND_ID, 2560u);
                try
                {
                    JToken sys = Json("sysinfo");
                    Assert.Equal("ann@example.com", (string)sys["UserName"]);
                    Assert.Equal("Harbor Drive", (string)sys["Product"]);
                    Assert.Equal(ClientOSEnv.ClientVersion, (string)sys["ClientVersion"]);
                    Assert.True((bool)sys["DisableAttach"]);
                    Assert.Equal("1.5 KB/Unlimited", (string)sys["StorageQuota"]);
                    Assert.Equal("2 KB", (string)sys["CacheSize"]);
                    Assert.Equal("2.5", (string)sys["UploadSpeed"]);
                    Assert.Equal("Everything is in Harbor Drive.", (string)sys["SyncStatus"]);

                    // A quota of its own, and paused sync with work left.
                    WOSSettings.SetString("SavedQuota", "1048576");
                    SubTaskMgr.AddSubTask(TaskScheduler.SystemSyncTaskId, "a.txt", "Upload", 1);
                    SubTaskMgr.AddSubTask(TaskScheduler.SystemSyncDownTaskId, "b.txt", "Download", 1);
                    TaskScheduler.PauseSyncTask();
                    sys = Json("sysinfo");
                    // 1048576 bytes is 1 MB.
                    Assert.Equal("1.5 KB/1 MB", (string)sys["StorageQuota"]);
                    Assert.Equal((int)SyncTaskStatus.Pausing, (int)sys["TaskStatus"]);
                    // One upload sub-task and one download sub-task make 2 left.
                    Assert.Equal("Paused, 2 left", (string)sys["SyncStatus"]);
                }
                finally
                {
                    // The counters are set back to zero in finally, so no other test sees these
                    // values.
                    TraceCounter.SetCounter(86u, 0u);
                    TraceCounter.SetCounter(TraceCounter.BANDWIDTH_OUTBOUND_ID, 0u);
                }

                var client = new Client();
                ClientOSEnv.GladClient = client;
                Assert.Equal("true", Post("signout"));
                // Sign-out called LogoutClient once, with true.
                Assert.Equal(new[] { true }, client.Logouts);
            }
        }

        [Fact]
        public unsafe void TasksArePausedStartedCountedAndDeleted()
        {
            string up = TaskScheduler.SystemSyncTaskId, down = TaskScheduler.SystemSyncDownTaskId;
            // AddScheduledTask returns the new task's id, and the listing puts it before the two
            // system sync tasks.
            string backup = TaskScheduler.AddScheduledTask("Backup", "Backup", mRoot);
            Assert.Equal(new[] { backup, up, down }, Names(Json("getscheduledtasks"), "TaskId"));

            Post("pausetask", backup);
            Assert.Equal((int)SyncTaskStatus.Pausing, (int)Task(backup)["Status"]);
            Post("resumetask", backup);
            Assert.False((bool)Task(backup)["Paused"]);
            Post("forcestart", backup);
            // forcestart moves NextRun to about now; one minute of slack covers the round trip.
            Assert.True(DateTime.Parse((string)Task(backup)["NextRun"]) > DateTime.Now.AddMinutes(-1));

            Post("pausesynctask");
            // pausesynctask pauses both system sync tasks together.
            Assert.True((bool)Task(up)["Paused"] && (bool)Task(down)["Paused"]);
            Assert.Equal((int)SyncTaskStatus.Pausing, (int)Json("syncstatus")["TaskStatus"]);
            Post("resumesynctask");
            SubTaskMgr.SetSubTaskState(down, SubTaskMgr.AddSubTask(down, "d.txt", "Download", 1), SubTaskState.Failed, "gone");
            // Sync status covers both system tasks: one sub-task in all, and it has failed, so the
            // status is Error.
            JToken sync = Json("syncstatus");
            Assert.Equal((int)SyncTaskStatus.Error, (int)sync["TaskStatus"]);
            Assert.Equal(new[] { 1, 1 }, new[] { (int)sync["TotalSub"], (int)sync["Failed"] });

            // A verify error counts as pending in a task's figures.
            SubTaskMgr.SetSubTaskState(backup, SubTaskMgr.AddSubTask(backup, "a", "Backup", 1), SubTaskState.Running, null);
            SubTaskMgr.SetSubTaskState(backup, SubTaskMgr.AddSubTask(backup, "b", "Backup", 1), SubTaskState.VerifyError, "hash");
            JToken stats = Json("taskstats", backup);
            Assert.Equal((int)SyncTaskStatus.Processing, (int)stats["TaskStatus"]);
            // One Running sub-task and one VerifyError sub-task give 2 in total, 1 running and 1
            // pending, and the status is Processing.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { (int)stats["TotalSub"], (int)stats["Running"], (int)stats["Pending"] });
            // An unknown task id gives 500 with "failed to query".
            Assert.Equal("failed to query", Post("taskstats", "no-such-task", 500));

            // The native engine's live view of the task.
            Assert.True(RunningScheduledTask.Initialize());
            using (var view = new MemoryMappedFile("WOSSYSTRACEINFOSTASKV2", 4096))
            {
                var info = (RunningScheduledTask.SCHEDULEDTASKINFO*)view.MemoryBlock;
                // Status records follow the header directly, so info + 1 points at the first
                // record.
                var st = (RunningScheduledTask.SCHEDULEDTASKSTATUS*)(info + 1);
                // The task id is stored as the 16 bytes from Guid.ToByteArray.
                byte[] id = new Guid(backup).ToByteArray();
                for (int b = 0; b < 16; b++) st->TaskId[b] = id[b];
                st->TotalSub = 12; st->Processed = 5; st->TaskSize = 4000; st->ProcessedSize = 1000; st->Speed = 300;
                // Count is set after the record is filled, so only a complete record is counted.
                info->Count = 1;
                try
                {
                    // The route reports TaskSize as TotalSize and ProcessedSize as Processing.
                    JToken live = Json("getstaskinfoex1", backup);
                    Assert.Equal(new long[] { 12, 5, 4000, 1000, 300 },
                        new[] { "TotalSub", "Processed", "TotalSize", "Processing", "Speed" }.Select(f => (long)live[f]));
                    // A body that does not parse as a task id also gives "failed to query".
                    Assert.Equal("failed to query", Post("getstaskinfoex1", "not a task id", 500));
                }
                finally
                {
                    // The count goes back to zero in finally, so later readers of the view see no
                    // tasks.
                    info->Count = 0;
                }
            }

            Post("deletetask", backup);
            Assert.Equal(new[] { up, down }, Names(Json("getscheduledtasks"), "TaskId"));
        }

        [Fact]
        public unsafe void SubtasksAreListedByStateDeletedAndTracked()
        {
            string up = TaskScheduler.SystemSyncTaskId, down = TaskScheduler.SystemSyncDownTaskId;
            // AddSubTask returns an int id, which deletesubtask takes below.
            int a = SubTaskMgr.AddSubTask(up, "a.txt", "Upload", 10);
            SubTaskMgr.AddSubTask(up, "c.txt", "Upload", 30);
            SubTaskMgr.SetSubTaskState(up, SubTaskMgr.AddSubTask(up, "b.txt", "Upload", 20), SubTaskState.Failed, "timeout");
            SubTaskMgr.SetSubTaskState(down, SubTaskMgr.AddSubTask(down, "d.txt", "Download", 40), SubTaskState.SystemFailed, "too long");

            // Pending lists the sub-tasks that have not failed, in the order they were added, so
            // b.txt is left out.
            Assert.Equal(new[] { "a.txt", "c.txt" }, Names(Json("pendingsubtasks", up)));
            JToken failed = Json("failedsubtasks", up).Single();
            Assert.Equal(new[] { "b.txt", "timeout" }, new[] { (string)failed["Name"], (string)failed["Reason"] });
            // SystemFailed sub-tasks are listed across tasks, each with its owning TaskId.
            JToken system = Json("getsystemfailedtasks").Single();
            Assert.Equal(new[] { "d.txt", down }, new[] { (string)system["Name"], (string)system["TaskId"] });

            // The body is the task id and the sub-task id on separate lines.
            Assert.Equal("done", Post("deletesubtask", up + "\n" + a));
            Assert.Equal(new[] { "c.txt" }, Names(Json("pendingsubtasks", up)));
            // A body without the second line gives "Bad parameter"; a sub-task id that is not a
            // number gives 500.
            Assert.Equal("Bad parameter", Post("deletesubtask", up, 500));
            Post("deletesubtask", up + "\nfirst", 500);

            Assert.True(RunningScheduledTask.Initialize());
            Assert.True(TaskScoreBoard.Initialize());
            using (var stasks = new MemoryMappedFile("WOSSYSTRACEINFOSTASKV2", 4096))
            using (var board = new MemoryMappedFile("WOSSYSTRACEINFORTASK", 4096))
            {
                var info = (RunningScheduledTask.SCHEDULEDTASKINFO*)stasks.MemoryBlock;
                // "true" and "false" set Flags to 1 and 0; any other text gives 500.
                Post("enablequicktrack", "true");
                Assert.Equal(1u, info->Flags);
                Post("enablequicktrack", "false");
                Assert.Equal(0u, info->Flags);
                Post("enablequicktrack", "soon", 500);

                var rinfo = (TaskScoreBoard.RUNNINGTASKINFO*)board.MemoryBlock;
                var rt = (TaskScoreBoard.RUNNINGTASKSTATUS*)(rinfo + 1);
                string sub = Guid.NewGuid().ToString();
                // The name is written as the single byte 'c' followed by a terminating zero.
                byte[] owner = new Guid(up).ToByteArray(), id = new Guid(sub).ToByteArray(), name = { (byte)'c', 0 };
                for (int b = 0; b < 16; b++) { rt->OwnerId[b] = owner[b]; rt->TaskId[b] = id[b]; }
                for (int b = 0; b < name.Length; b++) rt->TaskName[b] = name[b];
                rt->Progress = 7;
                rinfo->Count = 1;
                try
                {
                    JToken running = Json("runningsubtasks", up).Single();
                    Assert.Equal(new[] { sub, "c", "7" }, new[] { (string)running["TaskId"], (string)running["Name"], (string)running["Progress"] });
                    // Only records whose OwnerId matches the posted task come back.
                    Assert.Empty(Json("runningsubtasks", down));
                }
                finally
                {
                    rinfo->Count = 0;
                }
            }
        }

        [Fact]
        public void FoldersAreAttachedStoppedDetachedAndExcluded()
        {
            string docs = Directory.CreateDirectory(Path.Combine(mRoot, "Docs")).FullName;
            string pics = Directory.CreateDirectory(Path.Combine(mRoot, "Pics")).FullName;
            // The body is the local path, a line break, then the cloud path. Success replies with
            // empty text, and a CRLF break is accepted as well.
            Assert.Equal("", Post("attachfolder", docs + "\n/Docs"));
            Post("attachfolder", pics + "\r\n/Pics");
            Assert.Equal("Bad parameter", Post("attachfolder", docs, 500));
            // A local folder that does not exist fails with "Access Denied" in the reply.
            Assert.Equal("failed to attach: Access Denied", Post("attachfolder", Path.Combine(mRoot, "Gone") + "\n/Gone", 500));
            JToken attached = Json("getattachfolders");
            Assert.Equal(new[] { "/Docs", "/Pics" }, Names(attached, "CloudFolder"));
            Assert.Equal(docs, (string)attached[0]["LocalFolder"]);

            Post("stopsync", "/Pics");
            Post("detach", docs);
            // LocalFoldersEx holds one line per folder: local path, cloud path, then two flags.
            // stopsync set Pics' first flag to 1, and detach set Docs' second flag to 1.
            Assert.Equal(docs + "\t/Docs\t0\t1\n" + pics + "\t/Pics\t1\t0\n", WOSSettings.GetString("LocalFoldersEx"));
            // The detached folder stays in the setting but no longer appears in the route's list.
            Assert.Equal(new[] { "/Pics" }, Names(Json("getattachfolders"), "CloudFolder"));

            Post("addexcludedfolder", @"C:\Temp");
            Post("addexcludedfolder", @"D:\Build");
            Assert.Equal(new[] { @"C:\Temp", @"D:\Build" }, Json("getexcludedfolders").Select(t => (string)t));
            // Removal matches the path without regard to case.
            Post("removeexcludedfolder", @"c:\temp");
            Assert.Equal(new[] { @"D:\Build" }, Json("getexcludedfolders").Select(t => (string)t));
        }

        [Fact]
        public void OfflineFoldersForcedDownloadAndTheCache()
        {
            Post("enableoffline", "/Docs");
            Post("enableoffline", "/Books");
            Post("disableoffline", "/Docs");
            // Disabling one folder leaves the other offline.
            Assert.Equal(new[] { "/Books" }, Names(Json("getofflinefolders")));

            using (var cloud = new Cloud())
            {
                Assert.True(NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
                string docs = Directory.CreateDirectory(Path.Combine(mRoot, "Documents")).FullName;
                Post("attachfolder", docs + "\n/Documents");
                Post("forcedownload", "/Documents");
                Assert.Equal(File.ReadAllBytes(Path.Combine(cloud.DataDir, "files", "ann@example.com", "Documents", "welcome.txt")),
                    File.ReadAllBytes(Path.Combine(docs, "welcome.txt")));
            }

            // A client without the native engine keeps no cache of its own to purge.
            string cache = Directory.CreateDirectory(Path.Combine(mRoot, "cache", "data")).FullName;
            // With DotNetOnlyClient set, purgecache leaves the cache folder as it is.
            ClientOSEnv.DotNetOnlyClient = true;
            Post("purgecache");
            Assert.True(Directory.Exists(cache));
            ClientOSEnv.DotNetOnlyClient = false;
            Post("purgecache");
            // Without that flag the cache's contents are removed, while the cache folder itself
            // remains.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(mRoot, "cache")));
        }

        [Fact]
        public void PolicySettingsSetTheTraceLevelAndEventsAreLogged()
        {
            // The trace level is saved here and restored in finally, so later tests run at the
            // level they started with.
            uint level = ClientOSEnv.GetTraceLevel();
            try
            {
                Post("setdevicepolicysetting", "BandwidthLimit\n200");
                // A numeric TraceLevel sets the live level. A "TraceLevel@1" entry with text is
                // stored but leaves the level at 1.
                Post("setdevicepolicysetting", "TraceLevel\n1");
                Assert.Equal(1u, ClientOSEnv.GetTraceLevel());
                Post("setdevicepolicysetting", "TraceLevel@1\nlots");
                Assert.Equal(1u, ClientOSEnv.GetTraceLevel());
                // A body without a value line gives "Bad parameter".
                Assert.Equal("Bad parameter", Post("setdevicepolicysetting", "TraceLevel", 500));
                JToken policies = Json("getdevicepolicysettings");
                Assert.True((bool)policies["Success"]);
                // Entries come back as Name=Value pairs, in the order the route lists them.
                Assert.Equal(new[] { "BandwidthLimit=200", "TraceLevel=1", "TraceLevel@1=lots", "TraceLevel@1=1" },
                    policies["MetaList"].Select(v => v["Name"] + "=" + v["Value"]));
            }
            finally
            {
                TraceCounterWin.SetTraceLevel(level);
            }

            // A new random source name gives a new event log, so it holds only this test's
            // entries.
            string product = "Acme" + Guid.NewGuid().ToString("N").Substring(0, 6);
            WinLogEvent.InstallDataSourece(product);
            // The body is the message, a line break, then the type. 1 gives Error, text that is
            // not a number gives Information, and a body without a type line gives "Bad
            // parameter".
            Post("logevent", "sync failed\n1");
            Post("logevent", "drive mounted\nsoon");
            Assert.Equal("Bad parameter", Post("logevent", "no type", 500));
            // The log is named after the source, followed by " Events".
            using (var log = new EventLog(product + " Events"))
            {
                var entries = log.Entries.Cast<EventLogEntry>().ToList();
                Assert.Equal(new[] { "sync failed", "drive mounted" }, entries.Select(e => e.Message));
                Assert.Equal(new[] { "Error", "Information" }, entries.Select(e => e.EntryType.ToString()));
            }
        }

        [Fact]
        public void DevicesAndUserSettingsComeFromTheCloud()
        {
            using (var cloud = new Cloud())
            {
                Assert.True(NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
                Assert.Equal(new[] { "ANN-LAPTOP", "ANN-DESK" }, Names(Json("enumuserdevices")["Devices"]));
                JToken settings = Json("getusersettings", "7c1d3e5f-2a4b-4c6d-8e0f-3a5b7c9d1e02");
                // User settings come back as a MetaList of Name/Value pairs.
                Assert.Equal("512", (string)settings["MetaList"].Single(v => (string)v["Name"] == "BandwidthLimitKB")["Value"]);
            }
        }

        [Fact]
        public void UninitializeTakesTheRoutesAway()
        {
            WinMMCHandlers.Uninitialize();
            // The server keeps running, but once Uninitialize has run every route below answers
            // 404 with "not found".
            foreach (string route in new[] { "status", "sysinfo", "prodicon", "signout", "syncstatus", "getscheduledtasks",
                "pausetask", "resumetask", "forcestart", "deletetask", "pausesynctask", "resumesynctask", "taskstats",
                "getstaskinfoex1", "pendingsubtasks", "failedsubtasks", "runningsubtasks", "getsystemfailedtasks",
                "enablequicktrack", "attachfolder", "getattachfolders", "detach", "stopsync",
                "getexcludedfolders", "addexcludedfolder", "removeexcludedfolder", "getofflinefolders", "enableoffline",
                "disableoffline", "forcedownload", "purgecache", "getdevicepolicysettings", "setdevicepolicysetting" })
                Assert.Equal("not found", Post(route, "", 404));
        }
    }
}
