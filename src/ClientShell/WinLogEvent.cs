/*
 * Registers a product-named event source and writes entries to the matching Windows event log.
 * InstallDataSourece must run first; until it succeeds, Log only traces. All state is static and
 * shared by every caller.
 */
using System;
using System.Diagnostics;
using GladCoreLib;

namespace ClientShell
{
    public class WinLogEvent
    {
        static String mDataSource = null;
        static EventLog mEventLog = null;
        static String mEventSourceName = null;

        public static void InstallDataSourece(String ProductName)
        {
            try
            {
                GTrace.TraceI("[InstallDataSourece]" + ProductName);
                // For product X, the source is "X Cloud Server Agent" in the log "X Events".
                mEventSourceName = ProductName + " Cloud Server Agent";
                if (!EventLog.SourceExists(mEventSourceName))
                {
                    // If this throws, mEventLog is not set here, and Log keeps tracing instead of
                    // writing.
                    EventLog.CreateEventSource(
                        mEventSourceName, ProductName + " Events");
                }

                mDataSource = ProductName;
                mEventLog = new EventLog(ProductName + " Events");
                mEventLog.Source = mEventSourceName;
            }
            catch(Exception e)
            {
                GTrace.TraceException("[InstallDataSourece]" + ProductName, e);
            }
        }

        public static void Log(String et, EventLogEntryType t)
        {
            try
            {
                if (mEventLog == null)
                {
                    GTrace.TraceE("[log]null log:" + et);
                    return;
                }
                mEventLog.WriteEntry(et, t);
            }
            catch(Exception e)
            {
                // A failed write is traced and not rethrown, so logging never throws to the
                // caller.
                GTrace.TraceException("[log]" + et, e);
            }
        }
    }
}
