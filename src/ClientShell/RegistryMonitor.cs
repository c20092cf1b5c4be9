/*
 * Polls a registry key and all its subkeys on a background thread and raises RegChanged when the
 * tree differs from the previous reading. Start takes the first reading on the caller's thread and
 * hands it to the polling thread. Each pass serializes the tree into one string, Read, and
 * compares it whole with the previous string. The stop event is shared between Stop and the
 * polling loop: setting it ends the wait and then the loop.
 */
using System;
using System.Text;
using System.Threading;
using GladCoreLib;
using Microsoft.Win32;

namespace ClientShell
{
    /// <summary>
    /// What a RegistryMonitor reports a change of.
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8,
    }

    /// <summary>
    /// Watches a registry key and its subkeys and raises RegChanged on its own thread when they
    /// change: the key's tree is read every PollInterval and compared with the last reading
    /// (subkey names for Key, value names, kinds and data for Value).
    /// </summary>
    public class RegistryMonitor
    {
        /// <summary>
        /// The wait is in milliseconds, so the tree is read about twice a second; Stop does not
        /// wait for it, because setting the stop event ends the wait at once.
        /// </summary>
        public const int PollInterval = 500;

        private readonly RegistryHive mHive;
        private readonly string mSubKey;
        private Thread mThread = null;
        /// <summary>
        /// A manual-reset event stays set after Stop, so the loop cannot miss the signal; Start
        /// resets it so a later restart polls again.
        /// </summary>
        private ManualResetEvent mStopEvent = new ManualResetEvent(false);

        public event EventHandler RegChanged;

        /// <summary>
        /// Read checks this on every pass, so changing it while running changes what is written
        /// into the reading and can raise one RegChanged.
        /// </summary>
        public RegChangeNotifyFilter RegChangeNotifyFilter { get; set; } = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value;

        public RegistryMonitor(RegistryHive hive, string subKey)
        {
            mHive = hive;
            mSubKey = subKey;
        }

        public void Start()
        {
            // A second Start while the thread runs does nothing.
            if (mThread != null) return;
            mStopEvent.Reset();
            // The first reading is taken here, so a change right after Start is reported.
            string first = Read();
            mThread = new Thread(() => Monitor(first)) { IsBackground = true, Name = "RegistryMonitor " + mSubKey };
            mThread.Start();
        }

        public void Stop()
        {
            if (mThread == null) return;
            // Set makes WaitOne return true and ends the loop. Join then waits for any RegChanged
            // handler still running, so Stop must not be called from a handler, because the
            // handler runs on that same thread.
            mStopEvent.Set();
            mThread.Join();
            mThread = null;
        }

        private void Monitor(string last)
        {
            while (!mStopEvent.WaitOne(PollInterval))
            {
                string now = Read();
                if (now == last) continue;
                // The reading is stored before the handler runs, so a handler that throws does not
                // make the same change fire again.
                last = now;
                try
                {
                    RegChanged?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    // A handler's exception is traced and polling goes on.
                    GTrace.TraceException("[RegistryMonitor][RegChanged]" + mSubKey, e);
                }
            }
        }

        private string Read()
        {
            var sb = new StringBuilder();
            try
            {
                // A missing key gives an empty reading, so the key appearing later counts as a
                // change.
                using (RegistryKey root = RegistryKey.OpenBaseKey(mHive, RegistryView.Default))
                using (RegistryKey key = root.OpenSubKey(mSubKey))
                {
                    if (key != null) Read(key, sb);
                }
            }
            catch (Exception e)
            {
                // A failure becomes part of the reading, for example "!SecurityException" after
                // any partial text, so starting or stopping to fail also counts as a change.
                sb.Append("!" + e.GetType().Name);
            }
            return sb.ToString();
        }

        private void Read(RegistryKey key, StringBuilder sb)
        {
            if ((RegChangeNotifyFilter & RegChangeNotifyFilter.Key) != 0)
                sb.Append('[').Append(key.Name).Append("]\n");
            if ((RegChangeNotifyFilter & RegChangeNotifyFilter.Value) != 0)
            {
                foreach (string name in key.GetValueNames())
                {
                    object v = key.GetValue(name);
                    // Binary data is written as Base64 and multi-strings are joined with NUL.
                    // Other values go through Convert.ToString, so a DWORD 5 named Count gives
                    // "...\Count=DWord:5".
                    string text = v is byte[] ? Convert.ToBase64String((byte[])v)
                        : v is string[] ? string.Join("\0", (string[])v) : Convert.ToString(v);
                    sb.Append(key.Name).Append('\\').Append(name).Append('=').Append(key.GetValueKind(name)).Append(':').Append(text).Append('\n');
                }
            }
            // Subkeys are walked whatever the filter is, so the values of nested keys are always
            // compared.
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey sub = key.OpenSubKey(name))
                {
                    // A subkey deleted between listing and opening comes back null and is skipped.
                    if (sub != null) Read(sub, sb);
                }
            }
        }
    }
}
