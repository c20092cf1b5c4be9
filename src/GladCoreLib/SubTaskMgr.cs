/*
 * Stores the work items of scheduled tasks as rows keyed by task id and a per-task index, and
 * answers the scheduler's questions about them. Every method first calls Open, which returns the
 * task's subtask database and creates the SubTasks table when absent, then runs parameterized
 * commands on it. AddSubTask appends a Pending row, SetSubTaskState moves a row to another state,
 * and GetTasks and CountByState read rows back by state. TaskScheduler derives each task's
 * displayed status from CountByState and borrows Rows for its own queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ClientShell;

namespace GladCoreLib
{
    /// <summary>
    /// Stored as integers in the State column; CountByState sizes its array by the number of values
    /// and indexes it by value, so the values must run from 0 without gaps.
    /// </summary>
    public enum SubTaskState
    {
        Pending = 0,
        Running = 1,
        Done = 2,
        Failed = 3,
        VerifyError = 4,
        SystemFailed = 5,
        Cancelling = 6,
    }

    /// <summary>
    /// One item of work of a scheduled task (a file to upload, download or back up).
    /// </summary>
    public class SubTask
    {
        public string TaskId { get; set; }
        /// <summary>
        /// Position within the task as AddSubTask handed it out; together with TaskId it is the
        /// row's primary key.
        /// </summary>
        public int Index { get; set; }
        public string Name { get; set; }
        public string Action { get; set; }
        public long Size { get; set; }
        public SubTaskState State { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Round-trip UTC text of the insert or of the last state change.
        /// </summary>
        public string UpdateTime { get; set; }
    }

    /// <summary>
    /// The subtasks of the scheduled tasks, in the SubTasks table of the task's subtask database
    /// (DBManager.GetSubTaskDB: a file per task with SQLite, the user's database with PostgreSQL).
    /// </summary>
    public static class SubTaskMgr
    {
        private static CSDatabaseInterface Open(string TaskId)
        {
            CSDatabaseInterface db = DBManager.GetSubTaskDB(TaskId);
            // Creating the table on every open lets any method be the first one used on a task.
            db.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS SubTasks (TaskId TEXT NOT NULL, SubIndex INTEGER NOT NULL, Name TEXT, Action TEXT, Size BIGINT, State INTEGER, Reason TEXT, UpdateTime TEXT, PRIMARY KEY (TaskId, SubIndex))");
            return db;
        }

        /// <summary>
        /// Queues a pending subtask and gives its index within the task.
        /// </summary>
        public static int AddSubTask(string TaskId, string Name, string Action, long Size)
        {
            // The next index is found with a MAX query and then written by a separate INSERT.
            CSDatabaseInterface db = Open(TaskId);
            int index = 0;
            using (DbCommand cmd = db.CreateDBCmd("SELECT MAX(SubIndex) FROM SubTasks WHERE TaskId=@TaskId"))
            {
                db.AddParameter(cmd, "@TaskId", TaskId);
                DataTable dt = db.GetData(cmd);
                // No rows give MAX = NULL and index 0; a highest index of 4 gives 5.
                if (dt != null && dt.Rows.Count > 0 && !(dt.Rows[0][0] is DBNull)) index = Convert.ToInt32(dt.Rows[0][0]) + 1;
            }
            using (DbCommand cmd = db.CreateDBCmd("INSERT INTO SubTasks (TaskId, SubIndex, Name, Action, Size, State, Reason, UpdateTime) VALUES (@TaskId, @SubIndex, @Name, @Action, @Size, @State, '', @UpdateTime)"))
            {
                db.AddParameter(cmd, "@TaskId", TaskId);
                db.AddParameter(cmd, "@SubIndex", index);
                db.AddParameter(cmd, "@Name", Name);
                db.AddParameter(cmd, "@Action", Action);
                db.AddParameter(cmd, "@Size", Size);
                db.AddParameter(cmd, "@State", (int)SubTaskState.Pending);
                // UTC in the round-trip "o" format, the same form SetSubTaskState writes.
                db.AddParameter(cmd, "@UpdateTime", DateTime.UtcNow.ToString("o"));
                db.ExecuteNonQuery(cmd);
            }
            return index;
        }

        public static void SetSubTaskState(string TaskId, int Index, SubTaskState State, string Reason)
        {
            CSDatabaseInterface db = Open(TaskId);
            // An index with no row updates nothing, and the affected count is not checked, so the
            // caller gets no sign of it.
            using (DbCommand cmd = db.CreateDBCmd("UPDATE SubTasks SET State=@State, Reason=@Reason, UpdateTime=@UpdateTime WHERE TaskId=@TaskId AND SubIndex=@SubIndex"))
            {
                db.AddParameter(cmd, "@State", (int)State);
                db.AddParameter(cmd, "@Reason", Reason ?? "");
                db.AddParameter(cmd, "@UpdateTime", DateTime.UtcNow.ToString("o"));
                db.AddParameter(cmd, "@TaskId", TaskId);
                db.AddParameter(cmd, "@SubIndex", Index);
                db.ExecuteNonQuery(cmd);
            }
        }

        public static List<SubTask> GetPendingTasks(string TaskId)
        {
            return GetTasks(TaskId, SubTaskState.Pending);
        }

        public static List<SubTask> GetFailedTasks(string TaskId)
        {
            return GetTasks(TaskId, SubTaskState.Failed);
        }

        /// <summary>
        /// The subtasks that failed for a reason a retry does not mend, of every scheduled task.
        /// </summary>
        public static List<SubTask> GetSystemFailedTasks()
        {
            List<SubTask> list = new List<SubTask>();
            // Opens each task's subtask database in turn; the list is grouped by task in the
            // scheduler's name order, then by index within a task.
            foreach (WOSCheduledTask task in TaskScheduler.GetScheduleTasks())
                list.AddRange(GetTasks(task.TaskId, SubTaskState.SystemFailed));
            return list;
        }

        /// <summary>
        /// The number of the task's subtasks in each SubTaskState.
        /// </summary>
        public static int[] CountByState(string TaskId)
        {
            // One slot per SubTaskState value; states without rows stay 0.
            int[] counts = new int[Enum.GetValues(typeof(SubTaskState)).Length];
            CSDatabaseInterface db = Open(TaskId);
            using (DbCommand cmd = db.CreateDBCmd("SELECT State, COUNT(*) FROM SubTasks WHERE TaskId=@TaskId GROUP BY State"))
            {
                db.AddParameter(cmd, "@TaskId", TaskId);
                foreach (DataRow row in Rows(db, cmd))
                {
                    int state = Convert.ToInt32(row[0]);
                    // A stored state outside the enum is skipped instead of throwing.
                    if (state >= 0 && state < counts.Length) counts[state] = Convert.ToInt32(row[1]);
                }
            }
            return counts;
        }

        public static void DeleteSubTasks(string TaskId)
        {
            CSDatabaseInterface db = Open(TaskId);
            // Called by TaskScheduler.DeleteScheduledTask once the task's own row is removed.
            using (DbCommand cmd = db.CreateDBCmd("DELETE FROM SubTasks WHERE TaskId=@TaskId"))
            {
                db.AddParameter(cmd, "@TaskId", TaskId);
                db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// The rows of a query; none when it failed (the database traced why).
        /// </summary>
        public static DataRowCollection Rows(CSDatabaseInterface db, DbCommand cmd)
        {
            DataTable dt = db.GetData(cmd);
            // A failed query yields an empty collection, so callers can loop without a null check.
            return (dt ?? new DataTable()).Rows;
        }

        public static List<SubTask> GetTasks(string TaskId, SubTaskState State)
        {
            List<SubTask> list = new List<SubTask>();
            CSDatabaseInterface db = Open(TaskId);
            // The column order here fixes the row indexes read below; ORDER BY SubIndex returns
            // subtasks in the order AddSubTask queued them.
            using (DbCommand cmd = db.CreateDBCmd("SELECT SubIndex, Name, Action, Size, State, Reason, UpdateTime FROM SubTasks WHERE TaskId=@TaskId AND State=@State ORDER BY SubIndex"))
            {
                db.AddParameter(cmd, "@TaskId", TaskId);
                db.AddParameter(cmd, "@State", (int)State);
                foreach (DataRow row in Rows(db, cmd))
                {
                    // A NULL Size reads as 0, and NULL text columns become null through the as
                    // casts.
                    list.Add(new SubTask
                    {
                        TaskId = TaskId,
                        Index = Convert.ToInt32(row[0]),
                        Name = row[1] as string,
                        Action = row[2] as string,
                        Size = row[3] is DBNull ? 0 : Convert.ToInt64(row[3]),
                        State = (SubTaskState)Convert.ToInt32(row[4]),
                        Reason = row[5] as string,
                        UpdateTime = row[6] as string,
                    });
                }
            }
            return list;
        }
    }
}
