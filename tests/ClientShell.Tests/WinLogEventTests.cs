/*
 * Checks that WinLogEvent writes to a Windows event log created for a product name, reading the
 * entries back through System.Diagnostics.EventLog. A random six-character suffix gives each run
 * its own product and so its own log and source. The log is named product + " Events" and the
 * source product + " Cloud Server Agent", and entries come back in the order they were written.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace ClientShell.Tests
{
    public class WinLogEventTests
    {
        [Fact]
        public void WritesEntriesThatReadBackFromTheEventLog()
        {
            TestProfile.New();
            string product = "Acme" + Guid.NewGuid().ToString("N").Substring(0, 6);
            WinLogEvent.InstallDataSourece(product);
            WinLogEvent.Log("drive mounted", EventLogEntryType.Information);
            WinLogEvent.Log("sync failed", EventLogEntryType.Error);
            using (var log = new EventLog(product + " Events"))
            {
                var entries = log.Entries.Cast<EventLogEntry>().ToList();
                Assert.Equal(new[] { "drive mounted", "sync failed" }, entries.Select(e => e.Message));
                Assert.Equal(EventLogEntryType.Error, entries[1].EntryType);
                Assert.Equal(product + " Cloud Server Agent", entries[0].Source);
            }
        }
    }
}
