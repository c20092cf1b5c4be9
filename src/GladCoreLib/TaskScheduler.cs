namespace GladCoreLib
{
    /// <summary>
    /// The client's scheduled tasks.
    /// </summary>
    public static class TaskScheduler
    {
        /// <summary>
        /// Ids of the system's upload and download sync tasks; null until those tasks exist.
        /// </summary>
        public static string SystemSyncTaskId { get; private set; }
        public static string SystemSyncDownTaskId { get; private set; }
    }
}
