/*
 * Connects a projected virtual disk rooted under a per-user "vdisk" folder to a cloud file store,
 * working in two directions. Cloud-side change lists reach OnChanges once the Context setter has
 * subscribed this object; they delete or update placeholders and refresh the parent folder's
 * placeholder. Projected file system callbacks (enumeration, data fetch and open, close, create,
 * rename and move notifications) become FileClientHandleMgr operations. Paths come in three forms:
 * cloud paths with "/" and a leading slash, relative paths with "\\" and no leading slash for the
 * virtualization calls, and on-disk paths prefixed with mRootPath. The shared state is the
 * virtualization context, the instance id used when marking folders and the root path.
 */
using GladCoreLib;
using GladDevicesMgr.VDisk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ClientShell
{
    /// <summary>
    /// Serves both as the provider behind the virtual disk's callbacks and as a subscriber to file
    /// change lists. The Context setter is the only place in this class that subscribes it.
    /// </summary>
    public class DefaultClientDriveVDisk : IVDiskProviderInterface, FileSystemChangeSubscriberInterface
    {
        /// <summary>
        /// Created once per instance in the constructor. It is passed by reference to
        /// PrjMarkDirectoryAsPlaceholder when a parent folder is not yet a placeholder, and it is
        /// exposed through InstanceId.
        /// </summary>
        Guid mInstanceId;
        /// <summary>
        /// The constructor gives it zeroed 128-byte ProviderID and ContentID arrays. Nothing in
        /// this class fills or changes them afterwards.
        /// </summary>
        PRJ_PLACEHOLDER_VERSION_INFO mInstanceVersion;
        /// <summary>
        /// The constructor replaces this initial value. Every on-disk path below is built by string
        /// concatenation onto this root, with "/" turned into "\\".
        /// </summary>
        string mRootPath = "c:\\vdisk";
        /// <summary>
        /// Created with the argument 1. Its only use in this class is queuing AsyncMoveInFile tasks
        /// from NotificationOnFileMoveIn.
        /// </summary>
        AsynTaskPool mAsyncTaskWorkers = new AsynTaskPool(1);
        /// <summary>
        /// Holds the default value until the Context property is assigned. PrjDeleteFile and
        /// PrjUpdateFileIfNeeded receive it through that property.
        /// </summary>
        PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT mContext = default;
        /// <summary>
        /// A null or empty list returns at once. Each entry is handled in list order, so a create
        /// followed by a delete of the same path in one list ends with the delete applied last.
        /// </summary>
        public void OnChanges(List<FileChangeEntry> changes)
        {
            if (changes == null || changes.Count == 0)
                return;
            foreach(var aChange in changes)
            {
                // Changes not flagged as coming from the cloud are logged at warning level and
                // skipped. Only cloud changes touch placeholders here.
                if (!aChange.ChangeFromCloud)
                {
                    GTrace.TraceW("[VDisk][def][OnChanges]" + aChange.Action + "," + aChange.FullPath + ", local change");
                    continue;
                }
                // Actions other than these four match no case and are dropped without a log entry.
                switch(aChange.Action)
                {
                    case FileChangeAction.FCA_Delete:
                        OnItemDeleted(aChange.FullPath);
                        break;
                    case FileChangeAction.FCA_Create:
                        OnItemAdded(aChange.FullPath);
                        break;
                    case FileChangeAction.FCA_Rename:
                        OnItemRenamed(aChange.FullPath, aChange.OldPath);
                        break;
                    case FileChangeAction.FCA_Update:
                        OnItemModified(aChange.FullPath, aChange.ChangeTime);
                        break;
                }
            }
        }
        /// <summary>
        /// A rename becomes a delete of the old path followed by an add of the new one. The delete
        /// passes false so its parent is not refreshed, which means only the new path's parent
        /// folder gets a refreshed placeholder. For "/a/x.txt" renamed to "/b/y.txt", only "/b" is
        /// refreshed.
        /// </summary>
        public void OnItemRenamed(string NewCloudFilePath, string OldCloudFilePath)
        {
            GTrace.TraceW("[VDisk][def][onrename]" + OldCloudFilePath + "===>" + NewCloudFilePath);
            OnItemDeleted(OldCloudFilePath, false);
            OnItemAdded(NewCloudFilePath);
        }
        /// <summary>
        /// Handles paths with or without one leading slash. For "/docs/a.txt" the relative path
        /// becomes "docs\\a.txt". A path of "/" or "" becomes empty and is only logged. A failed
        /// delete is logged but does not stop the parent refresh.
        /// </summary>
        public void OnItemDeleted(string CloudFilePath, bool UpdateParentFolder=true)
        {
            var pts = CloudFilePath;
            if(pts.StartsWith("/"))
                pts = pts.Substring(1);
            if(string.IsNullOrEmpty(pts))
            {
                GTrace.TraceW("[VDisk][def][ondelete]empty path");
                return;
            }
            // This is called with the slash-stripped form. EnsureParentFolderPlaceHolder puts a
            // leading slash back on the container before building the on-disk path.
            EnsureParentFolderPlaceHolder(pts);
            pts = pts.Replace("/", "\\");
            PRJ_UPDATE_FAILURE_CAUSES failReason;
            // The flags let the delete go ahead even when the item's metadata was changed locally,
            // when it is a tombstone, or when it is read-only. The failure cause is only written
            // to the log.
            var hr = VirtualDisk.PrjDeleteFile(Context,pts,PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_METADATA
                                    | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_TOMBSTONE
                                    | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY
                                    ,out failReason);
            if (hr.Failed)
            {
                GTrace.TraceE("[VDisk][def][ondelete]" + pts + ", failed:"+hr.HexString+","+ failReason);
            }
            else
            {
                GTrace.TraceI("[VDisk][def][ondelete]" + pts + ", done");
            }
            // The original cloud-form path is passed here, not the converted one, because
            // onParentFolderChanged derives the container from the "/" form.
            if (UpdateParentFolder)
                onParentFolderChanged(CloudFilePath);
        }
        /// <summary>
        /// No placeholder is written for the new item itself. The method makes sure the parent
        /// folder is a placeholder and then rewrites that folder's placeholder with a fresh content
        /// id.
        /// </summary>
        public void OnItemAdded(string CloudFilePath)
        {
            EnsureParentFolderPlaceHolder(CloudFilePath);
            onParentFolderChanged(CloudFilePath);
        }
        /// <summary>
        /// Picks an update by the item's on-disk state. A hydrated placeholder is refreshed with
        /// the metadata, tombstone and read-only flags. A full file is overwritten only if it is
        /// gone or older than the cloud change. Any other state skips straight to the parent
        /// refresh, which runs in every case.
        /// </summary>
        public void OnItemModified(string CloudFilePath, DateTime ChangeTime)
        {
            var state= GetItemState(CloudFilePath);
            GTrace.TraceW("[VDisk][def][modified]" + CloudFilePath + "," + state);
            if (state.HasFlag(PRJ_FILE_STATE.PRJ_FILE_STATE_HYDRATED_PLACEHOLDER))
            {
                OnFileChanged(CloudFilePath, PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_METADATA
                         | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_TOMBSTONE
                         | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY);
            }
            else if(state.HasFlag(PRJ_FILE_STATE.PRJ_FILE_STATE_FULL))
            {
                var linfo = GetLocalItemInfo(CloudFilePath);
                if(!linfo.Exists)
                {
                    OnFileChanged(CloudFilePath, PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_DATA
                             | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY);
                }
                else if (ChangeTime.ToLocalTime() > linfo.LastWriteTime && ChangeTime.ToLocalTime() > linfo.CreationTime)
                {
                    GTrace.TraceW("[VDisk][def][modified]" + CloudFilePath + ", Local File Time:" + linfo.LastWriteTime.ToString() +"," + linfo.CreationTime.ToString() + ", done:" + ChangeTime.ToLocalTime().ToString());
                    OnFileChanged(CloudFilePath, PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_DATA
                                | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY);
                }
                else
                {
                    GTrace.TraceW("[VDisk][def][modified]" + CloudFilePath + ", Local File Time:" + linfo.LastWriteTime.ToString() + "," + linfo.CreationTime.ToString() + " ignored, change time" + ChangeTime.ToLocalTime().ToString());
                }
            }
            // Runs after every branch above, including the state where no file update was made.
            EnsureParentFolderPlaceHolder(CloudFilePath);
            onParentFolderChanged(CloudFilePath);
        }

        /// <summary>
        /// Maps a cloud path to its on-disk FileInfo. For example, "a/b.txt" or "/a/b.txt" becomes
        /// mRootPath + "\\a\\b.txt". Constructing FileInfo does not require the file to exist.
        /// Exceptions, such as those for malformed paths, are logged and give null.
        /// </summary>
        System.IO.FileInfo GetLocalItemInfo(string CloudFilePath)
        {
            try
            {
                if (!CloudFilePath.StartsWith("/"))
                    CloudFilePath = "/" + CloudFilePath;
                var localPath = (mRootPath + CloudFilePath).Replace("/", "\\");
                return new System.IO.FileInfo(localPath);
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[VDisk][def][GetLocalInfo]" + CloudFilePath, ex);
            }
            return null;
        }
        /// <summary>
        /// Builds the on-disk path the same way as GetLocalItemInfo. A failed state query is logged
        /// only, and the method returns whatever value state holds after the call.
        /// </summary>
        PRJ_FILE_STATE GetItemState(string CloudFilePath)
        {
            if (!CloudFilePath.StartsWith("/"))
                CloudFilePath = "/" + CloudFilePath;
            string localPath = (mRootPath + CloudFilePath).Replace("/", "\\");
            PRJ_FILE_STATE state = PRJ_FILE_STATE.PRJ_FILE_STATE_UNKNOWN;
            var hr = VirtualDisk.PrjGetOnDiskFileState(localPath, out state);
            if (hr.Failed)
            {
                GTrace.TraceW("[VDisk][def][GetItemState]"+ localPath + "," + hr.HexString);
            }
            return state;
        }
        /// <summary>
        /// Makes sure the item's container folder on disk is marked as a placeholder. The root
        /// container is skipped. If the state query fails, the method returns without marking.
        /// </summary>
        void EnsureParentFolderPlaceHolder(string CloudFilePath)
        {
            var parentFolder = CloudPath.GetContainer(CloudFilePath);
            // An empty container or "//" is treated as the root and left unmarked.
            if (string.IsNullOrEmpty(parentFolder) || parentFolder == "//")
                return;
            if (!parentFolder.StartsWith("/"))
                parentFolder = "/" + parentFolder;
            var localPath = (mRootPath + parentFolder).Replace("/", "\\");
            PRJ_FILE_STATE state;
            var hr = VirtualDisk.PrjGetOnDiskFileState(localPath, out state);
            if (hr.Failed)
            {
                GTrace.TraceW("[VDisk][def][ensureplaceholder]" + localPath + "," + hr.HexString);
                return;
            }
            GTrace.TraceI("[VDisk][def][ensureplaceholder]" + localPath + "," + state);
            if (!state.HasFlag(PRJ_FILE_STATE.PRJ_FILE_STATE_PLACEHOLDER))
            {
                // Copied into a local because PrjMarkDirectoryAsPlaceholder takes the id by
                // reference. This keeps the field itself from being passed out.
                Guid guid = mInstanceId;
                hr=VirtualDisk.PrjMarkDirectoryAsPlaceholder(mRootPath, localPath, IntPtr.Zero, ref guid);
                if (hr.Failed)
                {
                    GTrace.TraceW("[VDisk][def][ensureplaceholder][mark]" + localPath + "," + hr.HexString);
                }
                // This trace is written even when marking failed, right after the warning above.
                GTrace.TraceI("[VDisk][def][mark]" + parentFolder + ", done");
            }
        }
        /// <summary>
        /// Rebuilds a file's placeholder from its FileSysDB record and lets the caller choose which
        /// local states may be overwritten. A missing record is logged as an error and nothing is
        /// updated. A failed update is logged with its cause and not reported to the caller.
        /// </summary>
        void OnFileChanged(string CloudPath, PRJ_UPDATE_TYPES uflags)
        {
            HRESULT hr;
            var entry = FileSysDB.GetCloudFileInfo(CloudPath);
            if (entry == null)
            {
                GTrace.TraceE("[VDisk][def][filechange]" + CloudPath + ", failed: no entry");
                return;
            }
            PRJ_PLACEHOLDER_INFO data = new PRJ_PLACEHOLDER_INFO();
            data.FileBasicInfo.IsDirectory = entry.IsFolder;
            // The record's size and attributes are cast straight into the placeholder fields, so
            // the placeholder shows the cloud record's values.
            data.FileBasicInfo.FileSize = (long)entry.Size;
            data.FileBasicInfo.FileAttributes = (FileFlagsAndAttributes)entry.dwFileAttributes;
            // Both arrays start zeroed. ProviderID stays all zero, and ContentID holds the text of
            // the record's last-modify time followed by zero bytes.
            data.VersionInfo.ContentID = new byte[128];
            data.VersionInfo.ProviderID = new byte[128];
            var szraw = System.Text.Encoding.UTF8.GetBytes(entry.LastModifyTime.ToString());
            PRJ_UPDATE_FAILURE_CAUSES failReason;
            // A MemoryStream built on an existing array writes into that array in place, so the
            // bytes land directly in data.VersionInfo.ContentID.
            using (MemoryStream ms = new MemoryStream(data.VersionInfo.ContentID))
            {
                ms.Write(szraw, 0, szraw.Length);
            }
            // Converts to the relative backslash form used by the virtualization calls. For
            // example, "/a/b.txt" becomes "a\\b.txt".
            if (CloudPath.StartsWith("/"))
                CloudPath = CloudPath.Substring(1);
            CloudPath = CloudPath.Replace("/", "\\");
            // The size argument is the marshalled size of PRJ_PLACEHOLDER_INFO, not the managed
            // object's size.
            hr = VirtualDisk.PrjUpdateFileIfNeeded(Context, CloudPath, data, (UInt32)Marshal.SizeOf(typeof(PRJ_PLACEHOLDER_INFO)),uflags , out failReason);
            if (hr.Failed)
            {
                GTrace.TraceE("[VDisk][def][filechange]" + CloudPath + ", failed:"+hr.HexString+","+failReason);
                return;
            }
            GTrace.TraceI("[VDisk][def][filechange]" + CloudPath + ", done");
        }
        /// <summary>
        /// Rewrites a folder's placeholder as a directory of size zero with the directory attribute
        /// and the same three update flags used for deletes. The content id is the text of the
        /// current local time. Two calls whose DateTime.Now text is the same, for example within
        /// the same second under the default format, produce identical content ids.
        /// </summary>
        void onFolderChanged(string CloudPath)
        {
            HRESULT hr;
            PRJ_PLACEHOLDER_INFO data = new PRJ_PLACEHOLDER_INFO();
            data.FileBasicInfo.IsDirectory = true;
            data.FileBasicInfo.FileSize = 0;
            data.FileBasicInfo.FileAttributes = FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY;
            data.VersionInfo.ContentID = new byte[128];
            data.VersionInfo.ProviderID = new byte[128];
            var szraw = System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString());
            PRJ_UPDATE_FAILURE_CAUSES failReason;
            using (MemoryStream ms = new MemoryStream(data.VersionInfo.ContentID))
            {
                ms.Write(szraw, 0, szraw.Length);
            }
            if (CloudPath.StartsWith("/"))
                CloudPath = CloudPath.Substring(1);
            CloudPath = CloudPath.Replace("/", "\\");
            hr = VirtualDisk.PrjUpdateFileIfNeeded(Context, CloudPath, data, (UInt32)Marshal.SizeOf(typeof(PRJ_PLACEHOLDER_INFO)),PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_DIRTY_METADATA
                                    | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_TOMBSTONE
                                    | PRJ_UPDATE_TYPES.PRJ_UPDATE_ALLOW_READ_ONLY, out failReason);
            if (hr.Failed)
            {
                GTrace.TraceE("[VDisk][def][folder change]" + CloudPath + ", failed:" + hr.HexString + "," + failReason);
                return;
            }
            GTrace.TraceI("[VDisk][def][folder change]" + CloudPath + ", done");
        }
        /// <summary>
        /// Takes the container of a cloud-form path and refreshes that folder. For "/a/b.txt" the
        /// container comes from CloudPath.GetContainer, and that result is passed on unchanged.
        /// </summary>
        void onParentFolderChanged(string CloudFilePath)
        {
            onFolderChanged(CloudPath.GetContainer(CloudFilePath));
        }

        /// <summary>
        /// Each instance gets its own id. The root comes from the user's home path with "vdisk" and
        /// is logged so the active root can be found in traces.
        /// </summary>
        public DefaultClientDriveVDisk()
        {
            mInstanceId = Guid.NewGuid();
            mInstanceVersion = new PRJ_PLACEHOLDER_VERSION_INFO();
            mInstanceVersion.ProviderID = new byte[128];
            mInstanceVersion.ContentID = new byte[128];
            mRootPath = WOSSystemInfo.GetLocalUserHomePath("vdisk", true);
            GTrace.TraceW("[VDisk][def][Root]" + mRootPath);
        }
        public Guid InstanceId
        {
            get { return mInstanceId; }
        }
        public PRJ_PLACEHOLDER_VERSION_INFO InstanceVersion
        {
            get { return mInstanceVersion; }
        }
        public string RootPath
        {
            get { return mRootPath;  }
        }
        /// <summary>
        /// The getter returns the stored context. Every assignment stores the value and then calls
        /// FileChangeManager.Subscribe(this), so assigning twice subscribes twice.
        /// </summary>
        public PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT Context    
        {
            get { return mContext; }
            set
            { 
                mContext = value;
                FileChangeManager.Subscribe(this);
            }
        }
        /// <summary>
        /// Items that are being deleted, the two records skipped by id, and temp files are left
        /// out. The rest are sorted by name, ordinal and case-insensitive.
        /// </summary>
        public HRESULT EnumeateFolder(string FolderPath,out List<CloudFileInfo> content, PRJ_CALLBACK_DATA callbackData)
        {
            // Content starts as an empty list, so callers get a non-null list even when an error
            // HRESULT is returned. A null or empty folder path lists the root "/".
            content = new List<CloudFileInfo>();
            if(string.IsNullOrEmpty(FolderPath))
                FolderPath = "/";
            GladCloudFileHandle phandle = null;
            // The handle is opened with the triggering process id and image name, which records
            // the request against that process.
            var hr=FileClientHandleMgr.OpenExisting(FolderPath,
                        true, false, out phandle,
                        callbackData.TriggeringProcessId, callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
            {
                GTrace.TraceW("[VDisk][def][QueryDirectory]" + FolderPath + ", failed to open:" + hr.HexString);
                return hr;
            }
            List<CloudFileInfo> pContent = null;
            var wr=phandle.ListDir(out pContent);
            // The handle is closed before the ListDir result is checked, so it is released on both
            // the success path and the failure path.
            FileClientHandleMgr.Close(phandle);
            // A failed listing is mapped through WrToHRESULT. A not-found result becomes
            // E_FILENOTFOUND and anything else becomes E_FAIL.
            if (!wr.Success)
                return WrToHRESULT(wr);
            foreach(var aitem in pContent)
            {
                // A nonzero Deleting value excludes the item and logs it at info level with its
                // attributes.
                if (aitem.Deleting != 0)
                {
                    GTrace.TraceI("[VDisk][def][QueryDirectory][deleting]" + FolderPath + "," + aitem.RecordName+ "," + aitem.dwFileAttributes);
                    continue;
                }
                // skip hidden file by record id...here
                if (String.Compare(aitem.RecordName, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487", true) == 0)
                {
                    continue;
                }
                // Both record-id comparisons pass true to ignore case, so upper- and lower-case
                // forms of the id are both skipped.
                if (String.Compare(aitem.RecordName, "69A884C0-9F3B-4736-AF57-CCA7C3CDC1B8", true) == 0)
                {
                    continue;
                }
                if (FileFilters.IsTempFile(aitem.RecordName,aitem.IsFolder))
                {
                    continue;
                }
                content.Add(aitem);
            }
            // Names are compared by character code, ignoring case. For example, "a.txt" sorts
            // before "B.txt", and "File" and "file" compare equal.
            content.Sort(
                            (CloudFileInfo firstItem, CloudFileInfo nextItem) =>
                            {
                                return String.Compare(firstItem.RecordName, nextItem.RecordName, StringComparison.OrdinalIgnoreCase);
                            }
                        );
            return HRESULT.SUCCESS;
        }
        /// <summary>
        /// The path goes to ClientFileSystem.GetFileInfo unchanged. Any failure is mapped through
        /// WrToHRESULT, and info is whatever that call set.
        /// </summary>
        public HRESULT GetFileInfo(string FolderPath, out CloudFileInfo info)
        {
            var wr = ClientFileSystem.GetFileInfo(out info, FolderPath);
            if (!wr.Success)
                return WrToHRESULT(wr);
            return HRESULT.SUCCESS;
        }
        /// <summary>
        /// Only two error codes are told apart. Zero maps to SUCCESS and WR_NOT_FOUND_CODE maps to
        /// E_FILENOTFOUND. Every other code collapses to E_FAIL.
        /// </summary>
        public HRESULT WrToHRESULT(WOSRESULT wr)
        {
            switch(wr.mErrorCode)
            {
                case 0:
                    return HRESULT.SUCCESS;
                case WOSRESULT.WR_NOT_FOUND_CODE:
                    return HRESULT.E_FILENOTFOUND;
                default:
                    break;
            }
            return HRESULT.E_FAIL;
        }
        /// <summary>
        /// Opens the cloud file, reads the requested byte range and closes the handle. On an open
        /// failure dataRead stays null and the open HRESULT is returned. Otherwise the read's
        /// HRESULT is returned.
        /// </summary>
        public HRESULT FetchFileData(string FilePath, UInt64 byteOffset, UInt32 length, out byte[] dataRead, PRJ_CALLBACK_DATA callbackData)
        {
            dataRead = null;
            GladCloudFileHandle ghandle = null;
            var hr = FileClientHandleMgr.OpenExisting(FilePath,true,true, out ghandle,
                callbackData.TriggeringProcessId, callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
            {
                GTrace.TraceW("[VDisk][def][FetchFileData]" + FilePath + ", failed to open:" + hr.HexString);
                return hr;
            }
            // The handle object is locked around the read. The same kind of lock is taken around
            // SyncUpFile and MarkPendingDelete in the notification handlers.
            lock(ghandle)
            {
                hr=ghandle.ReadFileData(byteOffset,length,out dataRead);
            }
            FileClientHandleMgr.Close(ghandle);
            return hr;
        }
        /// <summary>
        /// Builds an absolute on-disk path from a relative one. For example, "a/b.txt" becomes
        /// mRootPath + "\\a\\b.txt", and "\\a" becomes mRootPath + "\\a" with no doubled separator.
        /// </summary>
        string GetOnDiskFilePath(string relpath)
        {
            relpath=relpath.Replace("/", "\\");
            if (relpath.StartsWith("\\"))
                return mRootPath+relpath;
            return mRootPath + "\\" + relpath;
        }
        /// <summary>
        /// Directories are ignored. For files, the handle opened here is not closed in this method.
        /// The close notifications later release it by path and triggering process id, and the open
        /// HRESULT is returned to the caller.
        /// </summary>
        public HRESULT NotificationOnFileOpened(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            if (isDirectory)
                return HRESULT.SUCCESS;
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GladCloudFileHandle ghandle = null;
            var hr=FileClientHandleMgr.OpenExisting(filePath,
                                    true, false, out ghandle,
                                    callbackData.TriggeringProcessId, callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
                GTrace.TraceE("[VDisk][def][on][opened]" + filePath 
                               + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName)
                                + "," +hr.HexString );
            else
                GTrace.TraceI("[VDisk][def][on][opened]" + filePath 
                        + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return hr;
        }
        /// <summary>
        /// Directories are ignored, just as on open. For files, the local on-disk content is pushed
        /// up through a fresh handle and then both handles are released. Success is returned
        /// whatever the open or sync result was.
        /// </summary>
        public HRESULT NotificationOnFileCloseModified(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            if (isDirectory)
                return HRESULT.SUCCESS;
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GladCloudFileHandle ghandle = null;
            // SyncUpFile reads from the absolute on-disk file, so the relative path is expanded
            // here.
            var onDiskFile = GetOnDiskFilePath(filePath);
            var hr=FileClientHandleMgr.OpenExisting(filePath,
                                                    true, true, out ghandle,
                                                    callbackData.TriggeringProcessId, callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
            {
                GTrace.TraceW("[VDisk][def][on][close][Modified]" + filePath+ ", failed to open:" + hr.HexString);
            }
            else
            {
                lock (ghandle)
                {
                    hr = ghandle.SyncUpFile(onDiskFile);
                }
                FileClientHandleMgr.Close(ghandle);
            }
            // Releases the handle kept since NotificationOnFileOpened, found by path and process
            // id.
            FileClientHandleMgr.Close(filePath,
                                callbackData.TriggeringProcessId);
            GTrace.TraceI("[VDisk][def][on][close][Modified]" + filePath 
                    + ",IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }
        /// <summary>
        /// No upload is needed. Only the handle kept since the open notification is released.
        /// </summary>
        public HRESULT NotificationOnFileCloseNoModified(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            if (isDirectory)
                return HRESULT.SUCCESS;
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            FileClientHandleMgr.Close(filePath,
                                    callbackData.TriggeringProcessId);
            GTrace.TraceI("[VDisk][def][on][close]" + filePath 
                            + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }
        /// <summary>
        /// Unlike the other close handlers, this one also runs for directories, which are marked
        /// pending delete too. Failures are logged, and success is always returned.
        /// </summary>
        public HRESULT NotificationOnFileCloseDeleted(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GladCloudFileHandle ghandle = null;
            var hr=FileClientHandleMgr.OpenExisting(filePath,
                                    false,false,out ghandle,
                                    callbackData.TriggeringProcessId, callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
            {
                GTrace.TraceW("[VDisk][def][on][Close][Deleted]" + filePath + ", failed to open for delete:" + hr.HexString);
            }
            else
            {
                lock (ghandle)
                {
                    hr = ghandle.MarkPendingDelete(true);
                    if (hr.Failed)
                    {
                        GTrace.TraceW("[VDisk][def][on][Close][Deleted]" + filePath + ", failed to mark pending delete:" + hr.HexString);
                    }
                }
                FileClientHandleMgr.Close(ghandle);

            }
            // The path-and-process close runs only for files, because NotificationOnFileOpened
            // returns early for directories and keeps no handle for them.
            if (!isDirectory)
                FileClientHandleMgr.Close(filePath,
                                    callbackData.TriggeringProcessId);
            GTrace.TraceI("[VDisk][def][on][Close][Deleted]" + filePath 
                    + ",IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }


        /// <summary>
        /// Only logs file modifications and returns success. The content is uploaded later, on the
        /// modified-close notification.
        /// </summary>
        public HRESULT NotificationOnFileModified(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            if (isDirectory)
                return HRESULT.SUCCESS;
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GTrace.TraceI("[VDisk][def][on][modified]" + filePath
                    + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }

        /// <summary>
        /// Registers the new item with the handle manager. A directory's handle is closed at once.
        /// A file's handle is left open so the later close notification can release it by path and
        /// process id. The create HRESULT is returned.
        /// </summary>
        public HRESULT NotificationOnFileCreated(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GladCloudFileHandle ghandle = null;
            var hr = FileClientHandleMgr.CreateNewFile(filePath, isDirectory, out ghandle,
                callbackData.TriggeringProcessId, callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
                GTrace.TraceE("[VDisk][def][on][created]" + filePath
                               + ", IsDir:" + isDirectory.ToString()+","+ Path.GetFileName(callbackData.TriggeringProcessImageFileName)
                                + "," + hr.HexString);
            else
            {
                if (isDirectory)
                {
                    FileClientHandleMgr.Close(ghandle);
                    GTrace.TraceI("[VDisk][def][on][created][dir]" + filePath
                            + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
                }
                else
                {
                    GTrace.TraceI("[VDisk][def][on][created]" + filePath
                        + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
                }
            }
            return hr;
        }
        /// <summary>
        /// Only logs and returns success, so the delete is never refused here.
        /// </summary>
        public HRESULT NotificationOnPreDelete(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GTrace.TraceI("[VDisk][def][pre][delete]" + filePath
                        + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }
        /// <summary>
        /// Only logs and returns success, so the modification is never refused here.
        /// </summary>
        public HRESULT NotificationOnPreModify(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GTrace.TraceI("[VDisk][def][pre][modify]" + filePath
                        + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }
        /// <summary>
        /// An empty source path means the item is moving in from outside the root, and an empty
        /// destination means it is moving out. Both cases are sent to the move handlers. A normal
        /// rename is only logged.
        /// </summary>
        public HRESULT NotificationOnPreRename(PRJ_CALLBACK_DATA callbackData, bool isDirectory, string destinationFileName, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            if (string.IsNullOrEmpty(callbackData.FilePathName))
                return NotificationOnPreMoveIn(callbackData,isDirectory,destinationFileName,operationParameters);
            if (string.IsNullOrEmpty(destinationFileName))
                return NotificationOnPreMoveOut(callbackData, isDirectory, destinationFileName, operationParameters);
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GTrace.TraceI("[VDisk][def][pre][rename]" + filePath
                     + ", IsDir:" + isDirectory.ToString()+","+ Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }
        public HRESULT NotificationOnPreMoveIn(PRJ_CALLBACK_DATA callbackData, bool isDirectory, string destinationFileName, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var filePath = VirtualDisk.NormalizePath(destinationFileName);
            GTrace.TraceI("[VDisk][def][pre][movein]" + filePath
                     + ", IsDir:" + isDirectory .ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }
        public HRESULT NotificationOnPreMoveOut(PRJ_CALLBACK_DATA callbackData, bool isDirectory, string destinationFileName, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var old = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GTrace.TraceI("[VDisk][def][pre][moveout]" + old
                        + ", IsDir:" + isDirectory .ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            return HRESULT.SUCCESS;
        }

        /// <summary>
        /// Applies the same empty-path tests as the pre-rename handler. A rename inside the root is
        /// then sent to the directory or file handler with both paths normalized.
        /// </summary>
        public HRESULT NotificationOnRenamed(PRJ_CALLBACK_DATA callbackData, bool isDirectory, string destinationFileName, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            if (string.IsNullOrEmpty(callbackData.FilePathName))
                return NotificationOnFileMoveIn(callbackData, isDirectory, destinationFileName, operationParameters);
            if (string.IsNullOrEmpty(destinationFileName))
                return NotificationOnFileMoveOut(callbackData, isDirectory, destinationFileName, operationParameters);
            var srcFile = VirtualDisk.NormalizePath(callbackData.FilePathName);
            var dstFile = VirtualDisk.NormalizePath(destinationFileName);

            if(isDirectory)
                return NotificationOnDirRenamed(callbackData, srcFile, dstFile, operationParameters);
            else
                return NotificationOnFileRenamed(callbackData, srcFile, dstFile, operationParameters);
        }
        /// <summary>
        /// Moves a whole folder in the cloud store, with true marking it as a folder. Its HRESULT
        /// is returned on both success and failure.
        /// </summary>
        public HRESULT NotificationOnDirRenamed(PRJ_CALLBACK_DATA callbackData, string srcPath, string dstPath, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var hr = FileClientHandleMgr.MoveFilFolder(srcPath, dstPath, true, callbackData.TriggeringProcessId, callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
            {
                GTrace.TraceE("[VDisk][def][on][renamed][dir]" + srcPath + "===>" + dstPath
                     + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName)
                     + ", rename failed:" + hr.HexString);
                return hr;
            }
            GTrace.TraceI("[VDisk][def][on][renamed][dir]" + srcPath + "===>" + dstPath 
                     + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName)
                     + ", done");
            return hr;
        }
        /// <summary>
        /// Same as the directory case but passes false for a file. A failure is logged as an error
        /// and returned.
        /// </summary>
        public HRESULT NotificationOnFileRenamed(PRJ_CALLBACK_DATA callbackData, string srcFilePath, string dstFilePath, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var hr = FileClientHandleMgr.MoveFilFolder(srcFilePath,dstFilePath, false, callbackData.TriggeringProcessId,callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
            {
                GTrace.TraceE( "[VDisk][def][on][renamed][file]" + srcFilePath + "===>" + dstFilePath 
                          + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName)
                          +", rename failed:" + hr.HexString);
                return hr;
            }
            GTrace.TraceI("[VDisk][def][on][renamed][file]" + srcFilePath + "===>" + dstFilePath 
                    + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName)
                    + ", done");
            return hr;
        }
        /// <summary>
        /// Only the destination path exists for an item moved in, so it is normalized. The upload
        /// is queued with its on-disk path and the process image file name, and success is returned
        /// before the queued task has run.
        /// </summary>
        public HRESULT NotificationOnFileMoveIn(PRJ_CALLBACK_DATA callbackData, bool isDirectory, string destinationFileName, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var filePath = VirtualDisk.NormalizePath(destinationFileName);
            GTrace.TraceI("[VDisk][def][on][movein]" + filePath
                    + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            mAsyncTaskWorkers.AddTaskItem(new AsyncMoveInFile(this, GetOnDiskFilePath(filePath),filePath, callbackData.TriggeringProcessId,
                Path.GetFileName(callbackData.TriggeringProcessImageFileName), isDirectory));
            return HRESULT.SUCCESS;
        }
        /// <summary>
        /// A move out of the root is treated as a delete: the item is marked pending delete, and
        /// then the handle kept since the open notification is released by path and process id.
        /// Success is returned whatever the open or mark result.
        /// </summary>
        public HRESULT NotificationOnFileMoveOut(PRJ_CALLBACK_DATA callbackData, bool isDirectory, string destinationFileName, PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            var filePath = VirtualDisk.NormalizePath(callbackData.FilePathName);
            GladCloudFileHandle ghandle = null;
            var hr = FileClientHandleMgr.OpenExisting(filePath,
                                    false, false, out ghandle,
                                    callbackData.TriggeringProcessId, callbackData.TriggeringProcessImageFileName);
            if (hr.Failed)
            {
                GTrace.TraceW("[VDisk][def][on][moveout]" + filePath + ", failed to open for delete:" + hr.HexString);
            }
            else
            {
                lock (ghandle)
                {
                    hr = ghandle.MarkPendingDelete(true);
                    if (hr.Failed)
                    {
                        GTrace.TraceW("[VDisk][def][on][moveout]" + filePath + ", failed to mark pending delete:" + hr.HexString);
                    }
                }
                FileClientHandleMgr.Close(ghandle);
            }
            GTrace.TraceE("[VDisk][def][on][moveout]" + filePath + ", IsDir:" + isDirectory.ToString() + "," + Path.GetFileName(callbackData.TriggeringProcessImageFileName));
            FileClientHandleMgr.Close(filePath,
                            callbackData.TriggeringProcessId);
            return HRESULT.SUCCESS;
        }
    }
}
