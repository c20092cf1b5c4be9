using System;
using System.Collections.Generic;
using System.Threading;
using user;

namespace GladCoreLib
{
    public enum FileChangeAction
    {
        FCA_Create,
        FCA_Update,
        FCA_Rename,
        FCA_Delete,
    }

    /// <summary>
    /// One change of a cloud item. ChangeFromCloud is false for a change this client's own
    /// session made.
    /// </summary>
    public class FileChangeEntry
    {
        public FileChangeAction Action { get; set; }
        public bool ChangeFromCloud { get; set; }
        /// <summary>
        /// UTC.
        /// </summary>
        public DateTime ChangeTime { get; set; }
        public string FullPath { get; set; }
        /// <summary>
        /// The path before a rename.
        /// </summary>
        public string OldPath { get; set; }
        /// <summary>
        /// The item after the change (null for a delete).
        /// </summary>
        public CloudFileInfo Info { get; set; }
    }

    public interface FileSystemChangeSubscriberInterface
    {
        void OnChanges(List<FileChangeEntry> changes);
    }

    /// <summary>
    /// Follows the cloud's change feed of the signed-in session: each change goes into FileSysDB,
    /// then to every subscriber. The feed is read from where it stood when it was first read for
    /// the session's access point, then once a second.
    /// </summary>
    public static class FileChangeManager
    {
        class FeedChange
        {
            public long Id { get; set; }
            public string Action { get; set; }
            public string FullPath { get; set; }
            public string OldPath { get; set; }
            public DateTime ChangeTime { get; set; }
            public CloudFileInfo Info { get; set; }
            public bool ByThisSession { get; set; }
        }

        class FeedResult : Result
        {
            public long ChangeId { get; set; }
            public List<FeedChange> Changes { get; set; }
        }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        const int PollInterval = 1000;
        static List<FileSystemChangeSubscriberInterface> mSubscribers = new List<FileSystemChangeSubscriberInterface>();
        static Thread mPoller = null;
        static object mFeedLock = new object();
        static string mFeedAccessPoint = null;
        /// <summary>
        /// This value is only meaningful for mFeedAccessPoint.
        /// </summary>
        static long mLastChangeId = 0;

        public static void Subscribe(FileSystemChangeSubscriberInterface s)
        {
            lock (mSubscribers)
            {
                // Subscribing the same subscriber twice adds it once.
                if (!mSubscribers.Contains(s))
                    mSubscribers.Add(s);
                // The first subscriber starts the poller. It is a background thread with no stop.
                if (mPoller == null)
                {
                    mPoller = new Thread(Poll) { IsBackground = true, Name = "FileChangeManager" };
                    mPoller.Start();
                }
            }
            // Checked at once, so a new subscriber does not wait for the first poll.
            CheckChanges();
        }

        static void Poll()
        {
            while (true)
            {
                Thread.Sleep(PollInterval);
                try
                {
                    CheckChanges();
                }
                catch (Exception e)
                {
                    GTrace.TraceException("[FileChange][poll]", e);
                }
            }
        }

        static void CheckChanges()
        {
            // Serializes the poller with the check made on Subscribe, so each batch is applied
            // once and in order.
            lock (mFeedLock)
            {
                string ap = NamespaceAPIBase.mAccessPoint;
                if (string.IsNullOrEmpty(ap))
                    return;
                // On a new access point, Since is -1. That reply only sets the position, and any
                // changes it lists are dropped.
                bool start = ap != mFeedAccessPoint;
                FeedResult r = NamespaceAPIBase.Call<FeedResult>("/api/changes", new { Since = start ? -1 : mLastChangeId });
                if (!r.Success)
                {
                    GTrace.TraceE("[FileChange][poll]" + r.Reason);
                    return;
                }
                // Recorded only on success, so a failed first read is retried as a start.
                mFeedAccessPoint = ap;
                mLastChangeId = r.ChangeId;
                if (start || r.Changes == null || r.Changes.Count == 0)
                    return;

                List<FileChangeEntry> changes = new List<FileChangeEntry>();
                foreach (FeedChange c in r.Changes)
                {
                    FileChangeEntry e = new FileChangeEntry
                    {
                        Action = (FileChangeAction)Enum.Parse(typeof(FileChangeAction), "FCA_" + c.Action),
                        ChangeFromCloud = !c.ByThisSession,
                        ChangeTime = c.ChangeTime,
                        FullPath = c.FullPath,
                        OldPath = c.OldPath,
                        Info = c.Info,
                    };
                    // Each change is stored before any subscriber hears of it.
                    FileSysDB.ApplyChange(e);
                    changes.Add(e);
                    GTrace.TraceI("[FileChange][" + c.Id + "]" + e.Action + "," + e.FullPath + "," + e.ChangeFromCloud);
                }
                FileSystemChangeSubscriberInterface[] subscribers;
                // Subscribers are called from a copy, without holding the subscriber lock.
                lock (mSubscribers)
                    subscribers = mSubscribers.ToArray();
                foreach (FileSystemChangeSubscriberInterface s in subscribers)
                {
                    try
                    {
                        // A throwing subscriber is traced and does not keep the others from the
                        // batch.
                        s.OnChanges(changes);
                    }
                    catch (Exception ex)
                    {
                        GTrace.TraceException("[FileChange][notify]" + s.GetType().Name, ex);
                    }
                }
            }
        }
    }
}
