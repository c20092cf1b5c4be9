using ClientShell;
using GladCoreLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MelnoLin
{
    /// <summary>
    /// The client's Cloud Filter provider: a sync root folder in the user's profile that shows the
    /// cloud as placeholders. A folder is filled from the cloud listing when it is first listed,
    /// and a file gets its bytes when it is first opened. The identity of a placeholder is its
    /// cloud path. While mounted, each cloud change refreshes the folders it touches that the
    /// drive already holds.
    /// </summary>
    public class DefaultSyncProvider : ISyncProviderInterface, FileSystemChangeSubscriberInterface
    {
        [DllImport("cldapi.dll", SetLastError = true)]
        static extern HRESULT CfCreatePlaceholders([MarshalAs(UnmanagedType.LPWStr)] string BaseDirectoryPath,
            IntPtr PlaceholderArray, uint PlaceholderCount, CF_CREATE_FLAGS CreateFlags, out uint EntriesProcessed);

        static readonly Guid mProviderId = new Guid("5d2c6f0e-8a41-4b7d-9e3a-1f6b2c8d4e07");
        ISyncEngingeInterface mEngine;
        CF_CONNECTION_KEY mConnKey;
        string mDriveLetter;
        /// <summary>
        /// The platform keeps pointers to these delegates while the root is connected, so they
        /// live as long as the provider.
        /// </summary>
        CF_CALLBACK mOnFetchData;
        CF_CALLBACK mOnFetchPlaceholders;
        CF_CALLBACK_REGISTRATION[] mCallbackTable;

        public DefaultSyncProvider(ISyncEngingeInterface engine)
        {
            mEngine = engine;
            mOnFetchData = OnFetchData;
            mOnFetchPlaceholders = OnFetchPlaceholders;
            mCallbackTable = new CF_CALLBACK_REGISTRATION[]
            {
                new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA, Callback = mOnFetchData },
                new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS, Callback = mOnFetchPlaceholders },
                new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE },
            };
        }

        /// <summary>
        /// The "clouddrive" folder of the signed-in user in the profile; Mount creates it.
        /// </summary>
        public string SyncRoot { get { return WOSSystemInfo.ProfileUserPathRoot + "\\clouddrive"; } }
        public string ProviderName { get { return "CloudDrive"; } }
        public string ProviderVersion { get { return "1.0.0"; } }
        public Guid ProviderId { get { return mProviderId; } }

        public CF_SYNC_POLICIES SyncPolicy
        {
            get
            {
                var policies = new CF_SYNC_POLICIES();
                policies.StructSize = (uint)Marshal.SizeOf(typeof(CF_SYNC_POLICIES));
                policies.Hydration.Primary = CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_FULL;
                policies.Population.Primary = CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_FULL;
                policies.InSync = CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_FILE_CREATION_TIME
                    | CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_DIRECTORY_CREATION_TIME;
                policies.HardLink = CF_HARDLINK_POLICY.CF_HARDLINK_POLICY_NONE;
                return policies;
            }
        }

        public CF_SYNC_REGISTRATION ProviderInfo
        {
            get
            {
                var registration = new CF_SYNC_REGISTRATION();
                registration.StructSize = (uint)Marshal.SizeOf(typeof(CF_SYNC_REGISTRATION));
                registration.ProviderName = ProviderName;
                registration.ProviderVersion = ProviderVersion;
                registration.ProviderId = ProviderId;
                return registration;
            }
        }

        public CF_CALLBACK_REGISTRATION[] CallbackTable { get { return mCallbackTable; } }

        public CF_CONNECTION_KEY ConnKey
        {
            get { return mConnKey; }
            set { mConnKey = value; }
        }

        public String GetCallbackNormalizedPath(CF_CALLBACK_INFO CallbackInfo)
        {
            return Marshal.PtrToStringUni(CallbackInfo.VolumeDosName) + Marshal.PtrToStringUni(CallbackInfo.NormalizedPath);
        }

        /// <summary>
        /// Registers and connects the sync root and maps the drive letter to it. A step that fails
        /// throws, which SyncEngine.MountClientDefaltDrive reports as false.
        /// </summary>
        public void Mount(string driveLetter)
        {
            string root = SyncRoot;
            Directory.CreateDirectory(root);
            if (!mEngine.RegisterSyncProvider(this) || !mEngine.ConnectSyncProvider(this))
                throw new IOException("[SyncProvider][Mount]" + root + ", not connected");
            if (!VirtualDisk.DefineDosDevice(0, driveLetter + ":", root))
            {
                SyncEngine.CfDisconnectSyncRoot(mConnKey);
                throw new IOException("[SyncProvider][Mount]" + driveLetter + ":" + root + ", not mapped");
            }
            mDriveLetter = driveLetter;
            TraceCounter.SetDriveLetter(driveLetter);
            GTrace.TraceI("[SyncProvider][Mount]" + driveLetter + ":" + root + ", done");
            // Folders listed in an earlier session may have changed while signed out.
            foreach (string folder in new[] { root }.Concat(Directory.GetDirectories(root, "*", SearchOption.AllDirectories)))
                if (IsHeld(folder))
                    WindowsClientControl.ForceRefresh(CloudPathOf(folder));
            FileChangeManager.Subscribe(this);
        }

        /// <summary>
        /// Refreshes the folder of each changed item, and a renamed item's old folder, where the
        /// drive holds that folder; one never listed is left to its first listing.
        /// </summary>
        public void OnChanges(List<FileChangeEntry> changes)
        {
            if (mDriveLetter == null)
                return;
            foreach (string folder in changes.SelectMany(c => new[] { c.FullPath, c.OldPath }).Where(p => p != null).Select(CloudPath.GetContainer).Distinct())
                if (IsHeld(LocalPathOf(folder)))
                    WindowsClientControl.ForceRefresh(folder);
        }

        /// <summary>
        /// The local folder is there and already filled from the cloud.
        /// </summary>
        bool IsHeld(string localFolder)
        {
            return Directory.Exists(localFolder) && !mEngine.GetPlaceholderState(localFolder).HasFlag(CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PARTIAL);
        }

        public void Unmount()
        {
            var hr = SyncEngine.CfDisconnectSyncRoot(mConnKey);
            if (hr.Failed)
                GTrace.TraceE("[SyncProvider][Unmount]" + SyncRoot + ", disconnect failed:" + hr.HexString);
            if (mDriveLetter != null)
                VirtualDisk.DefineDosDevice(2, mDriveLetter + ":", null);
            TraceCounter.SetDriveLetter(null);
            GTrace.TraceI("[SyncProvider][Unmount]" + mDriveLetter + ":" + SyncRoot + ", done");
            mDriveLetter = null;
        }

        /// <summary>
        /// Brings the placeholders of a local folder up to date with its cloud folder: new and
        /// changed items (size or modify time) are created anew, items gone from the cloud are
        /// removed. Only items in sync are replaced or removed, so local changes stay.
        /// </summary>
        public void ForceRefresh(string cloudPath)
        {
            string cloudFolder = "/" + cloudPath.Replace('\\', '/').Trim('/');
            string local = LocalPathOf(cloudFolder);
            if (!Directory.Exists(local))
            {
                GTrace.TraceE("[SyncProvider][ForceRefresh]" + cloudFolder + ", no local folder");
                return;
            }
            List<CloudFileInfo> items;
            var process = Process.GetCurrentProcess();
            var hr = ListCloudFolder(cloudFolder, (uint)process.Id, process.ProcessName, out items);
            if (hr.Failed)
            {
                GTrace.TraceE("[SyncProvider][ForceRefresh]" + cloudFolder + ", list failed:" + hr.HexString);
                return;
            }
            var changed = items.FindAll(item =>
            {
                string path = local + "\\" + item.RecordName;
                if (!File.Exists(path))
                    return !Directory.Exists(path);
                return !item.IsFolder && IsInSync(path) && (new FileInfo(path).Length != (long)item.Size
                    || File.GetLastWriteTimeUtc(path).ToFileTimeUtc() / 10000000 != item.LastModifyTime.ToFileTimeUtc() / 10000000);
            });
            foreach (string path in Directory.GetFileSystemEntries(local))
            {
                string name = Path.GetFileName(path);
                if (items.Exists(item => item.RecordName == name) || !IsInSync(path))
                    continue;
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else
                    File.Delete(path);
                GTrace.TraceI("[SyncProvider][ForceRefresh]" + cloudFolder + "," + name + ", removed");
            }
            var allocs = new List<IntPtr>();
            try
            {
                uint processed;
                hr = CfCreatePlaceholders(local, BuildPlaceholders(cloudFolder, changed, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE, allocs),
                    (uint)changed.Count, CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE, out processed);
                GTrace.TraceI("[SyncProvider][ForceRefresh]" + cloudFolder + "," + processed + " of " + changed.Count + " created:" + hr.HexString);
            }
            finally
            {
                allocs.ForEach(Marshal.FreeHGlobal);
            }
        }

        /// <summary>
        /// FETCH_DATA: the whole file, streamed from the cloud through a download session.
        /// </summary>
        void OnFetchData(ref CF_CALLBACK_INFO CallbackInfo, ref CF_CALLBACK_PARAMETERS CallbackParameters)
        {
            string cloudPath = "";
            try
            {
                cloudPath = CloudPathOf(GetCallbackNormalizedPath(CallbackInfo));
                using (var session = new CloudFileDownloadSession(cloudPath, CallbackInfo, CallbackParameters))
                    session.Start();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[SyncProvider][FetchData]" + cloudPath, ex);
            }
        }

        /// <summary>
        /// FETCH_PLACEHOLDERS: the folder's cloud listing as placeholders, in sync, all at once, so
        /// the folder is complete; a failed listing fails the request with its status.
        /// </summary>
        void OnFetchPlaceholders(ref CF_CALLBACK_INFO CallbackInfo, ref CF_CALLBACK_PARAMETERS CallbackParameters)
        {
            string cloudPath = "";
            var allocs = new List<IntPtr>();
            try
            {
                cloudPath = CloudPathOf(GetCallbackNormalizedPath(CallbackInfo));
                uint pid = 0;
                string image = "";
                if (CallbackInfo.ProcessInfo != IntPtr.Zero)
                {
                    var process = (CF_PROCESS_INFO)Marshal.PtrToStructure(CallbackInfo.ProcessInfo, typeof(CF_PROCESS_INFO));
                    pid = process.ProcessId;
                    image = process.ImagePath;
                }
                List<CloudFileInfo> items;
                var hr = ListCloudFolder(cloudPath, pid, image, out items);
                var op = SyncEngine.GetOperationInfoFromCallbackInfo(CallbackInfo, CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS);
                var para = new CF_PARA_TRANSFERPLACEHOLDERS();
                para.ParamSize = (uint)Marshal.SizeOf(para);
                para.Flags = CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION;
                para.CompletionStatus = new NTStatus(hr).StatusCode;
                if (!hr.Failed)
                {
                    para.PlaceholderArray = BuildPlaceholders(cloudPath, items, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_NONE, allocs);
                    para.PlaceholderCount = (uint)items.Count;
                    para.PlaceholderTotalCount = (ulong)items.Count;
                }
                hr = SyncEngine.CfExecuteTransferPlaceholders(ref op, ref para);
                GTrace.TraceI("[SyncProvider][FetchPlaceholders]" + cloudPath + "," + para.EntriesProcessed + " of " + para.PlaceholderCount + ":" + hr.HexString);
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[SyncProvider][FetchPlaceholders]" + cloudPath, ex);
            }
            finally
            {
                allocs.ForEach(Marshal.FreeHGlobal);
            }
        }

        /// <summary>
        /// The cloud folder's items, without those being deleted and temp files.
        /// </summary>
        static HRESULT ListCloudFolder(string cloudPath, uint pid, string image, out List<CloudFileInfo> items)
        {
            items = null;
            GladCloudFileHandle handle;
            var hr = FileClientHandleMgr.OpenExisting(cloudPath, true, false, out handle, pid, image);
            if (hr.Failed)
                return hr;
            List<CloudFileInfo> content;
            var wr = handle.ListDir(out content);
            FileClientHandleMgr.Close(handle);
            if (!wr.Success)
                return HRESULT.FromWRESULT(wr);
            items = content.FindAll(item => item.Deleting == 0 && !FileFilters.IsTempFile(item.RecordName, item.IsFolder));
            return HRESULT.SUCCESS;
        }

        /// <summary>
        /// The native CF_PLACEHOLDER_CREATE_INFO array of the items, marked in sync; every block
        /// allocated goes to allocs for the caller to free.
        /// </summary>
        static IntPtr BuildPlaceholders(string cloudFolder, List<CloudFileInfo> items, CF_PLACEHOLDER_CREATE_FLAGS flags, List<IntPtr> allocs)
        {
            int size = Marshal.SizeOf(typeof(RAW_CF_PLACEHOLDER_CREATE_INFO));
            IntPtr array = Marshal.AllocHGlobal(size * Math.Max(1, items.Count));
            allocs.Add(array);
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                byte[] identity = Encoding.UTF8.GetBytes(cloudFolder.TrimEnd('/') + "/" + item.RecordName);
                var info = new RAW_CF_PLACEHOLDER_CREATE_INFO();
                info.RelativeFileName = Marshal.StringToHGlobalUni(item.RecordName);
                allocs.Add(info.RelativeFileName);
                info.FileIdentity = Marshal.AllocHGlobal(identity.Length);
                allocs.Add(info.FileIdentity);
                Marshal.Copy(identity, 0, info.FileIdentity, identity.Length);
                info.FileIdentityLength = (uint)identity.Length;
                long time = item.LastModifyTime.ToFileTimeUtc();
                info.FsMetadata.BasicInfo = new CF_FILE_BASIC_INFO
                {
                    CreationTime = time, LastAccessTime = time, LastWriteTime = time, ChangeTime = time,
                    FileAttributes = item.dwFileAttributes,
                };
                info.FsMetadata.FileSize = item.IsFolder ? 0 : item.Size;
                info.Flags = flags | CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC;
                Marshal.StructureToPtr(info, IntPtr.Add(array, i * size), false);
            }
            return array;
        }

        static bool IsInSync(string localPath)
        {
            return SyncEngine.GetPlaceholderBasicInfo(localPath).InSyncState == CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC;
        }

        /// <summary>
        /// "/Documents/a.txt" for root\Documents\a.txt, "/" for the root.
        /// </summary>
        string CloudPathOf(string localPath)
        {
            return "/" + localPath.Substring(SyncRoot.Length).Replace('\\', '/').Trim('/');
        }

        string LocalPathOf(string cloudPath)
        {
            return SyncRoot + cloudPath.TrimEnd('/').Replace('/', '\\');
        }
    }
}
