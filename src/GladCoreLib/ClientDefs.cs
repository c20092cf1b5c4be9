namespace GladCoreLib
{
    /// <summary>
    /// Base of the native system control (ClientShell.SysControlCore).
    /// </summary>
    public class CommonDefs
    {
    }

    /// <summary>
    /// Commands handed to the native engine through SysControlCore.ExecuteCmd.
    /// </summary>
    public enum ClientCmd
    {
        AccessPoint = 1,
        UserName,
        Password,
        AutoLogin,
        StartCloudLogin,
        StartTicketLogin,
        UpdateHomeDriveBitMask,
    }

    public enum EnvOSType
    {
        WinClient,
        Server,
        ServerAgent,
    }

    /// <summary>
    /// The scheduled-task control of the device (ClientShell.SysControlCore when the native
    /// engine runs).
    /// </summary>
    public interface ITaskSchedulerInterface
    {
        WOSRESULT PauseScheduledTask(string TaskId);
        WOSRESULT ResumeScheduledTask(string TaskId);
        WOSRESULT StartNowScheduledTask(string TaskId);
        WOSRESULT DeleteScheduledTask(string TaskId);
        void DeleteSubTask(string TaskId, int Index);
        void PauseSyncTask();
        void ResumeSyncTask();
    }
}
