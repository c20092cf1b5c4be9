/*
 * Manages local folders against cloud folders: attaching one, toggling a folder's offline flag,
 * downloading a cloud folder tree and emptying the cache. Attachments live in the LocalFoldersEx
 * setting as newline-ended, tab-separated records. Forced sync finds the attached local folder and
 * walks the cloud tree recursively, listing each folder through a short-lived handle. Each file
 * comes down through a CloudFile whose reader writes every chunk into a local FileStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GladCoreLib;

namespace ClientShell
{
    /// <summary>
    /// The console's folder calls: attaching a local folder to a cloud folder, offline folders,
    /// forced download and the local cache.
    /// </summary>
    public static class FileServer
    {
        public const uint WR_ACCESS_DENIED = 0xDEAD0044;

        /// <summary>
        /// Records the pair in LocalFoldersEx as an attached, syncing record ("local\tcloud\t1\t1"),
        /// in place of an earlier record of the same local folder. A local folder that can't be
        /// read gives WR_ACCESS_DENIED.
        /// </summary>
        public static WOSRESULT AttachLocalFolder(string LocalFolder, string CloudFolder)
        {
            try
            {
                // The listing is discarded; it only proves the folder can be read before any
                // setting changes.
                Directory.GetFileSystemEntries(LocalFolder);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[FileServer][attach]" + LocalFolder + ":" + e.Message);
                return new WOSRESULT(WR_ACCESS_DENIED, e.Message);
            }
            StringBuilder folders = new StringBuilder();
            // A missing setting counts as empty. Every record ends with '\n', so the split leaves
            // a trailing empty piece, which the length check skips.
            foreach (string record in (WOSSettings.GetString("LocalFoldersEx") ?? "").Split('\n'))
            {
                // The local path is compared case-insensitively, so "C:\Data" replaces "c:\data".
                // The replacement record goes at the end, not in the old record's place.
                if (record.Length == 0 || string.Compare(record.Split('\t')[0], LocalFolder, true) == 0) continue;
                folders.Append(record).Append('\n');
            }
            folders.Append(LocalFolder + "\t" + CloudFolder + "\t1\t1\n");
            WOSSettings.SetString("LocalFoldersEx", folders.ToString());
            GTrace.TraceI("[FileServer][attach]" + LocalFolder + "->" + CloudFolder);
            return new WOSRESULT(0);
        }

        public static void EnableOfflineEx(string Folder)
        {
            FileSysDB.SetOfflineFolder(Folder, true);
        }

        public static void DisableOffline(string Folder)
        {
            FileSysDB.SetOfflineFolder(Folder, false);
        }

        /// <summary>
        /// Downloads the cloud folder, with everything under it, to the local folder attached to
        /// it; a cloud folder with no local place gives WR_NOT_FOUND.
        /// </summary>
        public static WOSRESULT ForceSyncFolder(string CloudFolder)
        {
            string local = AttachedFolders.GetLocalPath(CloudFolder);
            if (string.IsNullOrEmpty(local))
            {
                GTrace.TraceE("[FileServer][forcesync]not attached:" + CloudFolder);
                return WOSRESULT.WR_NOT_FOUND;
            }
            // Trimming turns "/Docs/" into "/Docs", so children join as "/Docs/a.txt". The root
            // "/" trims to "", which DownloadFolder opens as "/".
            WOSRESULT wr = DownloadFolder(CloudFolder.TrimEnd('/'), local);
            GTrace.TraceI("[FileServer][forcesync]" + CloudFolder + "->" + local + ":" + wr.Reason);
            return wr;
        }

        private static WOSRESULT DownloadFolder(string CloudFolder, string LocalFolder)
        {
            object h;
            List<CloudFileInfo> items = null;
            WOSRESULT wr = CloudFileHandleMgr.OpenExistingFile(out h, CloudFolder.Length == 0 ? "/" : CloudFolder, true, "FileServer");
            if (!wr.Success) return wr;
            wr = CloudFileHandleMgr.ListDir(out items, (CloudFileHandle)h);
            // The handle is closed whether or not the listing succeeded, and before any recursion,
            // so only one listing handle is open at a time.
            CloudFileHandleMgr.CloseFileHandle((CloudFileHandle)h);
            if (!wr.Success) return wr;
            Directory.CreateDirectory(LocalFolder);
            foreach (CloudFileInfo item in items)
            {
                string cloud = CloudFolder + "/" + item.RecordName;
                string local = Path.Combine(LocalFolder, item.RecordName);
                wr = item.IsFolder ? DownloadFolder(cloud, local) : DownloadFile(cloud, local);
                // The walk stops at the first failure; files already written stay. With no failure
                // it returns the last item's result, or the listing's result for an empty folder.
                if (!wr.Success) return wr;
            }
            return wr;
        }

        private class LocalFileWriter : CloudFileReaderInterface
        {
            public FileStream mFile;

            public void OnData(long offset, byte[] data, int n)
            {
                // Position is set before each write, so a chunk lands at its own offset whatever
                // order the chunks arrive in.
                mFile.Position = offset;
                mFile.Write(data, 0, n);
            }
        }

        internal static WOSRESULT DownloadFile(string CloudName, string LocalName)
        {
            LocalFileWriter writer = new LocalFileWriter();
            CloudFile file = new CloudFile(CloudName, writer);
            try
            {
                // FileMode.Create truncates any existing file. The stream is open only for the
                // OpenForRead call and is disposed when that call returns.
                using (writer.mFile = new FileStream(LocalName, FileMode.Create, FileAccess.Write))
                    return file.OpenForRead();
            }
            catch (Exception e)
            {
                // An exception, such as a local path that can't be created, becomes a failed
                // result instead of escaping.
                return new WOSRESULT(e);
            }
            finally
            {
                // The cloud file is closed on success, failure and exception alike.
                file.Close();
            }
        }

        /// <summary>
        /// Empties the profile's cache folder; the cache size counters go to 0.
        /// </summary>
        public static void PurgeCache()
        {
            string cache = WOSSystemInfo.ProfileCachePathRoot;
            // Top-level files go first, then each subfolder recursively; the cache root itself
            // stays. If any delete throws, the purge stops and the counters are not reset.
            foreach (string file in Directory.GetFiles(cache)) File.Delete(file);
            foreach (string dir in Directory.GetDirectories(cache)) Directory.Delete(dir, true);
            TraceCounter.SetCounter(85u, 0u);
            TraceCounter.SetCounter(86u, 0u);
            GTrace.TraceI("[FileServer][purgecache]" + cache);
        }
    }
}
