using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ClientShell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// Snapshots, this device's and those of the user's other devices (by the device's name from
    /// NamespaceAPIBase.XAGetOwnDevices), and restore tasks. A restore task is a scheduled task of
    /// type Restore, kept in the RestoreTasks table of the scheduler database, that downloads
    /// snapshot items into a local folder, one subtask and one audit entry (TaskAudit in the task's
    /// audit database) per file.
    /// </summary>
    public static partial class ClientBackupMgr
    {
        public class RestoreTask
        {
            public string RestoreTaskId;
            public string Name;
            public string Source;
            public List<string> Items;
            public string Destination;
            public string State;
            public string CreateTime;
            public Dictionary<string, int> Counts;
        }

        #region snapshots

        /// <summary>
        /// The cloud folder of the snapshots of the user's device DeviceId; null with a failure when
        /// the user has no such device.
        /// </summary>
        static string DeviceFolder(string DeviceId, out Result Failure)
        {
            EnumDeviceResult devices = NamespaceAPIBase.XAGetOwnDevices();
            GladDevice device = devices.Success ? devices.Devices.Find(d => d.DeviceId == DeviceId) : null;
            Failure = device != null ? null : Fail(devices.Success ? "no device " + DeviceId : devices.Reason);
            return device == null ? null : BackupRoot + "/" + device.Name;
        }

        /// <summary>
        /// The cloud folder of the request's Snapshot of the set BackupSetId: of this device, or
        /// with DeviceId of that device; null with a failure when there is no such set or device.
        /// </summary>
        static string SnapshotSource(JObject Req, out Result Failure)
        {
            string device = (string)Req["DeviceId"];
            string folder;
            if (string.IsNullOrEmpty(device))
            {
                BackupSet set = ReqSet(Req, out Failure);
                folder = set == null ? null : set.SnapshotFolder;
            }
            else
            {
                folder = DeviceFolder(device, out Failure);
                if (folder != null) folder += "/" + (string)Req["BackupSetId"];
            }
            return folder == null ? null : folder + "/" + ((string)Req["Snapshot"] ?? "").Trim('/');
        }

        static WOSRESULT ListCloud(string Folder, out List<CloudFileInfo> Items)
        {
            object h;
            Items = null;
            WOSRESULT wr = CloudFileHandleMgr.OpenExistingFile(out h, Folder, true, ProcessName);
            if (!wr.Success) return wr;
            wr = CloudFileHandleMgr.ListDir(out Items, (CloudFileHandle)h);
            CloudFileHandleMgr.CloseFileHandle((CloudFileHandle)h);
            return wr;
        }

        /// <summary>
        /// The snapshots in a set's cloud folder, newest first; none before the first run.
        /// </summary>
        static WOSRESULT SnapshotsIn(string SetFolder, string SetId, List<object> Snapshots)
        {
            List<CloudFileInfo> items;
            WOSRESULT wr = ListCloud(SetFolder, out items);
            if (wr.mErrorCode == WOSRESULT.WR_NOT_FOUND_CODE) return new WOSRESULT(0);
            if (!wr.Success) return wr;
            foreach (CloudFileInfo i in items.Where(i => i.IsFolder).OrderByDescending(i => i.LastModifyTime))
                Snapshots.Add(new { BackupSetId = SetId, Name = i.RecordName, Time = i.LastModifyTime });
            return wr;
        }

        /// <summary>
        /// {BackupSetId}: [{BackupSetId, Name, Time}], newest first.
        /// </summary>
        public static Result GetSnapshots(string s)
        {
            Result failure;
            BackupSet set = ReqSet(Req(s), out failure);
            if (set == null) return failure;
            List<object> snapshots = new List<object>();
            return Done(SnapshotsIn(set.SnapshotFolder, set.BackupSetId, snapshots), snapshots);
        }

        /// <summary>
        /// {DeviceId}: the snapshots of every set of that device of the user's, as GetSnapshots.
        /// </summary>
        public static Result GetDeviceSnapshots(string s)
        {
            Result failure;
            string folder = DeviceFolder((string)Req(s)["DeviceId"], out failure);
            if (folder == null) return failure;
            List<CloudFileInfo> sets;
            List<object> snapshots = new List<object>();
            WOSRESULT wr = ListCloud(folder, out sets);
            if (wr.mErrorCode == WOSRESULT.WR_NOT_FOUND_CODE) return Reply(snapshots);
            foreach (CloudFileInfo set in (sets ?? new List<CloudFileInfo>()).Where(i => i.IsFolder))
                if (wr.Success) wr = SnapshotsIn(folder + "/" + set.RecordName, set.RecordName, snapshots);
            return Done(wr, snapshots);
        }

        static Result ListDir(JObject req)
        {
            Result failure;
            string source = SnapshotSource(req, out failure);
            if (source == null) return failure;
            string folder = ((string)req["Folder"] ?? "").Trim('/');
            List<CloudFileInfo> items;
            WOSRESULT wr = ListCloud(folder.Length == 0 ? source : source + "/" + folder, out items);
            if (!wr.Success) return Fail("[list]" + folder + ":" + wr.Reason);
            return Reply(items.OrderBy(i => i.RecordName).Select(i => new { Name = i.RecordName, i.IsFolder, i.Size, LastModified = i.LastModifyTime }));
        }

        /// <summary>
        /// {BackupSetId, Snapshot, Folder}: [{Name, IsFolder, Size, LastModified}] of the folder
        /// (a path in the snapshot; empty for its top).
        /// </summary>
        public static Result ListSnapshotDir(string s)
        {
            JObject req = Req(s);
            req.Remove("DeviceId");
            return ListDir(req);
        }

        /// <summary>
        /// {DeviceId, BackupSetId, Snapshot, Folder}: as ListSnapshotDir, in a snapshot of that
        /// device of the user's.
        /// </summary>
        public static Result ListDeviceSnapshotDir(string s)
        {
            JObject req = Req(s);
            if (string.IsNullOrEmpty((string)req["DeviceId"])) return Fail("no device");
            return ListDir(req);
        }

        #endregion

        #region restore tasks

        static RestoreTask GetRestore(string Id)
        {
            WOSCheduledTask task = TaskScheduler.GetTask(Id);
            if (task == null || task.TaskType != TypeRestore) return null;
            DataRowCollection rows = Query(SetsDB(), "SELECT Source, Items, Destination, State, CreateTime FROM RestoreTasks WHERE TaskId=@p0", Id);
            if (rows.Count == 0) return null;
            return new RestoreTask
            {
                RestoreTaskId = Id,
                Name = task.Name,
                Source = rows[0][0] as string,
                Items = JsonConvert.DeserializeObject<List<string>>(rows[0][1] as string ?? "[]"),
                Destination = rows[0][2] as string,
                State = rows[0][3] as string,
                CreateTime = rows[0][4] as string,
                Counts = CountsOf(Id),
            };
        }

        static RestoreTask ReqRestore(string s, out Result Failure)
        {
            string id = (string)Req(s)["RestoreTaskId"];
            RestoreTask task = GetRestore(id);
            Failure = task == null ? Fail("no restore task " + id) : null;
            return task;
        }

        static List<RestoreTask> RestoreTasks()
        {
            return Query(SetsDB(), "SELECT TaskId FROM RestoreTasks ORDER BY CreateTime").Cast<DataRow>()
                .Select(r => GetRestore((string)r[0])).Where(t => t != null).ToList();
        }

        /// <summary>
        /// Adds the files of the snapshot item Rel (a path in the snapshot, empty for all of it),
        /// by their paths in the snapshot, with their sizes.
        /// </summary>
        static WOSRESULT CollectFiles(string Source, string Rel, bool IsFolder, long Size, List<KeyValuePair<string, long>> Files)
        {
            if (!IsFolder)
            {
                Files.Add(new KeyValuePair<string, long>(Rel, Size));
                return new WOSRESULT(0);
            }
            List<CloudFileInfo> items;
            WOSRESULT wr = ListCloud(Rel.Length == 0 ? Source : Source + "/" + Rel, out items);
            foreach (CloudFileInfo i in items ?? new List<CloudFileInfo>())
                if (wr.Success) wr = CollectFiles(Source, (Rel.Length == 0 ? "" : Rel + "/") + i.RecordName, i.IsFolder, (long)i.Size, Files);
            return wr;
        }

        /// <summary>
        /// Where a snapshot file goes: in the destination, by its path below the folder that holds
        /// the requested item it came with.
        /// </summary>
        static string LocalPath(RestoreTask Task, string Rel)
        {
            string item = Task.Items.FirstOrDefault(i => i.Length == 0 || Rel == i || Rel.StartsWith(i + "/")) ?? "";
            return Path.Combine(Task.Destination, Rel.Substring(item.LastIndexOf('/') + 1).Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Downloads the task's pending files; the task ends Completed, or Failed when any failed.
        /// </summary>
        static Result RunRestore(RestoreTask Task)
        {
            Exec(SetsDB(), "UPDATE RestoreTasks SET State='Running' WHERE TaskId=@p0", Task.RestoreTaskId);
            int[] c = RunSubTasks(Task.RestoreTaskId, st =>
            {
                string local = LocalPath(Task, st.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                WOSRESULT wr = FileServer.DownloadFile(Task.Source + "/" + st.Name, local);
                return wr.Success ? null : wr.Reason;
            });
            string state = c[(int)SubTaskState.Done] == c.Sum() ? "Completed" : "Failed";
            Exec(SetsDB(), "UPDATE RestoreTasks SET State=@p0 WHERE TaskId=@p1", state, Task.RestoreTaskId);
            GTrace.TraceI("[Backup][restore]" + Task.Source + "->" + Task.Destination + ":" + state);
            return Reply(GetRestore(Task.RestoreTaskId));
        }

        /// <summary>
        /// {BackupSetId, Snapshot, DeviceId, Items: [paths in the snapshot], Destination}: restores
        /// the items (all of the snapshot without Items) into the local folder Destination, each
        /// under its own name; DeviceId (optional) names another device of the user's. The reply
        /// is the task when it has run.
        /// </summary>
        public static Result AddRestoreTask(string s)
        {
            JObject req = Req(s);
            Result failure;
            string source = SnapshotSource(req, out failure);
            if (source == null) return failure;
            string destination = (string)req["Destination"];
            if (string.IsNullOrEmpty(destination)) return Fail("no destination");
            List<string> items = req["Items"] is JArray a ? a.Select(i => ((string)i ?? "").Trim('/')).ToList() : new List<string>();
            if (items.Count == 0) items.Add("");

            List<KeyValuePair<string, long>> files = new List<KeyValuePair<string, long>>();
            foreach (string item in items)
            {
                CloudFileInfo info;
                WOSRESULT wr = ClientFileSystem.GetFileInfo(out info, item.Length == 0 ? source : source + "/" + item);
                if (wr.Success) wr = CollectFiles(source, item, info.IsFolder, (long)info.Size, files);
                if (!wr.Success) return Fail("[restore]" + source + "/" + item + ":" + wr.Reason);
            }

            string id = TaskScheduler.AddScheduledTask("Restore " + (string)req["Snapshot"], TypeRestore, destination);
            Exec(SetsDB(), "INSERT INTO RestoreTasks (TaskId, Source, Items, Destination, State, CreateTime) VALUES (@p0, @p1, @p2, @p3, 'Running', @p4)",
                id, source, JsonConvert.SerializeObject(items), destination, Now());
            foreach (KeyValuePair<string, long> file in files)
                SubTaskMgr.AddSubTask(id, file.Key, TypeRestore, file.Value);
            return RunRestore(GetRestore(id));
        }

        public static Result GetRestoreTasks()
        {
            return Reply(RestoreTasks());
        }

        /// <summary>
        /// Any body: the restore tasks that are running.
        /// </summary>
        public static Result GetRestoreRunningTasks(string s)
        {
            return Reply(RestoreTasks().Where(t => t.State == "Running").ToList());
        }

        /// <summary>
        /// {RestoreTaskId}: the task.
        /// </summary>
        public static Result GetRestoreTask(string s)
        {
            Result failure;
            RestoreTask task = ReqRestore(s, out failure);
            return task == null ? failure : Reply(task);
        }

        /// <summary>
        /// {RestoreTaskId}: the task's files, as subtasks in every state.
        /// </summary>
        public static Result GetRestoreTaskItems(string s)
        {
            Result failure;
            RestoreTask task = ReqRestore(s, out failure);
            if (task == null) return failure;
            return Reply(Enum.GetValues(typeof(SubTaskState)).Cast<SubTaskState>()
                .SelectMany(st => SubTaskMgr.GetTasks(task.RestoreTaskId, st)).OrderBy(st => st.Index).ToList());
        }

        /// <summary>
        /// {RestoreTaskId}: the task's files still to do.
        /// </summary>
        public static Result GetRestorePendingSubTasks(string s)
        {
            Result failure;
            RestoreTask task = ReqRestore(s, out failure);
            return task == null ? failure : Reply(SubTaskMgr.GetPendingTasks(task.RestoreTaskId));
        }

        /// <summary>
        /// {RestoreTaskId}: the number of the task's files in each state, by state name.
        /// </summary>
        public static Result GetRestoreSubTaskCountByStatus(string s)
        {
            Result failure;
            RestoreTask task = ReqRestore(s, out failure);
            return task == null ? failure : Reply(task.Counts);
        }

        /// <summary>
        /// {RestoreTaskId}: [{Time, Name, Action, Result, Reason}], one per file done or failed.
        /// </summary>
        public static Result GetRestoreAuditEx(string s)
        {
            Result failure;
            RestoreTask task = ReqRestore(s, out failure);
            if (task == null) return failure;
            return Reply(Query(AuditDB(task.RestoreTaskId), "SELECT AuditTime, Name, Action, Result, Reason FROM TaskAudit WHERE TaskId=@p0 ORDER BY AuditTime", task.RestoreTaskId)
                .Cast<DataRow>().Select(r => new { Time = r[0] as string, Name = r[1] as string, Action = r[2] as string, Result = r[3] as string, Reason = r[4] as string }).ToList());
        }

        /// <summary>
        /// {RestoreTaskId}: downloads the task's failed files again.
        /// </summary>
        public static Result RetryRestoreTask(string s)
        {
            Result failure;
            RestoreTask task = ReqRestore(s, out failure);
            if (task == null) return failure;
            List<SubTask> failed = SubTaskMgr.GetFailedTasks(task.RestoreTaskId);
            if (failed.Count == 0) return Fail("nothing failed in " + task.RestoreTaskId);
            foreach (SubTask st in failed)
                SubTaskMgr.SetSubTaskState(task.RestoreTaskId, st.Index, SubTaskState.Pending, "");
            return RunRestore(task);
        }

        /// <summary>
        /// {RestoreTaskId}: the task, its subtasks and its audit entries go; restored files stay.
        /// </summary>
        public static Result DeleteRestoreTask(string s)
        {
            Result failure;
            RestoreTask task = ReqRestore(s, out failure);
            if (task == null) return failure;
            WOSRESULT wr = TaskScheduler.DeleteScheduledTask(task.RestoreTaskId);
            DeleteRecords(task.RestoreTaskId);
            return Done(wr, new { task.RestoreTaskId });
        }

        #endregion
    }
}
