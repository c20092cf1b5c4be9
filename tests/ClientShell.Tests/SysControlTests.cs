/*
 * Tests client startup against the profile root that native code provides. Full Initialize
 * recovers the root, creates an instance id once, keeps it in settings, and sets up shared-memory
 * counters and task views, while InitializeNativeOnly takes only the root. Another test fills the
 * two shared task views as the native engine would. It then reads figures, subtasks and the
 * quick-track flag back through the managed readers.
 */
using System;
using System.Linq;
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
            // Clearing the field makes Initialize recover the root from what TestProfile.New left
            // for native code.
            WOSSystemInfo.mClientProfileRoot = null;
            var sys = new SysControlCore();
            WOSRESULT r = sys.Initialize(true);
            Assert.True(r.Success, r.Reason);
            Assert.Equal(root, WOSSystemInfo.ProfilePathRoot);
            string id = ClientCtrl.InstanceId;
            Assert.False(string.IsNullOrEmpty(id));
            // Because the id is stored under DropFolderLocalId, a later Initialize reloads it
            // instead of making a new one.
            Assert.Equal(id, WOSSettings.GetString("DropFolderLocalId"));

            ClientCtrl.InstanceId = null;
            // A new instance with the id cleared must still end with the same stored id.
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
            // No id was written, so the settings of this fresh profile stay untouched.
            Assert.Null(WOSSettings.GetString("DropFolderLocalId"));
        }

        [Fact]
        public unsafe void TaskViewsGiveLiveFiguresRunningSubtasksAndQuickTrack()
        {
            TestProfile.New();
            // Initialize creates the system sync task whose id the view records use.
            TaskScheduler.Initialize();
            string up = TaskScheduler.SystemSyncTaskId, other = Guid.NewGuid().ToString();
            Assert.True(RunningScheduledTask.Initialize());
            Assert.True(TaskScoreBoard.Initialize());
            // The native engine's side of the two views.
            using (var stasks = new MemoryMappedFile("WOSSYSTRACEINFOSTASKV2", 4096))
            using (var board = new MemoryMappedFile("WOSSYSTRACEINFORTASK", 4096))
            {
                // Each view is a header struct followed directly by an array of records, so info +
                // 1 points just past the header.
                var info = (RunningScheduledTask.SCHEDULEDTASKINFO*)stasks.MemoryBlock;
                var st = (RunningScheduledTask.SCHEDULEDTASKSTATUS*)(info + 1);
                info->Count = 2;
                info->Flags = 0;
                foreach (int i in new[] { 0, 1 })
                {
                    // Ids are stored as the 16 bytes of Guid.ToByteArray, the same order the
                    // readers compare.
                    byte[] id = new Guid(i == 0 ? up : other).ToByteArray();
                    for (int b = 0; b < 16; b++) st[i].TaskId[b] = id[b];
                    // Record 0 is the sync task with 10 subtasks and record 1 another task with
                    // 11. Both report size 1000.
                    st[i].TotalSub = 10 + i; st[i].Running = 1; st[i].Failed = 2; st[i].Processed = 3; st[i].Verify = 4;
                    st[i].TaskSize = 1000; st[i].ProcessedSize = 250; st[i].Speed = 512;
                }
                // speed starts nonzero to show that the reader overwrites it with the record's
                // 512.
                int total = 0, running = 0, failed = 0, processed = 0, verify = 0, speed = 40 * 1024;
                long size = 0, done = 0;
                Assert.True(RunningScheduledTask.GetSTaskInfoEx1(up, ref total, ref running, ref failed, ref processed, ref verify, ref size, ref done, ref speed));
                Assert.Equal(new long[] { 10, 1, 2, 3, 4, 1000, 250, 512 }, new long[] { total, running, failed, processed, verify, size, done, speed });
                // The all-tasks id sums the records: total 10 + 11 = 21 and size 1000 + 1000 =
                // 2000.
                Assert.True(RunningScheduledTask.GetSTaskInfoEx1(RunningScheduledTask.mAllTasksId.ToString(), ref total, ref running, ref failed, ref processed, ref verify, ref size, ref done, ref speed));
                Assert.Equal(new long[] { 21, 2000 }, new long[] { total, size });
                // An unknown GUID succeeds yet leaves the outputs alone, as total staying at -1
                // shows. Text that is not a GUID fails.
                total = -1;
                Assert.True(RunningScheduledTask.GetSTaskInfoEx1(Guid.NewGuid().ToString(), ref total, ref running, ref failed, ref processed, ref verify, ref size, ref done, ref speed));
                Assert.Equal(-1, total);
                Assert.False(RunningScheduledTask.GetSTaskInfoEx1("not a task id", ref total, ref running, ref failed, ref processed, ref verify, ref size, ref done, ref speed));

                // The system sync task's work in flight is a quarter done.
                SubTaskMgr.SetSubTaskState(up, SubTaskMgr.AddSubTask(up, "a", "Upload", 1000), SubTaskState.Running, null);
                int state = 0, subs = 0, subsDone = 0, estimated = 0, subsFailed = 0;
                TaskScheduler.GetCombinedTaskStateEx(ref state, ref subs, ref subsDone, ref estimated, ref subsFailed);
                // One running subtask makes the combined state Processing, with one subtask
                // counted.
                Assert.Equal(new[] { (int)SyncTaskStatus.Processing, 1, 2500 }, new[] { state, subs, estimated });

                RunningScheduledTask.EnableQuickTaskTrack(true);
                // Quick tracking shows as Flags = 1 in the header of the shared view and is
                // cleared back to 0.
                Assert.Equal(1u, info->Flags);
                RunningScheduledTask.EnableQuickTaskTrack(false);
                Assert.Equal(0u, info->Flags);

                // The score board uses the same header-plus-records layout.
                var rinfo = (TaskScoreBoard.RUNNINGTASKINFO*)board.MemoryBlock;
                var rt = (TaskScoreBoard.RUNNINGTASKSTATUS*)(rinfo + 1);
                rinfo->Count = 2;
                string sub = Guid.NewGuid().ToString();
                foreach (int i in new[] { 0, 1 })
                {
                    // Both records carry one subtask id, but only record 1 is owned by the sync
                    // task, so the query for it returns exactly one.
                    byte[] owner = new Guid(i == 0 ? other : up).ToByteArray(), id = new Guid(sub).ToByteArray();
                    for (int b = 0; b < 16; b++) { rt[i].OwnerId[b] = owner[b]; rt[i].TaskId[b] = id[b]; }
                    // The name is null-terminated UTF-8 with a non-ASCII letter, which tests the
                    // decoding.
                    byte[] name = System.Text.Encoding.UTF8.GetBytes("b\u00e4r.txt");
                    for (int b = 0; b < name.Length; b++) rt[i].TaskName[b] = name[b];
                    rt[i].TaskName[name.Length] = 0;
                    rt[i].Progress = 7; rt[i].TotalProgress = 9;
                }
                WOSTaskScoreBoardTask running1 = TaskScoreBoard.GetRunningTasks(up).Single();
                Assert.Equal(sub, running1.TaskId);
                Assert.Equal("b\u00e4r.txt", running1.Name);
                Assert.Equal(7ul, running1.Progress);
                // An owner that is not a GUID gives an empty list, not a failure.
                Assert.Empty(TaskScoreBoard.GetRunningTasks("not a task id"));
                // Resetting the counts leaves no records behind in the named views.
                info->Count = 0;
                rinfo->Count = 0;
            }
        }
    }
}
