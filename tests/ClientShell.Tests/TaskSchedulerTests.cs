/*
 * Tests the managed task scheduler. The two system sync tasks are made once per profile. User
 * tasks are paused, resumed, started and deleted, with each control forwarded in order to a
 * registered device scheduler. Task state is derived from subtask states, and the subtask lists
 * and combined state are checked after a native subtask delete. Each test starts from a fresh
 * profile and scheduler, and Dispose unregisters the device scheduler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladCoreLib;
using Xunit;

namespace ClientShell.Tests
{
    public class TaskSchedulerTests : IDisposable
    {
        /// <summary>
        /// The native control's scheduler as far as the calls that reach it.
        /// </summary>
        class DeviceScheduler : ITaskSchedulerInterface
        {
            /// <summary>
            /// Records each forwarded call in order, and every call reports success. DeleteSubTask
            /// records nothing.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public WOSRESULT PauseScheduledTask(string TaskId) { Calls.Add("pause " + TaskId); return new WOSRESULT(0); }
            public WOSRESULT ResumeScheduledTask(string TaskId) { Calls.Add("resume " + TaskId); return new WOSRESULT(0); }
            public WOSRESULT StartNowScheduledTask(string TaskId) { Calls.Add("start " + TaskId); return new WOSRESULT(0); }
            public WOSRESULT DeleteScheduledTask(string TaskId) { Calls.Add("delete " + TaskId); return new WOSRESULT(0); }
            public void DeleteSubTask(string TaskId, int Index) { }
            public void PauseSyncTask() { Calls.Add("pausesync"); }
            public void ResumeSyncTask() { Calls.Add("resumesync"); }
        }

        public TaskSchedulerTests()
        {
            // Initialize creates the system sync tasks in the fresh profile.
            TestProfile.New();
            TaskScheduler.Initialize();
        }

        public void Dispose()
        {
            // The device scheduler is static, so it is cleared before it can reach later tests.
            ClientOSEnv.DeviceTaskScheduler = null;
        }

        static WOSCheduledTask Task(string id)
        {
            // Returns null once the task is deleted.
            return TaskScheduler.GetScheduleTasks().SingleOrDefault(t => t.TaskId == id);
        }

        [Fact]
        public void SystemSyncTasksAreMadeOnceAndControlsReachTheDevice()
        {
            string up = TaskScheduler.SystemSyncTaskId, down = TaskScheduler.SystemSyncDownTaskId;
            // A second Initialize keeps the same ids and adds no tasks, so only SyncUp and
            // SyncDown exist.
            TaskScheduler.Initialize();
            Assert.Equal(up, TaskScheduler.SystemSyncTaskId);
            Assert.Equal(new[] { "SyncUp", "SyncDown" }, TaskScheduler.GetScheduleTasks().Select(t => t.TaskType));

            var device = new DeviceScheduler();
            ClientOSEnv.DeviceTaskScheduler = device;
            string backup = TaskScheduler.AddScheduledTask("Backup", "Backup", "/home/ann");
            Assert.True(TaskScheduler.PauseScheduledTask(backup).Success);
            Assert.True(Task(backup).Paused);
            Assert.Equal(SyncTaskStatus.Pausing, Task(backup).Status);
            TaskScheduler.ResumeScheduledTask(backup);
            Assert.False(Task(backup).Paused);
            TaskScheduler.StartNowScheduledTask(backup);
            // NextRun must be a parseable date no earlier than a minute ago, which leaves slack
            // for timing.
            Assert.True(DateTime.Parse(Task(backup).NextRun) > DateTime.Now.AddMinutes(-1));

            // Pausing sync pauses both system tasks together, and resuming resumes both.
            TaskScheduler.PauseSyncTask();
            Assert.True(Task(up).Paused && Task(down).Paused);
            TaskScheduler.ResumeSyncTask();
            Assert.False(Task(up).Paused || Task(down).Paused);

            // A subtask is added so the delete can show that a task's subtasks go with it.
            SubTaskMgr.AddSubTask(backup, "a.txt", "Backup", 5);
            // Unknown ids give not-found, and the call list at the end shows they never reach the
            // device.
            Assert.Equal(WOSRESULT.WR_NOT_FOUND_CODE, TaskScheduler.PauseScheduledTask("no-such-task").mErrorCode);
            Assert.False(TaskScheduler.DeleteScheduledTask("no-such-task").Success);
            Assert.True(TaskScheduler.DeleteScheduledTask(backup).Success);
            Assert.Null(Task(backup));
            Assert.Equal(0, SubTaskMgr.CountByState(backup).Sum());
            // The device saw each successful control in call order, including the sync pause and
            // resume.
            Assert.Equal(new[] { "pause " + backup, "resume " + backup, "start " + backup, "pausesync", "resumesync", "delete " + backup }, device.Calls);
        }

        static SyncTaskStatus State(string id, out int[] counts)
        {
            // Every output starts at -1, so one left unset would show up in the asserts.
            int state = -1, processed = -1, total = -1, verify = -1, running = -1, failed = -1, cancelling = -1;
            Assert.True(TaskScheduler.GetTaskStateEx(id, ref state, ref processed, ref total, ref verify, ref running, ref failed, ref cancelling));
            // Reordered as total, processed, running, failed, verify, cancelling.
            counts = new[] { total, processed, running, failed, verify, cancelling };
            return (SyncTaskStatus)state;
        }

        [Fact]
        public void TaskStateFollowsItsSubtasks()
        {
            string id = TaskScheduler.AddScheduledTask("Backup", "Backup", "/home/ann");
            int[] c;
            Assert.Equal(SyncTaskStatus.Idle, State(id, out c));
            Assert.Equal(0, c[0]);
            // Subtask indexes count from 0 within a task, so the second subtask is 1.
            int a = SubTaskMgr.AddSubTask(id, "a", "Upload", 1), b = SubTaskMgr.AddSubTask(id, "b", "Upload", 2);
            Assert.Equal(1, b);
            // Pending subtasks alone leave the task Idle, and one Running subtask makes it
            // Processing.
            Assert.Equal(SyncTaskStatus.Idle, State(id, out c));
            SubTaskMgr.SetSubTaskState(id, a, SubTaskState.Running, null);
            Assert.Equal(SyncTaskStatus.Processing, State(id, out c));
            SubTaskMgr.SetSubTaskState(id, a, SubTaskState.SystemFailed, "access denied");
            SubTaskMgr.SetSubTaskState(id, b, SubTaskState.VerifyError, "hash");
            // Any failure makes the task Error. SystemFailed counts as failed and VerifyError as
            // verify, and neither counts as processed.
            Assert.Equal(SyncTaskStatus.Error, State(id, out c));
            Assert.Equal(new[] { 2, 0, 0, 1, 1, 0 }, c);
            SubTaskMgr.SetSubTaskState(id, a, SubTaskState.Done, null);
            SubTaskMgr.SetSubTaskState(id, b, SubTaskState.Done, null);
            // With every subtask Done the task is Completed with 2 processed. Pausing it
            // afterwards still reports Pausing.
            Assert.Equal(SyncTaskStatus.Completed, State(id, out c));
            Assert.Equal(2, c[1]);
            TaskScheduler.PauseScheduledTask(id);
            Assert.Equal(SyncTaskStatus.Pausing, State(id, out c));

            int s = 0, p = 0, t = 0, v = 0, r = 0, f = 0, x = 0;
            // An unknown id returns false.
            Assert.False(TaskScheduler.GetTaskStateEx("no-such-task", ref s, ref p, ref t, ref v, ref r, ref f, ref x));
        }

        [Fact]
        public void SubtaskListsAndTheNativeDelete()
        {
            string up = TaskScheduler.SystemSyncTaskId, down = TaskScheduler.SystemSyncDownTaskId;
            // The subtask sizes are 10, 20 and 30 on the upload task and 40 on the download task.
            int a = SubTaskMgr.AddSubTask(up, "a.txt", "Upload", 10);
            int b = SubTaskMgr.AddSubTask(up, "b.txt", "Upload", 20);
            SubTaskMgr.AddSubTask(up, "c.txt", "Upload", 30);
            int d = SubTaskMgr.AddSubTask(down, "d.txt", "Download", 40);
            SubTaskMgr.SetSubTaskState(up, b, SubTaskState.Failed, "timeout");
            SubTaskMgr.SetSubTaskState(down, d, SubTaskState.SystemFailed, "path too long");

            // The failed b.txt drops out of the pending list, and the failed list keeps its reason
            // and size.
            Assert.Equal(new[] { "a.txt", "c.txt" }, SubTaskMgr.GetPendingTasks(up).Select(st => st.Name));
            SubTask failed = SubTaskMgr.GetFailedTasks(up).Single();
            Assert.Equal("timeout", failed.Reason);
            Assert.Equal(20, failed.Size);
            // System failures are gathered across all tasks, so d.txt from the download task
            // appears here, while the plainly failed b.txt does not.
            SubTask system = SubTaskMgr.GetSystemFailedTasks().Single();
            Assert.Equal(down, system.TaskId);
            Assert.Equal("d.txt", system.Name);

            // /clientctrl/deletesubtask goes straight to the native engine, which owns the subtasks.
            SysControlCore.WOSScheduler_DeleteSubTask(up, a);
            // After the native delete of a.txt, only c.txt is pending.
            Assert.Equal(new[] { "c.txt" }, SubTaskMgr.GetPendingTasks(up).Select(st => st.Name));

            int state = -1, total = 0, processed = 0, estimated = 0, nfailed = 0;
            // The combined state spans both system tasks: 3 subtasks left (b, c, d), none
            // processed and 2 failed (b and d), which gives Error.
            TaskScheduler.GetCombinedTaskStateEx(ref state, ref total, ref processed, ref estimated, ref nfailed);
            Assert.Equal(SyncTaskStatus.Error, (SyncTaskStatus)state);
            Assert.Equal(new[] { 3, 0, 2 }, new[] { total, processed, nfailed });
        }
    }
}
