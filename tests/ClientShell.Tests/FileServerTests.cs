/*
 * Exercises FileServer folder operations against a fresh profile: attaching local folders to cloud
 * folders, forcing a cloud-to-local sync, marking folders for offline use, and purging the cache.
 * The constructor makes the profile and initialises WOSSettings, which the attach test then writes
 * to directly. The sync test logs in to a local Cloud and creates files there through
 * CloudFileHandleMgr before attaching and syncing.
 */
using System;
using System.IO;
using System.Linq;
using GladCoreLib;
using Xunit;

namespace ClientShell.Tests
{
    public class FileServerTests
    {
        /// <summary>
        /// Root folder of this test's profile; the tests create local folders and the cache beneath
        /// it.
        /// </summary>
        readonly string mRoot;

        public FileServerTests()
        {
            mRoot = TestProfile.New();
            WOSSettings.Initialize();
        }

        [Fact]
        public void AttachRecordsThePairThatAttachedFoldersReads()
        {
            string docs = Directory.CreateDirectory(Path.Combine(mRoot, "Docs")).FullName;
            // Seeds one existing record with tab-separated fields and a newline terminator, so the
            // new attachment has to be added next to it.
            WOSSettings.SetString("LocalFoldersEx", "/home/ann/Pics\t/Pics\t1\t1\n");
            Assert.True(FileServer.AttachLocalFolder(docs, "/Old").Success);
            // Attaching the same local folder again replaces its "/Old" pairing instead of adding
            // a second one, which leaves "/Pics" then "/Docs".
            Assert.True(FileServer.AttachLocalFolder(docs, "/Docs").Success);
            Assert.Equal(new[] { "/Pics", "/Docs" }, AttachedFolders.GetAttachedFolders().Select(f => f.CloudFolder));
            Assert.Equal("/Docs/a.txt", AttachedFolders.GetCloudPath(Path.Combine(docs, "a.txt")));

            // A local folder that does not exist fails with this error code and leaves the list at
            // its two entries.
            WOSRESULT r = FileServer.AttachLocalFolder(Path.Combine(mRoot, "Missing"), "/Missing");
            Assert.Equal(0xDEAD0044, r.mErrorCode);
            Assert.Equal(2, AttachedFolders.GetAttachedFolders().Count);
        }

        [Fact]
        public void ForceSyncDownloadsTheCloudFolderToItsAttachedFolder()
        {
            using (var cloud = new Cloud())
            {
                Assert.True(NamespaceAPI.LoginToCloud(cloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
                // 300000 random bytes from a fixed seed give a large file with the same contents
                // on every run.
                byte[] big = new byte[300000];
                new Random(1).NextBytes(big);
                object h;
                int written;
                // Passing true creates "/Documents/Sub" as a folder, so the file below has
                // somewhere to go; each handle is closed before the next call.
                Assert.True(CloudFileHandleMgr.CreateNew(out h, "/Documents/Sub", true, "test").Success);
                CloudFileHandleMgr.CloseFileHandle((CloudFileHandle)h);
                Assert.True(CloudFileHandleMgr.CreateNew(out h, "/Documents/Sub/big.bin", false, "test").Success);
                Assert.True(CloudFileHandleMgr.WriteFile(out written, (CloudFileHandle)h, 0, big).Success);
                CloudFileHandleMgr.CloseFileHandle((CloudFileHandle)h);

                string docs = Directory.CreateDirectory(Path.Combine(mRoot, "Docs")).FullName;
                // The local welcome.txt differs from the cloud copy, so matching bytes afterwards
                // show the sync overwrote it with the cloud version.
                File.WriteAllText(Path.Combine(docs, "welcome.txt"), "an older, longer local copy of the file");
                Assert.True(FileServer.AttachLocalFolder(docs, "/Documents").Success);
                Assert.True(FileServer.ForceSyncFolder("/Documents").Success);
                Assert.Equal(File.ReadAllBytes(Path.Combine(cloud.DataDir, "files", "ann@example.com", "Documents", "welcome.txt")),
                    File.ReadAllBytes(Path.Combine(docs, "welcome.txt")));
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(docs, "Sub", "big.bin")));

                // "/Projects" has no attached folder, so syncing it reports not found.
                Assert.Equal(WOSRESULT.WR_NOT_FOUND_CODE, FileServer.ForceSyncFolder("/Projects").mErrorCode);
            }
        }

        [Fact]
        public void OfflineFoldersAreListedUntilDisabled()
        {
            FileServer.EnableOfflineEx("/Docs");
            FileServer.EnableOfflineEx("/Books");
            // Enabling "/Docs" a second time does not produce a duplicate entry in the list.
            FileServer.EnableOfflineEx("/Docs");
            Assert.Equal(new[] { "/Books", "/Docs" }, FileSysDB.GetOfflineFolders().Select(f => f.Name));
            FileServer.DisableOffline("/Docs");
            user.NamedValue books = FileSysDB.GetOfflineFolders().Single();
            Assert.Equal("/Books", books.Name);
            // Each entry's Value holds the time the folder was enabled, so it must parse as a
            // moment within the last minute.
            Assert.True(DateTime.Parse(books.Value) > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void PurgeCacheEmptiesTheCacheFolder()
        {
            string cache = Path.Combine(mRoot, "cache");
            Directory.CreateDirectory(Path.Combine(cache, "data", "x"));
            File.WriteAllText(Path.Combine(cache, "data", "x", "a.bin"), "a");
            File.WriteAllText(Path.Combine(cache, "drive.ico"), "i");
            // Counter 86 is given a nonzero value here, and the purge must set it back to zero.
            TraceCounter.SetCounter(86u, 4096u);
            FileServer.PurgeCache();
            // The cache folder itself survives; only its files and subfolders are removed.
            Assert.True(Directory.Exists(cache));
            Assert.Empty(Directory.GetFileSystemEntries(cache));
            Assert.Equal(0u, TraceCounter.GetCounter(86u));
        }
    }
}
