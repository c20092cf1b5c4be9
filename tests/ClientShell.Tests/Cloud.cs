using System;
using System.IO;

namespace ClientShell.Tests
{
    /// <summary>
    /// The cloud stand-in, started in-process on a free port over a copy of its shipped data.
    /// </summary>
    public sealed class Cloud : IDisposable
    {
        public readonly CloudServer.CloudServer Server;
        public string AccessPoint { get { return Server.AccessPoint; } }
        public string DataDir { get { return Server.DataDir; } }

        public Cloud()
        {
            string data = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(SourceRoot(), "stubs", "CloudServer", "data"), data);
            Server = new CloudServer.CloudServer(data);
            Server.Start(CloudServer.CloudServer.FreePort());
        }

        public void Dispose()
        {
            Server.Stop();
        }

        static string SourceRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "README.md"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
