using System;
using System.IO;
using ClientShell;

namespace GladCoreLib
{
    /// <summary>
    /// The client's trace: one line per call, with time and level, appended to logging\client.log
    /// under the profile root. Info lines are written only while the trace level is 2 or more.
    /// Lines traced before the native engine names the profile wait in memory (at most
    /// MaxEarlyLines), so they go to the profile's log and not to the fallback profile's.
    /// </summary>
    public static class GTrace
    {
        public const uint LevelError = 1;
        public const uint LevelInfo = 2;
        private const int MaxEarlyLines = 100;
        private static readonly object mLock = new object();
        private static readonly System.Collections.Generic.List<string> mEarlyLines = new System.Collections.Generic.List<string>();

        public static uint Level { get; set; } = LevelInfo;

        public static string LogFilePath
        {
            get { return WOSSystemInfo.ProfilePathRoot + "\\logging\\client.log"; }
        }

        public static void TraceI(string s)
        {
            if (Level >= LevelInfo) Write("I", s);
        }

        public static void TraceW(string s)
        {
            if (Level >= LevelError) Write("W", s);
        }

        public static void TraceE(string s)
        {
            if (Level >= LevelError) Write("E", s);
        }

        public static void TraceException(string s, Exception e)
        {
            TraceE(s + " exception:" + e);
        }

        private static void Write(string level, string s)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + s + Environment.NewLine;
            try
            {
                lock (mLock)
                {
                    if (WOSSystemInfo.mClientProfileRoot == null && mEarlyLines.Count < MaxEarlyLines)
                    {
                        mEarlyLines.Add(line);
                        return;
                    }
                    line = string.Concat(mEarlyLines) + line;
                    mEarlyLines.Clear();
                    string path = LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path.Replace('\\', Path.DirectorySeparatorChar)));
                    File.AppendAllText(path, line);
                }
            }
            catch (Exception)
            {
                // tracing never fails its caller
            }
        }
    }
}
