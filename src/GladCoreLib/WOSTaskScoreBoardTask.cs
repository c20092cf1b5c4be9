namespace GladCoreLib
{
    /// <summary>
    /// A subtask that the native engine is running now, from its score board
    /// (ClientShell.TaskScoreBoard).
    /// </summary>
    public class WOSTaskScoreBoardTask
    {
        public string TaskId { get; set; }
        public string OwnerId { get; set; }
        public string Name { get; set; }
        public string Target { get; set; }
        public string Desc { get; set; }
        public ulong TotalProgress { get; set; }
        public ulong Progress { get; set; }
        public uint Flags { get; set; }
    }
}
