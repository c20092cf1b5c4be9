/*
 * Serves one fetch-data callback by reading the named cloud file and pushing its bytes to the
 * platform through CfExecuteTransferData. Start opens the file and then blocks on a
 * ManualResetEvent while OnData receives chunks, stages them in an 80 KB buffer and sends each
 * full buffer, plus the remainder once the file's total size is reached. Offsets sent to the
 * platform count from zero through _transferred. Any failure sends a zero-length transfer carrying
 * an NT status, marks the session failed and sets the event so Start can return. Dispose closes
 * the file and the event.
 */
using GladCoreLib;
using ClientShell;
using static MelnoLin.SyncEngine;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelnoLin
{
    /// <summary>
    /// _transferred, _backlog and _failed are never reset, so one instance serves one request.
    /// </summary>
    public class CloudFileDownloadSession : CloudFileReaderInterface, IDisposable
    {
        string _cloudName;
        /// <summary>
        /// Used to build the operation info for each transfer and for the failure report.
        /// </summary>
        CF_CALLBACK_INFO _callbackInfo;
        /// <summary>
        /// Only read for trace output here.
        /// </summary>
        CF_CALLBACK_PARAMETERS _callbackParams;
        CloudFile _cloudFile;
        ManualResetEvent _doneEvent = new ManualResetEvent(false);
        /// <summary>
        /// 81920 bytes, so every full-buffer transfer sends exactly this many bytes.
        /// </summary>
        const int BufferSize = 1024 * 80;
        byte[] _data;
        /// <summary>
        /// Bytes staged in _data but not yet sent; between calls it stays below BufferSize.
        /// </summary>
        int _backlog;
        /// <summary>
        /// Bytes the platform has accepted, which is also the Offset of the next transfer.
        /// </summary>
        long _transferred;
        /// <summary>
        /// Set once a failure status has been sent back, so Start reports the request failed.
        /// </summary>
        bool _failed;

        public CloudFileDownloadSession(string cloudName, CF_CALLBACK_INFO callbackInfo, CF_CALLBACK_PARAMETERS callbackParams)
        {
            _cloudName = cloudName;
            _callbackInfo = callbackInfo;
            _callbackParams = callbackParams;

            // Nothing is opened here; Start opens the file.
            _cloudFile = new CloudFile(_cloudName, this);
        }

        public void Dispose()
        {
            if (null != _cloudFile)
            {
                // Nulling the file makes a second Dispose skip Close.
                _cloudFile.Close();
                _cloudFile = null;
            }
            _doneEvent.Dispose();
        }

        /// <summary>
        /// Returns only after _doneEvent is set, so if OnData is never called with the final bytes
        /// this call never returns; false when a failure status was sent back.
        /// </summary>
        public bool Start()
        {
            // Allocated before the open so the buffer exists before any chunk can arrive.
            _data = new byte[BufferSize];
            WOSRESULT ret = _cloudFile.OpenForRead();
            if (!ret.Success)
            {
                GTrace.TraceE($"[SyncEngine][CloudFileDownloadSession][Start] Open failed: {_cloudName}, reason={ret.Reason}, code={ret.mErrorCode}");
                // The open error is mapped by NTStatus, e.g. the not-found code becomes
                // STATUS_NO_SUCH_FILE.
                SendBackFailedResult(new NTStatus(ret));
                return false;
            }

            GTrace.TraceI($"[SyncEngine][CloudFileDownloadSession][Start] Reading: {_cloudName}, offset={_callbackParams.FetchData.RequiredFileOffset}, length={ _callbackParams.FetchData.RequiredLength}, total={_cloudFile.TotalSize}, buffer={BufferSize}");

            _doneEvent.WaitOne();
            if (_failed)
                return false;

            GTrace.TraceI($"[SyncEngine][CloudFileDownloadSession][Start] Success: {_cloudName}, offset={_callbackParams.FetchData.RequiredFileOffset}, length={_callbackParams.FetchData.RequiredLength}, total={_cloudFile.TotalSize}, buffer={BufferSize}");
            return true;
        }

        /// <summary>
        /// Accepts chunks strictly in order and sends each full buffer. Example with a 100,000-byte
        /// file: 60,000 bytes at offset 0 are staged. Then 40,000 bytes at 60,000 fill the buffer
        /// with 21,920 bytes, send 81,920 and stage the last 18,080. Now 81,920 + 18,080 equals the
        /// total, so those 18,080 bytes are sent and the event is set.
        /// </summary>
        public void OnData(long offset, byte[] data, int n)
        {
            try
            {
                // Every byte accepted so far is either sent or staged, so the next chunk must
                // start exactly there; gaps and repeats are rejected.
                if (_transferred + _backlog != offset)
                {
                    GTrace.TraceI($"[SyncEngine][CloudFileDownloadSession][OnData] Out of bounds, abort: {_cloudName}, offset={offset}, length={n}, transferred={_transferred}, backlog={_backlog}" );
                    SendBackFailedResult(new NTStatus(HRESULT.E_INVALIDARG));
                    _doneEvent.Set();
                    return;
                }

                for (int i = 0, left = 0; i < n; i += left)
                {
                    // Takes whatever fits in the buffer's free space, so one chunk can fill and
                    // send several buffers.
                    left = Math.Min(BufferSize - _backlog, n - i);
                    Buffer.BlockCopy(data, i, _data, _backlog, left);
                    _backlog += left;
                    // A failed transfer fails the whole request through the catch below; the
                    // backlog is dropped first, so the offset check rejects any later call.
                    if (_backlog == BufferSize)
                    {
                        _backlog = 0;
                        if (!TransferData(_data, BufferSize))
                            throw new Exception("transfer failed");
                    }
                }

                // Only the final chunk reaches the total, so the partial buffer is sent once, at
                // the end.
                if (_transferred + _backlog == _cloudFile.TotalSize)
                {
                    if (_backlog != 0 && !TransferData(_data, _backlog))
                        throw new Exception("transfer failed");
                    GTrace.TraceI($"[SyncEngine][CloudFileDownloadSession][OnData] All data, done: {_cloudName}, offset={offset}, length={n}, backlog={_backlog}, transferred={_transferred}, total={_cloudFile.TotalSize}");
                    _doneEvent.Set();
                }
            }
            catch (Exception ex)
            {
                // Any exception here, including a failed transfer, is reported as E_INVALIDARG,
                // which maps to STATUS_INVALID_PARAMETER.
                GTrace.TraceException($"[SyncEngine][CloudFileDownloadSession][OnData] Failed: {_cloudName}, offset={offset}, length={n}, transferred={_transferred}, total={_cloudFile.TotalSize}", ex);
                SendBackFailedResult(new NTStatus(HRESULT.E_INVALIDARG));
                _doneEvent.Set();
            }
        }

        /// <summary>
        /// Copies n bytes into unmanaged memory and sends them at offset _transferred; the memory
        /// is freed in the finally block whether or not the call succeeds.
        /// </summary>
        private bool TransferData(byte[] data, int n)
        {
            GTrace.TraceI($"[SyncEngine][CloudFileDownloadSession][TransferData] Attempt: {_cloudName}, offset={_transferred}, n={n}");

            CF_OPERATION_INFO operation = GetOperationInfoFromCallbackInfo(_callbackInfo, CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA);

            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(n);
                Marshal.Copy(data, 0, buffer, n);
                CF_PARA_TRANSFERDATA transferData = new CF_PARA_TRANSFERDATA()
                {
                    Flags = CF_OPERATION_TRANSFER_DATA_FLAGS.CF_OPERATION_TRANSFER_DATA_FLAG_NONE,
                    Length = (UInt64)n,
                    Offset = (UInt64)_transferred,
                    Buffer = buffer.ToInt64(),
                };

                // Set after the initializer because it is the size of the filled struct itself.
                transferData.ParamSize = (uint)Marshal.SizeOf(transferData);

                HRESULT hr = CfExecuteTransferData(ref operation, ref transferData);
                if (hr.Failed)
                {
                    GTrace.TraceE($"[SyncEngine][CloudFileDownloadSession][TransferData] Failed: {_cloudName}, offset={_transferred}, n={n}, code={hr.HexString}");
                    return false;
                }

                GTrace.TraceI($"[SyncEngine][CloudFileDownloadSession][TransferData] Success: {_cloudName}, offset={_transferred}, n={n}");
                // Advanced only on success, so a failed send leaves the offset where it was.
                _transferred += n;
                return true;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reports the status as a zero-length transfer; the call's result is ignored, and _failed
        /// is set first so Start returns false.
        /// </summary>
        private void SendBackFailedResult(NTStatus status)
        {
            _failed = true;
            CF_OPERATION_INFO operation = GetOperationInfoFromCallbackInfo(_callbackInfo, CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA);
            CF_PARA_TRANSFERDATA transferData = new CF_PARA_TRANSFERDATA()
            {
                Flags = CF_OPERATION_TRANSFER_DATA_FLAGS.CF_OPERATION_TRANSFER_DATA_FLAG_NONE,
                Length = 0,
                Offset = 0,
                CompletionStatus = status.StatusCode,
            };

            transferData.ParamSize = (uint)Marshal.SizeOf(transferData);
            CfExecuteTransferData(ref operation, ref transferData);
        }
    }
}
