/*
 * Keeps the client's lists of linked local/cloud folder pairs and of excluded folders in
 * WOSSettings strings, and wraps native WOSSystem.dll calls that convert paths between local and
 * cloud form and detach or stop syncing a folder. The settings values are newline-separated lists
 * that the static methods parse, so adding or removing an excluded folder reads the current string
 * and writes the whole list back. Both path conversions follow one pattern: call the native
 * export, turn its status or any exception into a WOSRESULT, then copy the returned Unicode buffer
 * into a managed string and release it through WOSBufferPool.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GladCoreLib;
using System.Runtime.InteropServices;
using user;

namespace ClientShell
{
    public class AttachedFolders
    {
        #    region  Local-Cloud-Agent
        /// <summary>
        /// The path lookups return a uint status plus an out pointer to a Unicode buffer that the
        /// callers below release with WOSBufferPool.WBPFree; DataSize is passed by reference but
        /// never read afterwards.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        static extern uint WOSDropFolder_GetCloudPath(string LocalPath, out IntPtr ppData, ref UInt16 DataSize);
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        static extern uint WOSDropFolder_GetLocalPath(string CloudPath, out IntPtr ppData, ref UInt16 DataSize);
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        static extern uint WOSDropFolder_Deatch(string LocalPath);
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        static extern uint WOSDropFolder_StopSync(string CloudName);

        public static List<GladLinkedFolder> GetAttachedFolders()
        {
            List<GladLinkedFolder> lstFolders = new List<GladLinkedFolder>();
            string LocalFolderString = WOSSettings.GetString("LocalFoldersEx");
            if (String.IsNullOrEmpty(LocalFolderString)) return lstFolders;
            // Each line of LocalFoldersEx is one tab-separated record: local path, cloud path,
            // then an attached flag.
            string[] foldersArr = LocalFolderString.Split('\n');
            foreach (string ifolderString in foldersArr)
            {
                if (String.IsNullOrEmpty(ifolderString)) continue;
                string[] pathTags = ifolderString.Split('\t');
                // A record needs at least four fields, e.g. "C:\Docs\tDocs\t1\tx" gives local
                // C:\Docs and cloud Docs, while a flag of "0" or an empty flag marks the folder as
                // detached and skips it.
                if (pathTags.Length <= 3) continue;
                if (String.IsNullOrEmpty(pathTags[2]) || pathTags[2] == "0") continue;//detached folders
                GladLinkedFolder ifolder = new GladLinkedFolder();
                ifolder.CloudFolder = pathTags[1];
                ifolder.LocalFolder = pathTags[0];
                lstFolders.Add(ifolder);
            }
            return lstFolders;
        }

        public static List<string> GetExcludedFolders(string rootPath)
        {
            List<string> lstExcludedFolders = new List<string>();
            string ExcludedFolders = WOSSettings.GetString("ExcludedFolderList");
            if (String.IsNullOrEmpty(ExcludedFolders)) return lstExcludedFolders;
            // Matching is case-insensitive because both sides are lowered, but entries are
            // returned in their stored case.
            rootPath = rootPath.ToLower();
            if (ExcludedFolders.Contains("\n"))
            {
                string[] excludedFolderArr = ExcludedFolders.Split('\n');
                foreach (string ief in excludedFolderArr)
                {
                    if (String.IsNullOrEmpty(ief)) continue;
                    if (ief.ToLower().StartsWith(rootPath))
                    {
                        lstExcludedFolders.Add(ief);
                    }
                }
            }
            else
            {
                // A stored value with no newline is a single entry and is returned as-is, without
                // the root-prefix test.
                lstExcludedFolders.Add(ExcludedFolders);
            }
            return lstExcludedFolders;
        }
        public static void AddExcludFolder(string NewF)
        {
            string ExcludedFolders = WOSSettings.GetString("ExcludedFolderList");
            if (String.IsNullOrEmpty(ExcludedFolders)) WOSSettings.SetString("ExcludedFolderList", NewF);
            else
            {
                // Only adds a separator when the list doesn't already end with one, so no empty
                // entry is created.
                if (ExcludedFolders.EndsWith("\n")) WOSSettings.SetString("ExcludedFolderList", ExcludedFolders + NewF);
                else WOSSettings.SetString("ExcludedFolderList", ExcludedFolders + "\n" + NewF);
            }
        }

        public static void RemoveExcludedFolder(string ef)
        {
            // An empty root matches every entry, since StartsWith("") is true, so this yields the
            // full list.
            List<string> lstEFolders = GetExcludedFolders("");
            if ((lstEFolders == null) || (lstEFolders.Count == 0)) return;
            string newE = "";
            foreach (string isp in lstEFolders)
            {
                // Comparison ignores case, and every matching entry is dropped; removing the last
                // one writes an empty string.
                if (string.Compare(isp, ef, true) == 0) continue;
                if (!String.IsNullOrEmpty(newE)) newE += "\n";
                newE += isp;
            }
            WOSSettings.SetString("ExcludedFolderList", newE);
        }
        /// <summary>
        /// Convert cloud file name to local file name
        /// </summary>
        public static string GetLocalPath(string CloudPath)
        {
            WOSRESULT wr;
            IntPtr ppData = IntPtr.Zero;
            UInt16 DataSize = 0;

            try
            {
                // Exceptions from the call, such as a failed DLL load, become a WOSRESULT so
                // failure has a single path that traces and returns null.
                wr = new WOSRESULT(WOSDropFolder_GetLocalPath(CloudPath, out ppData, ref DataSize));
            }
            catch (Exception ex)
            {
                wr = new WOSRESULT(ex);
            }

            if (!wr.Success)
            {
                GTrace.TraceI("[GetLocalPath]failed:" + wr.Reason);
                return null;
            }

            try
            {
                if (ppData != IntPtr.Zero)
                {
                    // The string is copied before the buffer is freed; the method returns null on
                    // failure, on a null pointer, or on an exception.
                    string ret = Marshal.PtrToStringUni(ppData);
                    WOSBufferPool.WBPFree(ppData);
                    return ret;
                }
                else
                {
                    GTrace.TraceI("[GetLocalPath]empty:");
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[GetLocalPath]except:" + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Convert local file name to cloud file name
        /// </summary>
        public static string GetCloudPath(string LocalPath)
        {
            WOSRESULT wr;
            IntPtr ppData = IntPtr.Zero;
            UInt16 DataSize = 0;

            try
            {
                // Same sequence as GetLocalPath, converting in the opposite direction.
                wr = new WOSRESULT(WOSDropFolder_GetCloudPath(LocalPath, out ppData, ref DataSize));
            }
            catch (Exception ex)
            {
                wr = new WOSRESULT(ex);
            }

            if (!wr.Success)
            {
                GTrace.TraceI("[GetCloudPath]failed:" + wr.Reason);
                return null;
            }

            try
            {
                if (ppData != IntPtr.Zero)
                {
                    string ret = Marshal.PtrToStringUni(ppData);
                    WOSBufferPool.WBPFree(ppData);
                    return ret;
                }
                else
                {
                    GTrace.TraceI("[GetCloudPath]empty:");
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[GetCloudPath]except:" + ex.Message);
            }
            return null;
        }

        public static IntPtr Detach(string LocalPath)
        {
            try
            {
                // The native status is widened to IntPtr; an exception is traced and yields
                // IntPtr.Zero.
                return (IntPtr)WOSDropFolder_Deatch(LocalPath);
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[Detach]Excep:" + ex.Message);
            }
            return IntPtr.Zero;
        }

        public static IntPtr StopTwoWaySync(string CloudName)
        {
            try
            {
                // Stops syncing by cloud name, returning the status the same way as Detach.
                return (IntPtr)WOSDropFolder_StopSync(CloudName);
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[StopTwoWaySync]Excep:" + ex.Message);
            }
            return IntPtr.Zero;
        }

        public static string ForceScanFolder(string FullPath)
        {
            try
            {
                return "";
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[ForceScanFolder]Excep:" + ex.Message);
                return ex.Message;
            }
        }

        public static string ForceSyncItem(string FullPath)
        {
            try
            {
                return "";
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[ForceSyncItem]Excep:" + ex.Message);
                return ex.Message;
            }
        }

        #    endregion
    }
}
