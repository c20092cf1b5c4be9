/*
 * Keeps the client's scheduled tasks in one table and works out each task's status from the states
 * of its subtasks. Query reads task rows and, for each, folds SubTaskMgr.CountByState through
 * StateOf; GetTask, the Update-based setters and DeleteScheduledTask test existence through that
 * same query. Initialize must run first for PauseSyncTask, ResumeSyncTask and
 * GetCombinedTaskStateEx to touch the system sync task rows, since they use only the ids it sets.
 * The per-task pause, resume, start-now and delete calls reach ClientOSEnv.DeviceTaskScheduler
 * only after the table showed the task exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ClientShell;

namespace GladCoreLib
{
    /// <summary>
    /// A scheduled task as the console lists it.
    /// </summary>
    public class WOSCheduledTask
    {
        /// <summary>
        /// A new GUID string from AddScheduledTask, also the key of the task's subtasks.
        /// </summary>
        public string TaskId { get; set; }
        public string Name { get; set; }
        public string TaskType { get; set; }
        public string Target { get; set; }
        public bool Paused { get; set; }
        /// <summary>
        /// Not stored: Query computes it on every read.
        /// </summary>
        public SyncTaskStatus Status { get; set; }
        /// <summary>
        /// Round-trip UTC text, or empty when no run is set.
        /// </summary>
        public string NextRun { get; set; }
    }

    /// <summary>
    /// The client's scheduled tasks, kept in the ScheduledTasks table of the scheduler database
    /// (DBManager.GetSchedulerDB); their subtasks are SubTaskMgr's. When the native control is up
    /// (ClientOSEnv.DeviceTaskScheduler), pause, resume, start and delete also go through it.
    /// </summary>
    public static class TaskScheduler
    {
        public const string TypeSyncUp = "SyncUp";
        public const string TypeSyncDown = "SyncDown";

        /// <summary>
        /// Ids of the system's upload and download sync tasks; null until Initialize has found or
        /// made those tasks.
        /// </summary>
        public static string SystemSyncTaskId { get; private set; }
        public static string SystemSyncDownTaskId { get; private set; }

        private static CSDatabaseInterface Open()
        {
            CSDatabaseInterface db = DBManager.GetSchedulerDB();
            db.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS ScheduledTasks (TaskId TEXT PRIMARY KEY, Name TEXT, TaskType TEXT, Target TEXT, Paused INTEGER, NextRun TEXT)");
            return db;
        }

        /// <summary>
        /// Finds the user's two system sync tasks, making them the first time.
        /// </summary>
        public static void Initialize()
        {
            // Found by TaskType alone, so any task of that type added through AddScheduledTask,
            // whatever its name, is taken as the system task.
            SystemSyncTaskId = FindOrAdd("System Sync", TypeSyncUp);
            SystemSyncDownTaskId = FindOrAdd("System Sync Down", TypeSyncDown);
            GTrace.TraceI("[TaskScheduler][init]" + SystemSyncTaskId + "," + SystemSyncDownTaskId);
        }

        private static string FindOrAdd(string Name, string TaskType)
        {
            CSDatabaseInterface db = Open();
            using (DbCommand cmd = db.CreateDBCmd("SELECT TaskId FROM ScheduledTasks WHERE TaskType=@TaskType"))
            {
                db.AddParameter(cmd, "@TaskType", TaskType);
                DataRowCollection rows = SubTaskMgr.Rows(db, cmd);
                // With more than one task of the type the first row returned wins; no ORDER BY
                // fixes which.
                if (rows.Count > 0) return (string)rows[0][0];
            }
            return AddScheduledTask(Name, TaskType, "");
        }

        public static string AddScheduledTask(string Name, string TaskType, string Target)
        {
            // The id is generated here, so adding the same name twice gives two tasks.
            string id = Guid.NewGuid().ToString();
            CSDatabaseInterface db = Open();
            // New tasks start unpaused with an empty NextRun.
            using (DbCommand cmd = db.CreateDBCmd("INSERT INTO ScheduledTasks (TaskId, Name, TaskType, Target, Paused, NextRun) VALUES (@TaskId, @Name, @TaskType, @Target, 0, '')"))
            {
                db.AddParameter(cmd, "@TaskId", id);
                db.AddParameter(cmd, "@Name", Name);
                db.AddParameter(cmd, "@TaskType", TaskType);
                db.AddParameter(cmd, "@Target", Target ?? "");
                db.ExecuteNonQuery(cmd);
            }
            return id;
        }

        public static List<WOSCheduledTask> GetScheduleTasks()
        {
            return Query(null);
        }

        public static WOSCheduledTask GetTask(string TaskId)
        {
            // Null is looked up as the empty id rather than passed on, because Query reads null as
            // every task.
            List<WOSCheduledTask> list = Query(TaskId ?? "");
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// The task of that id, or every task when TaskId is null.
        /// </summary>
        private static List<WOSCheduledTask> Query(string TaskId)
        {
            List<WOSCheduledTask> list = new List<WOSCheduledTask>();
            CSDatabaseInterface db = Open();
            using (DbCommand cmd = db.CreateDBCmd("SELECT TaskId, Name, TaskType, Target, Paused, NextRun FROM ScheduledTasks" +
                (TaskId == null ? "" : " WHERE TaskId=@TaskId") + " ORDER BY Name"))
            {
                if (TaskId != null) db.AddParameter(cmd, "@TaskId", TaskId);
                foreach (DataRow row in SubTaskMgr.Rows(db, cmd))
                {
                    WOSCheduledTask task = new WOSCheduledTask
                    {
                        TaskId = (string)row[0],
                        Name = row[1] as string,
                        TaskType = row[2] as string,
                        Target = row[3] as string,
                        Paused = Convert.ToInt32(row[4]) != 0,
                        NextRun = row[5] as string,
                    };
                    // One subtask count per task row, so listing n tasks runs n+1 queries.
                    task.Status = (SyncTaskStatus)StateOf(task.Paused, SubTaskMgr.CountByState(task.TaskId));
                    list.Add(task);
                }
            }
            return list;
        }

        /// <summary>
        /// Sets one column of a task; false when there is no such task.
        /// </summary>
        private static bool Update(string TaskId, string Column, object Value)
        {
            CSDatabaseInterface db = Open();
            // Column goes into the command text rather than a parameter; the callers in this class
            // pass only Paused, Name and NextRun.
            using (DbCommand cmd = db.CreateDBCmd("UPDATE ScheduledTasks SET " + Column + "=@Value WHERE TaskId=@TaskId"))
            {
                db.AddParameter(cmd, "@Value", Value);
                db.AddParameter(cmd, "@TaskId", TaskId ?? "");
                db.ExecuteNonQuery(cmd);
            }
            // The affected row count is not read; existence is checked with a fresh GetTask, which
            // also recomputes the status.
            return GetTask(TaskId) != null;
        }

        private static WOSRESULT Done(bool Found, string TaskId)
        {
            if (Found) return new WOSRESULT(0);
            GTrace.TraceE("[TaskScheduler]no task " + TaskId);
            // A missing task is traced and reported with WR_NOT_FOUND_CODE and its id in the
            // message.
            return new WOSRESULT(WOSRESULT.WR_NOT_FOUND_CODE, "no task " + TaskId);
        }

        public static WOSRESULT PauseScheduledTask(string TaskId)
        {
            bool found = Update(TaskId, "Paused", 1);
            // The native scheduler is told only after the row changed, and not at all for an
            // unknown id.
            if (found && ClientOSEnv.DeviceTaskScheduler != null) ClientOSEnv.DeviceTaskScheduler.PauseScheduledTask(TaskId);
            return Done(found, TaskId);
        }

        public static WOSRESULT ResumeScheduledTask(string TaskId)
        {
            bool found = Update(TaskId, "Paused", 0);
            if (found && ClientOSEnv.DeviceTaskScheduler != null) ClientOSEnv.DeviceTaskScheduler.ResumeScheduledTask(TaskId);
            return Done(found, TaskId);
        }

        public static WOSRESULT SetScheduledTaskName(string TaskId, string Name)
        {
            return Done(Update(TaskId, "Name", Name ?? ""), TaskId);
        }

        /// <summary>
        /// When the task is due next (UTC ISO); empty for not until started.
        /// </summary>
        public static WOSRESULT SetNextRun(string TaskId, string NextRun)
        {
            return Done(Update(TaskId, "NextRun", NextRun ?? ""), TaskId);
        }

        /// <summary>
        /// Makes the task due now.
        /// </summary>
        public static WOSRESULT StartNowScheduledTask(string TaskId)
        {
            // Due now means NextRun is set to the current UTC time; when DeviceTaskScheduler is
            // null nothing else here starts the task.
            bool found = Update(TaskId, "NextRun", DateTime.UtcNow.ToString("o"));
            if (found && ClientOSEnv.DeviceTaskScheduler != null) ClientOSEnv.DeviceTaskScheduler.StartNowScheduledTask(TaskId);
            return Done(found, TaskId);
        }

        /// <summary>
        /// Removes the task and its subtasks.
        /// </summary>
        public static WOSRESULT DeleteScheduledTask(string TaskId)
        {
            // Existence is checked first because the deletes below report nothing; an unknown id
            // touches neither table nor the native scheduler.
            bool found = GetTask(TaskId) != null;
            if (found)
            {
                CSDatabaseInterface db = Open();
                using (DbCommand cmd = db.CreateDBCmd("DELETE FROM ScheduledTasks WHERE TaskId=@TaskId"))
                {
                    db.AddParameter(cmd, "@TaskId", TaskId);
                    db.ExecuteNonQuery(cmd);
                }
                // Task row first, then its subtasks, then the native side.
                SubTaskMgr.DeleteSubTasks(TaskId);
                if (ClientOSEnv.DeviceTaskScheduler != null) ClientOSEnv.DeviceTaskScheduler.DeleteScheduledTask(TaskId);
            }
            return Done(found, TaskId);
        }

        public static void PauseSyncTask()
        {
            // Ids left null when Initialize has not run are skipped, yet the native scheduler is
            // still told at the end.
            if (!string.IsNullOrEmpty(SystemSyncTaskId)) Update(SystemSyncTaskId, "Paused", 1);
            if (!string.IsNullOrEmpty(SystemSyncDownTaskId)) Update(SystemSyncDownTaskId, "Paused", 1);
            if (ClientOSEnv.DeviceTaskScheduler != null) ClientOSEnv.DeviceTaskScheduler.PauseSyncTask();
        }

        public static void ResumeSyncTask()
        {
            // Mirror of PauseSyncTask; Update results are ignored here too.
            if (!string.IsNullOrEmpty(SystemSyncTaskId)) Update(SystemSyncTaskId, "Paused", 0);
            if (!string.IsNullOrEmpty(SystemSyncDownTaskId)) Update(SystemSyncDownTaskId, "Paused", 0);
            if (ClientOSEnv.DeviceTaskScheduler != null) ClientOSEnv.DeviceTaskScheduler.ResumeSyncTask();
        }

        /// <summary>
        /// A paused task is Pausing; else one with running subtasks is Processing, one with failed
        /// ones Error, one with pending ones Idle, one whose subtasks are all done Completed, and
        /// one without subtasks Idle.
        /// </summary>
        private static int StateOf(bool Paused, int[] c)
        {
            if (Paused) return (int)SyncTaskStatus.Pausing;
            // Order settles mixed counts, and Cancelling counts as running: 1 Running and 2 Failed
            // give Processing; 0 running, 1 Failed and 5 Pending give Error; only Done and Pending
            // rows give Idle.
            if (c[(int)SubTaskState.Running] + c[(int)SubTaskState.Cancelling] > 0) return (int)SyncTaskStatus.Processing;
            if (c[(int)SubTaskState.Failed] + c[(int)SubTaskState.SystemFailed] + c[(int)SubTaskState.VerifyError] > 0) return (int)SyncTaskStatus.Error;
            if (c[(int)SubTaskState.Pending] > 0) return (int)SyncTaskStatus.Idle;
            // Done rows make it Completed only when nothing is pending, running or failed.
            if (c[(int)SubTaskState.Done] > 0) return (int)SyncTaskStatus.Completed;
            return (int)SyncTaskStatus.Idle;
        }

        /// <summary>
        /// The state and subtask counts of one task; false when there is no such task.
        /// </summary>
        public static bool GetTaskStateEx(string TaskId, ref int State, ref int Processed, ref int Total, ref int VerifyErr,
            ref int Running, ref int Failed, ref int Cancelling)
        {
            WOSCheduledTask task = GetTask(TaskId);
            if (task == null) return false;
            int[] c = SubTaskMgr.CountByState(TaskId);
            // State carries the paused rule of StateOf, which the counts alone do not show.
            State = (int)task.Status;
            Processed = c[(int)SubTaskState.Done];
            VerifyErr = c[(int)SubTaskState.VerifyError];
            Running = c[(int)SubTaskState.Running];
            // Failed folds SystemFailed in but leaves VerifyError to VerifyErr, and Pending shows
            // only in Total. For 3 Done, 1 Pending and 1 VerifyError: Total 5, Processed 3,
            // VerifyErr 1, Failed 0, State Error.
            Failed = c[(int)SubTaskState.Failed] + c[(int)SubTaskState.SystemFailed];
            Cancelling = c[(int)SubTaskState.Cancelling];
            Total = 0;
            foreach (int n in c) Total += n;
            return true;
        }

        /// <summary>
        /// The two system sync tasks together: their state, subtask counts, and the part of the
        /// running work done, in ten-thousandths of a subtask, from the native engine's live view.
        /// </summary>
        public static void GetCombinedTaskStateEx(ref int State, ref int Total, ref int Processed, ref int Estimated, ref int Failed)
        {
            int[] all = new int[Enum.GetValues(typeof(SubTaskState)).Length];
            // Either task being paused makes the combined state Pausing.
            bool paused = false;
            Total = Processed = Estimated = Failed = 0;
            foreach (string id in new[] { SystemSyncTaskId, SystemSyncDownTaskId })
            {
                // An id not yet set by Initialize, or a task no longer in the table, adds nothing.
                WOSCheduledTask task = string.IsNullOrEmpty(id) ? null : GetTask(id);
                if (task == null) continue;
                paused |= task.Paused;
                int[] c = SubTaskMgr.CountByState(id);
                for (int i = 0; i < c.Length; i++) all[i] += c[i];

                int totalSub = 0, running = 0, failed = 0, processed = 0, verify = 0, speed = 0;
                // sizeProcessed 250 of size 1000 gives 250 * 10000 / 1000 = 2500; Math.Min caps
                // each task at 10000, so the two tasks together give at most 20000.
                long size = 0, sizeProcessed = 0;
                // The counts come from the database; only the byte progress comes from the running
                // engine, and only when it reports the task with a nonzero size.
                if (RunningScheduledTask.GetSTaskInfoEx1(id, ref totalSub, ref running, ref failed, ref processed, ref verify,
                    ref size, ref sizeProcessed, ref speed) && size > 0)
                    Estimated += (int)(Math.Min(sizeProcessed, size) * 10000 / size);
            }
            // Total counts every state, Pending and Cancelling included; Processed counts only
            // Done.
            foreach (int n in all) Total += n;
            Processed = all[(int)SubTaskState.Done];
            Failed = all[(int)SubTaskState.Failed] + all[(int)SubTaskState.SystemFailed];
            // The same StateOf rule as for a single task, applied to the summed counts.
            State = StateOf(paused, all);
        }
    }
}
