/*
 * Runs the cloud server in-process for tests, over a private copy of its data folder, and stops it
 * on Dispose. The constructor finds the source root, copies the server's data tree into a new
 * temporary folder, builds the server over that copy and starts it on a port from FreePort. Change
 * acts on the running server under a session token passed in, so a test can make edits that the
 * client sees as coming from another session.
 */
using System;
using System.IO;
using GladCoreLib;
using user;
using Xunit;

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
            // Each instance gets its own folder named by a GUID in "N" form, so one test's changes
            // never reach the data under source control or another instance's copy.
            string data = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(SourceRoot(), "stubs", "CloudServer", "data"), data);
            Server = new CloudServer.CloudServer(data);
            Server.Start(CloudServer.CloudServer.FreePort());
        }

        public void Dispose()
        {
            // Only the server stops; the temporary data folder stays on disk.
            Server.Stop();
        }

        public class HandleReply : Result
        {
            public string Handle { get; set; }
        }

        /// <summary>
        /// A change made on the cloud by another session (its token): open (or create) the item,
        /// apply the call, close it.
        /// </summary>
        public void Change(string token, string open, string path, string api = null, object body = null)
        {
            // open is the route that opens or creates the item, and the Handle in its reply is
            // passed to the later calls.
            HandleReply r = NamespaceAPIBase.Call<HandleReply>(AccessPoint, open, new { Path = path, IsDir = false, ReadOnly = false }, token);
            Assert.True(r.Success, r.Reason);
            if (api != null)
            {
                // body becomes a JSON object so the open handle can be added under "Handle" before
                // the call.
                var b = Newtonsoft.Json.Linq.JObject.FromObject(body);
                b["Handle"] = r.Handle;
                Assert.True(NamespaceAPIBase.Call<Result>(AccessPoint, api, b, token).Success);
            }
            // Close runs after every successful open, whether or not a call was made.
            Assert.True(NamespaceAPIBase.Call<Result>(AccessPoint, "/api/file/close", new { Handle = r.Handle }, token).Success);
        }

        static string SourceRoot()
        {
            // The loop below walks up the parent folders from the test binaries until one holds
            // README.md, and that folder is taken as the source root.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "README.md"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            // File.Copy is called without overwrite; the subfolders are then copied by recursion.
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
