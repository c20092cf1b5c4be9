using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ClientShell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// The backup sets, their snapshots in the cloud and the restore tasks of the management
    /// console. A backup set is a scheduled task of TaskScheduler (type Backup) whose target
    /// folders and interval are kept in the BackupSets table of the scheduler database. A run
    /// copies every file of the target folders, one subtask each, into a new snapshot folder
    /// /Backups/&lt;device name&gt;/&lt;set id&gt;/&lt;snapshot&gt; in the cloud, each file under its full local
    /// path (ItemPath), and is recorded in the TaskRuns table of the set's task audit database.
    /// Every call takes the console's request body (a JSON object) and gives the reply (JSON) in
    /// the Result's Context, or a failed Result with the reason.
    /// </summary>
    public static partial class ClientBackupMgr
    {
        public const string TypeBackup = "Backup";
        public const string TypeRestore = "Restore";
        const string BackupRoot = "/Backups";
        const string ProcessName = "ClientBackupMgr";
        const int ChunkSize = 1048576;
        const int ScheduleCheckMs = 60000;

        public class BackupSet
        {
            public string BackupSetId;
            public string Name;
            public List<string> TargetFolders;
            public int IntervalMinutes;
            public bool Paused;
            public SyncTaskStatus Status;
            public string NextRun;
            public string SnapshotFolder;
        }

        /// <summary>
        /// One run at a time, whether started by the console or by the schedule.
        /// </summary>
        static readonly object mRunLock = new object();
        static Timer mScheduleTimer;

        /// <summary>
        /// The schedule check runs on a timer from the class's first use on.
        /// </summary>
        static ClientBackupMgr()
        {
            mScheduleTimer = new Timer(OnScheduleTimer, null, ScheduleCheckMs, ScheduleCheckMs);
        }

        static void OnScheduleTimer(object state)
        {
            try
            {
                RunDueBackupSets();
            }
            catch (Exception e)
            {
                GTrace.TraceException("[Backup][schedule]", e);
            }
        }

        /// <summary>
        /// The schedule check: runs each backup set that is not paused and whose next run has
        /// come, which then moves on by the set's interval. Gives the number of runs.
        /// </summary>
        public static int RunDueBackupSets()
        {
            int runs = 0;
            lock (mRunLock)
            {
                foreach (DataRow row in Query(SetsDB(), "SELECT SetId FROM BackupSets"))
                {
                    WOSCheduledTask task = TaskScheduler.GetTask((string)row[0]);
                    if (task == null || task.Paused || !IsDue(task.NextRun)) continue;
                    if (Run(task.TaskId, null).Success) runs++;
                }
            }
            return runs;
        }

        static bool IsDue(string NextRun)
        {
            DateTime t;
            return ParseTime(NextRun, out t) && t <= DateTime.UtcNow;
        }

        static bool ParseTime(string s, out DateTime t)
        {
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t);
        }

        static string Now()
        {
            return DateTime.UtcNow.ToString("o");
        }

        #region requests and replies

        static JObject Req(string s)
        {
            try
            {
                return JsonConvert.DeserializeObject<JObject>(s ?? "", new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) ?? new JObject();
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }

        static Result Reply(object o)
        {
            return new Result { Success = true, Context = JsonConvert.SerializeObject(o, Formatting.None) };
        }

        static Result Fail(string Reason)
        {
            GTrace.TraceE("[Backup]" + Reason);
            return new Result { Success = false, Reason = Reason };
        }

        static Result Done(WOSRESULT wr, object o)
        {
            return wr.Success ? Reply(o) : Fail(wr.Reason);
        }

        #endregion

        #region databases

        static CSDatabaseInterface SetsDB()
        {
            CSDatabaseInterface db = DBManager.GetSchedulerDB();
            db.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS BackupSets (SetId TEXT PRIMARY KEY, TargetFolders TEXT, IntervalMinutes INTEGER)");
            db.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS RestoreTasks (TaskId TEXT PRIMARY KEY, Source TEXT, Items TEXT, Destination TEXT, State TEXT, CreateTime TEXT)");
            return db;
        }

        static CSDatabaseInterface AuditDB(string TaskId)
        {
            CSDatabaseInterface db = DBManager.GetTaskProcessAuditDB(TaskId);
            db.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS TaskRuns (TaskId TEXT, Snapshot TEXT, StartTime TEXT, EndTime TEXT, Total INTEGER, Done INTEGER, Failed INTEGER)");
            db.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS TaskAudit (TaskId TEXT, AuditTime TEXT, Name TEXT, Action TEXT, Result TEXT, Reason TEXT)");
            return db;
        }

        /// <summary>
        /// A statement whose values are bound to @p0, @p1, ... in order.
        /// </summary>
        static DbCommand Cmd(CSDatabaseInterface db, string Sql, object[] Values)
        {
            DbCommand cmd = db.CreateDBCmd(Sql);
            for (int i = 0; i < Values.Length; i++) db.AddParameter(cmd, "@p" + i, Values[i]);
            return cmd;
        }

        static DataRowCollection Query(CSDatabaseInterface db, string Sql, params object[] Values)
        {
            using (DbCommand cmd = Cmd(db, Sql, Values)) return SubTaskMgr.Rows(db, cmd);
        }

        static void Exec(CSDatabaseInterface db, string Sql, params object[] Values)
        {
            using (DbCommand cmd = Cmd(db, Sql, Values)) db.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Drops a task's rows: its set or restore record, runs and audit entries.
        /// </summary>
        static void DeleteRecords(string TaskId)
        {
            Exec(SetsDB(), "DELETE FROM BackupSets WHERE SetId=@p0", TaskId);
            Exec(SetsDB(), "DELETE FROM RestoreTasks WHERE TaskId=@p0", TaskId);
            Exec(AuditDB(TaskId), "DELETE FROM TaskRuns WHERE TaskId=@p0", TaskId);
            Exec(AuditDB(TaskId), "DELETE FROM TaskAudit WHERE TaskId=@p0", TaskId);
        }

        #endregion

        #region backup sets

        /// <summary>
        /// The set of that id; null when there is none.
        /// </summary>
        static BackupSet GetSet(string Id)
        {
            WOSCheduledTask task = TaskScheduler.GetTask(Id);
            if (task == null || task.TaskType != TypeBackup) return null;
            DataRowCollection rows = Query(SetsDB(), "SELECT TargetFolders, IntervalMinutes FROM BackupSets WHERE SetId=@p0", Id);
            if (rows.Count == 0) return null;
            return new BackupSet
            {
                BackupSetId = Id,
                Name = task.Name,
                TargetFolders = JsonConvert.DeserializeObject<List<string>>(rows[0][0] as string ?? "[]"),
                IntervalMinutes = Convert.ToInt32(rows[0][1]),
                Paused = task.Paused,
                Status = task.Status,
                NextRun = task.NextRun,
                SnapshotFolder = SetFolder(Environment.MachineName, Id),
            };
        }

        /// <summary>
        /// The set that the request's BackupSetId names; null with a failure when there is none.
        /// </summary>
        static BackupSet ReqSet(JObject Req, out Result Failure)
        {
            string id = (string)Req["BackupSetId"];
            BackupSet set = GetSet(id);
            Failure = set == null ? Fail("no backup set " + id) : null;
            return set;
        }

        static string SetFolder(string DeviceName, string SetId)
        {
            return BackupRoot + "/" + DeviceName + "/" + SetId;
        }

        /// <summary>
        /// A file's or folder's place in a snapshot: its full local path with the drive's colon
        /// dropped and "/" between names ("C:\Users\ann\a.txt" is "C/Users/ann/a.txt").
        /// </summary>
        public static string ItemPath(string Local)
        {
            return Path.GetFullPath(Local).Replace(":", "").Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// A failure naming the first of the folders that is not there; null when all are.
        /// </summary>
        static Result MissingFolder(IEnumerable<string> Folders)
        {
            string missing = Folders.FirstOrDefault(f => string.IsNullOrEmpty(f) || !Directory.Exists(f));
            return missing == null ? null : Fail("no folder " + missing);
        }

        /// <summary>
        /// {Name, TargetFolders: [local folders], IntervalMinutes, NextRun}: a new set.
        /// </summary>
        public static Result AddNewBackupSet(string s)
        {
            JObject req = Req(s);
            string name = (string)req["Name"];
            List<string> targets = req["TargetFolders"] is JArray a ? a.Select(t => (string)t).ToList() : new List<string>();
            if (string.IsNullOrEmpty(name)) return Fail("no name");
            Result failure = MissingFolder(targets);
            if (failure != null) return failure;
            int interval = (int?)req["IntervalMinutes"] ?? 0;
            string nextRun;
            if (!NextRunOf(req, interval, out nextRun)) return Fail("bad NextRun " + req["NextRun"]);

            string id = TaskScheduler.AddScheduledTask(name, TypeBackup, BackupRoot + "/" + Environment.MachineName);
            Exec(SetsDB(), "INSERT INTO BackupSets (SetId, TargetFolders, IntervalMinutes) VALUES (@p0, @p1, @p2)",
                id, JsonConvert.SerializeObject(targets), interval);
            TaskScheduler.SetNextRun(id, nextRun);
            GTrace.TraceI("[Backup][add]" + id + "," + name);
            return Reply(GetSet(id));
        }

        public static Result GetAllBackupSets()
        {
            List<BackupSet> sets = new List<BackupSet>();
            foreach (DataRow row in Query(SetsDB(), "SELECT SetId FROM BackupSets"))
            {
                BackupSet set = GetSet((string)row[0]);
                if (set != null) sets.Add(set);
            }
            return Reply(sets.OrderBy(x => x.Name).ToList());
        }

        /// <summary>
        /// {BackupSetId}: the set, its subtask counts by state and its last run.
        /// </summary>
        public static Result GetBackupSetStatus(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            if (set == null) return failure;
            JObject status = JObject.FromObject(set);
            status["Counts"] = JObject.FromObject(CountsOf(set.BackupSetId));
            status["LastRun"] = Runs(set.BackupSetId).FirstOrDefault();
            return Reply(status);
        }

        public static Result SetBackupSetName(string id, string name)
        {
            BackupSet set = GetSet(id);
            if (set == null) return Fail("no backup set " + id);
            if (string.IsNullOrEmpty(name)) return Fail("no name");
            WOSRESULT wr = TaskScheduler.SetScheduledTaskName(id, name);
            return Done(wr, GetSet(id));
        }

        /// <summary>
        /// {BackupSetId}: the set no longer runs on schedule until resumed.
        /// </summary>
        public static Result PauseBackupSet(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            if (set == null) return failure;
            WOSRESULT wr = TaskScheduler.PauseScheduledTask(set.BackupSetId);
            return Done(wr, GetSet(set.BackupSetId));
        }

        /// <summary>
        /// {BackupSetId}: the set runs on schedule again; a run that came due while it was paused
        /// is due at once.
        /// </summary>
        public static Result ResumeBackupSet(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            if (set == null) return failure;
            WOSRESULT wr = TaskScheduler.ResumeScheduledTask(set.BackupSetId);
            return Done(wr, GetSet(set.BackupSetId));
        }

        /// <summary>
        /// {BackupSetId}: the set, its subtasks and its records go; its snapshots stay in the cloud.
        /// </summary>
        public static Result DeleteBackupSet(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            if (set == null) return failure;
            lock (mRunLock)
            {
                WOSRESULT wr = TaskScheduler.DeleteScheduledTask(set.BackupSetId);
                DeleteRecords(set.BackupSetId);
                GTrace.TraceI("[Backup][delete]" + set.BackupSetId);
                return Done(wr, new { set.BackupSetId });
            }
        }

        #endregion

        #region schedule

        /// <summary>
        /// The first run that the request names (NextRun, a date; UTC unless it says otherwise),
        /// else one interval from now, else none; false when NextRun is not a date.
        /// </summary>
        static bool NextRunOf(JObject Req, int Interval, out string NextRun)
        {
            NextRun = Interval > 0 ? DateTime.UtcNow.AddMinutes(Interval).ToString("o") : "";
            string given = (string)Req["NextRun"];
            if (string.IsNullOrEmpty(given)) return true;
            DateTime t;
            if (!ParseTime(given, out t)) return false;
            NextRun = t.ToString("o");
            return true;
        }

        static object Schedule(BackupSet set)
        {
            return new { set.BackupSetId, set.IntervalMinutes, set.NextRun, set.Paused };
        }

        /// <summary>
        /// {BackupSetId}: {BackupSetId, IntervalMinutes, NextRun, Paused}.
        /// </summary>
        public static Result GetBackupSetScheduleSettings(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            return set == null ? failure : Reply(Schedule(set));
        }

        /// <summary>
        /// {BackupSetId, IntervalMinutes, NextRun}: an interval of 0 runs the set only when started.
        /// </summary>
        public static Result SaveBackupSetScheduleSettings(string s)
        {
            JObject req = Req(s);
            Result failure;
            BackupSet set = ReqSet(req, out failure);
            if (set == null) return failure;
            int interval = (int?)req["IntervalMinutes"] ?? 0;
            string nextRun;
            if (!NextRunOf(req, interval, out nextRun)) return Fail("bad NextRun " + req["NextRun"]);
            Exec(SetsDB(), "UPDATE BackupSets SET IntervalMinutes=@p0 WHERE SetId=@p1", interval, set.BackupSetId);
            WOSRESULT wr = TaskScheduler.SetNextRun(set.BackupSetId, nextRun);
            return Done(wr, Schedule(GetSet(set.BackupSetId)));
        }

        #endregion

        #region target folders

        static Result SaveTargets(BackupSet set)
        {
            Exec(SetsDB(), "UPDATE BackupSets SET TargetFolders=@p0 WHERE SetId=@p1", JsonConvert.SerializeObject(set.TargetFolders), set.BackupSetId);
            return Reply(new { set.BackupSetId, set.TargetFolders });
        }

        /// <summary>
        /// {BackupSetId}: {BackupSetId, TargetFolders}.
        /// </summary>
        public static Result GetBackupSetTargetFolders(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            return set == null ? failure : Reply(new { set.BackupSetId, set.TargetFolders });
        }

        /// <summary>
        /// {BackupSetId, TargetFolders: [local folders]}: adds those not in the set yet.
        /// </summary>
        public static Result AddTargetFolder(string s)
        {
            JObject req = Req(s);
            Result failure;
            BackupSet set = ReqSet(req, out failure);
            if (set == null) return failure;
            List<string> targets = req["TargetFolders"] is JArray a ? a.Select(t => (string)t).ToList() : new List<string>();
            failure = MissingFolder(targets);
            if (failure != null) return failure;
            set.TargetFolders.AddRange(targets.Where(t => !set.TargetFolders.Contains(t)).Distinct());
            return SaveTargets(set);
        }

        /// <summary>
        /// {BackupSetId, Folder, NewFolder}: NewFolder in place of the set's Folder.
        /// </summary>
        public static Result EditTargetFolder(string s)
        {
            JObject req = Req(s);
            Result failure;
            BackupSet set = ReqSet(req, out failure);
            if (set == null) return failure;
            string folder = (string)req["Folder"], newFolder = (string)req["NewFolder"];
            int i = set.TargetFolders.IndexOf(folder);
            if (i < 0) return Fail("no target folder " + folder);
            failure = MissingFolder(new[] { newFolder });
            if (failure != null) return failure;
            set.TargetFolders[i] = newFolder;
            return SaveTargets(set);
        }

        /// <summary>
        /// {BackupSetId, Folder}
        /// </summary>
        public static Result DeleteTargetFolder(string s)
        {
            JObject req = Req(s);
            Result failure;
            BackupSet set = ReqSet(req, out failure);
            if (set == null) return failure;
            string folder = (string)req["Folder"];
            if (!set.TargetFolders.Remove(folder)) return Fail("no target folder " + folder);
            return SaveTargets(set);
        }

        #endregion

        #region runs

        /// <summary>
        /// {BackupSetId}: a run now, into a snapshot named by the time; the reply is the run.
        /// </summary>
        public static Result ForceStartBackupSet(string s)
        {
            return Run((string)Req(s)["BackupSetId"], null);
        }

        /// <summary>
        /// {BackupSetId, Name}: a run now, into a snapshot of that name (by the time without one).
        /// </summary>
        public static Result AddSnapshot(string s)
        {
            JObject req = Req(s);
            return Run((string)req["BackupSetId"], (string)req["Name"]);
        }

        /// <summary>
        /// Copies the set's files into a new snapshot, one subtask each (the previous run's
        /// subtasks go), records the run and moves the next run on by the interval. Fails, with
        /// nothing recorded, when the snapshot folder can't be made.
        /// </summary>
        static Result Run(string SetId, string Snapshot)
        {
            lock (mRunLock)
            {
                BackupSet set = GetSet(SetId);
                if (set == null) return Fail("no backup set " + SetId);
                if (string.IsNullOrEmpty(Snapshot)) Snapshot = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
                string folder = set.SnapshotFolder + "/" + Snapshot;
                HashSet<string> made = new HashSet<string>();
                object h = null;
                WOSRESULT wr = MakeCloudFolder(set.SnapshotFolder, made);
                if (wr.Success) wr = CloudFileHandleMgr.CreateNew(out h, folder, true, ProcessName);
                if (!wr.Success) return Fail("[run]" + folder + ":" + wr.Reason);
                CloudFileHandleMgr.CloseFileHandle((CloudFileHandle)h);
                made.Add(folder);

                string start = Now();
                // The next run is the first one on the set's timeline (its due time plus whole
                // intervals) that is later than now, missed runs skipped; a set started before it
                // was due goes on from now.
                DateTime next, now = DateTime.UtcNow;
                if (!ParseTime(set.NextRun, out next) || next > now) next = now;
                else if (set.IntervalMinutes > 0) next = next.AddMinutes(Math.Floor((now - next).TotalMinutes / set.IntervalMinutes) * set.IntervalMinutes);
                SubTaskMgr.DeleteSubTasks(SetId);
                foreach (string target in set.TargetFolders)
                {
                    string[] files;
                    try
                    {
                        files = Directory.GetFiles(target, "*", SearchOption.AllDirectories);
                    }
                    catch (Exception e)
                    {
                        SubTaskMgr.SetSubTaskState(SetId, SubTaskMgr.AddSubTask(SetId, target, TypeBackup, 0), SubTaskState.Failed, e.Message);
                        continue;
                    }
                    foreach (string file in files)
                        SubTaskMgr.AddSubTask(SetId, file, TypeBackup, new FileInfo(file).Length);
                }
                int[] c = RunSubTasks(SetId, st => Upload(st.Name, folder + "/" + ItemPath(st.Name), made));

                var run = new
                {
                    BackupSetId = SetId, Snapshot, StartTime = start, EndTime = Now(), Total = c.Sum(),
                    Done = c[(int)SubTaskState.Done], Failed = c.Sum() - c[(int)SubTaskState.Done],
                };
                Exec(AuditDB(SetId), "INSERT INTO TaskRuns (TaskId, Snapshot, StartTime, EndTime, Total, Done, Failed) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    SetId, Snapshot, run.StartTime, run.EndTime, run.Total, run.Done, run.Failed);
                TaskScheduler.SetNextRun(SetId, set.IntervalMinutes > 0 ? next.AddMinutes(set.IntervalMinutes).ToString("o") : "");
                GTrace.TraceI("[Backup][run]" + folder + "," + run.Done + "/" + run.Total);
                return Reply(run);
            }
        }

        /// <summary>
        /// Runs each pending subtask of the task through Work, which gives null when the item is
        /// done and else why it failed; each ends Done or Failed with an audit entry. While it runs,
        /// the task's figures and the subtask being copied are in the engine's shared views. Gives
        /// the counts by state.
        /// </summary>
        static int[] RunSubTasks(string TaskId, Func<SubTask, string> Work)
        {
            List<SubTask> pending = SubTaskMgr.GetPendingTasks(TaskId);
            long size = pending.Sum(st => st.Size), copied = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            foreach (SubTask st in pending)
            {
                SubTaskMgr.SetSubTaskState(TaskId, st.Index, SubTaskState.Running, "");
                int[] n = SubTaskMgr.CountByState(TaskId);
                RunningScheduledTask.SetSTaskInfo(TaskId, n.Sum(), n[(int)SubTaskState.Running], n[(int)SubTaskState.Failed], n[(int)SubTaskState.Done],
                    size, st.Size, copied, (int)(copied / Math.Max(1, clock.Elapsed.TotalSeconds)));
                TaskScoreBoard.SetRunningTask(TaskId, Guid.NewGuid().ToString(), Path.GetFileName(st.Name), st.Name, (ulong)st.Size, 0);
                string reason;
                try
                {
                    reason = Work(st);
                }
                catch (Exception e)
                {
                    reason = e.Message;
                }
                SubTaskMgr.SetSubTaskState(TaskId, st.Index, reason == null ? SubTaskState.Done : SubTaskState.Failed, reason);
                Exec(AuditDB(TaskId), "INSERT INTO TaskAudit (TaskId, AuditTime, Name, Action, Result, Reason) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    TaskId, Now(), st.Name, st.Action, reason == null ? "Done" : "Failed", reason ?? "");
                if (reason != null) GTrace.TraceE("[Backup][item]" + TaskId + "," + st.Name + ":" + reason);
                copied += st.Size;
            }
            RunningScheduledTask.RemoveSTaskInfo(TaskId);
            TaskScoreBoard.RemoveRunningTasks(TaskId);
            return SubTaskMgr.CountByState(TaskId);
        }

        /// <summary>
        /// Makes the cloud folder, and those above it, where missing; Made holds those known.
        /// </summary>
        static WOSRESULT MakeCloudFolder(string Folder, HashSet<string> Made)
        {
            if (Folder.Length == 0 || Made.Contains(Folder)) return new WOSRESULT(0);
            WOSRESULT wr = MakeCloudFolder(CloudPath.GetContainer(Folder), Made);
            if (!wr.Success) return wr;
            object h;
            wr = CloudFileHandleMgr.OpenExistingFile(out h, Folder, true, ProcessName);
            if (wr.mErrorCode == WOSRESULT.WR_NOT_FOUND_CODE) wr = CloudFileHandleMgr.CreateNew(out h, Folder, true, ProcessName);
            if (!wr.Success) return wr;
            CloudFileHandleMgr.CloseFileHandle((CloudFileHandle)h);
            Made.Add(Folder);
            return wr;
        }

        /// <summary>
        /// Copies the local file to a new cloud file; on failure the cloud file goes again.
        /// </summary>
        static string Upload(string Local, string Cloud, HashSet<string> Made)
        {
            object h = null;
            WOSRESULT wr = MakeCloudFolder(CloudPath.GetContainer(Cloud), Made);
            if (wr.Success) wr = CloudFileHandleMgr.CreateNew(out h, Cloud, false, ProcessName);
            if (!wr.Success) return wr.Reason;
            CloudFileHandle handle = (CloudFileHandle)h;
            bool done = false;
            try
            {
                using (FileStream fs = new FileStream(Local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buffer = new byte[ChunkSize];
                    long offset = 0;
                    int n, written;
                    while ((n = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        byte[] data = buffer;
                        if (n < buffer.Length) Array.Resize(ref data, n);
                        wr = CloudFileHandleMgr.WriteFile(out written, handle, offset, data);
                        if (!wr.Success) return wr.Reason;
                        offset += n;
                    }
                }
                done = true;
                return null;
            }
            finally
            {
                if (!done) CloudFileHandleMgr.SetPendingDelete(handle, true);
                CloudFileHandleMgr.CloseFileHandle(handle);
            }
        }

        static Dictionary<string, int> CountsOf(string TaskId)
        {
            int[] c = SubTaskMgr.CountByState(TaskId);
            return Enum.GetValues(typeof(SubTaskState)).Cast<SubTaskState>().ToDictionary(st => st.ToString(), st => c[(int)st]);
        }

        static List<JObject> Runs(string SetId)
        {
            return Query(AuditDB(SetId), "SELECT Snapshot, StartTime, EndTime, Total, Done, Failed FROM TaskRuns WHERE TaskId=@p0 ORDER BY StartTime DESC", SetId)
                .Cast<DataRow>().Select(r => new JObject
                {
                    ["BackupSetId"] = SetId, ["Snapshot"] = r[0] as string, ["StartTime"] = r[1] as string, ["EndTime"] = r[2] as string,
                    ["Total"] = Convert.ToInt32(r[3]), ["Done"] = Convert.ToInt32(r[4]), ["Failed"] = Convert.ToInt32(r[5]),
                }).ToList();
        }

        /// <summary>
        /// {BackupSetId}: the set's runs, newest first.
        /// </summary>
        public static Result GetPastBackupRuns(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            return set == null ? failure : Reply(Runs(set.BackupSetId));
        }

        /// <summary>
        /// {BackupSetId}: the subtasks of the set's last run still to do.
        /// </summary>
        public static Result GetDisplayPendingSubTasks(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            return set == null ? failure : Reply(SubTaskMgr.GetPendingTasks(set.BackupSetId));
        }

        /// <summary>
        /// {BackupSetId}: the number of the last run's subtasks in each state, by state name.
        /// </summary>
        public static Result GetSubTaskCountByStatus(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            return set == null ? failure : Reply(CountsOf(set.BackupSetId));
        }

        #endregion
    }
}
