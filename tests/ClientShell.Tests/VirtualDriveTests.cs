/*
 * Drives the virtual drive end to end, with the test opening, reading, writing, moving, deleting
 * and listing through the native OsApp_* entry points, the way an application would. Each test
 * gets a fresh profile, a fresh Cloud and a started ClientDevicesMgr, and Dispose tears them down.
 * Helpers map cloud-style paths onto the drive root (OnDrive) and read the cloud's data directory
 * directly (CloudText), so each assertion compares the local side with what the cloud stored.
 * Changes "from elsewhere" are sent under a second session token (mDevice), and Until polls for
 * results that arrive asynchronously.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GladCoreLib;
using user;
using Xunit;

namespace ClientShell.Tests
{
    /// <summary>
    /// The virtual drive as ClientDevicesMgr starts it, used as an application would through the
    /// ProjFS stand-in's OsApp_* calls, against the cloud stand-in (ann's files: /Documents/welcome.txt,
    /// /Projects/plan.txt).
    /// </summary>
    public class VirtualDriveTests : IDisposable
    {
        /// <summary>
        /// Disposition codes passed to OsApp_Open: CreateNew makes a file, CreateAlways makes or
        /// truncates one, OpenExisting opens one as it is.
        /// </summary>
        const uint CreateNew = 1, CreateAlways = 2, OpenExisting = 3;

        [DllImport("ProjectedFSLib.dll", CharSet = CharSet.Unicode)]
        static extern int OsApp_Open(string path, uint disposition, byte directory, out long handle);
        [DllImport("ProjectedFSLib.dll")]
        static extern int OsApp_Read(long handle, ulong offset, byte[] buffer, uint length, out uint read);
        [DllImport("ProjectedFSLib.dll")]
        static extern int OsApp_Write(long handle, ulong offset, byte[] buffer, uint length);
        [DllImport("ProjectedFSLib.dll")]
        static extern int OsApp_Close(long handle);
        [DllImport("ProjectedFSLib.dll", CharSet = CharSet.Unicode)]
        static extern int OsApp_Delete(string path);
        [DllImport("ProjectedFSLib.dll", CharSet = CharSet.Unicode)]
        static extern int OsApp_Move(string source, string destination);
        [DllImport("ProjectedFSLib.dll", CharSet = CharSet.Unicode)]
        static extern int OsApp_ListFolder(string path, StringBuilder buffer, uint capacity);

        /// <summary>
        /// Created per test by xUnit, which builds a new instance of the class for each Fact, so no
        /// cloud data is shared between tests.
        /// </summary>
        readonly Cloud mCloud = new Cloud();
        readonly string mDevice;
        readonly string mRoot;

        /// <summary>
        /// Order matters: the profile is reset before any sign-in, the manager is initialized
        /// before it is started, and the drive root is resolved once the manager is running.
        /// </summary>
        public VirtualDriveTests()
        {
            TestProfile.New();
            // The first session stands for another device; the client signs in again.
            Assert.True(NamespaceAPI.LoginToCloud(mCloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
            // Keeps the first session's token so OnCloud and CloudWrite can act as the other
            // device; the second sign-in replaces the current session token, and ClientDevicesMgr
            // starts after it.
            mDevice = NamespaceAPIBase.mSessionToken;
            Assert.True(NamespaceAPI.LoginToCloud(mCloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
            ClientDevicesMgr.Initialize();
            ClientDevicesMgr.Start();
            mRoot = WOSSystemInfo.GetLocalUserHomePath("vdisk", true);
        }

        public void Dispose()
        {
            // Stops the drive before the cloud is disposed.
            ClientDevicesMgr.Uninitialize();
            mCloud.Dispose();
        }

        /// <summary>
        /// Appends the cloud path to the drive root with backslashes, e.g. "/Documents/welcome.txt"
        /// becomes mRoot + "\Documents\welcome.txt".
        /// </summary>
        string OnDrive(string path)
        {
            return mRoot + path.Replace('/', '\\');
        }

        /// <summary>
        /// Returns the names the drive reports for a folder; the assertions show folders carrying a
        /// trailing backslash.
        /// </summary>
        string[] List(string path)
        {
            StringBuilder sb = new StringBuilder(4096);
            // A non-zero return fails the test, so List also checks that the folder can be
            // enumerated; results larger than 4096 characters are not expected here.
            Assert.Equal(0, OsApp_ListFolder(OnDrive(path), sb, (uint)sb.Capacity));
            // Entries are newline-separated; dropping empty entries makes an empty folder come
            // back as an empty array, which Assert.Empty relies on.
            return sb.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        byte[] Read(string path)
        {
            long h;
            // Opening with OpenExisting never creates the file, so a missing file fails here
            // rather than in the read.
            Assert.Equal(0, OsApp_Open(OnDrive(path), OpenExisting, 0, out h));
            byte[] buffer = new byte[1 << 20];
            uint n;
            // One read of up to 1 MiB at offset 0 covers the small files used here.
            int hr = OsApp_Read(h, 0, buffer, (uint)buffer.Length, out n);
            // The handle is closed before the read's result is checked, so a failed read does not
            // leave it open.
            Assert.Equal(0, OsApp_Close(h));
            Assert.Equal(0, hr);
            // Keeps only the n bytes actually read from the 1 MiB buffer.
            return buffer.Take((int)n).ToArray();
        }

        /// <summary>
        /// Always writes at offset 0: with OpenExisting the old bytes past the new text stay, e.g.
        /// "local only" written over with "LOCAL" becomes "LOCAL only"; with CreateAlways the file
        /// is truncated first.
        /// </summary>
        void Write(string path, uint disposition, string text)
        {
            long h;
            Assert.Equal(0, OsApp_Open(OnDrive(path), disposition, 0, out h));
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Assert.Equal(0, OsApp_Write(h, 0, bytes, (uint)bytes.Length));
            // The close is asserted because the tests expect the upload to happen on close, which
            // they check right afterwards.
            Assert.Equal(0, OsApp_Close(h));
        }

        string CloudText(string path)
        {
            // The leading '/' is trimmed because Path.Combine would otherwise treat the path as
            // rooted and drop the data directory in front of it.
            string full = Path.Combine(mCloud.DataDir, "files", "ann@example.com", path.TrimStart('/'));
            // Null means the cloud has no such file, which the delete and rename tests assert.
            return File.Exists(full) ? File.ReadAllText(full) : null;
        }

        /// <summary>
        /// A change made on the cloud by the other device.
        /// </summary>
        void OnCloud(string open, string path, string api = null, object body = null)
        {
            // Uses the other device's token, so the drive sees the change as coming from
            // elsewhere.
            mCloud.Change(mDevice, open, path, api, body);
        }

        void CloudWrite(string path, string text)
        {
            // Opens the file and writes the text at offset 0 as the other device.
            mCloud.Change(mDevice, "/api/file/open", path, "/api/file/write", new { Offset = 0L, Data = Encoding.UTF8.GetBytes(text) });
        }

        /// <summary>
        /// Polls up to 150 times, 100 ms apart (about 15 seconds), then asserts once more so a
        /// timeout fails with the final state.
        /// </summary>
        internal static void Until(Func<bool> done)
        {
            for (int i = 0; i < 150 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void ListingTheRootShowsTheCloudFolder()
        {
            // The extra entries go straight into the cloud's data directory, next to the cloud's
            // existing files.
            string files = Path.Combine(mCloud.DataDir, "files", "ann@example.com");
            File.WriteAllText(Path.Combine(files, "~$draft.docx"), "owner");
            File.WriteAllText(Path.Combine(files, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487"), "record");
            Directory.CreateDirectory(Path.Combine(files, "69a884c0-9f3b-4736-af57-cca7c3cdc1b8"));
            File.WriteAllText(Path.Combine(files, "Zebra.txt"), "z");
            File.WriteAllText(Path.Combine(files, "apple.txt"), "a");
            File.WriteAllText(Path.Combine(files, "ab.txt"), "b");
            File.WriteAllText(Path.Combine(files, "a-c.txt"), "c");
            // Being deleted: the other device holds it open, marked for delete.
            File.WriteAllText(Path.Combine(files, "old.txt"), "o");
            // Opens old.txt as the other device and marks it for delete through that handle,
            // leaving it present but being deleted.
            var h = NamespaceAPIBase.Call<Cloud.HandleReply>(mCloud.AccessPoint, "/api/file/open", new { Path = "/old.txt" }, mDevice);
            Assert.True(NamespaceAPIBase.Call<Result>(mCloud.AccessPoint, "/api/file/delete", new { Handle = h.Handle, Delete = true }, mDevice).Success);

            // In the projection's file-name order: ordinal, case-insensitive.
            Assert.Equal(new[] { "a-c.txt", "ab.txt", "apple.txt", "Documents\\", "Projects\\", "Zebra.txt" }, List("/"));
            Assert.Equal(new[] { "welcome.txt" }, List("/Documents"));
        }

        [Fact]
        public void ReadingAFileFillsItWithTheCloudsBytes()
        {
            Assert.Equal(CloudText("/Documents/welcome.txt"), Encoding.UTF8.GetString(Read("/Documents/welcome.txt")));
            // Reading the file leaves it as a hydrated placeholder rather than a full file.
            VirtualDisk.PrjGetOnDiskFileState(OnDrive("/Documents/welcome.txt"), out PRJ_FILE_STATE state);
            Assert.Equal(PRJ_FILE_STATE.PRJ_FILE_STATE_HYDRATED_PLACEHOLDER, state);
        }
    
        [Fact]
        public void ANewFileWrittenAndClosedIsCreatedAndUploaded()
        {
            Write("/Documents/notes.txt", CreateNew, "first notes");
            Assert.Equal("first notes", CloudText("/Documents/notes.txt"));
            Assert.Contains("notes.txt", List("/Documents"));
            // Overwritten with less: the cloud holds only what was written.
            Write("/Documents/notes.txt", CreateAlways, "v2");
            Assert.Equal("v2", CloudText("/Documents/notes.txt"));
        }

        [Fact]
        public void AModifiedFileIsUploadedOnClose()
        {
            string text = new string('p', 300);
            Write("/Projects/plan.txt", OpenExisting, text);
            Assert.Equal(text, CloudText("/Projects/plan.txt"));
            // Writing to the file makes it full on disk, no longer a placeholder.
            VirtualDisk.PrjGetOnDiskFileState(OnDrive("/Projects/plan.txt"), out PRJ_FILE_STATE state);
            Assert.Equal(PRJ_FILE_STATE.PRJ_FILE_STATE_FULL, state);
        }

        [Fact]
        public void DeleteAndRenameReachTheCloud()
        {
            string welcome = CloudText("/Documents/welcome.txt");
            Assert.Equal(0, OsApp_Move(OnDrive("/Documents/welcome.txt"), OnDrive("/Documents/hello.txt")));
            Assert.Null(CloudText("/Documents/welcome.txt"));
            Assert.Equal(welcome, CloudText("/Documents/hello.txt"));
            // The rename replaces the old entry in the listing rather than adding one.
            Assert.Equal(new[] { "hello.txt" }, List("/Documents"));

            Assert.Equal(0, OsApp_Move(OnDrive("/Documents"), OnDrive("/Papers")));
            Assert.Equal(welcome, CloudText("/Papers/hello.txt"));
            // Moved out of the drive: the folder goes from the cloud, its files come along whole.
            string outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The target is outside the drive; the file must still arrive there with its content,
            // read from the cloud.
            Assert.Equal(0, OsApp_Move(OnDrive("/Papers"), outside));
            Assert.Equal(welcome, File.ReadAllText(Path.Combine(outside, "hello.txt")));
            Assert.Null(CloudText("/Papers/hello.txt"));

            Assert.Equal(0, OsApp_Delete(OnDrive("/Projects/plan.txt")));
            Assert.Null(CloudText("/Projects/plan.txt"));
            Assert.Equal(0, OsApp_Delete(OnDrive("/Projects")));
            Assert.False(Directory.Exists(Path.Combine(mCloud.DataDir, "files", "ann@example.com", "Projects")));
            // With Documents moved out and Projects deleted, the root lists nothing.
            Assert.Empty(List("/"));
        }

        [Fact]
        public void AFolderMovedInIsUploadedOnceFullOnDisk()
        {
            string outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(outside, "sub"));
            File.WriteAllText(Path.Combine(outside, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(outside, "sub", "b.txt"), "beta");

            // A file moved in and deleted before it is looked at ends its work item.
            string gone = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllText(gone, "gone");
            // The file is deleted right after being moved in; the Inbox upload below must still
            // finish despite it.
            Assert.Equal(0, OsApp_Move(gone, OnDrive("/gone.txt")));
            File.Delete(OnDrive("/gone.txt"));

            Assert.Equal(0, OsApp_Move(outside, OnDrive("/Inbox")));
            // Polled because the moved-in tree reaches the cloud asynchronously, both the
            // top-level file and the nested one.
            Until(() => CloudText("/Inbox/sub/b.txt") == "beta" && CloudText("/Inbox/a.txt") == "alpha");
            Assert.Equal(new[] { "a.txt", "sub\\" }, List("/Inbox"));
        }

        [Fact]
        public void ChangesMadeOnTheCloudReachTheDrive()
        {
            // Hydrated placeholders and a folder made on the drive (full, so not projected).
            File.SetLastWriteTimeUtc(Path.Combine(mCloud.DataDir, "files", "ann@example.com", "Documents", "welcome.txt"), DateTime.UtcNow.AddDays(-1));
            Read("/Documents/welcome.txt");
            Read("/Projects/plan.txt");
            long h;
            // The 1 passed as the directory flag makes a folder; per the test's comment it is full
            // on disk, so not projected.
            Assert.Equal(0, OsApp_Open(OnDrive("/Local"), CreateNew, 1, out h));
            Assert.Equal(0, OsApp_Close(h));

            // Three kinds of change from the other device: a content write, a rename, and a new
            // file inside the locally created folder.
            CloudWrite("/Documents/welcome.txt", new string('w', 200));
            OnCloud("/api/file/open", "/Projects/plan.txt", "/api/file/rename", new { Path = "/Projects/plan-v2.txt", Replace = false });
            OnCloud("/api/file/create", "/Local/remote.txt");
            // Waits until both the rename and the new file appear in the listings before checking
            // the rewritten content.
            Until(() => List("/Projects").SequenceEqual(new[] { "plan-v2.txt" }) && List("/Local").SequenceEqual(new[] { "remote.txt" }));
            Assert.Equal(new string('w', 200), Encoding.UTF8.GetString(Read("/Documents/welcome.txt")));

            OnCloud("/api/file/open", "/Documents/welcome.txt", "/api/file/delete", new { Delete = true });
            // A cloud delete removes the hydrated file from the drive's listing.
            Until(() => List("/Documents").Length == 0);
        }

        [Fact]
        public void StopEndsTheVirtualization()
        {
            Read("/Documents/welcome.txt");
            long h;
            // plan.txt is only opened and closed, never read, so it stays an unhydrated
            // placeholder, unlike welcome.txt.
            Assert.Equal(0, OsApp_Open(OnDrive("/Projects/plan.txt"), OpenExisting, 0, out h));
            Assert.Equal(0, OsApp_Close(h));
            // Stop is called directly; Dispose still calls Uninitialize afterwards.
            ClientDevicesMgr.Stop();

            // Only what is on disk is left; a placeholder no longer gets its data.
            Assert.Equal(new[] { "Documents\\", "Projects\\" }, List("/"));
            Assert.Equal(new[] { "welcome.txt" }, List("/Documents"));
            Assert.Equal(0, OsApp_Open(OnDrive("/Projects/plan.txt"), OpenExisting, 0, out h));
            uint n;
            // Reading the unhydrated placeholder now fails with this error code instead of
            // returning cloud data.
            Assert.Equal(unchecked((int)0x80070171), OsApp_Read(h, 0, new byte[10], 10, out n));
            Assert.Equal(0, OsApp_Close(h));
            Write("/Projects/after.txt", CreateNew, "not sent");
            // Files made after Stop stay local only.
            Assert.Null(CloudText("/Projects/after.txt"));
        }
    
        [Fact]
        public void ACloudUpdateReplacesAFullFileOnlyWhenNewerThanTheLocalCopy()
        {
            // A local edit makes both full (and is uploaded on close, a change of this session).
            Write("/Projects/plan.txt", OpenExisting, new string('l', 100));
            Write("/Documents/welcome.txt", OpenExisting, new string('l', 200));
            // Moving plan.txt's local time an hour ahead makes it newer than the coming cloud
            // write, while welcome.txt keeps its write time.
            File.SetLastWriteTime(OnDrive("/Projects/plan.txt"), DateTime.Now.AddHours(1));

            CloudWrite("/Projects/plan.txt", new string('c', 300));
            CloudWrite("/Documents/welcome.txt", new string('c', 300));
            // welcome.txt is replaced because the cloud copy is newer; polled since the update
            // arrives asynchronously.
            Until(() => Encoding.UTF8.GetString(Read("/Documents/welcome.txt")) == new string('c', 300));
            // plan.txt keeps its local 100 bytes and stays full, as its local copy is newer than
            // the cloud's.
            Assert.Equal(new string('l', 100), Encoding.UTF8.GetString(Read("/Projects/plan.txt")));
            VirtualDisk.PrjGetOnDiskFileState(OnDrive("/Projects/plan.txt"), out PRJ_FILE_STATE state);
            Assert.Equal(PRJ_FILE_STATE.PRJ_FILE_STATE_FULL, state);
        }

        [Fact]
        public void ACloudDeleteOfTheWholeRootLeavesTheDrivesRoot()
        {
            string plan = Encoding.UTF8.GetString(Read("/Projects/plan.txt"));
            Read("/Documents/welcome.txt");
            // Deletes the cloud root itself as the other device.
            OnCloud("/api/file/open", "/", "/api/file/delete", new { Delete = true });
            // Then the other device brings back welcome.txt and deletes it: its local copy goes.
            Assert.True(NamespaceAPIBase.Call<Result>(mCloud.AccessPoint, "/api/file/create", new { Path = "/Documents", IsDir = true }, mDevice).Success);
            OnCloud("/api/file/create", "/Documents/welcome.txt");
            OnCloud("/api/file/open", "/Documents/welcome.txt", "/api/file/delete", new { Delete = true });
            Until(() => !File.Exists(OnDrive("/Documents/welcome.txt")));

            // plan.txt keeps its hydrated content on disk even though the cloud root was deleted.
            Assert.Equal(plan, File.ReadAllText(OnDrive("/Projects/plan.txt")));
            VirtualDisk.PrjGetOnDiskFileState(mRoot, out PRJ_FILE_STATE state);
            // The drive root itself stays, still a placeholder.
            Assert.Equal(PRJ_FILE_STATE.PRJ_FILE_STATE_PLACEHOLDER, state);
        }

        [Fact]
        public void AFileTheCloudLacksIsNotUploadedOnCloseAndItsHandleIsReleased()
        {
            // Written while the drive did not see it: full on disk, not in the cloud, so the
            // open notification gets no cloud handle and the close has none to upload through.
            File.WriteAllText(OnDrive("/local.txt"), "local only");
            Write("/local.txt", OpenExisting, "LOCAL");
            Assert.Null(CloudText("/local.txt"));
            Assert.Equal("LOCAL only", File.ReadAllText(OnDrive("/local.txt")));
            GladCloudFileHandle h;
            uint pid = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            // E_FILENOTFOUND here shows the close left no cloud handle behind for this process and
            // path.
            Assert.Equal(HRESULT.E_FILENOTFOUND.RawValue, FileClientHandleMgr.OpenExisting("/local.txt", true, true, out h, pid, "app").RawValue);

            // The same process can then make the file anew, and that one is uploaded.
            Assert.Equal(0, OsApp_Delete(OnDrive("/local.txt")));
            Write("/local.txt", CreateNew, "made anew");
            Assert.Equal("made anew", CloudText("/local.txt"));

            // A folder moved into one the cloud lacks: the cloud rename fails, its handle goes.
            Directory.CreateDirectory(OnDrive("/LocalOnly"));
            // The move's result is not checked; only the released handle below is.
            OsApp_Move(OnDrive("/Projects"), OnDrive("/LocalOnly/Projects"));
            Assert.Equal(HRESULT.E_FILENOTFOUND.RawValue, FileClientHandleMgr.OpenExisting("/Projects", true, true, out h, pid, "app").RawValue);
        }
    }
}
