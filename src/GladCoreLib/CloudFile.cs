using System;

namespace GladCoreLib
{
    /// <summary>
    /// Receives a cloud file's data from CloudFile, in order.
    /// </summary>
    public interface CloudFileReaderInterface
    {
        void OnData(long offset, byte[] data, int n);
    }

    /// <summary>
    /// Reads a whole cloud file to a reader.
    /// </summary>
    public class CloudFile
    {
        const int ChunkSize = 131072;
        string mCloudName;
        CloudFileReaderInterface mReader;
        CloudFileHandle mHandle = null;
        long mTotalSize = 0;

        public CloudFile(string cloudName, CloudFileReaderInterface reader)
        {
            mCloudName = cloudName;
            mReader = reader;
        }

        /// <summary>
        /// The file's size when it was opened.
        /// </summary>
        public long TotalSize
        {
            get { return mTotalSize; }
        }

        /// <summary>
        /// Opens the file and hands all of it to the reader's OnData, chunk by chunk at rising
        /// offsets, before it returns; an empty file gives one call with n = 0.
        /// </summary>
        public WOSRESULT OpenForRead()
        {
            object h;
            WOSRESULT wr = CloudFileHandleMgr.OpenExistingFile(out h, mCloudName, true, "CloudFile");
            if (!wr.Success)
                return wr;
            mHandle = (CloudFileHandle)h;
            mTotalSize = (long)mHandle.Info.Size;
            long offset = 0;
            do
            {
                byte[] data;
                wr = CloudFileHandleMgr.ReadFile(out data, mHandle, offset, (int)Math.Min(ChunkSize, mTotalSize - offset));
                if (!wr.Success)
                    return wr;
                if (data.Length == 0 && offset < mTotalSize)
                    return new WOSRESULT(0xDEAD0001, "the file ended at " + offset + " of " + mTotalSize);
                mReader.OnData(offset, data, data.Length);
                offset += data.Length;
            } while (offset < mTotalSize);
            GTrace.TraceI("[CloudFile][read]" + mCloudName + "," + mTotalSize);
            return wr;
        }

        public void Close()
        {
            if (mHandle != null)
            {
                CloudFileHandleMgr.CloseFileHandle(mHandle);
                mHandle = null;
            }
        }
    }
}
