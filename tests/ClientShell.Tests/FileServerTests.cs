using System;
using System.IO;
using System.Linq;
using GladCoreLib;
using Xunit;

namespace ClientShell.Tests
{
    public class FileServerTests
    {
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
            WOSSettings.SetString("LocalFoldersEx", "/home/ann/Pics\t/Pics\t1\t1\n");
            Assert.True(FileServer.AttachLocalFolder(docs, "/Old").Success);
            Assert.True(FileServer.AttachLocalFolder(docs, "/Docs").Success);
            Assert.Equal(new[] { "/Pics", "/Docs" }, AttachedFolders.GetAttachedFolders().Select(f => f.CloudFolder));
            Assert.Equal("/Docs/a.txt", AttachedFolders.GetCloudPath(Path.Combine(docs, "a.txt")));

            WOSRESULT r = FileServer.AttachLocalFolder(Path.Combine(mRoot, "Missing"), "/Missing");
            Assert.Equal(0xDEAD0044, r.mErrorCode);
            Assert.Equal(2, AttachedFolders.GetAttachedFolders().Count);
        }

        [Fact]
        public void OfflineFoldersAreListedUntilDisabled()
        {
            FileServer.EnableOfflineEx("/Docs");
            FileServer.EnableOfflineEx("/Books");
            FileServer.EnableOfflineEx("/Docs");
            Assert.Equal(new[] { "/Books", "/Docs" }, FileSysDB.GetOfflineFolders().Select(f => f.Name));
            FileServer.DisableOffline("/Docs");
            user.NamedValue books = FileSysDB.GetOfflineFolders().Single();
            Assert.Equal("/Books", books.Name);
            Assert.True(DateTime.Parse(books.Value) > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void PurgeCacheEmptiesTheCacheFolder()
        {
            string cache = Path.Combine(mRoot, "cache");
            Directory.CreateDirectory(Path.Combine(cache, "data", "x"));
            File.WriteAllText(Path.Combine(cache, "data", "x", "a.bin"), "a");
            File.WriteAllText(Path.Combine(cache, "drive.ico"), "i");
            TraceCounter.SetCounter(86u, 4096u);
            FileServer.PurgeCache();
            Assert.True(Directory.Exists(cache));
            Assert.Empty(Directory.GetFileSystemEntries(cache));
            Assert.Equal(0u, TraceCounter.GetCounter(86u));
        }
    }
}
