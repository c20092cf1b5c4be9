/*
 * Declares what a virtual drive provider supplies: an instance id, version info and a root path, a
 * settable virtualization context, three calls that answer for the drive's contents, and handlers
 * for file notifications. Every method returns an HRESULT, and listing, file info and data come
 * back through out parameters. Each notification handler receives the platform's callback data,
 * whether the item is a directory, and the notification parameters. The two rename handlers also
 * get the destination name.
 */
using System;
using System.Collections.Generic;
using ClientShell;
using GladCoreLib;

namespace GladDevicesMgr.VDisk
{
    /// <summary>
    /// A virtual drive's provider, as the devices manager serves its Projected File System root
    /// through it. Paths are cloud paths ("/a/b.txt").
    /// </summary>
    public interface IVDiskProviderInterface
    {
        Guid InstanceId { get; }
        PRJ_PLACEHOLDER_VERSION_INFO InstanceVersion { get; }
        string RootPath { get; }
        PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT Context { get; set; }

        HRESULT EnumeateFolder(string FolderPath, out List<CloudFileInfo> content, PRJ_CALLBACK_DATA callbackData);
        HRESULT GetFileInfo(string FolderPath, out CloudFileInfo info);
        /// <summary>
        /// byteOffset and length give the range of FilePath that is asked for; the bytes come back
        /// in dataRead.
        /// </summary>
        HRESULT FetchFileData(string FilePath, UInt64 byteOffset, UInt32 length, out byte[] dataRead, PRJ_CALLBACK_DATA callbackData);

        HRESULT NotificationOnFileOpened(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters);
        HRESULT NotificationOnFileCreated(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters);
        HRESULT NotificationOnFileCloseModified(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters);
        HRESULT NotificationOnFileCloseNoModified(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters);
        HRESULT NotificationOnFileCloseDeleted(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters);
        HRESULT NotificationOnPreDelete(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters);
        HRESULT NotificationOnPreModify(PRJ_CALLBACK_DATA callbackData, bool isDirectory, PRJ_NOTIFICATION_PARAMETERS operationParameters);
        HRESULT NotificationOnPreRename(PRJ_CALLBACK_DATA callbackData, bool isDirectory, string destinationFileName, PRJ_NOTIFICATION_PARAMETERS operationParameters);
        HRESULT NotificationOnRenamed(PRJ_CALLBACK_DATA callbackData, bool isDirectory, string destinationFileName, PRJ_NOTIFICATION_PARAMETERS operationParameters);
    }
}
