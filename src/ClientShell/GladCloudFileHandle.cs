/*
 * Wraps one cloud file handle, obtained from CloudFileHandleMgr, for a single client process and
 * path, and counts references so that several opens can share it. A handle starts with a count of
 * 1 and is bound to the cloud by OpenExisting or CreateNew. It then serves reads, uploads,
 * renames, pending deletes and listings. Close releases the cloud handle when the count reaches
 * zero and clears it, after which operations return error results.
 */
using System;
using System.Collections.Generic;
using GladCoreLib;
using System.IO;

namespace ClientShell
{
    public class GladCloudFileHandle
    {
        /// <summary>
        /// Null until OpenExisting or CreateNew succeeds, and null again after the last Close. The
        /// methods check this before using it.
        /// </summary>
        object mHandle = null; // Cloud file handle
        string mFilePath = null;
        /// <summary>
        /// Starts at 1 for the first opener. ProcessFileHandleMgr adds one for each repeated open
        /// of the same path.
        /// </summary>
        long mRefCount = 1;
        object mRefLock = new object();
        ProcessFileHandleMgr mOwnerProcess;
        bool mReadOnly = true;
        public string FilePath
        {
            get { return mFilePath; }
        }

        public UInt32 OwnerProcessId { get { return mOwnerProcess.mProcessId; } }
        public string OwnerProcessName { get { return mOwnerProcess.mProcessName; } }

        string mDelaySyncFileName = null;

        public GladCloudFileHandle(string FilePath, ProcessFileHandleMgr pfhm)
        {
            mFilePath = FilePath;
            mOwnerProcess = pfhm;
        }

        public HRESULT ReadFileData(UInt64 byteOffset, UInt32 length, out byte[] dataRead)
        {
            dataRead = null;
            if (mHandle == null)
                return HRESULT.E_INVALIDARG; 
            // The offset is cast to long and the length to int before the call. A failed cloud
            // result is converted with FromWRESULT.
            WOSRESULT hr = CloudFileHandleMgr.ReadFile(out dataRead, (CloudFileHandle)mHandle, (long)byteOffset, (int)length);
            if (!hr.Success)
                return HRESULT.FromWRESULT(hr);
            return HRESULT.SUCCESS;
        }

        /// <summary>
        /// Copies the local file at FilePath into the cloud handle chunk by chunk, writing each
        /// chunk at the same offset it was read from.
        /// </summary>
        public HRESULT SyncUpFile(string FilePath)
        {
            if (mHandle == null)
                return HRESULT.E_INVALIDARG;;
            GTrace.TraceI("[VDisk][def][SyncUpFile]" + FilePath);
            try
            {
                FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using (fs)
                {
                    int bufsize = 131072; //128KB buffer
                    long len = fs.Length;
                    long pos = 0;
                    // Example: a 307200-byte file goes up as chunks of 131072, 131072 and 45056
                    // bytes at offsets 0, 131072 and 262144. An empty file writes nothing and the
                    // call succeeds.
                    while (len != pos)
                    {
                        long chunkLength = len - pos;
                        if (chunkLength > bufsize)
                            chunkLength = bufsize;
                        byte[] buff = new byte[chunkLength]; //128KB

                        int n = fs.Read(buff, 0, (int)chunkLength);
                        if (n == 0)
                        {
                            throw new Exception("Connection lost");
                        }


                        // A short read, or a write count that differs from the bytes read, ends
                        // the loop with an exception. The catch reports every such failure as
                        // E_INSUFFICIENTBUFFER.
                        if (chunkLength != n)
                        {
                            throw new Exception("bad read");
                        }
                        int w = 0;
                       WOSRESULT wr=  CloudFileHandleMgr.WriteFile(out w, (CloudFileHandle)mHandle, pos, buff);       
                        if (!wr.Success || w != n)
                        {
                            throw new Exception("bad write");
                        }
                        pos += n;
                    }
                }
            }
            catch (Exception e)
            {
                GTrace.TraceException("[VDisk][def][SyncUpFile]" + FilePath, e);
                return HRESULT.E_INSUFFICIENTBUFFER;
            }
            return HRESULT.SUCCESS;
        }

        public void MarkDelaySyncUpFile(string FilePath)
        {
            // This method only records the path and performs no upload.
            mDelaySyncFileName = FilePath;
        }

        public HRESULT OpenExisting(bool ReadOnly)
        {
            // Fills mHandle through the out parameter and passes the owner's process name to the
            // cloud layer.
            WOSRESULT r = CloudFileHandleMgr.OpenExistingFile(out mHandle,   mFilePath, ReadOnly, OwnerProcessName);
            if (!r.Success)
                return HRESULT.FromWRESULT(r);
            return HRESULT.SUCCESS;
        }

        public HRESULT CreateNew(bool IsDir)
        {
            WOSRESULT r = CloudFileHandleMgr.CreateNew(out mHandle, mFilePath, IsDir , OwnerProcessName);
            if (!r.Success)
                return HRESULT.FromWRESULT(r);
            mReadOnly = false;
            return HRESULT.SUCCESS;
        }

        public HRESULT MarkPendingDelete(bool Delete)
        {
            if (mHandle == null)
                return HRESULT.E_FILENOTFOUND;
            return HRESULT.FromWRESULT(CloudFileHandleMgr.SetPendingDelete((CloudFileHandle)mHandle, Delete));
        }

        public HRESULT Rename(string dstName, bool ReplaceIfExists)
        {
            if (mHandle == null)
                return HRESULT.E_FILENOTFOUND; // should not happen
            return HRESULT.FromWRESULT(CloudFileHandleMgr.Rename((CloudFileHandle)mHandle, dstName, ReplaceIfExists));
        }

        public WOSRESULT ListDir(out List<CloudFileInfo> content)
        {
            content = null;
            if (mHandle == null)
                return WOSRESULT.WR_NOT_FOUND;
            return CloudFileHandleMgr.ListDir(out content, (CloudFileHandle)mHandle);
        }
        
       /// <summary>
       /// Decrements the count under mRefLock and closes the cloud handle when the count reaches
       /// zero. It returns the new count so callers know when to drop the handle from their maps.
       /// </summary>
       public long Close()
        {
            lock (mRefLock)
            {
                mRefCount--;
                if (mRefCount == 0 && mHandle != null)
                {
                    CloudFileHandleMgr.CloseFileHandle((CloudFileHandle)mHandle);                    
                    mHandle = null;
                }
                return mRefCount;
            }
        }

        public long AddRef()
        {
            lock (mRefLock)
            {
                mRefCount++;
                return mRefCount;
            }
        }
    }


}
