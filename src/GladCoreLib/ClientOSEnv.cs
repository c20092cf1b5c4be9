using System;

namespace GladCoreLib
{
    /// <summary>
    /// What the client runs as, and the device services it was handed at start.
    /// </summary>
    public static class ClientOSEnv
    {
        public static EnvOSType ClientEnvType { get; set; } = EnvOSType.WinClient;

        public static ITaskSchedulerInterface DeviceTaskScheduler { get; set; }

        /// <summary>
        /// Raised when a scheduled task was paused or resumed.
        /// </summary>
        public static event Action ScheduleTaskChanged;

        public static void OnScheduleTaskChanged()
        {
            GTrace.TraceI("[ClientOSEnv][OnScheduleTaskChanged]");
            ScheduleTaskChanged?.Invoke();
        }
    }
}
