/*
 * Drives the Cloud Filter sync engine end to end against a test cloud. Each test gets a fresh
 * profile, login and cloud, mounts a drive letter on the sync root, and uses native calls that
 * list folders and open files as an application would. It then checks placeholder states, file
 * identities, hydration transfer counts and NTSTATUS results. Helpers map cloud paths to the local
 * root and to the cloud's backing store, so tests can change cloud content behind the client's
 * back. Dispose unmounts the drive before the cloud goes away.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using GladCoreLib;
using MelnoLin;
using Windows.Storage.Provider;
using Xunit;

namespace ClientShell.Tests
{
    /// <summary>
    /// The Cloud Filter sync engine against the cldapi stand-in, which plays the operating system:
    /// CfStandInListFolder and CfStandInOpenFile list a folder and open a file as an application
    /// would. The cloud stand-in's store holds /Documents/welcome.txt and /Projects/plan.txt.
    /// </summary>
    public class SyncEngineTests : IDisposable
    {
        /// <summary>
        /// Returns an NTSTATUS, where 0 means the folder was listed and its placeholders made.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        static extern int CfStandInListFolder(string path);

        /// <summary>
        /// Opening hydrates the file. transfers receives how many data transfers the provider made
        /// to fill it.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        static extern int CfStandInOpenFile(string path, out uint transfers);

        /// <summary>
        /// Reads a drive letter's mapping from the device table. The return is the count of
        /// characters written, or 0 when the name has no mapping.
        /// </summary>
        [DllImport("libkernel32.so", CharSet = CharSet.Unicode)]
        static extern uint QueryDosDeviceW(string name, [Out] char[] target, uint max);

        /// <summary>
        /// NTSTATUS codes as signed ints; unchecked is needed because the values exceed
        /// int.MaxValue.
        /// </summary>
        const int NoSuchFile = unchecked((int)0xC000000F), InvalidParameter = unchecked((int)0xC000000D);
        const int ProviderNotRunning = unchecked((int)0xC000CF03);
        /// <summary>
        /// GetPlaceholderState returns flag combinations. For example, a dehydrated in-sync file is
        /// Placeholder | InSync | Partial.
        /// </summary>
        const CF_PLACEHOLDER_STATE Placeholder = CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PLACEHOLDER;
        const CF_PLACEHOLDER_STATE InSync = CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_IN_SYNC;
        const CF_PLACEHOLDER_STATE Partial = CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PARTIAL;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test has its own cloud and engine.
        /// </summary>
        readonly Cloud mCloud = new Cloud();
        readonly SyncEngine mEngine = new SyncEngine();
        readonly string mRoot;

        public SyncEngineTests()
        {
            TestProfile.New();
            // Login comes before building the provider, whose SyncRoot becomes the local root of
            // every path below.
            Assert.True(NamespaceAPI.LoginToCloud(mCloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
            mRoot = new DefaultSyncProvider(mEngine).SyncRoot;
        }

        public void Dispose()
        {
            SyncEngine.UnMountClientDrive();
            mCloud.Dispose();
        }

        /// <summary>
        /// For example, "/Documents/a.txt" becomes mRoot + "\Documents\a.txt".
        /// </summary>
        string Local(string cloudPath) { return mRoot + cloudPath.Replace('/', '\\'); }

        /// <summary>
        /// The cloud's backing file for the logged-in account. Writing or deleting here changes the
        /// cloud directly, without going through the client.
        /// </summary>
        string Store(string cloudPath) { return Path.Combine(mCloud.DataDir, "files", "ann@example.com") + cloudPath; }

        byte[] PutInCloud(string cloudPath, int size)
        {
            byte[] bytes = new byte[size];
            // Seeded with the size, so one size always yields the same bytes. The returned array
            // is what hydration must reproduce.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(Store(cloudPath), bytes);
            return bytes;
        }

        /// <summary>
        /// The newest target of a drive letter in the kernel32 stand-in's device table, or null.
        /// </summary>
        static string MappedTo(string drive)
        {
            var target = new char[1024];
            if (QueryDosDeviceW(drive, target, (uint)target.Length) == 0)
                return null;
            // Keeps only the first null-terminated entry of the returned list.
            return new string(target, 0, Array.IndexOf(target, '\0'));
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// How many of this process's open file descriptors are on the file.
        /// </summary>
        static int OpenCount(string path)
        {
            // Backslashes become slashes and the path is made absolute, so it compares equal to
            // what readlink reports.
            string full = Path.GetFullPath(path.Replace('\\', '/'));
            var buffer = new byte[4096];
            return Directory.GetFileSystemEntries("/proc/self/fd").Count(f =>
            {
                // readlink writes no terminator and returns the byte count. A -1 result, such as
                // from a descriptor closed meanwhile, counts as no match.
                int n = readlink(f, buffer, buffer.Length);
                return n > 0 && Encoding.UTF8.GetString(buffer, 0, n) == full;
            });
        }

        static string Identity(CF_PLACEHOLDER_BASIC_INFO info)
        {
            // Only FileIdentityLength bytes of the blob are valid. They hold the UTF-8 cloud path
            // given when the placeholder was made.
            return Encoding.UTF8.GetString(info.FileIdentity, 0, (int)info.FileIdentityLength);
        }

        /// <summary>
        /// Mounting and listing the root and /Documents creates their placeholders. Tests call this
        /// before touching local paths.
        /// </summary>
        void MountAndListDocuments()
        {
            Assert.True(SyncEngine.MountClientDefaltDrive("Q"));
            Assert.Equal(0, CfStandInListFolder(mRoot));
            Assert.Equal(0, CfStandInListFolder(Local("/Documents")));
        }

        [Fact]
        public void MountedDriveListsFromTheCloudAndHydratesIn80KBTransfersUntilUnmounted()
        {
            // 200 KB takes three 80 KB transfers (80 + 80 + 40). 160 KB is exactly two, which
            // checks that no empty third transfer happens at the boundary.
            byte[] big = PutInCloud("/Documents/big.bin", 200 * 1024);
            byte[] exact = PutInCloud("/Documents/exact.bin", 160 * 1024);
            MountAndListDocuments();
            Assert.Equal(mRoot, MappedTo("Q:"));
            Assert.True(Directory.Exists(Local("/Projects")));
            // /Projects came from the root listing but has not been listed itself, so it is in
            // sync yet still partial.
            Assert.Equal(Placeholder | InSync | Partial, mEngine.GetPlaceholderState(Local("/Projects")));
            Assert.Equal(new[] { "big.bin", "exact.bin", "welcome.txt" },
                Directory.GetFiles(Local("/Documents")).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            // The placeholder already reports the cloud size before any data is fetched.
            Assert.Equal(big.Length, new FileInfo(Local("/Documents/big.bin")).Length);
            Assert.Equal(Placeholder | InSync | Partial, mEngine.GetPlaceholderState(Local("/Documents/big.bin")));
            // The file identity is the cloud path.
            Assert.Equal("/Documents/big.bin", Identity(SyncEngine.GetPlaceholderBasicInfo(Local("/Documents/big.bin"))));

            uint transfers;
            Assert.Equal(0, CfStandInOpenFile(Local("/Documents/big.bin"), out transfers));
            Assert.Equal(3u, transfers);
            Assert.Equal(big, File.ReadAllBytes(Local("/Documents/big.bin")));
            // Once the whole file has been fetched, the Partial flag is gone.
            Assert.Equal(Placeholder | InSync, mEngine.GetPlaceholderState(Local("/Documents/big.bin")));
            Assert.Equal(0, CfStandInOpenFile(Local("/Documents/exact.bin"), out transfers));
            Assert.Equal(2u, transfers);
            Assert.Equal(exact, File.ReadAllBytes(Local("/Documents/exact.bin")));

            SyncEngine.UnMountClientDrive();
            Assert.Null(MappedTo("Q:"));
            // After unmounting, opening a dehydrated file fails with ProviderNotRunning, because
            // no provider answers the fetch.
            Assert.Equal(ProviderNotRunning, CfStandInOpenFile(Local("/Documents/welcome.txt"), out transfers));
        }

        [Fact]
        public void ADownloadWhoseCloudFileIsGoneSendsTheFailureBack()
        {
            // gone.bin is deleted from the cloud after listing. grown.bin and tail.bin grow after
            // listing, so their placeholders keep the old 100 KB size.
            PutInCloud("/Documents/gone.bin", 1000);
            PutInCloud("/Documents/grown.bin", 100 * 1024);
            PutInCloud("/Documents/tail.bin", 100 * 1024);
            MountAndListDocuments();
            File.Delete(Store("/Documents/gone.bin"));
            uint transfers;
            Assert.Equal(NoSuchFile, CfStandInOpenFile(Local("/Documents/gone.bin"), out transfers));
            // Grown in the cloud past the placeholder's size: the transfer past its end, the last
            // full chunk or the final short one, fails the request.
            PutInCloud("/Documents/grown.bin", 160 * 1024);
            // At 160 KB the chunks are 0–80 and 80–160 KB; at 120 KB they are 0–80 and 80–120 KB.
            // In both cases the second chunk ends past the 100 KB placeholder.
            PutInCloud("/Documents/tail.bin", 120 * 1024);
            Assert.Equal(InvalidParameter, CfStandInOpenFile(Local("/Documents/grown.bin"), out transfers));
            Assert.Equal(InvalidParameter, CfStandInOpenFile(Local("/Documents/tail.bin"), out transfers));
            // The failed fetch leaves gone.bin dehydrated.
            Assert.Equal(Placeholder | InSync | Partial, mEngine.GetPlaceholderState(Local("/Documents/gone.bin")));
        }

        [Fact]
        public void OutOfOrderDataFailsTheFetchWithInvalidParameter()
        {
            // A separate temporary root is registered by hand so that the test can connect its own
            // callback table.
            string root = Path.Combine(Path.GetTempPath(), "cfroot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllBytes(root + "/a.txt", new byte[100]);
            var provider = new DefaultSyncProvider(mEngine);
            var registration = provider.ProviderInfo;
            var policies = provider.SyncPolicy;
            Assert.False(SyncEngine.CfRegisterSyncRoot(root, ref registration, ref policies, CF_REGISTER_FLAGS.CF_REGISTER_FLAG_NONE).Failed);
            // The identity names a cloud file, and DEHYDRATE drops the 100 local bytes, so opening
            // asks for all 100 bytes.
            Assert.True(mEngine.ConvertToPlaceHolder(root + "/a.txt", "/Documents/welcome.txt",
                CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC | CF_CONVERT_FLAGS.CF_CONVERT_FLAG_DEHYDRATE));
            long required = 0, rawRequired = 0;
            // Records RequiredLength twice: once from the managed struct, and once through
            // CFCallbackParameters reading the same bytes from native memory. The test then checks
            // that the two agree.
            CF_CALLBACK fetch = (ref CF_CALLBACK_INFO info, ref CF_CALLBACK_PARAMETERS para) =>
            {
                // The parameter block as native code lays it out, read through CFCallbackParameters.
                IntPtr raw = Marshal.AllocHGlobal(Marshal.SizeOf(para));
                // false is passed because the fresh allocation holds no earlier structure to free.
                Marshal.StructureToPtr(para, raw, false);
                required = para.FetchData.RequiredLength;
                rawRequired = (long)new CFCallbackParameters(raw).FetchData.RequiredLength;
                Marshal.FreeHGlobal(raw);
                // Five bytes are sent at offset 10 rather than at the start of the requested
                // range. This is the out-of-order data that should fail the fetch.
                using (var session = new CloudFileDownloadSession("/Documents/welcome.txt", info, para))
                    session.OnData(10, new byte[5], 5);
            };
            // A CF_CALLBACK_TYPE_NONE entry ends the callback table for the Cloud Filter API.
            var table = new[]
            {
                new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA, Callback = fetch },
                new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE },
            };
            CF_CONNECTION_KEY key;
            // Connecting with this table routes the fetch for a.txt to the callback above.
            Assert.False(SyncEngine.CfConnectSyncRoot(root, table, IntPtr.Zero, 0, out key).Failed);
            uint transfers;
            Assert.Equal(InvalidParameter, CfStandInOpenFile(root + "/a.txt", out transfers));
            Assert.Equal(100, required);
            Assert.Equal(required, rawRequired);
            Assert.False(SyncEngine.CfDisconnectSyncRoot(key).Failed);
            // Native code holds a pointer to the delegate, so it must stay uncollected until after
            // disconnect.
            GC.KeepAlive(fetch);
        }

        [Fact]
        public void NTStatusMapsClientResultsAndHRESULTs()
        {
            // A client not-found result maps to NoSuchFile, an unknown client code falls back to
            // InvalidParameter, and code 0 means success.
            Assert.Equal(NoSuchFile, new NTStatus(WOSRESULT.WR_NOT_FOUND).StatusCode);
            Assert.Equal(InvalidParameter, new NTStatus(new WOSRESULT(0xDEAD0001, "x")).StatusCode);
            Assert.False(new NTStatus(new WOSRESULT(0)).Failed);
            // HRESULTs map the same way: not-found and access-denied have their own statuses, and
            // E_FAIL falls back to InvalidParameter.
            Assert.Equal(NoSuchFile, new NTStatus(HRESULT.E_FILENOTFOUND).StatusCode);
            Assert.Equal(unchecked((int)0xC0000022), new NTStatus(HRESULT.E_ACCESSDENIED).StatusCode);
            Assert.Equal(InvalidParameter, new NTStatus(HRESULT.E_FAIL).StatusCode);
            Assert.False(new NTStatus(HRESULT.SUCCESS).Failed);
        }

        [Fact]
        public void PlaceholderCallsOnMissingPlainConvertedFolderAndOfflineFiles()
        {
            // The provider is registered on the root without mounting, so files made directly
            // under it exercise each placeholder call.
            var provider = new DefaultSyncProvider(mEngine);
            Directory.CreateDirectory(mRoot);
            Assert.True(mEngine.RegisterSyncProvider(provider));
            string missing = mRoot + "\\missing.txt", plain = mRoot + "\\plain.txt", offline = mRoot + "\\offline.txt", folder = mRoot + "\\folder";
            File.WriteAllText(plain, "plain");
            File.WriteAllText(offline, "offline");
            Directory.CreateDirectory(folder);
            // A temp file outside the sync root, which conversion must refuse.
            string outside = Path.GetTempFileName();

            // A missing path reports NOT_FOUND and NOT_EXISTS, and both conversion and in-sync
            // changes on it fail.
            Assert.Equal(CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_FOUND, SyncEngine.GetPlaceholderBasicInfo(missing).InSyncState);
            Assert.Equal(CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NOT_EXISTS, mEngine.GetPlaceholderState(missing));
            Assert.False(mEngine.ConvertToPlaceHolder(missing, "/missing.txt", CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE));
            Assert.False(mEngine.SetInSyncState(missing, CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC));

            // A plain file is no cloud file. Setting in-sync and updating it fail until it is
            // converted.
            Assert.Equal(CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_CLOUDFILE, SyncEngine.GetPlaceholderBasicInfo(plain).InSyncState);
            Assert.Equal(CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NO_STATES, mEngine.GetPlaceholderState(plain));
            Assert.False(mEngine.SetInSyncState(plain, CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC));
            Assert.False(mEngine.UpdatePlaceHolder(plain, "/plain.txt", CF_UPDATE_FLAGS.CF_UPDATE_FLAG_NONE));
            Assert.False(mEngine.ConvertToPlaceHolder(outside, "/outside.txt", CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE));

            Assert.True(mEngine.ConvertToPlaceHolder(plain, "/plain.txt", CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE));
            // A second conversion fails because the file is already a placeholder.
            Assert.False(mEngine.ConvertToPlaceHolder(plain, "/plain.txt", CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE));
            var info = SyncEngine.GetPlaceholderBasicInfo(plain);
            // Without MARK_IN_SYNC, the new placeholder starts out not in sync.
            Assert.Equal(CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC, info.InSyncState);
            Assert.Equal("/plain.txt", Identity(info));
            // VERIFY_IN_SYNC makes the update fail while the placeholder is not in sync.
            Assert.False(mEngine.UpdatePlaceHolder(plain, "/x.txt", CF_UPDATE_FLAGS.CF_UPDATE_FLAG_VERIFY_IN_SYNC));
            Assert.True(mEngine.SetInSyncState(plain, CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC));
            Assert.Equal(Placeholder | InSync, mEngine.GetPlaceholderState(plain));
            // CLEAR_IN_SYNC changes the identity and drops the in-sync state in one call.
            // OpenCount then shows that no handle on the file was left open.
            Assert.True(mEngine.UpdatePlaceHolder(plain, "/renamed.txt", CF_UPDATE_FLAGS.CF_UPDATE_FLAG_CLEAR_IN_SYNC));
            Assert.Equal(0, OpenCount(plain));
            info = SyncEngine.GetPlaceholderBasicInfo(plain);
            Assert.Equal(CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC, info.InSyncState);
            Assert.Equal("/renamed.txt", Identity(info));
            // With no dehydrate flag given, conversion and update leave the content in place.
            Assert.Equal("plain", File.ReadAllText(plain));

            // A plain folder reports the same not-a-cloud-file states as a plain file.
            Assert.Equal(CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NO_STATES, mEngine.GetPlaceholderState(folder));
            Assert.Equal(CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_CLOUDFILE, SyncEngine.GetPlaceholderBasicInfo(folder).InSyncState);

            Assert.True(mEngine.ConvertToPlaceHolder(offline, "/offline.txt",
                CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC | CF_CONVERT_FLAGS.CF_CONVERT_FLAG_DEHYDRATE));
            Assert.Equal(Placeholder | InSync | Partial, mEngine.GetPlaceholderState(offline));
            Assert.Equal(CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC, SyncEngine.GetPlaceholderBasicInfo(offline).InSyncState);
            // The dehydrated file keeps its 7-byte length, but a plain read now returns zeros
            // instead of the old text.
            Assert.Equal(new byte[7], File.ReadAllBytes(offline));
        }

        [Fact]
        public void ForceRefreshAddsReplacesAndRemovesPlaceholdersInSync()
        {
            // old.bin and mine.bin both leave the cloud, but mine.bin was first marked not in sync
            // locally. new.bin is added, and welcome.txt is replaced with 900 bytes.
            PutInCloud("/Documents/old.bin", 500);
            PutInCloud("/Documents/mine.bin", 600);
            MountAndListDocuments();
            Assert.True(mEngine.SetInSyncState(Local("/Documents/mine.bin"), CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC));
            File.Delete(Store("/Documents/old.bin"));
            File.Delete(Store("/Documents/mine.bin"));
            PutInCloud("/Documents/new.bin", 700);
            byte[] welcome = PutInCloud("/Documents/welcome.txt", 900);

            // The relist deletes in-sync placeholders whose cloud file is gone and keeps the
            // not-in-sync one. It adds new files and turns the changed welcome.txt back into a
            // dehydrated placeholder.
            SyncEngine.ForceRefresh("/Documents");

            Assert.False(File.Exists(Local("/Documents/old.bin")));
            Assert.True(File.Exists(Local("/Documents/mine.bin")));
            Assert.Equal(700, new FileInfo(Local("/Documents/new.bin")).Length);
            Assert.Equal(Placeholder | InSync | Partial, mEngine.GetPlaceholderState(Local("/Documents/welcome.txt")));
            uint transfers;
            Assert.Equal(0, CfStandInOpenFile(Local("/Documents/welcome.txt"), out transfers));
            Assert.Equal(welcome, File.ReadAllBytes(Local("/Documents/welcome.txt")));
        }

        [Fact]
        public void ChangesFromAnotherSessionRefreshTheFoldersTheDriveHolds()
        {
            // Keeps the first session's token and then logs in again, so the drive runs on a
            // second session. Changes made with the first token therefore come from another
            // session.
            string other = NamespaceAPIBase.mSessionToken;
            Assert.True(NamespaceAPI.LoginToCloud(mCloud.AccessPoint, "ann@example.com", "ann-secret-1").Success);
            MountAndListDocuments();
            Assert.Equal(0, CfStandInListFolder(Local("/Projects")));
            byte[] plan = Encoding.UTF8.GetBytes("the plan, longer now");
            // Makes one change in each listed folder: a create in /Documents, a longer rewrite of
            // plan.txt, and a move of welcome.txt into /Projects.
            mCloud.Change(other, "/api/file/create", "/Documents/from-web.txt");
            mCloud.Change(other, "/api/file/open", "/Projects/plan.txt", "/api/file/write", new { Offset = 0L, Data = plan });
            mCloud.Change(other, "/api/file/open", "/Documents/welcome.txt", "/api/file/rename", new { Path = "/Projects/welcome.txt", Replace = false });

            // Changes arrive asynchronously, so the test polls until the move shows on both sides.
            VirtualDriveTests.Until(() => File.Exists(Local("/Projects/welcome.txt")) && !File.Exists(Local("/Documents/welcome.txt")));
            Assert.Equal(0, CfStandInListFolder(Local("/Documents")));
            Assert.True(File.Exists(Local("/Documents/from-web.txt")));
            uint transfers;
            // The read must return the longer data, so the placeholder was updated to the new
            // size.
            Assert.Equal(0, CfStandInOpenFile(Local("/Projects/plan.txt"), out transfers));
            Assert.Equal(plan, File.ReadAllBytes(Local("/Projects/plan.txt")));

            // A change while signed out shows once the drive is mounted again.
            SyncEngine.UnMountClientDrive();
            // Written straight into the store while unmounted. Remounting shows it without an
            // explicit list call.
            PutInCloud("/Documents/later.bin", 50);
            Assert.True(SyncEngine.MountClientDefaltDrive("Q"));
            Assert.True(File.Exists(Local("/Documents/later.bin")));
        }

        [Fact]
        public async Task RegisterSyncProviderExRegistersAnExistingRootOnly()
        {
            var provider = new DefaultSyncProvider(mEngine);
            Directory.CreateDirectory(mRoot);
            // mRoot must exist first. It is registered under the fixed id looked up below.
            await SyncEngine.RegisterSyncProviderEx(provider);
            Func<StorageProviderSyncRootInfo> registered = () =>
                StorageProviderSyncRootManager.GetCurrentSyncRoots().Single(r => r.Id == "GCD!S-1-1234!Personal3");
            Assert.Equal(mRoot, registered().Path.Path);
            Assert.Equal("CloudDrive", registered().DisplayNameResource);
            Assert.Equal(provider.ProviderId, registered().ProviderId);

            // After a fresh profile, whose root folder was never created, registration leaves the
            // earlier root's path in place.
            TestProfile.New();
            await SyncEngine.RegisterSyncProviderEx(new DefaultSyncProvider(mEngine));
            Assert.Equal(mRoot, registered().Path.Path);
        }
    }
}
