/*
 * Waits in the background for a projected local item to be fully on disk, then copies it up to its
 * cloud path. DoWork polls the projection state; once the item is full, files go through
 * MoveInFile and folders through MoveInFolder. MoveInFile opens a new cloud file handle, syncs the
 * local content into it and closes it. MoveInFolder creates the cloud folder through CreateFolder
 * and then recurses over the local listing. The process id and name from the constructor go into
 * every cloud create call.
 */
using System;
using GladCoreLib;

namespace ClientShell
{
    public class AsyncMoveInFile : AsyncWorkItem
    {
        DefaultClientDriveVDisk mDefVD = null;
        String mLocalFilePath = null;
        String mCloudFilePath = null;
        /// <summary>
        /// Process id and name passed to each CreateNewFile call in MoveInFile and CreateFolder.
        /// </summary>
        UInt32 mProcessId = 0;
        String mProcessName = null;
        Boolean mIsFolder = false;

        public AsyncMoveInFile(
            DefaultClientDriveVDisk DefVD, String LocalFilePath, String CloudFilePath,
            UInt32 pid, String pName, Boolean IsDir)
            : base()
        {
            mDefVD = DefVD;
            mLocalFilePath = LocalFilePath;
            mCloudFilePath = CloudFilePath;
            mProcessId = pid;
            mProcessName = pName;
            mIsFolder = IsDir;
        }

        public void DoWork()
        {
            // Polls once a second until the projected item is fully on disk, or until its state
            // can no longer be read (the item was deleted or renamed meanwhile).
            while(true)
            {         
                try
                {
                    // The sleep comes before the first state check, so even an item that is
                    // already full waits at least one second before it is moved.
                    System.Threading.Thread.Sleep(1000);

                    PRJ_FILE_STATE st = 0;
                    HRESULT hr = VirtualDisk.PrjGetOnDiskFileState(mLocalFilePath, out st);
                    if (hr.Failed)
                    {
                        GTrace.TraceE("[VDisk][AyncMoveIn]" + mLocalFilePath + ", failed to get state:" + hr.HexString);
                        return;
                    }else
                        GTrace.TraceI("[VDisk][AyncMoveIn]" + mLocalFilePath + ", state:" + st);

                    // The state is a flag set. Only the full flag decides the move, so other flags
                    // on a full item do not hold it back.
                    if (st.HasFlag(PRJ_FILE_STATE.PRJ_FILE_STATE_FULL))
                    {
                        if (mIsFolder)
                            MoveInFolder(mLocalFilePath, mCloudFilePath);
                        else
                            MoveInFile(mLocalFilePath, mCloudFilePath);
                        // The HRESULT from the move is not checked. The work item ends after one
                        // move attempt, whether it succeeded or failed.
                        return;
                    }
                }
                catch(Exception e)
                {
                    // The exception is traced and the loop goes on, so a throwing state read or
                    // move is tried again after the next sleep.
                    GTrace.TraceException("[VDisk][AyncMoveIn]" + mLocalFilePath + "," + mCloudFilePath, e);
                }
            }
        }

        HRESULT MoveInFile(String FileName, String FileCloudName)
        {
            GladCloudFileHandle hd = null;
            HRESULT hr = FileClientHandleMgr.CreateNewFile(
                FileCloudName, false, out hd, mProcessId, mProcessName);
            if (hr.Failed)
            {
                GTrace.TraceE("[VDisk][AyncMoveIn]" + FileName + "," + FileCloudName + ", failed to open file:" + hr.HexString);
                return hr;
            }

            hr = hd.SyncUpFile(FileName);
            // The handle is closed before the sync result is checked, so it is released whether
            // the sync succeeded or failed.
            FileClientHandleMgr.Close(hd);

            if(hr.Failed)
                GTrace.TraceE("[VDisk][AyncMoveIn]" + FileName + "," + FileCloudName + ", failed to sync file file:" + hr.HexString);
            else
                GTrace.TraceI("[VDisk][AyncMoveIn]" + FileName + "," + FileCloudName + ", done");

            return hr;
        }

        HRESULT MoveInFolder(String FolderName, String FolderCloudName)
        {
            // A null listing and an unsuccessful listing both end as E_FAIL. In both cases nothing
            // has been created in the cloud yet.
            user.DirResult dr = LocalOSFileSys.LocalListDir(FolderName, null);
            if(dr == null)
            {
                GTrace.TraceI("[VDisk][AyncMoveIn]" + FolderName + "," + FolderCloudName + ", failed to enumerate folder");
                return HRESULT.E_FAIL;
            }

            if(dr.Success == false)
            {
                GTrace.TraceI("[VDisk][AyncMoveIn]" + FolderName + "," + FolderCloudName + ", failed to enumerate folder:" + dr.Reason);
                return HRESULT.E_FAIL;
            }

            // The cloud folder is created before any child is moved into it.
            HRESULT hr = CreateFolder(FolderCloudName);
            if (hr.Failed)
                return hr;

            foreach (user.FileNode child in dr.Contents)
            {
                // Local paths join with a backslash and cloud paths with a forward slash. For
                // example, folder C:\v\a with child b gives C:\v\a\b and a/b.
                String szNewName = FolderName + "\\" + child.Key;
                String szNewCloudName = FolderCloudName + "/" + child.Key;
                if (child.IsFolder)
                {
                    // The first failing child ends the whole walk and its error goes up through
                    // every level. Children already moved stay in the cloud.
                    hr = MoveInFolder(szNewName, szNewCloudName);
                    if (hr.Failed)
                    {
                        GTrace.TraceI("[VDisk][AyncMoveIn]" + szNewName + "," + szNewCloudName + ", failed to move in sub:" + hr.HexString);
                        return hr;
                    }
                }
                else
                {
                    hr = MoveInFile(szNewName, szNewCloudName);
                    if (hr.Failed)
                    {
                        GTrace.TraceI("[VDisk][AyncMoveIn]" + szNewName + "," + szNewCloudName + ", failed to move in file:" + hr.HexString);
                        return hr;
                    }
                }
            }

            return HRESULT.SUCCESS;
        }

        HRESULT CreateFolder(String FolderCloudName)
        {
            GladCloudFileHandle hd = null;
            HRESULT hr = FileClientHandleMgr.CreateNewFile(
                FolderCloudName, true, out hd, mProcessId, mProcessName);
            if (hr.Failed)
                GTrace.TraceE("[VDisk][AyncMoveIn][CreateFolder]" + FolderCloudName + "," + mProcessName + "," + hr.HexString);
            else
            {
                // The handle is needed only to create the folder, so it is closed right away.
                FileClientHandleMgr.Close(hd);
                GTrace.TraceI("[VDisk][AyncMoveIn][CreateFolder]" + FolderCloudName + "," + mProcessName + ", done");
            }

            return hr;
        }
    }
}
