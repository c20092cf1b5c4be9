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
        /// The client program, which signs out on the console's request.
        /// </summary>
        public static IGladClientInterface GladClient { get; set; }

        /// <summary>
        /// Set when the client runs without the native engine.
        /// </summary>
        public static bool DotNetOnlyClient { get; set; }

        public static string ClientVersion
        {
            get { return typeof(ClientOSEnv).Assembly.GetName().Version.ToString(); }
        }

        public static uint GetTraceLevel()
        {
            return GTrace.Level;
        }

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
