using Newtonsoft.Json;

namespace GladCoreLib
{
    /// <summary>
    /// The state of a scheduled task, or of the system sync tasks together, as the console shows it.
    /// </summary>
    public enum SyncTaskStatus
    {
        Idle = 0,
        Processing = 1,
        Pausing = 2,
        Error = 3,
        Completed = 4,
    }

    /// <summary>
    /// The client's state and session for the console (/clientctrl/status).
    /// </summary>
    public class ClientCtrlStatus
    {
        public ClientState ClientShellState { get; set; }
        public string MountProcess { get; set; }
        public string MountShare { get; set; }
        public string MountLoc { get; set; }
        public string MountShareLoc { get; set; }
        public string MainColorCode { get; set; }
        public string AccessPoint { get; set; }
        public string SessionToken { get; set; }
        public string InstanceId { get; set; }
        public string UserName { get; set; }
        public string SystrayIconLoc { get; set; }
        public string UserId { get; set; }
        public string CookieDomain { get; set; }
        public string ProductName { get; set; }
        public string ProductIcon { get; set; }

        public string GetString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }

    /// <summary>
    /// Sync progress of the system sync tasks (/clientctrl/syncstatus) or of one task (taskstats).
    /// </summary>
    public class ClientSyncStatus
    {
        public SyncTaskStatus TaskStatus { get; set; }
        public int TotalSub { get; set; }
        public int Progress { get; set; }
        public int ECount { get; set; }
        public int Failed { get; set; }
        public int Pending { get; set; }
        public int Running { get; set; }

        public string GetString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }

    /// <summary>
    /// The console's system page (/clientctrl/sysinfo).
    /// </summary>
    public class ClientSystemStatus
    {
        public string UserName { get; set; }
        public string AccessPoint { get; set; }
        public string Product { get; set; }
        public string ClientType { get; set; }
        public string ClientVersion { get; set; }
        public bool DisableAttach { get; set; }
        public bool DisableSetting { get; set; }
        public string StorageQuota { get; set; }
        public string CacheSize { get; set; }
        public string UploadSpeed { get; set; }
        public string DownloadSpeed { get; set; }
        public SyncTaskStatus TaskStatus { get; set; }
        public string SyncIcon { get; set; }
        public string SyncStatus { get; set; }
        public int SyncProgress { get; set; }

        public string GetString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }

    /// <summary>
    /// The live figures of a running scheduled task (/clientctrl/getstaskinfoex1).
    /// </summary>
    public class STaskInfoEx1
    {
        public int TotalSub { get; set; }
        public int Running { get; set; }
        public int Failed { get; set; }
        public int Verify { get; set; }
        public int Processed { get; set; }
        public long TotalSize { get; set; }
        public long Processing { get; set; }
        public int Speed { get; set; }
    }
}
