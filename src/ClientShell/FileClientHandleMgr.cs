/*
 * Tracks open cloud file handles for each client process and reference-counts them, so repeated
 * opens of one path by one process share a single underlying handle. FileClientHandleMgr keeps a
 * static map from process id to ProcessFileHandleMgr. It creates an entry on first use and drops
 * it once that process's last open path is closed. Each ProcessFileHandleMgr maps paths, compared
 * case-insensitively, to GladCloudFileHandle objects, whose own reference count decides when the
 * cloud handle is really closed. Locks are taken in this order: the process map, then the
 * per-process handle map, then the handle's reference lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace ClientShell
{
    public class FileClientHandleMgr
    {
        /// <summary>
        /// Keyed by process id. Every access in this class happens under a lock on this dictionary,
        /// which also serializes the calls this class makes into the per-process managers.
        /// </summary>
        static Dictionary<uint, ProcessFileHandleMgr> mProcessHandleMgr = new Dictionary<uint, ProcessFileHandleMgr>();

        /// <summary>
        /// Looks up the manager for pid, or creates one lazily, then delegates the open. If
        /// ExistingHandleOnly is set and the process has no entry, no handle can exist for it, so
        /// the call fails with E_FILENOTFOUND without creating an entry.
        /// </summary>
        public static HRESULT OpenExisting(string FilePath, bool ReadOnly, bool ExistingHandleOnly, out GladCloudFileHandle fh, UInt32 pid, string ProcessImageName)
        {
             
            lock (mProcessHandleMgr)
            {
                ProcessFileHandleMgr h = null;
                if (mProcessHandleMgr.ContainsKey(pid))
                    h = mProcessHandleMgr[pid];
                else
                {
                    if (ExistingHandleOnly)
                    {
                        fh = null;
                        return HRESULT.E_FILENOTFOUND;
                    }
                    h = new ProcessFileHandleMgr(ProcessImageName, pid);
                    mProcessHandleMgr[pid] = h;
                }
                return h.OpenExisting(FilePath, ReadOnly, ExistingHandleOnly, out fh);
            }
        }

        /// <summary>
        /// Uses the same lookup-or-create of the process entry as OpenExisting but has no
        /// existing-only shortcut, because creating a file always needs the manager.
        /// </summary>
        public static HRESULT CreateNewFile(string FilePath, bool IsDir, out  GladCloudFileHandle fh, uint pid, string ProcessImageName)
        {
            lock (mProcessHandleMgr)
            {
                ProcessFileHandleMgr h = null;
                if (mProcessHandleMgr.ContainsKey(pid))
                    h = mProcessHandleMgr[pid];
                else
                {
                    h = new ProcessFileHandleMgr(ProcessImageName, pid);
                    mProcessHandleMgr[pid] = h;
                }
                return h.CreateNewFile(FilePath, IsDir, out fh);
            }
        }

        /// <summary>
        /// Routes the move to the process's manager, creating an entry first if the process has
        /// none yet.
        /// </summary>
        public static HRESULT MoveFilFolder(string srcPath, string DstPath, bool IsDir, uint pid, string ProcessImageName)
        {
            lock (mProcessHandleMgr)
            {
                ProcessFileHandleMgr h = null;
                if (mProcessHandleMgr.ContainsKey(pid))
                    h = mProcessHandleMgr[pid];
                else
                {
                    h = new ProcessFileHandleMgr(ProcessImageName, pid);
                    mProcessHandleMgr[pid] = h;
                }
                return h.MoveFilFolder(srcPath, DstPath, IsDir);
            }
        }

        /// <summary>
        /// Drops one reference to the path's handle in this process. When the manager reports no
        /// open paths left, the process entry is removed, so a later open builds a fresh manager.
        /// </summary>
        public static void Close(string FilePath, uint pid)
        {
            lock (mProcessHandleMgr)
            {
                ProcessFileHandleMgr h = null;
                if (!mProcessHandleMgr.ContainsKey(pid))
                {
                    GladCoreLib.GTrace.TraceW("[VDisk][FCHM][Close]" + FilePath + "," + pid + ", no process entry");
                    return;
                }
                h = mProcessHandleMgr[pid];

                // Example: a process with two open paths closes one of them down to a reference
                // count of zero. Close then returns 1 and the process entry stays.
                if (h.Close(FilePath) == 0)
                {
                    mProcessHandleMgr.Remove(pid);
                }
            }
        }

        /// <summary>
        /// Finds the map entries through the handle's recorded path and its owner's process id.
        /// </summary>
        public static void Close(GladCloudFileHandle cfh)
        {
            Close(cfh.FilePath, cfh.OwnerProcessId);
        }
    }


    public class ProcessFileHandleMgr
    {
        public string mImageName = null;
        public string mProcessName = null;
        public UInt32 mProcessId = 0;
        /// <summary>
        /// Ordinal case-insensitive keys, so "A.TXT" and "a.txt" resolve to the same shared handle.
        /// </summary>
        Dictionary<string, GladCloudFileHandle> mHandles = new Dictionary<string, GladCloudFileHandle>(System.StringComparer.OrdinalIgnoreCase);


        public ProcessFileHandleMgr(string ProcessImageName, uint pid)
        {
            mImageName = ProcessImageName;
            // The short process name is taken from the image path. It appears in traces and is
            // passed to the cloud layer when a file is opened or created.
            mProcessName = Path.GetFileName(mImageName);
            mProcessId = pid;
        }
        /// <summary>
        /// If the path is already open, its count is raised and the same object is returned,
        /// whatever ReadOnly is on this call. Otherwise a new handle is opened with a count of 1.
        /// It is stored in the map only if the cloud open succeeds, so a failed open leaves nothing
        /// behind.
        /// </summary>
        public HRESULT OpenExisting(string FilePath, bool ReadOnly, bool ExistingHandleOnly, out GladCloudFileHandle fh)
        {
            fh = null;
            lock (mHandles)
            {
                if (mHandles.ContainsKey(FilePath))
                {
                    fh = mHandles[FilePath];
                    long rc = fh.AddRef();
                    GladCoreLib.GTrace.TraceI("[VDisk][PFHM][open]" + FilePath + "," + ReadOnly + "[" + mProcessId + "][" + mProcessName + "], existing:" + rc);
                    return HRESULT.SUCCESS;
                }
                if (ExistingHandleOnly)
                {
                    GladCoreLib.GTrace.TraceE("[VDisk][PFHM][open]" + FilePath + "," + ReadOnly + "[" + mProcessId + "][" + mProcessName + "], no existing");
                    return HRESULT.E_FILENOTFOUND;
                }
                GladCloudFileHandle cfh = new GladCloudFileHandle(FilePath, this);
                HRESULT hr = cfh.OpenExisting(ReadOnly);
                if (hr.Failed)
                {
                    GladCoreLib.GTrace.TraceE("[VDisk][PFHM][open]" + FilePath + "," + ReadOnly + "[" + mProcessId + "][" + mProcessName + "]" + hr.HexString);
                    return hr;
                }
                GladCoreLib.GTrace.TraceI("[VDisk][PFHM][open]" + FilePath + "," + ReadOnly + "[" + mProcessId + "][" + mProcessName + "], new");

                fh = cfh;
                mHandles[FilePath] = fh;
                return hr;
            }
        }

        /// <summary>
        /// Fails with E_ALREADYEXIST if this process already holds a handle for the path. Otherwise
        /// it creates the file through the cloud layer and registers the handle, with a count of 1,
        /// only on success.
        /// </summary>
        public HRESULT CreateNewFile(string FilePath, bool IsDir, out GladCloudFileHandle fh)
        {
            fh = null;
            lock (mHandles)
            {
                if (mHandles.ContainsKey(FilePath))
                {
                    GladCoreLib.GTrace.TraceW("[VDisk][PFHM][create]" + FilePath + "[" + mProcessId + "][" + mProcessName + "], already exists");
                    return HRESULT.E_ALREADYEXIST;
                }                
                GladCloudFileHandle cfh = new GladCloudFileHandle(FilePath, this);
                HRESULT hr = cfh.CreateNew(IsDir);
                if (hr.Failed)
                {
                    GladCoreLib.GTrace.TraceE("[VDisk][PFHM][create]" + FilePath + "[" + mProcessId + "][" + mProcessName + "]" + hr.HexString);
                    return hr;
                }

                GladCoreLib.GTrace.TraceI("[VDisk][PFHM][create]" + FilePath + ",[" + mProcessId + "][" + mProcessName + "], created");

                fh = cfh;
                mHandles[FilePath] = fh;
                return hr;
            }
        }

        /// <summary>
        /// Takes its own reference on the source through OpenExisting, renames with replacement
        /// allowed, and then releases that reference. If the rename fails, Close(srcPath) undoes
        /// the reference taken here.
        /// </summary>
        public HRESULT MoveFilFolder(string srcPath, string DstPath, bool IsDir)
        {
            GladCloudFileHandle fh = null;
            HRESULT hr = OpenExisting(srcPath, false, false, out fh);
             if (hr.Failed)
            {
                GladCoreLib.GTrace.TraceE("[VDisk][PFHM][renamed]" + srcPath + "==>" + DstPath + ", failed to open:" + hr.HexString);
                return hr;
            }
            hr = fh.Rename(DstPath, true);
            if (hr.Failed)
            {
                GladCoreLib.GTrace.TraceE("[VDisk][PFHM][renamed]" + srcPath + "==>" + DstPath + ", failed to rename:" + hr.HexString);
                Close(srcPath);
                return hr;
            }

            lock (mHandles)
            {
                try
                {
                    // After a successful rename the source key is removed, and the Close below
                    // drops only this method's reference. If other references remain, the handle
                    // is filed under DstPath. Example: the caller already holds the source open
                    // (count 1), the open here makes it 2, and Close returns 1, so the handle
                    // moves to DstPath.
                    if (mHandles.ContainsKey(srcPath))
                        mHandles.Remove(srcPath);
                    long rc = fh.Close();// should be 0
                    if (rc != 0)
                        mHandles[DstPath] = fh; // should not happen
                }
                catch (Exception e)
                {
                    GladCoreLib.GTrace.TraceException("[VDisk][PFHM][renamed]" + srcPath + "==>" + DstPath, e);
                }

            }


            return HRESULT.SUCCESS;
        }

        /// <summary>
        /// Returns how many paths this process still has open, not a reference count.
        /// FileClientHandleMgr discards the process entry when this is zero. Closing an unknown
        /// path is only traced.
        /// </summary>
        public int Close(string FilePath)
        {
            lock (mHandles)
            {

                if (mHandles.ContainsKey(FilePath))
                {
                    GladCloudFileHandle fh = mHandles[FilePath];
                    long rc = fh.Close();
                    if (rc == 0)
                    {
                        mHandles.Remove(FilePath);
                    }
                    GladCoreLib.GTrace.TraceI("[VDisk][PFHM][close]" + FilePath + "[" + mProcessId + "][" + mProcessName + "],ref count:" + rc);
                }
                else
                {
                    GladCoreLib.GTrace.TraceE("[VDisk][PFHM][close]" + FilePath + "[" + mProcessId + "][" + mProcessName + "], no open handle");
                }
                return mHandles.Values.Count;
            }
        }
    }
}
