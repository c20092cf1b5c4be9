/*
 * Tests the client's cloud file layer against a live Cloud instance. The constructor creates a
 * fresh profile and signs in. Each test then opens, creates, moves, uploads and reads items
 * through FileClientHandleMgr, its handles and CloudFile, and checks the results against the cloud
 * through ClientFileSystem.GetFileInfo and against the local FileSysDB. xUnit builds a new
 * instance for each test, so every test starts from a fresh copy of the server data and stops its
 * own server. The process ids and program paths passed to the manager decide which open handles
 * are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GladCoreLib;
using user;
using Xunit;

namespace ClientShell.Tests
{
    /// <summary>
    /// Cloud files through the client's handle managers, against the cloud stand-in's file store
    /// (data/files/ann@example.com holds /Documents/welcome.txt and /Projects/plan.txt).
    /// </summary>
    public class CloudFilesTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the server is already up when the
        /// login below runs.
        /// </summary>
        readonly Cloud mCloud = new Cloud();

        public CloudFilesTests()
        {
            TestProfile.New();
            Assert.True(NamespaceAPI.LoginToCloud(mCloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
        }

        public void Dispose()
        {
            mCloud.Dispose();
        }

        /// <summary>
        /// Manager and handle calls are compared with this raw HRESULT value, while GetFileInfo
        /// failures are checked through WOSRESULT codes in mErrorCode.
        /// </summary>
        static readonly int NotFound = HRESULT.E_FILENOTFOUND.RawValue;

        static bool CloudHas(string path)
        {
            CloudFileInfo info;
            // Any failed lookup counts as absent, not only a not-found one.
            return ClientFileSystem.GetFileInfo(out info, path).Success;
        }

        static byte[] Upload(string cloudPath, int size, uint pid)
        {
            byte[] bytes = new byte[size];
            // Seeding with size makes the content repeat for a given size; size 0 gives an empty
            // array.
            new Random(size).NextBytes(bytes);
            string local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, bytes);
            GladCloudFileHandle h;
            // The false argument creates a file, not a folder. The upload goes through the handle,
            // and the close releases the handle that this process holds.
            Assert.False(FileClientHandleMgr.CreateNewFile(cloudPath, false, out h, pid, "/bin/app").Failed);
            Assert.False(h.SyncUpFile(local).Failed);
            FileClientHandleMgr.Close(h);
            return bytes;
        }

        [Fact]
        public void OpenSharesOneHandlePerPathAndProcessAndTheLastCloseDeletesAPendingDelete()
        {
            const string doc = "/Documents/welcome.txt";
            GladCloudFileHandle a, b, c;
            Assert.False(FileClientHandleMgr.OpenExisting(doc, true, false, out a, 101, "/bin/app").Failed);
            // With the third argument true, the open only reuses a handle that this process
            // already holds for this exact path, as the next test shows.
            Assert.False(FileClientHandleMgr.OpenExisting(doc, true, true, out b, 101, "/bin/app").Failed);
            // The same path and process give back the same handle object, while process 102 below
            // gets its own.
            Assert.Same(a, b);
            Assert.False(FileClientHandleMgr.OpenExisting(doc, true, false, out c, 102, "/bin/other").Failed);
            Assert.NotSame(a, c);

            Assert.False(a.MarkPendingDelete(true).Failed);
            CloudFileInfo info;
            Assert.True(ClientFileSystem.GetFileInfo(out info, doc).Success);
            // While a handle is still open, the pending delete is reported as Deleting = 1 and the
            // item is kept.
            Assert.Equal(1, info.Deleting);
            // Process 101 opened the path twice, so one close still leaves the shared handle in
            // use and the item in place.
            FileClientHandleMgr.Close(a);
            Assert.True(CloudHas(doc));

            // The last close releases the cloud handle, and the cloud deletes the item with it.
            FileClientHandleMgr.Close(doc, 101);
            Assert.Equal(WOSRESULT.WR_NOT_FOUND_CODE, ClientFileSystem.GetFileInfo(out info, doc).mErrorCode);
            // After the last close, process 101 holds nothing, so a reuse-only open fails.
            Assert.Equal(NotFound, FileClientHandleMgr.OpenExisting(doc, true, true, out b, 101, "/bin/app").RawValue);
            byte[] data;
            // Process 102's handle still exists on the client, but reads through it fail because
            // the item is gone.
            Assert.Equal(NotFound, c.ReadFileData(0, 10, out data).RawValue);
            FileClientHandleMgr.Close(c);
        }

        [Fact]
        public void AnExistingHandleOnlyOpenOfAnUnknownPathAndAnOpenOfAMissingItemFail()
        {
            GladCloudFileHandle folder, h;
            // Process 201 holds no handle yet, so the reuse-only open fails.
            Assert.Equal(NotFound, FileClientHandleMgr.OpenExisting("/Projects/plan.txt", true, true, out h, 201, "/bin/app").RawValue);
            Assert.False(FileClientHandleMgr.OpenExisting("/Projects", true, false, out folder, 201, "/bin/app").Failed);
            // A handle held on the parent folder does not satisfy a reuse-only open of a child;
            // the match is on the exact path.
            Assert.Equal(NotFound, FileClientHandleMgr.OpenExisting("/Projects/plan.txt", true, true, out h, 201, "/bin/app").RawValue);

            // A missing item is not found on the cloud, and nothing is kept for it.
            Assert.Equal(NotFound, FileClientHandleMgr.OpenExisting("/Projects/none.txt", true, false, out h, 201, "/bin/app").RawValue);
            // The failed plain open above kept no handle, so the reuse-only retry fails too.
            Assert.Equal(NotFound, FileClientHandleMgr.OpenExisting("/Projects/none.txt", true, true, out h, 201, "/bin/app").RawValue);
            FileClientHandleMgr.Close(folder);
        }

        [Fact]
        public void CreatesFilesAndFoldersRefusesASecondCreateOfAnOpenPathAndListsAFolder()
        {
            GladCloudFileHandle dir, file, again;
            // The true argument creates a folder. It is closed at once so that the path is not
            // held.
            Assert.False(FileClientHandleMgr.CreateNewFile("/Reports", true, out dir, 301, "/bin/app").Failed);
            FileClientHandleMgr.Close(dir);
            Assert.False(FileClientHandleMgr.CreateNewFile("/Reports/q1.txt", false, out file, 301, "/bin/app").Failed);
            // A create of a path that this process holds open is refused with E_ALREADYEXIST.
            Assert.Equal(HRESULT.E_ALREADYEXIST.RawValue, FileClientHandleMgr.CreateNewFile("/Reports/q1.txt", false, out again, 301, "/bin/app").RawValue);
            FileClientHandleMgr.Close(file);

            // The cloud refuses an item that is there and one in a missing folder.
            Assert.True(FileClientHandleMgr.CreateNewFile("/Reports/q1.txt", false, out again, 301, "/bin/app").Failed);
            // A parent folder that does not exist gives not-found, not a generic failure.
            Assert.Equal(NotFound, FileClientHandleMgr.CreateNewFile("/Missing/q1.txt", false, out again, 301, "/bin/app").RawValue);

            Assert.False(FileClientHandleMgr.OpenExisting("/", true, false, out dir, 301, "/bin/app").Failed);
            List<CloudFileInfo> content;
            Assert.True(dir.ListDir(out content).Success);
            FileClientHandleMgr.Close(dir);
            CloudFileInfo reports = content.Single(i => i.RecordName == "Reports");
            Assert.True(reports.IsFolder);
            Assert.Equal(0x10u, reports.dwFileAttributes);
            // The root holds the two seeded folders plus the new one. The names are sorted because
            // the listing order is not asserted.
            Assert.Equal(new[] { "Documents", "Projects", "Reports" }, content.Select(i => i.RecordName).OrderBy(n => n));

            Assert.False(FileClientHandleMgr.OpenExisting("/Reports", true, false, out dir, 301, "/bin/app").Failed);
            Assert.True(dir.ListDir(out content).Success);
            FileClientHandleMgr.Close(dir);
            CloudFileInfo q1 = Assert.Single(content);
            Assert.Equal("q1.txt", q1.RecordName);
            Assert.False(q1.IsFolder);
            // Listings fill the local database of cloud entries.
            Assert.True(FileSysDB.GetCloudFileInfo("/Reports").IsFolder);
            // The folder above reports 0x10 and this file reports 0x80.
            Assert.Equal(0x80u, FileSysDB.GetCloudFileInfo("/Reports/q1.txt").dwFileAttributes);
            // Entries come from listings, so a name that was never listed gives null.
            Assert.Null(FileSysDB.GetCloudFileInfo("/Reports/q2.txt"));
        }

        [Fact]
        public void MovesAFileOrFolderByRenamingThroughAHandle()
        {
            CloudFileInfo welcome, plan;
            // welcome.txt's info is read first so its size can be compared after it replaces
            // plan.txt.
            Assert.True(ClientFileSystem.GetFileInfo(out welcome, "/Documents/welcome.txt").Success);
            // With the true argument the whole folder moves, and its contents move with it.
            Assert.False(FileClientHandleMgr.MoveFilFolder("/Documents", "/Docs", true, 401, "/bin/app").Failed);
            Assert.True(CloudHas("/Docs/welcome.txt"));
            Assert.False(CloudHas("/Documents"));

            // A file moved onto another replaces it.
            Assert.False(FileClientHandleMgr.MoveFilFolder("/Docs/welcome.txt", "/Projects/plan.txt", false, 401, "/bin/app").Failed);
            Assert.True(ClientFileSystem.GetFileInfo(out plan, "/Projects/plan.txt").Success);
            // Equal sizes show that plan.txt now holds welcome.txt's content.
            Assert.Equal(welcome.Size, plan.Size);
            Assert.False(CloudHas("/Docs/welcome.txt"));

            // The move's own open is released, and a missing source is not found.
            GladCloudFileHandle h;
            // A reuse-only open of the target fails for process 401, which shows that the move did
            // not leave a handle held.
            Assert.Equal(NotFound, FileClientHandleMgr.OpenExisting("/Projects/plan.txt", true, true, out h, 401, "/bin/app").RawValue);
            Assert.Equal(NotFound, FileClientHandleMgr.MoveFilFolder("/Nothing", "/Else", false, 401, "/bin/app").RawValue);
        }

        [Fact]
        public void SyncUpFileUploadsA128KBChunkedFileAndReadFileDataReadsRangesBack()
        {
            // 300000 bytes span three chunks of 131072: two full chunks and 37856 bytes in the
            // last one.
            byte[] bytes = Upload("/big.bin", 300000, 501);
            GladCloudFileHandle h;
            Assert.False(FileClientHandleMgr.OpenExisting("/big.bin", true, false, out h, 501, "/bin/app").Failed);
            byte[] back;
            Assert.False(h.ReadFileData(0, 300000, out back).Failed);
            Assert.Equal(bytes, back);
            // Bytes 131000 to 131999 cross the first chunk boundary at 131072.
            Assert.False(h.ReadFileData(131000, 1000, out back).Failed);
            Assert.Equal(bytes.Skip(131000).Take(1000), back);

            // A read past the end is short.
            Assert.False(h.ReadFileData(299000, 5000, out back).Failed);
            // 299000 + 5000 = 304000 passes the end at 300000, so only the last 1000 bytes come
            // back, without a failure.
            Assert.Equal(bytes.Skip(299000), back);
            FileClientHandleMgr.Close(h);
        }

        /// <summary>
        /// Records each callback's offset and appends only the first n bytes of the buffer it is
        /// given.
        /// </summary>
        class Reader : CloudFileReaderInterface
        {
            public MemoryStream Data = new MemoryStream();
            public List<long> Offsets = new List<long>();

            public void OnData(long offset, byte[] data, int n)
            {
                Offsets.Add(offset);
                Data.Write(data, 0, n);
            }
        }

        [Fact]
        public void CloudFileStreamsTheWholeFileToItsReaderInOrder()
        {
            byte[] bytes = Upload("/big.bin", 300000, 601);
            var reader = new Reader();
            var file = new CloudFile("/big.bin", reader);
            // The asserts follow straight after Close with no wait, so by then every chunk has
            // reached the reader.
            Assert.True(file.OpenForRead().Success);
            file.Close();
            Assert.Equal(300000, file.TotalSize);
            // One callback per 131072-byte chunk: 0, 131072 and 262144 for 300000 bytes.
            Assert.Equal(new long[] { 0, 131072, 262144 }, reader.Offsets);
            Assert.Equal(bytes, reader.Data.ToArray());

            // An empty file is one call with no data; a missing file is not found.
            Upload("/empty.bin", 0, 601);
            reader = new Reader();
            file = new CloudFile("/empty.bin", reader);
            Assert.True(file.OpenForRead().Success);
            file.Close();
            // An empty file still gives one callback, at offset 0.
            Assert.Equal(new long[] { 0 }, reader.Offsets);
            Assert.Equal(WOSRESULT.WR_NOT_FOUND_CODE, new CloudFile("/none.bin", new Reader()).OpenForRead().mErrorCode);
        }

        class Subscriber : FileSystemChangeSubscriberInterface
        {
            public List<FileChangeEntry> Changes = new List<FileChangeEntry>();

            public void OnChanges(List<FileChangeEntry> changes)
            {
                // The lock guards the list in case changes arrive on another thread while the test
                // polls Count.
                lock (Changes) Changes.AddRange(changes);
            }
        }

        /// <summary>
        /// Reply of the create route, which carries the new item's handle.
        /// </summary>
        class HandleReply : Result
        {
            public string Handle { get; set; }
        }

        [Fact]
        public void ACloudChangeReachesASubscriberMarkedFromTheCloud()
        {
            // The first session stands for another device; the client signs in again.
            string device = NamespaceAPIBase.mSessionToken;
            // The token saved just above stays valid as a second session after this login replaces
            // the client's own token.
            Assert.True(NamespaceAPI.LoginToCloud(mCloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
            var sub = new Subscriber();
            FileChangeManager.Subscribe(sub);

            // The item is created and closed under the other session, so the client sees it as a
            // change from the cloud.
            HandleReply r = NamespaceAPIBase.Call<HandleReply>(mCloud.AccessPoint, "/api/file/create", new { Path = "/from-phone.txt", IsDir = false }, device);
            Assert.True(r.Success, r.Reason);
            Assert.True(NamespaceAPIBase.Call<Result>(mCloud.AccessPoint, "/api/file/close", new { Handle = r.Handle }, device).Success);
            // This rename is made by the client itself, so its entry is not marked as coming from
            // the cloud.
            Assert.False(FileClientHandleMgr.MoveFilFolder("/from-phone.txt", "/phone.txt", false, 701, "/bin/app").Failed);

            // Polls up to 100 times, 100 ms apart, about 10 seconds in all, and stops once two
            // changes have arrived.
            for (int i = 0; i < 100 && sub.Changes.Count < 2; i++)
                Thread.Sleep(100);
            Assert.Equal(2, sub.Changes.Count);
            Assert.Equal(FileChangeAction.FCA_Create, sub.Changes[0].Action);
            Assert.Equal("/from-phone.txt", sub.Changes[0].FullPath);
            Assert.True(sub.Changes[0].ChangeFromCloud);
            Assert.Equal(FileChangeAction.FCA_Rename, sub.Changes[1].Action);
            Assert.Equal("/phone.txt", sub.Changes[1].FullPath);
            Assert.Equal("/from-phone.txt", sub.Changes[1].OldPath);
            Assert.False(sub.Changes[1].ChangeFromCloud);

            // The changes went into the local database before they reached the subscriber.
            Assert.Null(FileSysDB.GetCloudFileInfo("/from-phone.txt"));
            // The renamed entry is stored under its new path as a file.
            Assert.False(FileSysDB.GetCloudFileInfo("/phone.txt").IsFolder);
        }

        [Fact]
        public void ContainersAndTempFileNames()
        {
            // The container is the path without its last segment, so a top-level item gives an
            // empty string, not "/".
            Assert.Equal("/Documents", CloudPath.GetContainer("/Documents/a.txt"));
            Assert.Equal("", CloudPath.GetContainer("/a.txt"));
            // The "~$" prefix and a ".TMP" extension mark files as temporary. With the second
            // argument true, the same prefix does not count.
            Assert.True(FileFilters.IsTempFile("~$report.docx", false));
            Assert.True(FileFilters.IsTempFile("A1B2.TMP", false));
            Assert.False(FileFilters.IsTempFile("~$folder", true));
            Assert.False(FileFilters.IsTempFile("report.docx", false));
        }
    }
}
