using System;
using System.IO;
using System.Linq;
using GladCoreLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClientShell.Tests
{
    /// <summary>
    /// Backup sets, snapshots and restore tasks through the console's routes (WinMMCHandlers on the
    /// local web server), signed in to the cloud stand-in as ann.
    /// </summary>
    public class BackupTests : IDisposable
    {
        readonly Cloud mCloud = new Cloud();
        readonly string mRoot, mSrc, mRel;
        readonly byte[] mA, mB, mC;

        public BackupTests()
        {
            mRoot = TestProfile.New();
            Assert.True(NamespaceAPI.LoginToCloud(mCloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
            // The port must be free and set in the settings before Start reads it.
            WOSSettings.SetString("LocalWebServerPort", "" + CloudServer.CloudServer.FreePort());
            Assert.True(LocalWebServer.Start().Success);
            WinMMCHandlers.Initialize();

            // A folder with several files, one of them in a subfolder; b.bin takes two chunks.
            mSrc = Path.Combine(mRoot, "docs");
            Directory.CreateDirectory(Path.Combine(mSrc, "sub"));
            mA = Bytes("a.txt", 3000);
            mB = Bytes("b.bin", 1300000);
            mC = Bytes(Path.Combine("sub", "c.txt"), 10);
            // This is the source path as it appears inside a snapshot: the colon is dropped,
            // backslashes become slashes and outer slashes are trimmed, so C:\x\docs becomes
            // C/x/docs.
            mRel = mSrc.Replace(":", "").Replace('\\', '/').Trim('/');
        }

        public void Dispose()
        {
            LocalWebServer.Stop();
            mCloud.Dispose();
        }

        byte[] Bytes(string name, int size)
        {
            byte[] bytes = new byte[size];
            // Seeding Random with the size makes each file's bytes repeatable, and the three sizes
            // differ, so the three files differ too.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(mSrc, name), bytes);
            return bytes;
        }

        static string Body(object body)
        {
            // A string goes out as it is, for routes whose body is not JSON, such as
            // setbackupsetname's id, newline, name. Anything else is serialized to JSON.
            return body as string ?? JsonConvert.SerializeObject(body);
        }

        /// <summary>
        /// A route that must succeed: its JSON reply.
        /// </summary>
        static JToken Call(string route, object body = null)
        {
            int status;
            string text = LocalWebServerTests.Post("/clientctrl/" + route, Body(body ?? ""), out status);
            Assert.True(status == 200, route + ": " + text);
            return JToken.Parse(text);
        }

        /// <summary>
        /// A route that must fail: its reason.
        /// </summary>
        static string Failure(string route, object body)
        {
            int status;
            string text = LocalWebServerTests.Post("/clientctrl/" + route, Body(body), out status);
            // A failing route answers 500 with its reason as the text, so tests look for words in
            // it.
            Assert.True(status == 500, route + ": " + text);
            return text;
        }

        string AddSet(string name)
        {
            return (string)Call("addbackupset", new { Name = name, TargetFolders = new[] { mSrc } })["BackupSetId"];
        }

        /// <summary>
        /// A new set of the source folder, backed up once: its id and snapshot.
        /// </summary>
        string BackedUp(out string snapshot)
        {
            string id = AddSet("Docs");
            // forcestartbackupset runs the set at once and names the snapshot that run made.
            snapshot = (string)Call("forcestartbackupset", new { BackupSetId = id })["Snapshot"];
            return id;
        }

        void AssertRestored(string folder)
        {
            Assert.Equal(mA, File.ReadAllBytes(Path.Combine(folder, "a.txt")));
            Assert.Equal(mB, File.ReadAllBytes(Path.Combine(folder, "b.bin")));
            Assert.Equal(mC, File.ReadAllBytes(Path.Combine(folder, "sub", "c.txt")));
        }

        [Fact]
        public void BackupSetsKeepTheirNameScheduleTargetsAndPauseUntilDeleted()
        {
            string other = Directory.CreateDirectory(Path.Combine(mRoot, "other")).FullName;
            string third = Directory.CreateDirectory(Path.Combine(mRoot, "third")).FullName;
            // A target folder that does not exist is refused, and so is a set without a Name.
            Assert.Contains("no folder", Failure("addbackupset", new { Name = "X", TargetFolders = new[] { mSrc + "-gone" } }));
            Failure("addbackupset", new { TargetFolders = new[] { mSrc } });
            string id = AddSet("Docs");

            Assert.Equal("Work", (string)Call("setbackupsetname", id + "\nWork")["Name"]);
            JToken set = Call("getbackupsets").Single();
            Assert.Equal(id, (string)set["BackupSetId"]);
            Assert.Equal("Work", (string)set["Name"]);
            Assert.Equal(new[] { mSrc }, set["TargetFolders"].Select(t => (string)t));

            // Without NextRun, the next run is set one interval from now; the 29 to 31 minute
            // window allows for time spent in the call.
            JToken schedule = Call("saveschedulesetting", new { BackupSetId = id, IntervalMinutes = 30 });
            Assert.InRange(DateTime.Parse((string)schedule["NextRun"]).ToUniversalTime(), DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(31));
            Call("saveschedulesetting", new { BackupSetId = id, IntervalMinutes = 60, NextRun = "2030-01-02T08:00:00Z" });
            // A NextRun that does not parse as a time is refused.
            Failure("saveschedulesetting", new { BackupSetId = id, IntervalMinutes = 60, NextRun = "soon" });
            schedule = Call("getbackupschedule", new { BackupSetId = id });
            Assert.Equal(60, (int)schedule["IntervalMinutes"]);
            Assert.Equal(new DateTime(2030, 1, 2, 8, 0, 0, DateTimeKind.Utc), DateTime.Parse((string)schedule["NextRun"]).ToUniversalTime());

            // Adding mSrc again does not duplicate it, as the list read back below shows.
            Call("addtargetfoders", new { BackupSetId = id, TargetFolders = new[] { other, mSrc } });
            Call("edittargetfoder", new { BackupSetId = id, Folder = other, NewFolder = third });
            // A second rename fails because other is no longer a target, and a folder that does
            // not exist cannot be added.
            Failure("edittargetfoder", new { BackupSetId = id, Folder = other, NewFolder = third });
            Failure("addtargetfoders", new { BackupSetId = id, TargetFolders = new[] { other + "-gone" } });
            Assert.Equal(new[] { mSrc, third }, Call("getbackuptargetfoledrs", new { BackupSetId = id })["TargetFolders"].Select(t => (string)t));
            Call("deletetargetfoder", new { BackupSetId = id, Folder = third });
            // A target that was already deleted cannot be deleted again.
            Failure("deletetargetfoder", new { BackupSetId = id, Folder = third });
            Assert.Equal(new[] { mSrc }, Call("getbackuptargetfoledrs", new { BackupSetId = id })["TargetFolders"].Select(t => (string)t));

            Assert.True((bool)Call("pausebackupset", new { BackupSetId = id })["Paused"]);
            JToken status = Call("getbackupsetstatus", new { BackupSetId = id });
            // A paused set reports SyncTaskStatus.Pausing as its status.
            Assert.Equal((int)SyncTaskStatus.Pausing, (int)status["Status"]);
            Assert.False((bool)Call("resumebackupset", new { BackupSetId = id })["Paused"]);

            Call("deletebackupset", new { BackupSetId = id });
            Assert.Empty(Call("getbackupsets"));
            // The set's id is also its TaskScheduler task id, and deleting the set removes that
            // scheduled task.
            Assert.DoesNotContain(TaskScheduler.GetScheduleTasks(), t => t.TaskId == id);
        }

        [Fact]
        public void ARunCopiesEveryFileIntoANewSnapshotOneSubtaskEachAndIsRecorded()
        {
            string snapshot;
            string id = BackedUp(out snapshot);
            // A named snapshot copies the same three files with one subtask each, so Done is 3.
            JToken named = Call("addbackupsetsnapshot", new { BackupSetId = id, Name = "before-upgrade" });
            Assert.Equal(3, (int)named["Done"]);
            Assert.Equal(0, (int)named["Failed"]);
            // A snapshot name the set already uses is refused.
            Failure("addbackupsetsnapshot", new { BackupSetId = id, Name = "before-upgrade" });

            string store = Path.Combine(mCloud.DataDir, "files", "ann@example.com", "Backups", Environment.MachineName, id);
            foreach (string snap in new[] { snapshot, "before-upgrade" })
                AssertRestored(Path.Combine(store, snap, mRel));

            JToken runs = Call("getbackuptaskruns", new { BackupSetId = id });
            // Runs are listed newest first.
            Assert.Equal(new[] { "before-upgrade", snapshot }, runs.Select(r => (string)r["Snapshot"]));
            Assert.Equal(3, (int)runs[1]["Total"]);
            JToken counts = Call("getbackuptaskcountbystatus", new { BackupSetId = id });
            Assert.Equal(3, (int)counts["Done"]);
            Assert.Equal(0, (int)counts["Failed"] + (int)counts["Pending"]);
            Assert.Empty(Call("getbackuppendingtasks", new { BackupSetId = id }));
            Assert.Equal("before-upgrade", (string)Call("getbackupsetstatus", new { BackupSetId = id })["LastRun"]["Snapshot"]);

            // A target folder gone is one failed subtask of the next run.
            Call("addtargetfoders", new { BackupSetId = id, TargetFolders = new[] { Directory.CreateDirectory(Path.Combine(mRoot, "gone")).FullName } });
            Directory.Delete(Path.Combine(mRoot, "gone"));
            JToken run = Call("forcestartbackupset", new { BackupSetId = id });
            // Four subtasks run: the three files plus one for the missing folder, which is the
            // only failure.
            Assert.Equal(4, (int)run["Total"]);
            Assert.Equal(1, (int)run["Failed"]);
            Assert.Equal(1, (int)Call("getbackuptaskcountbystatus", new { BackupSetId = id })["Failed"]);
        }

        [Fact]
        public void APausedSetDoesNotRunOnScheduleAndRunsAgainWhenResumed()
        {
            string id = AddSet("Docs");
            Func<DateTime> next = () => DateTime.Parse((string)Call("getbackupschedule", new { BackupSetId = id })["NextRun"]).ToUniversalTime();
            // A time five minutes in the past makes the set due at once.
            DateTime due = DateTime.UtcNow.AddMinutes(-5);
            Call("pausebackupset", new { BackupSetId = id });
            Call("saveschedulesetting", new { BackupSetId = id, IntervalMinutes = 60, NextRun = due.ToString("o") });
            // A paused set is skipped even though it is due.
            ClientBackupMgr.RunDueBackupSets();
            Assert.Empty(Call("getbackuptaskruns", new { BackupSetId = id }));

            Call("resumebackupset", new { BackupSetId = id });
            ClientBackupMgr.RunDueBackupSets();
            Assert.Single(Call("getbackuptaskruns", new { BackupSetId = id }));
            // The next run is one interval after this one was due.
            Assert.Equal(due.AddMinutes(60).ToString("s"), next().ToString("s"));
            // The next run now lies in the future, so no set is due and the call returns 0, the
            // count of sets it ran.
            Assert.Equal(0, ClientBackupMgr.RunDueBackupSets());

            // Overdue by several intervals: one run, then the next on its own timeline.
            due = DateTime.UtcNow.AddMinutes(-150);
            // With a 60-minute interval and 150 minutes overdue, NextRun moves by whole intervals
            // until it is in the future: -90, -30, then +30, which is due plus 180.
            Call("saveschedulesetting", new { BackupSetId = id, IntervalMinutes = 60, NextRun = due.ToString("o") });
            Assert.Equal(1, ClientBackupMgr.RunDueBackupSets());
            Assert.Equal(due.AddMinutes(180).ToString("s"), next().ToString("s"));

            // The scheduler's own start-now makes the set due.
            LocalWebServerTests.Post("/clientctrl/forcestart", id, out int status);
            Assert.Equal(200, status);
            // The run itself happens in this call, bringing the set to three runs.
            ClientBackupMgr.RunDueBackupSets();
            Assert.Equal(3, Call("getbackuptaskruns", new { BackupSetId = id }).Count());
        }

        [Fact]
        public void ARunningSetShowsItsFiguresAndTheSubtaskBeingCopied()
        {
            // Both must report success before the run whose figures are read below.
            Assert.True(RunningScheduledTask.Initialize() && TaskScoreBoard.Initialize());
            string many = Directory.CreateDirectory(Path.Combine(mRoot, "many")).FullName;
            // There are 80 files of 1000 bytes each, 80000 bytes in all, so the run lasts long
            // enough to be observed while the routes are polled.
            for (int i = 0; i < 80; i++) File.WriteAllText(Path.Combine(many, i + ".txt"), new string('m', 1000));
            string id = (string)Call("addbackupset", new { Name = "Many", TargetFolders = new[] { many } })["BackupSetId"];
            // forcestartbackupset replies only when its run ends, so it runs on a thread-pool
            // task. The loop polls until all 80 subtasks are counted and one is seen running, or
            // until the run finishes.
            var run = System.Threading.Tasks.Task.Run(() => Call("forcestartbackupset", new { BackupSetId = id }));
            JToken info = null, running = null;
            while (!run.IsCompleted && (info == null || (int)info["TotalSub"] != 80 || !running.Any()))
            {
                info = Call("getstaskinfoex1", id);
                running = Call("runningsubtasks", id);
            }
            // One set is running over all 80000 bytes, and its single running subtask is one
            // 1000-byte file from the folder.
            Assert.Equal(1, (int)info["Running"]);
            Assert.Equal(80000, (long)info["TotalSize"]);
            Assert.Equal(id, (string)running.Single()["OwnerId"]);
            Assert.Equal(1000, (long)running.Single()["TotalProgress"]);
            Assert.StartsWith(many, (string)running.Single()["Target"]);

            Assert.Equal(80, (int)run.Result["Done"]);
            // Once the run ends, its figures are cleared.
            Assert.Equal(0, (int)Call("getstaskinfoex1", id)["TotalSub"]);
            Assert.Empty(Call("runningsubtasks", id));
        }

        [Fact]
        public void SnapshotsAreListedAndBrowsedForThisDeviceAndTheUsersOthers()
        {
            string snapshot;
            string id = BackedUp(out snapshot);
            JToken snap = Call("enumsnapshots", new { BackupSetId = id }).Single();
            Assert.Equal(snapshot, (string)snap["Name"]);
            // Folder is a path inside the snapshot, with mRel standing for the source root; each
            // item carries its size, and sub is marked IsFolder.
            JToken top = Call("listsnapshot", new { BackupSetId = id, Snapshot = snapshot, Folder = mRel });
            Assert.Equal(new[] { "a.txt", "b.bin", "sub" }, top.Select(i => (string)i["Name"]));
            Assert.Equal(1300000, (long)top[1]["Size"]);
            Assert.True((bool)top[2]["IsFolder"]);
            Assert.Equal("c.txt", (string)Call("listsnapshot", new { BackupSetId = id, Snapshot = snapshot, Folder = mRel + "/sub" }).Single()["Name"]);
            // A folder the snapshot does not hold is refused.
            Failure("listsnapshot", new { BackupSetId = id, Snapshot = snapshot, Folder = mRel + "/none" });

            // What ann's desktop backed up.
            const string desk = "7c1d3e5f-2a4b-4c6d-8e0f-3a5b7c9d1e02", bobs = "9e3f5a7b-4c6d-4e8f-a0b1-5c7d9e1f3a03";
            // A snapshot of the desk device is made by hand, laid out as a run would lay it: set
            // id, snapshot name, then the path.
            string deskSnap = Path.Combine(mCloud.DataDir, "files", "ann@example.com", "Backups", "ANN-DESK", "set1", "20240501-101010-000");
            Directory.CreateDirectory(Path.Combine(deskSnap, "C", "Users", "ann"));
            File.WriteAllText(Path.Combine(deskSnap, "C", "Users", "ann", "notes.txt"), "from the desk");
            JToken deskSnapshot = Call("enumdevicesnapshots", new { DeviceId = desk }).Single();
            Assert.Equal("set1", (string)deskSnapshot["BackupSetId"]);
            Assert.Equal("20240501-101010-000", (string)deskSnapshot["Name"]);
            var where = new { DeviceId = desk, BackupSetId = "set1", Snapshot = "20240501-101010-000", Folder = "C/Users/ann" };
            Assert.Equal("notes.txt", (string)Call("listdevicesnapshot", where).Single()["Name"]);
            string dst = Path.Combine(mRoot, "from-desk");
            // With a DeviceId, the restore reads that device's snapshot, and each item lands in
            // the destination under its last name, so notes.txt arrives directly in dst.
            Call("addrestoretask", new { where.DeviceId, where.BackupSetId, where.Snapshot, Items = new[] { "C/Users/ann/notes.txt" }, Destination = dst });
            Assert.Equal("from the desk", File.ReadAllText(Path.Combine(dst, "notes.txt")));

            // The second id is not one of the signed-in user's devices, so both of its routes are
            // refused.
            Assert.Contains("no device", Failure("enumdevicesnapshots", new { DeviceId = bobs }));
            Failure("listdevicesnapshot", new { DeviceId = bobs, where.BackupSetId, where.Snapshot, where.Folder });
        }

        [Fact]
        public void ARestoreWritesTheSnapshotsFilesIntoAnotherFolderWithTheSameBytes()
        {
            string snapshot;
            string id = BackedUp(out snapshot);
            string dst = Path.Combine(mRoot, "restored");
            // Restoring the source root puts it in the destination under its last part, docs, and
            // the reply comes only after the task has reached Completed.
            JToken task = Call("addrestoretask", new { BackupSetId = id, Snapshot = snapshot, Items = new[] { mRel }, Destination = dst });
            Assert.Equal("Completed", (string)task["State"]);
            AssertRestored(Path.Combine(dst, "docs"));

            string tid = (string)task["RestoreTaskId"];
            Assert.Equal(tid, (string)Call("getrestoretasks").Single()["RestoreTaskId"]);
            Assert.Equal(dst, (string)Call("getrestoretask", new { RestoreTaskId = tid })["Destination"]);
            JToken items = Call("getrestoretaskitems", new { RestoreTaskId = tid });
            // Item names are snapshot paths, so mRel and its slash are cut off before comparing.
            Assert.Equal(new[] { "a.txt", "b.bin", "sub/c.txt" }, items.Select(i => ((string)i["Name"]).Substring(mRel.Length + 1)).OrderBy(n => n));
            Assert.All(items, i => Assert.Equal((int)SubTaskState.Done, (int)i["State"]));
            Assert.Equal(3, Call("getrestoreaudits", new { RestoreTaskId = tid }).Count(a => (string)a["Result"] == "Done"));
            Assert.Equal(3, (int)Call("getrestorependingtaskcount", new { RestoreTaskId = tid })["Done"]);
            Assert.Empty(Call("getrestorependingtasks", new { RestoreTaskId = tid }));
            Assert.Empty(Call("getrestorerunningtasks", ""));

            // An item the snapshot does not hold fails the request with a reason tagged [restore],
            // and a request without Items or Destination fails too.
            Assert.Contains("[restore]", Failure("addrestoretask", new { BackupSetId = id, Snapshot = snapshot, Items = new[] { mRel + "/none" }, Destination = dst }));
            Failure("addrestoretask", new { BackupSetId = id, Snapshot = snapshot });
        }

        [Fact]
        public void AFailedRestoreIsRetriedForItsFailedFilesAndThenDeleted()
        {
            string snapshot;
            string id = BackedUp(out snapshot);
            // A file where the destination folder must go: every file fails.
            string dst = Path.Combine(mRoot, "blocked");
            File.WriteAllText(dst, "");
            // Each of the two items holds one file, so two files fail and two audits record it.
            JToken task = Call("addrestoretask", new { BackupSetId = id, Snapshot = snapshot, Items = new[] { mRel + "/sub", mRel + "/a.txt" }, Destination = dst });
            string tid = (string)task["RestoreTaskId"];
            Assert.Equal("Failed", (string)task["State"]);
            Assert.Equal(2, (int)task["Counts"]["Failed"]);
            Assert.Equal(2, Call("getrestoreaudits", new { RestoreTaskId = tid }).Count(a => (string)a["Result"] == "Failed"));

            File.Delete(dst);
            // Once the path is free, the retry runs the failed files again and the task becomes
            // Completed.
            task = Call("retryrestoretask", new { RestoreTaskId = tid });
            Assert.Equal("Completed", (string)task["State"]);
            Assert.Equal(mA, File.ReadAllBytes(Path.Combine(dst, "a.txt")));
            Assert.Equal(mC, File.ReadAllBytes(Path.Combine(dst, "sub", "c.txt")));
            // A task with no failed files left cannot be retried.
            Assert.Contains("nothing failed", Failure("retryrestoretask", new { RestoreTaskId = tid }));

            Call("deleterestoretask", new { RestoreTaskId = tid });
            Assert.Empty(Call("getrestoretasks"));
            // Deleting a restore task drops its record but leaves the restored files in place.
            Assert.True(File.Exists(Path.Combine(dst, "a.txt")));
        }

        [Fact]
        public void AnUnknownIdGivesAFailureReplyOnEveryRoute()
        {
            // One body carries every field these routes read, with unknown ids and real folders,
            // so each failure comes from the unknown id, which the reason names.
            var unknown = new { BackupSetId = "no-such-set", RestoreTaskId = "no-such-task", Snapshot = "x", Name = "x", Folder = "x", NewFolder = mSrc, TargetFolders = new[] { mSrc }, Destination = mRoot };
            foreach (string route in new[] { "getbackupsetstatus", "pausebackupset", "resumebackupset", "forcestartbackupset", "addbackupsetsnapshot",
                "deletebackupset", "edittargetfoder", "addtargetfoders", "deletetargetfoder", "enumsnapshots", "listsnapshot", "getbackuptaskruns",
                "getbackuppendingtasks", "getbackuptaskcountbystatus", "getbackuptargetfoledrs", "getbackupschedule", "saveschedulesetting",
                "addrestoretask", "deleterestoretask", "retryrestoretask", "getrestoreaudits", "getrestorependingtasks", "getrestorependingtaskcount",
                "getrestoretask", "getrestoretaskitems" })
                Assert.Contains("no-such", Failure(route, unknown));
            Assert.Contains("no-such-set", Failure("setbackupsetname", "no-such-set\nWork"));
            // A body that is not JSON is read as naming no backup set.
            Assert.Contains("no backup set", Failure("getbackupsetstatus", "not json"));

            // A restore task's id is no backup set's, and a set's no restore task's.
            string set = AddSet("Docs");
            // The two kinds of id are kept apart: a backup set's id is refused as a restore task,
            // and a plain sync task from TaskScheduler is refused as a backup set.
            Failure("getrestoretask", new { RestoreTaskId = set });
            Failure("getbackupsetstatus", new { BackupSetId = TaskScheduler.AddScheduledTask("Sync", TaskScheduler.TypeSyncUp, "") });
        }
    }
}
