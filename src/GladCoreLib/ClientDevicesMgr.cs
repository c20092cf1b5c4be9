/*
 * Runs the client's virtual drive as a Windows Projected File System root backed by an
 * IVDiskProviderInterface. Initialize must run first to build the callback table, then Start marks
 * the provider's root as a placeholder and starts virtualizing with that table. ProjFS then calls
 * the static On* handlers, which turn its callback data into normalized paths and pass them to the
 * provider. Directory listings are held between calls in a table keyed by enumeration id. Every
 * handler but OnEndEnumeration runs its work through Guard. Stop ends virtualizing, and
 * Uninitialize also drops the provider so the next Start builds a new one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ClientShell;
using GladDevicesMgr.VDisk;

namespace GladCoreLib
{
    /// <summary>
    /// The client's devices: the virtual drive, a Projected File System root served by its
    /// provider. ProjFS's callbacks hand the provider directory enumeration, placeholder info, file
    /// data and the notifications, with root-relative paths made cloud paths.
    /// </summary>
    public static class ClientDevicesMgr
    {
        /// <summary>
        /// One directory listing kept between ProjFS calls: the provider's items and the index of
        /// the first item not yet written to a buffer.
        /// </summary>
        class Enumeration
        {
            public List<CloudFileInfo> Items;
            public int Next;
        }

        /// <summary>
        /// The largest byte count asked of the provider in one FetchFileData call (1 MiB).
        /// </summary>
        const uint DataChunk = 1024 * 1024;
        /// <summary>
        /// The notifications registered for the whole root; OnNotification has a case for each of
        /// them.
        /// </summary>
        const PRJ_NOTIFICATION Notifications = PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_OPENED
            | PRJ_NOTIFICATION.PRJ_NOTIFICATION_NEW_FILE_CREATED | PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_OVERWRITTEN
            | PRJ_NOTIFICATION.PRJ_NOTIFICATION_PRE_DELETE | PRJ_NOTIFICATION.PRJ_NOTIFICATION_PRE_RENAME
            | PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_RENAMED | PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_NO_MODIFICATION
            | PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_MODIFIED
            | PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_DELETED
            | PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_PRE_CONVERT_TO_FULL;

        static IVDiskProviderInterface mVDisk = null;
        static bool mStarted = false;
        // Holds the callback delegates for as long as ProjFS may call them.
        static PRJ_CALLBACKS mCallbacks;
        /// <summary>
        /// Listings keyed by ProjFS enumeration id; the start, fill and end callbacks reach it
        /// under a lock because ProjFS may run callbacks concurrently.
        /// </summary>
        static Dictionary<Guid, Enumeration> mEnumerations = new Dictionary<Guid, Enumeration>();

        /// <summary>
        /// Must run before Start, which passes mCallbacks by ref to PrjStartVirtualizing.
        /// </summary>
        public static void Initialize()
        {
            mCallbacks = new PRJ_CALLBACKS
            {
                StartDirectoryEnumerationCallback = OnStartEnumeration,
                EndDirectoryEnumerationCallback = OnEndEnumeration,
                GetDirectoryEnumerationCallback = OnGetEnumeration,
                GetPlaceholderInfoCallback = OnGetPlaceholderInfo,
                GetFileDataCallback = OnGetFileData,
                NotificationCallback = OnNotification,
            };
        }

        /// <summary>
        /// Marks the provider's root as the virtualization root of its instance and starts serving
        /// it; the provider gets the context.
        /// </summary>
        public static void Start()
        {
            // A second Start while running does nothing; any failure below leaves mStarted false,
            // so a later Start tries again.
            if (mStarted)
                return;
            // The drive lives in the signed-in user's folder, so it is made once the user is known.
            if (mVDisk == null)
                mVDisk = new DefaultClientDriveVDisk();
            // The root must be marked as a virtualization root before PrjStartVirtualizing can use
            // it.
            HRESULT hr = MarkRoot();
            if (hr.Failed)
            {
                GTrace.TraceE("[DevicesMgr][start][mark]" + mVDisk.RootPath + "," + hr.HexString);
                return;
            }
            // An empty notification root makes the mapping cover the whole virtualization root.
            IntPtr root = Marshal.StringToHGlobalUni("");
            PRJ_NOTIFICATION_MAPPING[] mappings = { new PRJ_NOTIFICATION_MAPPING { NotificationBitMask = Notifications, NotificationRoot = root } };
            // Pinned so the garbage collector cannot move the array while native code reads the
            // address handed over in options.
            GCHandle pinned = GCHandle.Alloc(mappings, GCHandleType.Pinned);
            try
            {
                PRJ_STARTVIRTUALIZING_OPTIONS options = new PRJ_STARTVIRTUALIZING_OPTIONS
                {
                    NotificationMappings = pinned.AddrOfPinnedObject(),
                    NotificationMappingsCount = 1,
                };
                PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT context;
                hr = VirtualDisk.PrjStartVirtualizing(mVDisk.RootPath, ref mCallbacks, IntPtr.Zero, ref options, out context);
                if (hr.Failed)
                {
                    GTrace.TraceE("[DevicesMgr][start]" + mVDisk.RootPath + "," + hr.HexString);
                    return;
                }
                // The provider keeps the context that its own ProjFS calls and Stop need.
                mVDisk.Context = context;
                mStarted = true;
                GTrace.TraceI("[DevicesMgr][start]" + mVDisk.RootPath + ", done");
            }
            finally
            {
                // Runs on every path, including both early returns inside the try.
                pinned.Free();
                Marshal.FreeHGlobal(root);
            }
        }

        public static void Stop()
        {
            // Stop before a successful Start, or a repeated Stop, does nothing.
            if (mVDisk == null || !mStarted)
                return;
            VirtualDisk.PrjStopVirtualizing(mVDisk.Context);
            mStarted = false;
            GTrace.TraceI("[DevicesMgr][stop]" + mVDisk.RootPath);
        }

        public static void Uninitialize()
        {
            Stop();
            // Clearing the provider makes the next Start build a new DefaultClientDriveVDisk.
            mVDisk = null;
        }

        static HRESULT MarkRoot()
        {
            // Copied to a local because the native call takes the id by ref.
            Guid id = mVDisk.InstanceId;
            // The version struct is marshaled into unmanaged memory for the call and freed in the
            // finally, whether marking succeeds or fails.
            IntPtr version = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PRJ_PLACEHOLDER_VERSION_INFO)));
            try
            {
                Marshal.StructureToPtr(mVDisk.InstanceVersion, version, false);
                return VirtualDisk.PrjMarkDirectoryAsPlaceholder(mVDisk.RootPath, null, version, ref id);
            }
            finally
            {
                Marshal.FreeHGlobal(version);
            }
        }

        /// <summary>
        /// Copies the native PRJ_CALLBACK_DATA into a managed struct; each callback does this anew.
        /// </summary>
        static PRJ_CALLBACK_DATA Data(IntPtr callbackData)
        {
            return (PRJ_CALLBACK_DATA)Marshal.PtrToStructure(callbackData, typeof(PRJ_CALLBACK_DATA));
        }

        /// <summary>
        /// No exception goes back into ProjFS: it is traced and the call fails.
        /// </summary>
        static HRESULT Guard(string step, Func<HRESULT> call)
        {
            try
            {
                return call();
            }
            catch (Exception e)
            {
                GTrace.TraceException("[DevicesMgr][" + step + "]", e);
                // ProjFS sees a generic failure for the operation that threw.
                return HRESULT.E_FAIL;
            }
        }

        /// <summary>
        /// All four timestamps take the cloud's one modify time, as a UTC FILETIME.
        /// </summary>
        static PRJ_FILE_BASIC_INFO BasicInfo(CloudFileInfo item)
        {
            long time = item.LastModifyTime.ToFileTimeUtc();
            return new PRJ_FILE_BASIC_INFO
            {
                IsDirectory = item.IsFolder,
                FileSize = (long)item.Size,
                CreationTime = time,
                LastAccessTime = time,
                LastWriteTime = time,
                ChangeTime = time,
                FileAttributes = (FileFlagsAndAttributes)item.dwFileAttributes,
            };
        }

        static HRESULT OnStartEnumeration(IntPtr callbackData, ref Guid enumerationId)
        {
            // A lambda cannot capture a ref parameter, so the id is copied first.
            Guid id = enumerationId;
            return Guard("enum", () =>
            {
                PRJ_CALLBACK_DATA data = Data(callbackData);
                List<CloudFileInfo> items;
                HRESULT hr = mVDisk.EnumeateFolder(VirtualDisk.NormalizePath(data.FilePathName), out items, data);
                // Only a successful listing is stored; after a failure no entry exists, so
                // OnGetEnumeration for that id returns E_INVALIDARG.
                if (!hr.Failed)
                    lock (mEnumerations)
                        mEnumerations[id] = new Enumeration { Items = items };
                return hr;
            });
        }

        static HRESULT OnEndEnumeration(IntPtr callbackData, ref Guid enumerationId)
        {
            // Removing an id that is not present is harmless.
            lock (mEnumerations)
                mEnumerations.Remove(enumerationId);
            return HRESULT.SUCCESS;
        }

        /// <summary>
        /// Fills ProjFS's buffer from where the last call stopped; a full buffer ends this call.
        /// </summary>
        static HRESULT OnGetEnumeration(IntPtr callbackData, ref Guid enumerationId, IntPtr searchExpression, IntPtr dirEntryBufferHandle)
        {
            // Copied for the lambda, as in OnStartEnumeration.
            Guid id = enumerationId;
            return Guard("enum", () =>
            {
                Enumeration en;
                lock (mEnumerations)
                    if (!mEnumerations.TryGetValue(id, out en))
                        return HRESULT.E_INVALIDARG;
                PRJ_CALLBACK_DATA data = Data(callbackData);
                // On a restart scan the listing is served again from its first item.
                if (data.Flags.HasFlag(PRJ_CALLBACK_DATA_FLAGS.PRJ_CB_DATA_FLAG_ENUM_RESTART_SCAN))
                    en.Next = 0;
                string pattern = Marshal.PtrToStringUni(searchExpression);
                // Next is kept across calls. With 10 matching items and room for 4, the first call
                // writes items 0 to 3, fails on 4 and stops with Next = 4, and the next call
                // begins at item 4.
                for (; en.Next < en.Items.Count; en.Next++)
                {
                    CloudFileInfo item = en.Items[en.Next];
                    // A null or empty search expression lets every item through; otherwise
                    // ProjFS's own wildcard matching decides.
                    if (!string.IsNullOrEmpty(pattern) && !VirtualDisk.PrjFileNameMatch(item.RecordName, pattern))
                        continue;
                    PRJ_FILE_BASIC_INFO info = BasicInfo(item);
                    // A failed fill means the buffer is full; breaking without advancing Next
                    // leaves this item for the next call.
                    if (VirtualDisk.PrjFillDirEntryBuffer(item.RecordName, ref info, dirEntryBufferHandle).Failed)
                        break;
                }
                return HRESULT.SUCCESS;
            });
        }

        /// <summary>
        /// The placeholder's version is the cloud's modify time as text, as in the provider's
        /// updates, so an unchanged item is not updated again.
        /// </summary>
        static HRESULT OnGetPlaceholderInfo(IntPtr callbackData)
        {
            return Guard("placeholder", () =>
            {
                PRJ_CALLBACK_DATA data = Data(callbackData);
                CloudFileInfo item;
                HRESULT hr = mVDisk.GetFileInfo(VirtualDisk.NormalizePath(data.FilePathName), out item);
                if (hr.Failed)
                    return hr;
                PRJ_PLACEHOLDER_INFO info = new PRJ_PLACEHOLDER_INFO();
                info.FileBasicInfo = BasicInfo(item);
                // Both identifier fields are ProjFS's fixed 128-byte length; ProviderID stays all
                // zeros.
                info.VersionInfo.ProviderID = new byte[128];
                info.VersionInfo.ContentID = new byte[128];
                // Text longer than 128 bytes is cut to the field's length.
                byte[] stamp = Encoding.UTF8.GetBytes(item.LastModifyTime.ToString());
                Array.Copy(stamp, info.VersionInfo.ContentID, Math.Min(stamp.Length, 128));
                return VirtualDisk.PrjWritePlaceholderInfo(data.NamespaceVirtualizationContext, data.FilePathName, info,
                    (uint)Marshal.SizeOf(typeof(PRJ_PLACEHOLDER_INFO)));
            });
        }

        /// <summary>
        /// The requested range, read from the cloud and written to ProjFS a chunk at a time.
        /// </summary>
        static HRESULT OnGetFileData(IntPtr callbackData, ulong byteOffset, uint length)
        {
            return Guard("data", () =>
            {
                PRJ_CALLBACK_DATA data = Data(callbackData);
                string path = VirtualDisk.NormalizePath(data.FilePathName);
                // The loop asks for at most one chunk at a time. For offset 0 and length 2.5 MiB
                // it requests 1 MiB, 1 MiB and then 0.5 MiB, and a shorter reply moves at only by
                // the bytes received, so the next request covers the rest.
                ulong end = byteOffset + length;
                for (ulong at = byteOffset; at < end; )
                {
                    byte[] bytes;
                    HRESULT hr = mVDisk.FetchFileData(path, at, (uint)Math.Min(DataChunk, end - at), out bytes, data);
                    if (hr.Failed)
                        return hr;
                    // An empty reply is treated as failure, since it would never move the position
                    // forward.
                    if (bytes.Length == 0)
                        return HRESULT.E_FAIL;
                    // ProjFS takes file data only from buffers it allocated for this context; the
                    // finally frees each one even if the write fails.
                    IntPtr buffer = VirtualDisk.PrjAllocateAlignedBuffer(data.NamespaceVirtualizationContext, (UIntPtr)bytes.Length);
                    try
                    {
                        Marshal.Copy(bytes, 0, buffer, bytes.Length);
                        // Copied to a local because PrjWriteFileData takes the stream id by ref.
                        Guid stream = data.DataStreamId;
                        hr = VirtualDisk.PrjWriteFileData(data.NamespaceVirtualizationContext, ref stream, buffer, at, (uint)bytes.Length);
                    }
                    finally
                    {
                        VirtualDisk.PrjFreeAlignedBuffer(buffer);
                    }
                    if (hr.Failed)
                        return hr;
                    at += (ulong)bytes.Length;
                }
                return HRESULT.SUCCESS;
            });
        }

        static HRESULT OnNotification(IntPtr callbackData, bool isDirectory, PRJ_NOTIFICATION notification,
            IntPtr destinationFileName, ref PRJ_NOTIFICATION_PARAMETERS operationParameters)
        {
            // Copied so the lambda can use the parameters; a ref parameter cannot be captured.
            PRJ_NOTIFICATION_PARAMETERS op = operationParameters;
            return Guard("notify", () =>
            {
                PRJ_CALLBACK_DATA data = Data(callbackData);
                // A zero destination pointer yields null here; only the rename cases pass it on.
                string destination = Marshal.PtrToStringUni(destinationFileName);
                switch (notification)
                {
                    // An overwritten file was opened as well: the close uploads through that handle.
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_OPENED:
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_OVERWRITTEN:
                        return mVDisk.NotificationOnFileOpened(data, isDirectory, op);
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_NEW_FILE_CREATED:
                        return mVDisk.NotificationOnFileCreated(data, isDirectory, op);
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_PRE_DELETE:
                        return mVDisk.NotificationOnPreDelete(data, isDirectory, op);
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_PRE_RENAME:
                        return mVDisk.NotificationOnPreRename(data, isDirectory, destination, op);
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_RENAMED:
                        return mVDisk.NotificationOnRenamed(data, isDirectory, destination, op);
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_NO_MODIFICATION:
                        return mVDisk.NotificationOnFileCloseNoModified(data, isDirectory, op);
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_MODIFIED:
                        return mVDisk.NotificationOnFileCloseModified(data, isDirectory, op);
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_DELETED:
                        return mVDisk.NotificationOnFileCloseDeleted(data, isDirectory, op);
                    case PRJ_NOTIFICATION.PRJ_NOTIFICATION_FILE_PRE_CONVERT_TO_FULL:
                        return mVDisk.NotificationOnPreModify(data, isDirectory, op);
                }
                // A notification with no case above is allowed without calling the provider.
                return HRESULT.SUCCESS;
            });
        }
    }
}
