/*
 * Wraps the Windows Cloud Files API (cldapi.dll) and the WinRT StorageProviderSyncRootManager so a
 * provider can register and connect a sync root, then inspect and change placeholders under it. A
 * root is registered either through the WinRT manager (RegisterSyncProviderEx) or through native
 * CfRegisterSyncRoot, then connected with the provider's callback table, and the returned
 * connection key is stored on the provider. Each placeholder operation opens a protected oplock
 * handle by path, takes its Win32 handle when the Cf call needs one, makes one call and closes the
 * handle before returning. Static mount, unmount and refresh calls forward to one shared
 * DefaultSyncProvider, and most failures are traced and turned into false or a default state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Windows.Storage;
using Windows.Storage.Provider;
using Windows.Storage.Streams;

using Microsoft.Win32.SafeHandles;

using ClientShell;
using GladNet;
using GladCoreLib;

namespace MelnoLin
{
    /// <summary>
    /// Instance methods work on an ISyncProviderInterface or a local path; static methods act on
    /// the shared default provider held in mDefaultSyncProvider.
    /// </summary>
    public class SyncEngine : ISyncEngingeInterface
    {
        /// <summary>
        /// Registration and policies are passed by ref so they reach the native call as pointers;
        /// the call returns an HRESULT value whose Failed, Code and HexString are read by the
        /// callers.
        /// </summary>
        [DllImport("cldapi.dll", ExactSpelling = true, SetLastError = true)]
        public static extern HRESULT CfRegisterSyncRoot(
        [MarshalAs(UnmanagedType.LPWStr)]string SyncRootPath,
        ref CF_SYNC_REGISTRATION Registration,
        ref CF_SYNC_POLICIES Policies,
        CF_REGISTER_FLAGS RegisterFlags);


        /// <summary>
        /// The callback table goes as a native array, and the connection key comes back through the
        /// out parameter; that key identifies this connection in later operations and in
        /// CfDisconnectSyncRoot.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfConnectSyncRoot(
        [MarshalAs(UnmanagedType.LPWStr)]string SyncRootPath,
        [In, MarshalAs(UnmanagedType.LPArray)] CF_CALLBACK_REGISTRATION[] CallbackTable,
        System.IntPtr CallbackContext,
        CF_CONNECT_FLAGS ConnectFlags,
        out CF_CONNECTION_KEY ConnectionKey);

        /// <summary>
        /// Ends the connection identified by the key that CfConnectSyncRoot returned.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey);

        /// <summary>
        /// This binding and the three below all map to the single native CfExecute entry, each with
        /// a different parameter struct; OpInfo.Type has to name the operation that matches the
        /// struct passed.
        /// </summary>
        [DllImport("CldApi.dll", EntryPoint = "CfExecute", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfExecuteTransferPlaceholders(
        ref CF_OPERATION_INFO OpInfo,
        ref CF_PARA_TRANSFERPLACEHOLDERS OpParams
        );

        /// <summary>
        /// Same CfExecute entry, typed for a data transfer parameter block.
        /// </summary>
        [DllImport("CldApi.dll", EntryPoint = "CfExecute", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfExecuteTransferData(
        ref CF_OPERATION_INFO OpInfo,
        ref CF_PARA_TRANSFERDATA OpParams
        );

        /// <summary>
        /// Same CfExecute entry, typed for acknowledging a delete.
        /// </summary>
        [DllImport("CldApi.dll", EntryPoint = "CfExecute", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfExecuteAckDelete(ref CF_OPERATION_INFO OpInfo, ref CF_PARA_ACKDELETE OpParams);

        /// <summary>
        /// Same CfExecute entry, typed for acknowledging a rename.
        /// </summary>
        [DllImport("CldApi.dll", EntryPoint = "CfExecute", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfExecuteAckRename(ref CF_OPERATION_INFO OpInfo, ref CF_PARA_ACKRENAME OpParams);

        /// <summary>
        /// Yields a protected handle rather than a plain Win32 handle, so it is released with
        /// CfCloseHandle and not with a kernel32 close.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfOpenFileWithOplock(
            [MarshalAs(UnmanagedType.LPWStr)]string FilePath, CF_OPEN_FILE_FLAGS Flags, out IntPtr PHandle);

        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void  CfCloseHandle(IntPtr FileHandle);

        /// <summary>
        /// Pointer parameters are IntPtr so callers can pass zero for metadata, the identity and
        /// the dehydrate ranges; UpdateUsn is a ref in/out value.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfUpdatePlaceholder(IntPtr FileHandle,
            IntPtr FsMetadata,
            [In] IntPtr FileIdentity,
            uint FileIdentityLength,
            IntPtr DehydrateRangeArray,
            uint DehydrateRangeCount,
            CF_UPDATE_FLAGS UpdateFlags,
            ref long UpdateUsn,
            IntPtr Overlapped
            );

        /// <summary>
        /// Raw form that writes into a caller-supplied buffer of InfoBufferLength bytes.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfGetPlaceholderInfo(IntPtr FileHandle,
            CF_PLACEHOLDER_INFO_CLASS InfoClass,
            [Out] IntPtr InfoBuffer,
            uint InfoBufferLength,
            out uint ReturnedLength
            );


        /// <summary>
        /// Second binding of CfGetPlaceholderInfo that lets the marshaller fill a
        /// CF_PLACEHOLDER_BASIC_INFO directly through ref, so no manual buffer copy is needed.
        /// </summary>
        [DllImport("CldApi.dll", EntryPoint = "CfGetPlaceholderInfo", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfGetPlaceholderBasicInfo(IntPtr FileHandle,
            CF_PLACEHOLDER_INFO_CLASS InfoClass,
            ref CF_PLACEHOLDER_BASIC_INFO bi,
            uint InfoBufferLength,
            out uint ReturnedLength
            );

        /// <summary>
        /// Turns an ordinary file or folder into a placeholder, attaching FileIdentity as an opaque
        /// blob of FileIdentityLength bytes.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfConvertToPlaceholder(IntPtr FileHandle,
            IntPtr FileIdentity,
            uint FileIdentityLength,
            CF_CONVERT_FLAGS ConvertFlags,
            ref long UpdateUsn,
            IntPtr Overlapped
            );

        /// <summary>
        /// Gives the Win32 handle behind a protected handle; the callers here close only the
        /// protected handle afterwards.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CfGetWin32HandleFromProtectedHandle(IntPtr ProtectedHandle);

        /// <summary>
        /// Marks the item in sync or not in sync; callers ignore the returned USN.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern HRESULT CfSetInSyncState(IntPtr FileHandle,
            CF_IN_SYNC_STATE InSyncState,
            CF_SET_IN_SYNC_FLAGS InSyncFlags,
            ref long UpdateUsn
            );

        /// <summary>
        /// Derives placeholder state flags from a buffer already filled by
        /// GetFileInformationByHandleEx for the given info class.
        /// </summary>
        [DllImport("CldApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern CF_PLACEHOLDER_STATE CfGetPlaceholderStateFromFileInfo(
            IntPtr InfoBuffer,
            FILE_INFO_BY_HANDLE_CLASS InfoClass
            );

        /// <summary>
        /// The caller supplies an unmanaged buffer sized for the requested class; the result is
        /// true on success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileInformationByHandleEx(
            IntPtr FileHandle,
            FILE_INFO_BY_HANDLE_CLASS  FileInformationClass,
            [Out] IntPtr lpFileInformation,
            uint dwBufferSize
            );

        /// <summary>
        /// Returns a SafeFileHandle; callers must test IsInvalid, since a failed open does not
        /// throw.
        /// </summary>
        [DllImport
            ("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle
            CreateFile(
            string lpFileName,
            EFileAccess dwDesiredAccess,
            EFileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            ECreationDisposition dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile
            );

        /// <summary>
        /// Returns true only when the default provider's Mount completes without throwing; any
        /// exception is traced and turned into false.
        /// </summary>
        public static bool MountClientDefaltDrive(string DriveLetter)
        {
            var uid = Guid.NewGuid();
            GTrace.TraceI("[SyncEngine]Mount");
            bool retVal = false;
            try
            {
                mDefaultSyncProvider.Mount(DriveLetter);
                retVal = true;
            }
            catch (Exception ec)
            {
                GTrace.TraceException("[SyncEngine][MountDefault]", ec);
            }
            return retVal;
        }

        /// <summary>
        /// Exceptions from Unmount are traced and swallowed, so the caller gets no sign of failure.
        /// </summary>
        public static void UnMountClientDrive()
        {
            GTrace.TraceI("[SyncEngine]Unmount");
            try
            {
                mDefaultSyncProvider.Unmount();
            }
            catch (Exception ec)
            {
                GTrace.TraceException("[SyncEngine][UnMountDefault]", ec);
            }
        }

        /// <summary>
        /// Asks the default provider to refresh the given cloud path; exceptions are traced with
        /// that path and swallowed.
        /// </summary>
        public static void ForceRefresh(string CloudPath)
        {
            GTrace.TraceI("[SyncEngine]ForceRefresh:" + CloudPath);
            try
            {
                mDefaultSyncProvider.ForceRefresh(CloudPath);
            }
            catch (Exception ec)
            {
                GTrace.TraceException("[SyncEngine][ForceRefresh]" + CloudPath, ec);
            }
        }



        /// <summary>
        /// Registers the sync root through the WinRT manager rather than through
        /// CfRegisterSyncRoot. Every step, the asynchronous folder lookup included, sits in one
        /// try, so the returned Task completes normally even when registration fails and the
        /// failure shows only in the trace.
        /// </summary>
        public async static Task RegisterSyncProviderEx(ISyncProviderInterface iProvider)
        {
            try
            {
                // The current roots are read only to trace their count and display names and play
                // no part in the registration below.
                IReadOnlyList<StorageProviderSyncRootInfo> roots = StorageProviderSyncRootManager.GetCurrentSyncRoots();
                if (roots == null)
                {
                    GTrace.TraceI("[SyncEngine][Mount]none");
                }
                else
                {
                    GTrace.TraceI("[SyncEngine][Mount]"+roots.Count);
                    foreach (var root in roots)
                    {
                        GTrace.TraceI("[SyncEngine][Mount]" + root.DisplayNameResource.ToString());
                    }
                }
                GTrace.TraceI("[SyncEngine][connectex]" + iProvider.SyncRoot);
                StorageProviderSyncRootInfo provider_info = new StorageProviderSyncRootInfo();
                provider_info.DisplayNameResource = iProvider.ProviderName;
  
                // Pinning is off and hard links are disallowed for this root.
                provider_info.AllowPinning = false; //File cannot be pinned.
                provider_info.HardlinkPolicy = StorageProviderHardlinkPolicy.None; //Hard links are not allowed
                // Full hydration makes the platform fetch a whole file before an open of it
                // completes.
                provider_info.HydrationPolicy = StorageProviderHydrationPolicy.Full;
                provider_info.HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.None;
                provider_info.IconResource = @"c:\gcd\brand.ico,0";
                provider_info.Id = "GCD!S-1-1234!Personal3";
                // Creation-time changes on files and directories count toward the item's in-sync
                // state.
                provider_info.InSyncPolicy = StorageProviderInSyncPolicy.FileCreationTime | StorageProviderInSyncPolicy.DirectoryCreationTime;
                // Full population makes the provider supply a directory's complete listing before
                // it is first enumerated.
                provider_info.PopulationPolicy = StorageProviderPopulationPolicy.Full;

                provider_info.ProtectionMode = StorageProviderProtectionMode.Unknown;
                // ProviderId and the display name come from the provider; the remaining fields are
                // fixed in code.
                provider_info.ProviderId = iProvider.ProviderId;
                provider_info.Version = "1.0.0";
                provider_info.ShowSiblingsAsGroup = false;
                provider_info.RecycleBinUri = new Uri(@"http://cloudmirror.example.com/recyclebin");

                // GetFolderFromPathAsync throws when the sync root folder does not exist, and that
                // exception lands in the catch below.
                provider_info.Path = await StorageFolder.GetFolderFromPathAsync(iProvider.SyncRoot);
                provider_info.Context = null;
                StorageProviderSyncRootManager.Register(provider_info);
            }
            catch (Exception ec)
            {
                GTrace.TraceException("[SyncEngine][connect]" + iProvider.SyncRoot, ec);
            }
        }

        /// <summary>
        /// Uses InSyncState as a status code besides the state itself: it stays UNKNOWN on most
        /// failures, becomes NOT_CLOUDFILE for E_NOT_CLOUD_FILE (a path outside any sync root, for
        /// example) and NOT_FOUND when the open fails with E_FILENOTFOUND.
        /// </summary>
        public static CF_PLACEHOLDER_BASIC_INFO GetPlaceholderBasicInfo(string LocalPath)
        {
            IntPtr hOut = IntPtr.Zero;
            CF_PLACEHOLDER_BASIC_INFO placeholder_basic_info = new CF_PLACEHOLDER_BASIC_INFO();
            placeholder_basic_info.InSyncState = CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_UNKNOWN;

            // A protected oplock handle is required by the placeholder info call.
            var res = CfOpenFileWithOplock(LocalPath,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out hOut);
            if (res.Failed)
            {
                GTrace.TraceE("[SyncEngine][GetPlaceholderBasicInfo][open]" + LocalPath
                    + ", failed:"+res.HexString);
                if (res.Code == HRESULT.E_NOT_CLOUD_FILE.Code)
                    placeholder_basic_info.InSyncState = CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_CLOUDFILE;
                else if (res.Code == HRESULT.E_FILENOTFOUND.Code)
                    placeholder_basic_info.InSyncState = CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_FOUND;
                return placeholder_basic_info;
            }

            // The buffer length passed is the managed size of the struct, because the native call
            // writes straight into placeholder_basic_info through ref.
            uint BufferSize = (uint)Marshal.SizeOf(placeholder_basic_info);
            uint returnLength = 0;
            IntPtr localBuffer = Marshal.AllocHGlobal((int)BufferSize);

            res = CfGetPlaceholderBasicInfo(
                hOut,
                CF_PLACEHOLDER_INFO_CLASS.CF_PLACEHOLDER_INFO_BASIC,
                ref placeholder_basic_info,
                BufferSize,
                out returnLength
                );
            // The handle is closed before the result is checked, so both the success and failure
            // paths release it.
            CfCloseHandle(hOut);
            Marshal.FreeHGlobal(localBuffer);
            if (res.Failed)
            {
                GTrace.TraceE("[SyncEngine][GetPlaceholderBasicInfo][get]" + LocalPath + "," +BufferSize+","
                   +returnLength+", failed:" + res.HexString);
                if (res.HexString == HRESULT.E_NOT_CLOUD_FILE.HexString) //every sync root member not placeholder
                    placeholder_basic_info.InSyncState = CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_CLOUDFILE;
                return placeholder_basic_info;
            }
            GTrace.TraceI("[SyncEngine][GetPlaceholderBasicInfo][get]" + LocalPath + "," +
                placeholder_basic_info.InSyncState +"," + placeholder_basic_info.PinState);
            return placeholder_basic_info;
        }
        /// <summary>
        /// Builds the CF_OPERATION_INFO that a CfExecute call needs to answer a callback, copying
        /// the connection, transfer and request keys and the correlation vector from the callback.
        /// SyncStatus is left zero, and StructSize is set from the struct's marshalled size, which
        /// does not depend on the field values.
        /// </summary>
        public static CF_OPERATION_INFO GetOperationInfoFromCallbackInfo(CF_CALLBACK_INFO CallbackInfo,CF_OPERATION_TYPE t)
        {
            var OpInfo = new CF_OPERATION_INFO();
            OpInfo.Type = t;
            OpInfo.ConnectionKey = CallbackInfo.ConnectionKey;
            OpInfo.TransferKey = CallbackInfo.TransferKey;
            OpInfo.CorrelationVector = CallbackInfo.CorrelationVector;
            OpInfo.SyncStatus = System.IntPtr.Zero;
            OpInfo.RequestKey = CallbackInfo.RequestKey;
            OpInfo.StructSize = (uint)Marshal.SizeOf(OpInfo);

            return OpInfo;
        }

        /// <summary>
        /// Native registration path; returns true only when CfRegisterSyncRoot succeeds, and any
        /// exception, from the provider's properties included, is traced and gives false.
        /// </summary>
        public bool RegisterSyncProvider(ISyncProviderInterface iProvider)
        {
            try
            {
                GTrace.TraceI("[SyncEngine][reg]" + iProvider.SyncRoot);
                // Both values are copied to locals because properties cannot be passed by ref to
                // the native call.
                var reg = iProvider.ProviderInfo;
                var pol = iProvider.SyncPolicy;

                var res = CfRegisterSyncRoot(iProvider.SyncRoot,
                    ref reg, ref pol,
                    CF_REGISTER_FLAGS.CF_REGISTER_FLAG_NONE);
                if (res.Failed)
                {
                    GTrace.TraceE("[SyncEngine][reg]" + iProvider.SyncRoot
                        + ", failed:" + res.HexString);
                }
                else
                {
                    GTrace.TraceI("[SyncEngine][reg]" + iProvider.SyncRoot + ", done");
                    return true;
                }
            }
            catch (Exception ec)
            {
                GTrace.TraceException("[SyncEngine][reg]" + iProvider.SyncRoot, ec);
            }
            return false;
        }

        /// <summary>
        /// Connects the root with the provider's callback table and no callback context; the flags
        /// ask the platform to include process info and full file paths in each callback.
        /// </summary>
        public bool ConnectSyncProvider(ISyncProviderInterface iProvider)
        {
            try
            {
                GTrace.TraceI("[SyncEngine][connect]" + iProvider.SyncRoot); 

                CF_CONNECTION_KEY ConnectionKey;
                var res = CfConnectSyncRoot(iProvider.SyncRoot, iProvider.CallbackTable,
                    System.IntPtr.Zero,
                    CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO
                    | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH
                    , out ConnectionKey);
                if (res.Failed)
                {
                    GTrace.TraceE("[SyncEngine][connect]" + iProvider.SyncRoot
                        + ", failed:" + res.HexString);
                }
                else
                {
                    // The key is stored only on success, so a failed connect leaves the provider's
                    // previous ConnKey untouched.
                    iProvider.ConnKey = ConnectionKey;
                    GTrace.TraceI("[SyncEngine][connect]" + iProvider.SyncRoot + ", done");
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[SyncEngine][connect]" + iProvider.SyncRoot, ex);
            }
            return false;
        }

        /// <summary>
        /// Works in two stages: attribute checks first, then a handle-based query whose result,
        /// when it succeeds, replaces the attribute-derived flags entirely. Missing paths give
        /// NOT_EXISTS, and offline items return early without opening a handle. A reparse-point
        /// directory, for example, gets PLACEHOLDER and DIRECTORY from its attributes, kept only if
        /// the open or the info query fails.
        /// </summary>
        public CF_PLACEHOLDER_STATE GetPlaceholderState(string LocalPath)
        {
            CF_PLACEHOLDER_STATE placeholder_state = CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NO_STATES;
            SafeFileHandle sh_file_ = null;
            FILE_ATTRIBUTE_TAG_INFO sti;
            uint bsize = 0;
            IntPtr inbuf = IntPtr.Zero;

            try
            {

                // The catches below still cover a path that disappears between this check and
                // GetAttributes.
                if (!File.Exists(LocalPath) && !Directory.Exists(LocalPath))
                {
                    GTrace.TraceE("[SyncEngine][GetPlaceholderState][test]" + LocalPath + ", not exists");
                    return CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NOT_EXISTS;
                }
                // The attributes are read as ClientShell.FileFlagsAndAttributes so the flag tests
                // below can use its names.
                ClientShell.FileFlagsAndAttributes attrs = (ClientShell.FileFlagsAndAttributes)File.GetAttributes(LocalPath);

                if (attrs.HasFlag(FileFlagsAndAttributes.FILE_ATTRIBUTE_REPARSE_POINT))
                    placeholder_state |= CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PLACEHOLDER; //可能既是占位符也是文件夹


                // An offline item gets IN_SYNC and NOT_DISK added to any placeholder flag and is
                // returned at once, skipping the directory test and the handle query.
                if (attrs.HasFlag(FileFlagsAndAttributes.FILE_ATTRIBUTE_OFFLINE))
                {
                    placeholder_state |= CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_IN_SYNC |
                        CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NOT_DISK;


                    GTrace.TraceE("[SyncEngine][GetPlaceholderState][attr]" + LocalPath
                                + "," + attrs + ", file:" + placeholder_state);
                    return placeholder_state;
                }
                // The directory flag is added but the method goes on, so a directory can still be
                // reclassified by the handle query.
                if (attrs.HasFlag(FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY))
                {
                    placeholder_state |= CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_DIRECTORY;

                    GTrace.TraceE("[SyncEngine][GetPlaceholderState][attr]" + LocalPath
                                + "," + attrs + ",folder:" + placeholder_state);
                }
            }
            catch (System.IO.FileNotFoundException )
            {
                GTrace.TraceE("[SyncEngine][GetPlaceholderState][attr]" + LocalPath
                             + ", not found");
                return CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NOT_EXISTS;
            }
            catch (System.IO.DirectoryNotFoundException )
            {
                GTrace.TraceE("[SyncEngine][GetPlaceholderState][attr]" + LocalPath
                             + ", dir not found");
                return CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_NOT_EXISTS;
            }

            // BackupSemantics is needed to open a directory handle, and the wide share mode keeps
            // this read-only open from blocking other users of the file.
            sh_file_ = CreateFile(LocalPath,
                        EFileAccess.GenericRead, EFileShare.Read | EFileShare.Write | EFileShare.Delete, System.IntPtr.Zero,
                        ECreationDisposition.OpenExisting, EFileAttributes.Normal | EFileAttributes.BackupSemantics, System.IntPtr.Zero);
            if (sh_file_ == null || sh_file_.IsInvalid)
            {
                GTrace.TraceE("[SyncEngine][GetPlaceholderState][open]" + LocalPath
                       + ", failed:" + Marshal.GetLastWin32Error());

                return placeholder_state; //以上这些为缺省值
            }
            sti = new FILE_ATTRIBUTE_TAG_INFO();
            bsize = (uint)Marshal.SizeOf(sti);
            inbuf = Marshal.AllocHGlobal((int)bsize);
            // The buffer is sized for FILE_ATTRIBUTE_TAG_INFO, the class both this call and the
            // state derivation expect.
            if (GetFileInformationByHandleEx(sh_file_.DangerousGetHandle(),
                FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo, inbuf, bsize))
            {
                // The copied struct is used only to trace the file attributes next to the derived
                // state.
                sti = (FILE_ATTRIBUTE_TAG_INFO)
                    Marshal.PtrToStructure(inbuf, typeof(FILE_ATTRIBUTE_TAG_INFO));
                placeholder_state = CfGetPlaceholderStateFromFileInfo(inbuf,
                        FILE_INFO_BY_HANDLE_CLASS.FileAttributeTagInfo);
                GTrace.TraceI("[SyncEngine][GetPlaceholderState][state]" + LocalPath
                    + "," + placeholder_state +", attr:" + sti.FileAttributes);
             }
            else
            {
                GTrace.TraceE("[SyncEngine][GetPlaceholderState][getinfo]" + LocalPath
                    + ", failed");
            }

            // The buffer and the handle are released on both branches of the info query.
            Marshal.FreeHGlobal(inbuf);

            sh_file_.Close();
            return placeholder_state;
        }

        /// <summary>
        /// Makes LocalPath a placeholder whose identity is the UTF-8 bytes of CloudPath, so
        /// "/a/b.txt" becomes an 8-byte identity. Returns false when either the open or the
        /// conversion fails, with the reason traced.
        /// </summary>
        public bool ConvertToPlaceHolder(string LocalPath, string CloudPath, CF_CONVERT_FLAGS ConvertFlags)
        {
            // Open a *protected* handle
            IntPtr hOut = IntPtr.Zero;
            var res = CfOpenFileWithOplock(LocalPath,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out hOut);
            if (res.Failed)
            {
                GTrace.TraceE("[SyncEngine][ConvertToPlaceHolder][open]" + LocalPath
                        + ", failed:" + res.HexString);
                return false;
            }
            // new placeholder identity
            byte[] identity = System.Text.Encoding.UTF8.GetBytes(CloudPath);
            // The identity is copied to unmanaged memory for the native call and freed right after
            // it, whatever the result.
            IntPtr identityPointer = Marshal.AllocHGlobal(identity.Length);
            Marshal.Copy(identity, 0, identityPointer, identity.Length);
            long outint = 0;
            // The conversion runs on the Win32 handle behind the protected one, while the oplock
            // handle stays open until CfCloseHandle below.
            IntPtr outh=CfGetWin32HandleFromProtectedHandle(hOut);
            res = CfConvertToPlaceholder(outh, identityPointer, (UInt32)identity.Length,
                ConvertFlags, ref outint, System.IntPtr.Zero);
            Marshal.FreeHGlobal(identityPointer);
            CfCloseHandle(hOut);
            if (res.Failed)
            {
                GTrace.TraceE("[SyncEngine][ConvertToPlaceHolder]" + LocalPath
                        + ", failed:" + res.HexString);
                return false;
            }
            GTrace.TraceI("[SyncEngine][ConvertToPlaceHolder]" + LocalPath + ", done");
            return true;
        }

        /// <summary>
        /// Returns true only when both the open and CfUpdatePlaceholder succeed; the identity is
        /// built from CfUpdatePlaceholder's CloudPath argument in the same UTF-8 form as
        /// ConvertToPlaceHolder uses.
        /// </summary>
        public bool UpdatePlaceHolder(string LocalPath, string CloudPath, CF_UPDATE_FLAGS UpdateFlags)
        {
            // Open a *protected* handle
            IntPtr hOut = IntPtr.Zero;
            var res = CfOpenFileWithOplock(LocalPath,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out hOut);
            if (res.Failed)
            {
                GTrace.TraceE("[SyncEngine][UpdatePlaceHolder][open]" + LocalPath
                        + ", failed:" + res.HexString);
                return false;
            }
            // new placeholder identity
            byte[] identity = System.Text.Encoding.UTF8.GetBytes(CloudPath);
            IntPtr identityPointer = Marshal.AllocHGlobal(identity.Length);
            Marshal.Copy(identity, 0, identityPointer, identity.Length);
            long outint = 0;
            // The placeholder identity is replaced with the CloudPath bytes. Metadata and
            // dehydrate ranges are passed as zero, so only the identity and the UpdateFlags take
            // effect. The Win32 handle is taken from the protected one, closed after the call.
            IntPtr outh = CfGetWin32HandleFromProtectedHandle(hOut);
            res = CfUpdatePlaceholder(outh, System.IntPtr.Zero, identityPointer, (UInt32)(identity.Length),
                IntPtr.Zero, 0, UpdateFlags, ref outint, IntPtr.Zero);
            // The identity buffer is freed and the handle closed before the result is checked, so
            // neither leaks on failure.
            Marshal.FreeHGlobal(identityPointer);
            CfCloseHandle(hOut);

            if (res.Failed)
            {
                GTrace.TraceE("[SyncEngine][UpdatePlaceHolder]" + LocalPath
                        + ", failed:" + res.HexString);
                return false;
            }
            GTrace.TraceI("[SyncEngine][UpdatePlaceHolder]" + LocalPath + ", done");
            return true;
        }
        /// <summary>
        /// Sets the in-sync state through the same protected-handle sequence as the placeholder
        /// updates, with no extra flags; returns false on either failure.
        /// </summary>
        public bool SetInSyncState(string LocalPath, CF_IN_SYNC_STATE InSyncState)
        {
            IntPtr hOut = IntPtr.Zero;
            var res = CfOpenFileWithOplock(LocalPath,
                CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out hOut);
            if (res.Failed)
            {
                GTrace.TraceE("[SyncEngine][SetInSyncState][open]" + LocalPath
                        + ", failed:" + res.HexString);
                return false;
            }
            long outint = 0;
            IntPtr outh = CfGetWin32HandleFromProtectedHandle(hOut);
            res = CfSetInSyncState(outh, InSyncState,
                CF_SET_IN_SYNC_FLAGS.CF_SET_IN_SYNC_FLAG_NONE, ref outint);
            // The protected handle is closed before the result is checked, so it is released on
            // both paths.
            CfCloseHandle(hOut);
            if (res.Failed)
            {
                GTrace.TraceE("[SyncEngine][SetInSyncState]" + LocalPath
                        + ", failed:" + res.HexString);
                return false;
            }
            GTrace.TraceI("[SyncEngine][SetInSyncState]" + LocalPath + ", done");
            return true;
        }
        /// <summary>
        /// One shared provider built over its own SyncEngine instance; the static field is set
        /// during type initialization, before any static member of this class runs, so the static
        /// mount, unmount and refresh methods always find it assigned.
        /// </summary>
        static DefaultSyncProvider mDefaultSyncProvider = new DefaultSyncProvider(new SyncEngine());
    }
}
