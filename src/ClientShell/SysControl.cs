/*
 * Wraps a native system-control handle and the native task scheduler through P/Invoke, and shares
 * live task figures with native code through two named shared-memory views. SysControlCore creates
 * the handle in its constructor. Initialize or InitializeNativeOnly must run before StartSystem.
 * Both run the native init, read the profile path and init the UI; Initialize also maps the views,
 * loads settings and fixes the instance id in between. RunningScheduledTask and TaskScoreBoard
 * each treat their view as a header with a Count, followed by a fixed array of entries, and their
 * writers in this process serialize on the mapping object. CommonUtils supplies the helpers both
 * views use: fixed-size UTF-8 buffers and 16-byte guid comparison. It also has registry readers.
 */
using GladCoreLib;

using System;

using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;

namespace ClientShell
{
    /// <summary>
    /// The native system control wrapper. 
    /// </summary>
    public partial class SysControlCore : CommonDefs, ITaskSchedulerInterface
    {
        /// <summary>
        /// Returns the handle kept in mSysCtrl. Every method below that takes a handle first treats
        /// zero as "no control" and fails or returns early.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        private static extern uint WOSSysCtrlCreate();
        /// <summary>
        /// Stays 0 when the constructor's create call throws, for example when the native library
        /// cannot be loaded. Later calls then report 0xDEAD0001 instead of calling native code.
        /// </summary>
        protected uint mSysCtrl = 0;

        /// <summary>
        /// Global switch that takes no handle. SetServerMode passes 1.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        private static extern void WOSSysCtrlSetServerMode(uint mode);

        /// <summary>
        /// Client-side native init. InitializedSysCtrl calls it only when the environment is not
        /// Server, and every caller shown passes a null ConfigXML.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        private static extern uint WOSSysCtrlInitialize(uint h,
string ConfigXML);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        private static extern uint WOSSysCtrlInitializeServer(uint h, string ConfigXML);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        private static extern uint WOSSysCtrlInitializeUI(uint h);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        private static extern uint WOSSysCtrlStartSystem(uint h);

        /// <summary>
        /// Cmd carries the ClientCmd enum value cast to int. The call returns nothing, so
        /// ExecuteCmd can only report exceptions.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        private static extern void WOSSysCtrlExecuteCmd(uint h, int Cmd, string Para);

        /// <summary>
        /// Host is a single "access-point;user-id" string built by ConfigureAutoUpgrade. The uint
        /// result is not read.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterForAutoUpgrade(string Host);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Unicode)]
        private static extern void WOSSys__FixupSystrayIcon();

        /// <summary>
        /// Takes nine strings, marshalled as UTF-16 in exactly this order, after the handle.
        /// SetSessionInfo passes its parameters through unchanged.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Unicode)]
        private static extern void WOSSysCtrl_SetSessionInfo(uint h,
string wAccessPoint, string wCurrentChangeId, string wServerAddr, string wCookie, string wBackkupServerAddr, string wUID, string wEmail, string wFirstName, string wLastName);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Unicode)]
        private static extern void WOSSysCtrl_SetAppProxyToken(uint SysCtl, string Token);


        [DllImport("WOSSystem.dll", CharSet = CharSet.Unicode)]
        private static extern void WOSSys_StartCommandChannel();

        /// <summary>
        /// Sequential UTF-16 layout with inline buffers of 260, 780 and 260 chars, 2600 bytes in
        /// all. The field order and sizes must stay as they are for the native side to read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public unsafe struct WOSSESSIONINFO
        {
            public fixed char UserName[260];

            public fixed char Token[780];

            public fixed char AccessPoint[260];
        }

        /// <summary>
        /// Hands back a native buffer that GetProfilePath reads as a zero-terminated UTF-16 string
        /// and then frees with WOSBufferPool.WBPFree. DataSize is passed but never read back.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Auto)]
        private static extern uint WOSSysCtrlGetProfilePath(out IntPtr ppData, ref UInt16
DataSize);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Unicode)]
        public extern static void WOSSys_HandleCloudProxyCmd(string CmdId, string Cmd, string Para);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Unicode)]
        public extern static void WOSScheduler_DeleteSubTask(string TaskId, int Index);

        /// <summary>
        /// The four pending-task calls marshal TaskId as ANSI, unlike the Unicode DeleteSubTask.
        /// The wrappers below ignore their uint results.
        /// </summary>
        [DllImport("WOSSystem.dll", CharSet = CharSet.Ansi)]
        public extern static uint WOSScheduler__PausePendingTask(string TaskId);


        [DllImport("WOSSystem.dll", CharSet = CharSet.Ansi)]
        public extern static uint WOSScheduler__ResumePendingTask(string TaskId);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Ansi)]
        public extern static uint WOSScheduler__ForceStartPendingTask(string TaskId);

        [DllImport("WOSSystem.dll", CharSet = CharSet.Ansi)]
        public extern static uint WOSScheduler__DeletePendingTask(string TaskId);

        public SysControlCore()
        {
            // A failure here is only traced. The object is still built with a zero handle.
            try
            {
                mSysCtrl = WOSSysCtrlCreate();
            }
            catch (Exception excep)
            {
                // Prefixes every line of the exception text so the trace output keeps a tag on
                // each line.
                GTrace.TraceI("[SysControl]Excep:" + excep.ToString().Replace("\n", "\n[cshell]"));
            }
        }

        /// <summary>
        /// Order matters: native init must succeed before anything else. The settings stores must
        /// load before SetupInstanceId reads them. UI init comes last. RunasClient is only
        /// forwarded to TraceCounterWin.
        /// </summary>
        public WOSRESULT Initialize(bool RunasClient)
        {
            // A null config is passed; the native side receives a null string.
            WOSRESULT Result = InitializedSysCtrl(null);
            if (!Result.Success)
            {
                GTrace.TraceE("[sysctl][init] failed:" + Result.Reason);
                return Result;
            }
            string ProfilePath = GetProfilePath();
            if (!string.IsNullOrEmpty(ProfilePath))
            {
                GTrace.TraceI("[sysctl][init][clientprofilepath]" + ProfilePath);
                // Overrides the client profile root only when the native side returned a non-empty
                // path. A failure leaves the previous root in place.
                WOSSystemInfo.mClientProfileRoot = ProfilePath.Trim();
            }
            // These return values are not consulted. If a shared view fails to map, Initialize
            // still goes on, and the view readers later return empty results or false.
            TraceCounterWin.Initialize(RunasClient);
            TaskScoreBoard.Initialize();
            RunningScheduledTask.Initialize();
            CSSettings.Initialize();
            WOSSettings.Initialize();
            // Runs after WOSSettings.Initialize because it reads and writes the DropFolderLocalId
            // setting.
            if (!SetupInstanceId())
            {
                GTrace.TraceI("StartClient, failed set instance id");
                return new WOSRESULT(0xDEAD0001, "failed set instance id");
            }
            // The UI init result becomes the method's result whether it succeeded or not. A
            // failure is traced but not retried.
            Result = InitializedUISystem();
            if (!Result.Success)
            {
                GTrace.TraceI("StartClient,init ui,  failed:" + Result.Reason);
            }
            return Result;
        }

        /// <summary>
        /// Same native steps as Initialize, but skips the trace counters, shared views, settings
        /// and instance id. It suits callers that only need the native layer.
        /// </summary>
        public WOSRESULT InitializeNativeOnly()
        {
            WOSRESULT Result = InitializedSysCtrl(null);
            if (!Result.Success)
            {
                GTrace.TraceE("[sysctl][init] failed:" + Result.Reason);
                return Result;
            }
            string ProfilePath = GetProfilePath();
            if (!string.IsNullOrEmpty(ProfilePath))
            {
                GTrace.TraceI("[sysctl][init][clientprofilepath]" + ProfilePath);
                WOSSystemInfo.mClientProfileRoot = ProfilePath.Trim();
            }
            Result = InitializedUISystem();
            if (!Result.Success)
            {
                GTrace.TraceI("StartClient,init ui,  failed:" + Result.Reason);
            }
            return Result;
        }

        public WOSRESULT StartSystem()
        {
            try
            {
                if (mSysCtrl == 0)
                {
                    return new WOSRESULT(0xDEAD0001, "No availabe sys control");
                }
                // Wraps the native status code. The wrappers in this class build success as
                // WOSRESULT(0).
                return new WOSRESULT(WOSSysCtrlStartSystem(mSysCtrl));
            }
            catch (Exception excep)
            {
                return new WOSRESULT(excep);
            }
        }

        public WOSRESULT ExecuteCmd(ClientCmd cmd, string Para)
        {
            try
            {
                if (mSysCtrl == 0)
                {
                    return new WOSRESULT(0xDEAD0001, "No availabe sys control");
                }
                // The native call has no result, so success is reported as soon as it returns
                // without throwing.
                WOSSysCtrlExecuteCmd(mSysCtrl, (int)cmd, Para);
                return new WOSRESULT(0);
            }
            catch (Exception excep)
            {
                return new WOSRESULT(excep);
            }
        }

        public WOSRESULT ConfigureAutoUpgrade(string AP, string UserId)
        {
            try
            {
                if (mSysCtrl == 0)
                {
                    return new WOSRESULT(0xDEAD0001, "No availabe sys control");
                }
                // In term mode the access point is replaced by a fixed local address, so only the
                // user id carries through. Otherwise AP "ap1" with UserId "u7" gives "ap1;u7".
                if (TraceCounter.WOS_TERM_MODE)
                {
                    RegisterForAutoUpgrade("http://local/;" + UserId);
                }
                else
                {
                    RegisterForAutoUpgrade(AP + ";" + UserId);
                }
                return new WOSRESULT(0);
            }
            catch (Exception excep)
            {
                return new WOSRESULT(excep);
            }
        }

        public void FixupSystrayIcon()
        {
            try
            {
                // Skipped in term mode. Any exception from the native call is swallowed.
                if (!TraceCounter.WOS_TERM_MODE)
                {
                    WOSSys__FixupSystrayIcon();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Static and needs no handle. It has no exception handling, so load or call failures reach
        /// the caller.
        /// </summary>
        public static void StartCommandChannel()
        {
            WOSSys_StartCommandChannel();
        }

        public void SetSessionInfo(string wAccessPoint, string wCurrentChangeId, string wServerAddr, string wCookie, string wBackkupServerAddr, string wUID, string wEmail, string wFirstName, string wLastName)
        {
            try
            {
                if (mSysCtrl == 0)
                {
                    GTrace.TraceI("[SetSessionInfo]no available syscontrol");
                    return;
                }
                WOSSysCtrl_SetSessionInfo(mSysCtrl, wAccessPoint, wCurrentChangeId, wServerAddr, wCookie, wBackkupServerAddr, wUID, wEmail, wFirstName, wLastName);
                // Every session update also pushes the current proxy token, so callers need not
                // call SetProxyToken separately after it.
                SetProxyToken();
            }
            catch (Exception excep)
            {
                GTrace.TraceI("[SetSessionInfo]excep:" + excep.Message);
            }
        }

        public void SetProxyToken()
        {
            try
            {
                if (mSysCtrl == 0)
                {
                    GTrace.TraceI("[SetProxyToken]no available syscontrol");
                    return;
                }
                GTrace.TraceI("[SetProxyToken][appproxyex]");
                // The token comes from NamespaceAPIBase.AppProxyToken. When it is null or empty,
                // nothing is sent to native code.
                if (!string.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                {
                    GTrace.TraceI("[SetProxyToken]has token");
                    WOSSysCtrl_SetAppProxyToken(mSysCtrl, NamespaceAPIBase.AppProxyToken);
                }
                else
                {
                    GTrace.TraceI("[SetProxyToken]no token");
                }
            }
            catch (Exception excep)
            {
                GTrace.TraceI("[SetProxyToken]excep:" + excep.Message);
            }
        }

        /// <summary>
        /// Zeroes trace counters 70 and 71. It then deletes the ConflictRes setting under three
        /// spellings (braces, bare, brackets) so that no variant survives.
        /// </summary>
        protected void InitializeSettingsBase()
        {
            TraceCounter.SetCounter(70, 0);
            TraceCounter.SetCounter(71, 0);
            WOSSettings.Delete("{ConflictRes}");
            WOSSettings.Delete("ConflictRes");
            WOSSettings.Delete("[ConflictRes]");
        }

        /// <summary>
        /// An existing DropFolderLocalId is reused. Otherwise a new GUID is stored and then read
        /// back, and true is returned only when the read-back is non-empty, so the id is known to
        /// be persisted.
        /// </summary>
        private static bool SetupInstanceId()
        {
            string InstanceId = WOSSettings.GetString("DropFolderLocalId");
            if (!string.IsNullOrEmpty(InstanceId))
            {
                ClientCtrl.InstanceId = InstanceId;
                return true;
            }
            InstanceId = Guid.NewGuid().ToString();
            WOSSettings.SetString("DropFolderLocalId", InstanceId);
            // The read-back value, not the generated one, becomes ClientCtrl.InstanceId, so the
            // stored form is what the rest of the client sees.
            InstanceId = WOSSettings.GetString("DropFolderLocalId");
            if (!string.IsNullOrEmpty(InstanceId))
            {
                ClientCtrl.InstanceId = InstanceId;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Static and needs no handle. It returns false only when the native call throws.
        /// </summary>
        public static bool SetServerMode()
        {
            try
            {
                WOSSysCtrlSetServerMode(1);
                return true;
            }
            catch (Exception excep)
            {
                GTrace.TraceE("[SetServerMode]" + excep.ToString());
            }
            return false;
        }

        /// <summary>
        /// Selects server or client native init from ClientOSEnv.ClientEnvType, and maps exceptions
        /// to a failed WOSRESULT instead of throwing.
        /// </summary>
        private WOSRESULT InitializedSysCtrl(string ConfigXML)
        {
            try
            {
                if (mSysCtrl == 0)
                {
                    GTrace.TraceE("[InitializedSysCtrl]No availabe sys control");
                    return new WOSRESULT(0xDEAD0001, "No availabe sys control");
                }
                if (ClientOSEnv.ClientEnvType == EnvOSType.Server)
                {
                    GTrace.TraceI("[InitializedSysCtrl]server agent");
                    return new WOSRESULT(WOSSysCtrlInitializeServer(mSysCtrl, ConfigXML));
                }
                GTrace.TraceI("[InitializedSysCtrl]windows client");
                return new WOSRESULT(WOSSysCtrlInitialize(mSysCtrl, ConfigXML));
            }
            catch (Exception excep)
            {
                GTrace.TraceException("[InitializedSysCtrl]", excep);
                return new WOSRESULT(excep);
            }
        }

        /// <summary>
        /// Needs the handle; it is called only after InitializedSysCtrl has succeeded.
        /// </summary>
        private WOSRESULT InitializedUISystem()
        {
            try
            {
                if (mSysCtrl == 0)
                {
                    return new WOSRESULT(0xDEAD0001, "No availabe sys control");
                }
                return new WOSRESULT(WOSSysCtrlInitializeUI(mSysCtrl));
            }
            catch (Exception excep)
            {
                return new WOSRESULT(excep);
            }
        }

        /// <summary>
        /// Static, so it works without a SysControlCore handle. It returns null on a native
        /// failure, an exception, or a null buffer.
        /// </summary>
        public static string GetProfilePath()
        {
            WOSRESULT Result;
            IntPtr Data = IntPtr.Zero;
            UInt16 DataSize = 0;
            try
            {
                Result = new WOSRESULT(WOSSysCtrlGetProfilePath(out Data, ref DataSize));
            }
            catch (Exception excep)
            {
                Result = new WOSRESULT(excep);
            }
            if (!Result.Success)
            {
                GTrace.TraceI("[GetProfilePath]failed:" + Result.Reason);
                return null;
            }
            try
            {
                if (Data != IntPtr.Zero)
                {
                    // The string must be copied out before the native buffer is freed on the next
                    // line. Reversing these two steps would read freed memory.
                    string Path = Marshal.PtrToStringUni(Data);
                    WOSBufferPool.WBPFree(Data);
                    GTrace.TraceI("[GetProfilePath]" + Path);
                    return Path;
                }
                GTrace.TraceI("[GetProfilePath]");
            }
            catch (Exception excep)
            {
                GTrace.TraceI("[GetProfilePath]except:" + excep.Message);
            }
            return null;
        }

        /// <summary>
        /// Pauses the upload and download sync tasks independently. An empty id skips that task,
        /// and the per-task results are not collected.
        /// </summary>
        public void PauseSyncTask()
        {
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId))
            {
                PauseScheduledTask(TaskScheduler.SystemSyncTaskId);
            }
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId))
            {
                PauseScheduledTask(TaskScheduler.SystemSyncDownTaskId);
            }
        }

        public void ResumeSyncTask()
        {
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId))
            {
                ResumeScheduledTask(TaskScheduler.SystemSyncTaskId);
            }
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId))
            {
                ResumeScheduledTask(TaskScheduler.SystemSyncDownTaskId);
            }
        }

        /// <summary>
        /// The native return code is ignored. Success is reported unless the call throws, and the
        /// environment is told that the schedule changed.
        /// </summary>
        public WOSRESULT PauseScheduledTask(string TaskId)
        {
            try
            {
                WOSScheduler__PausePendingTask(TaskId);
                ClientOSEnv.OnScheduleTaskChanged();
                return new WOSRESULT(0);
            }
            catch (Exception excep)
            {
                return new WOSRESULT(excep);
            }
        }

        public WOSRESULT ResumeScheduledTask(string TaskId)
        {
            try
            {
                WOSScheduler__ResumePendingTask(TaskId);
                ClientOSEnv.OnScheduleTaskChanged();
                return new WOSRESULT(0);
            }
            catch (Exception excep)
            {
                return new WOSRESULT(excep);
            }
        }

        /// <summary>
        /// Unlike pause and resume, a forced start does not call ClientOSEnv.OnScheduleTaskChanged.
        /// </summary>
        public WOSRESULT StartNowScheduledTask(string TaskId)
        {
            try
            {
                WOSScheduler__ForceStartPendingTask(TaskId);
                return new WOSRESULT(0);
            }
            catch (Exception excep)
            {
                return new WOSRESULT(excep);
            }
        }

        /// <summary>
        /// Also skips the change notification. The native status is ignored.
        /// </summary>
        public WOSRESULT DeleteScheduledTask(string TaskId)
        {
            try
            {
                WOSScheduler__DeletePendingTask(TaskId);
                return new WOSRESULT(0);
            }
            catch (Exception excep)
            {
                return new WOSRESULT(excep);
            }
        }

        /// <summary>
        /// No exception handling. Load or marshalling errors reach the caller.
        /// </summary>
        public void DeleteSubTask(string TaskId, int Index)
        {
            WOSScheduler_DeleteSubTask(TaskId, Index);
        }

    }

    /// <summary>
    /// Running Task
    /// </summary>
    public class RunningScheduledTask : CommonUtils
    {
        /// <summary>
        /// Sequential layout: 16 id bytes, six 4-byte fields, then 8-byte fields, with 4 padding
        /// bytes before ProcessedSize. That makes 80 bytes per entry, which has to match the native
        /// writer.
        /// </summary>
        public unsafe struct SCHEDULEDTASKSTATUS
        {
            public fixed byte TaskId[16];
		public int TotalSub;
            public int Running;
            public int Failed;
            public int Processed;
            public int Verify;
            public uint Dummy;
            public UInt64 TaskSize;
            public UInt64 RunningTaskSize;
            public uint LastTick;
            public UInt64 ProcessedSize;
            public uint Speed;
        }

        /// <summary>
        /// Header of the view: Flags, the entry count, and eight reserved words, 40 bytes in all.
        /// Entries start right after it.
        /// </summary>
        public struct SCHEDULEDTASKINFO
        {
            public uint Flags;
            public uint Count;
            public uint Dummy0;
            public uint Dummy1;
            public uint Dummy2;
            public uint Dummy3;
            public uint Dummy4;
            public uint Dummy5;
            public uint Dummy6;
        public uint Dummy7;
        }
        /// <summary>
        /// Passed as TaskId to GetSTaskInfoEx1, this id matches every entry, so the figures of all
        /// tasks are summed.
        /// </summary>
        public static Guid mAllTasksId = new Guid("{EF1FA6DD-C36B-44e5-85B8-49B2D401CA4D}");
        /// <summary>
        /// Besides holding the mapping, this is the lock object the writers in this process share.
        /// The readers do not take it.
        /// </summary>
        private static MemoryMappedFile mMMF = null;
        private unsafe static SCHEDULEDTASKINFO* mTaskInfo = null;
        private unsafe static SCHEDULEDTASKSTATUS* mTasks = null;
        /// <summary>
        /// Capacity of the entry array. Every loop clamps the header Count to it, so a larger Count
        /// in the view is never read past.
        /// </summary>
        private const int mMaxRunningTask = 1023;

        public unsafe static bool Initialize()
        {
                        try
            {
                // The header size is the byte offset of entry 0.
                System.Int64 EntryStart = Marshal.SizeOf(new SCHEDULEDTASKINFO());
                System.Int64 TotalSize = EntryStart + Marshal.SizeOf(new SCHEDULEDTASKSTATUS()) * mMaxRunningTask;
                // Rounds up to whole 4096-byte pages, always adding one. 40 + 80 × 1023 = 81880
                // becomes (19 + 1) × 4096 = 81920, and an exact 8192 would become 12288.
                TotalSize = ((TotalSize / 4096) + 1) * 4096;
                System.Diagnostics.Trace.WriteLine("[RunningScheduledTask]Initialize:" + TotalSize + "," + EntryStart);
                // The section is opened by this fixed name. Changing the name or the size
                // calculation separates this view from the one the native side uses.
                mMMF = new MemoryMappedFile("WOSSYSTRACEINFOSTASKV2", TotalSize);
                if (mMMF.MemoryBlock == IntPtr.Zero)
                {
                    System.Diagnostics.Trace.WriteLine("[RunningScheduledTask]Initialize, no memory block");
                    return false;
                }
                mTaskInfo = (SCHEDULEDTASKINFO*)mMMF.MemoryBlock.ToPointer();
                System.Diagnostics.Trace.WriteLine("[RunningScheduledTask]Initialize, done:" + mTaskInfo->Count + "," + mTaskInfo->Count);
                // Entries begin EntryStart bytes into the block, right after the header.
                mTasks = (SCHEDULEDTASKSTATUS*)((byte*)mMMF.MemoryBlock.ToPointer() + EntryStart);
                return true;
            }
            catch (Exception excep)
            {
                System.Diagnostics.Trace.WriteLine("[RunningScheduledTask]Initialize, excep:" + excep.Message);
            }
            return false;
        }

        /// <summary>
        /// Bit 0 of the header Flags, toggled by EnableQuickTaskTrack.
        /// </summary>
        private const uint mQuickTrackFlag = 1;

        /// <summary>
        /// The live figures of a task from the native engine's view; mAllTasksId sums every task in
        /// it. A task that is not in the view leaves the values as they are. False when the view is
        /// not mapped or the id is no task id. TotalSize is the size of the work in flight and
        /// TotalSizeProcessed the part of it done.
        /// </summary>
        public unsafe static bool GetSTaskInfoEx1(string TaskId, ref int TotalSub, ref int Running, ref int Failed,
            ref int Processed, ref int Verify, ref long TotalSize, ref long TotalSizeProcessed, ref int Speed)
        {
            Guid Id;
            // Returns false only when the view is unmapped or TaskId does not parse as a guid. A
            // parsed id with no matching entry still gets true.
            if (mTaskInfo == null || !Guid.TryParse(TaskId, out Id)) return false;
            byte[] IdBytes = Id.ToByteArray();
            bool Found = false;
            // The Count is clamped so that a header value above 1023 cannot walk past the mapped
            // array.
            uint Count = Math.Min(mTaskInfo->Count, (uint)mMaxRunningTask);
            for (int i = 0; i < Count; i++)
            {
                SCHEDULEDTASKSTATUS* Task = mTasks + i;
                // A specific id matches entries with the same 16 bytes. mAllTasksId skips the test
                // and accepts every entry.
                if (Id != mAllTasksId && !EqualGuid(IdBytes, Task->TaskId)) continue;
                // The outputs are zeroed only on the first match, so a task with no entry leaves
                // the caller's values untouched.
                if (!Found)
                {
                    TotalSub = Running = Failed = Processed = Verify = Speed = 0;
                    TotalSize = TotalSizeProcessed = 0;
                    Found = true;
                }
                // Matching entries are summed. With mAllTasksId, entries with Processed 3 and 5
                // give Processed 8, and Speed likewise adds up across tasks.
                TotalSub += Task->TotalSub;
                Running += Task->Running;
                Failed += Task->Failed;
                Processed += Task->Processed;
                Verify += Task->Verify;
                // TotalSize sums TaskSize, not RunningTaskSize. The unsigned sizes are cast to
                // long, and Speed is cast from uint to int.
                TotalSize += (long)Task->TaskSize;
                TotalSizeProcessed += (long)Task->ProcessedSize;
                Speed += (int)Task->Speed;
            }
            return true;
        }

        /// <summary>
        /// Puts the live figures of a task that this process runs in the view, in its entry (added
        /// when missing), as the native engine does for its own tasks.
        /// </summary>
        public unsafe static void SetSTaskInfo(string TaskId, int TotalSub, int Running, int Failed, int Processed,
            long TaskSize, long RunningTaskSize, long ProcessedSize, int Speed)
        {
            Guid Id;
            // Does nothing when the view is unmapped or TaskId is not a guid.
            if (mTaskInfo == null || !Guid.TryParse(TaskId, out Id)) return;
            byte[] IdBytes = Id.ToByteArray();
            lock (mMMF)
            {
                // Linear search by task id. It stops at the matching index, or at Count when there
                // is no match.
                uint i = 0, Count = Math.Min(mTaskInfo->Count, (uint)mMaxRunningTask);
                while (i < Count && !EqualGuid(IdBytes, mTasks[i].TaskId)) i++;
                // Reached only when the array holds 1023 entries and none matches. The update is
                // then dropped.
                if (i == mMaxRunningTask) return;
                SCHEDULEDTASKSTATUS* Task = mTasks + i;
                // A new entry takes the slot at the old Count: the id is written, then the Count
                // is raised. Both happen under the lock.
                if (i == Count)
                {
                    Marshal.Copy(IdBytes, 0, (IntPtr)Task->TaskId, 16);
                    mTaskInfo->Count = Count + 1;
                }
                Task->TotalSub = TotalSub;
                Task->Running = Running;
                Task->Failed = Failed;
                Task->Processed = Processed;
                Task->TaskSize = (ulong)TaskSize;
                Task->RunningTaskSize = (ulong)RunningTaskSize;
                Task->ProcessedSize = (ulong)ProcessedSize;
                Task->Speed = (uint)Speed;
                // Environment.TickCount is milliseconds since boot. Stored as uint, it wraps after
                // about 49.7 days.
                Task->LastTick = (uint)Environment.TickCount;
            }
        }

        /// <summary>
        /// Takes a task's entry out of the view; the last entry fills its place.
        /// </summary>
        public unsafe static void RemoveSTaskInfo(string TaskId)
        {
            // Same guard as SetSTaskInfo: an unmapped view or a non-guid id is ignored.
            Guid Id;
            if (mTaskInfo == null || !Guid.TryParse(TaskId, out Id)) return;
            byte[] IdBytes = Id.ToByteArray();
            lock (mMMF)
            {
                uint Count = Math.Min(mTaskInfo->Count, (uint)mMaxRunningTask);
                // Walks backwards and moves the last live entry into each matching slot. Entries
                // above i were already checked, so all duplicates go. Example: A,B,A without A
                // gives B with Count 1. Order is not kept.
                for (uint i = Count; i-- > 0; )
                    if (EqualGuid(IdBytes, mTasks[i].TaskId))
                        mTasks[i] = mTasks[--Count];
                mTaskInfo->Count = Count;
            }
        }

        /// <summary>
        /// Asks the native engine to refresh the view often, while the console watches a task.
        /// </summary>
        public unsafe static void EnableQuickTaskTrack(bool Enable)
        {
            // Changes only the flag bit, without taking the lock.
            if (mTaskInfo == null) return;
            if (Enable) mTaskInfo->Flags |= mQuickTrackFlag;
            else mTaskInfo->Flags &= ~mQuickTrackFlag;
        }

    }

    /// <summary>
    /// Running Task
    /// </summary>
    public class TaskScoreBoard : CommonUtils
    {
        /// <summary>
        /// 4 + 16 + 64 + 252 + 256 bytes bring TotalProgress to offset 592, which is 8-aligned, and
        /// the entry ends at 624 bytes. This layout must match the native writer.
        /// </summary>
        public unsafe struct RUNNINGTASKSTATUS
        {
            public uint Flags;
            public fixed byte TaskId[16];
            public fixed byte TaskName[64];
            public fixed byte TaskTarget[252];
            public fixed byte Desc[256];
		public UInt64 TotalProgress;
            public UInt64 Progress;
            public fixed byte OwnerId[16];
        }

        /// <summary>
        /// A 16-byte header of Flags, Count and two reserved words, ahead of the entry array.
        /// </summary>
        public struct RUNNINGTASKINFO
        {
            public uint Flags;
            public uint Count;
            public uint Dummy1;
            public uint Dummy2;
        }

        private static MemoryMappedFile mMMF = null;
        private unsafe static RUNNINGTASKINFO* mTaskInfo = null;
        private unsafe static RUNNINGTASKSTATUS* mTasks = null;
        /// <summary>
        /// Capacity of this view, clamped against the header Count as in RunningScheduledTask.
        /// </summary>
        private const int mMaxRunningTask = 1219;

        public unsafe static bool Initialize()
        {
                        try
            {
                System.Int64 EntryStart = Marshal.SizeOf(new RUNNINGTASKINFO());
                // No page rounding here: 16 + 624 × 1219 = 760672 bytes.
                System.Int64 TotalSize = EntryStart + Marshal.SizeOf(new RUNNINGTASKSTATUS()) * mMaxRunningTask;
                System.Diagnostics.Trace.WriteLine("[TaskScoreBoard]Initialize:" + TotalSize + "," + EntryStart);
                mMMF = new MemoryMappedFile("WOSSYSTRACEINFORTASK", TotalSize);
                if (mMMF.MemoryBlock == IntPtr.Zero)
                {
                    System.Diagnostics.Trace.WriteLine("[TaskScoreBoard]Initialize, no memory block");
                    return false;
                }
                mTaskInfo = (RUNNINGTASKINFO*)mMMF.MemoryBlock.ToPointer();
                System.Diagnostics.Trace.WriteLine("[TaskScoreBoard]Initialize, done:" + mTaskInfo->Count + "," + mTaskInfo->Flags);
                mTasks = (RUNNINGTASKSTATUS*)((byte*)mMMF.MemoryBlock.ToPointer() + EntryStart);
                return true;
            }
            catch (Exception excep)
            {
                System.Diagnostics.Trace.WriteLine("[TaskScoreBoard]Initialize, excep:" + excep.Message);
            }
            return false;
        }

        /// <summary>
        /// The subtasks of a scheduled task (their OwnerId) that the native engine runs now.
        /// </summary>
        public unsafe static System.Collections.Generic.List<WOSTaskScoreBoardTask> GetRunningTasks(string TaskId)
        {
            var List = new System.Collections.Generic.List<WOSTaskScoreBoardTask>();
            Guid Owner;
            // An unmapped view or a non-guid TaskId yields an empty list, never null.
            if (mTaskInfo == null || !Guid.TryParse(TaskId, out Owner)) return List;
            byte[] OwnerBytes = Owner.ToByteArray();
            byte[] Id = new byte[16];
            uint Count = Math.Min(mTaskInfo->Count, (uint)mMaxRunningTask);
            for (int i = 0; i < Count; i++)
            {
                RUNNINGTASKSTATUS* Task = mTasks + i;
                // Entries are selected by OwnerId, the scheduled task. Each match becomes its own
                // list item with its own subtask id.
                if (!EqualGuid(OwnerBytes, Task->OwnerId)) continue;
                // The id bytes are read back in Guid.ToByteArray order, which is how
                // SetRunningTask writes them, so new Guid(Id) rebuilds the same guid.
                Marshal.Copy((IntPtr)Task->TaskId, Id, 0, 16);
                List.Add(new WOSTaskScoreBoardTask
                {
                    TaskId = new Guid(Id).ToString(),
                    OwnerId = Owner.ToString(),
                    Name = GetUTF8String(Task->TaskName, 64),
                    Target = GetUTF8String(Task->TaskTarget, 252),
                    Desc = GetUTF8String(Task->Desc, 256),
                    TotalProgress = Task->TotalProgress,
                    Progress = Task->Progress,
                    Flags = Task->Flags,
                });
            }
            return List;
        }

        /// <summary>
        /// Shows the subtask that a task of this process (the owner) runs now: in the owner's entry,
        /// added when missing, as the native engine does for its own subtasks.
        /// </summary>
        public unsafe static void SetRunningTask(string OwnerId, string TaskId, string Name, string Target, ulong TotalProgress, ulong Progress)
        {
            Guid Owner, Id;
            // All three guards must pass: the view is mapped and both ids parse as guids.
            // Otherwise nothing is written.
            if (mTaskInfo == null || !Guid.TryParse(OwnerId, out Owner) || !Guid.TryParse(TaskId, out Id)) return;
            byte[] OwnerBytes = Owner.ToByteArray();
            lock (mMMF)
            {
                // Search is by owner, so each owner of this process holds one entry and a new
                // subtask overwrites the previous one.
                uint i = 0, Count = Math.Min(mTaskInfo->Count, (uint)mMaxRunningTask);
                while (i < Count && !EqualGuid(OwnerBytes, mTasks[i].OwnerId)) i++;
                // Reached only when all 1219 slots are taken by other owners. The call is then
                // dropped.
                if (i == mMaxRunningTask) return;
                RUNNINGTASKSTATUS* Task = mTasks + i;
                if (i == Count) mTaskInfo->Count = Count + 1;
                Marshal.Copy(OwnerBytes, 0, (IntPtr)Task->OwnerId, 16);
                Marshal.Copy(Id.ToByteArray(), 0, (IntPtr)Task->TaskId, 16);
                // Name and target are cut to 63 and 251 bytes plus a zero byte. Desc is cleared,
                // and Flags is not written here.
                SetUTF8String(Task->TaskName, 64, Name);
                SetUTF8String(Task->TaskTarget, 252, Target);
                SetUTF8String(Task->Desc, 256, "");
                Task->TotalProgress = TotalProgress;
                Task->Progress = Progress;
            }
        }

        /// <summary>
        /// Takes the owner's entries out of the view; the last entry fills each place.
        /// </summary>
        public unsafe static void RemoveRunningTasks(string OwnerId)
        {
            Guid Owner;
            // An unmapped view or a non-guid owner id is ignored.
            if (mTaskInfo == null || !Guid.TryParse(OwnerId, out Owner)) return;
            byte[] OwnerBytes = Owner.ToByteArray();
            lock (mMMF)
            {
                uint Count = Math.Min(mTaskInfo->Count, (uint)mMaxRunningTask);
                // Same backward swap-with-last removal as RemoveSTaskInfo. It removes every entry
                // of the owner, and the order of the remaining entries may change.
                for (uint i = Count; i-- > 0; )
                    if (EqualGuid(OwnerBytes, mTasks[i].OwnerId))
                        mTasks[i] = mTasks[--Count];
                mTaskInfo->Count = Count;
            }
        }
    }

    /// <summary>
    /// The Common utils. 
    /// </summary>
    public class CommonUtils : CommonUtilsShared
    {
        /// <summary>
        /// Counts bytes up to the first zero or Max, whichever comes first. "abc" then a zero byte
        /// in a 64-byte field gives 3 bytes. A field with no zero byte is read in full.
        /// </summary>
        public unsafe static string GetUTF8String(byte* s, int Max)
        {
            int Count = 0;
            try
            {
		int i = 0;
                for (i = 0; i < Max; i++)
                {
                    if (s[i] == 0)
                    {
                        break;
                    }
                    Count++;
                }
                byte[] B = new byte[Count];
                    Marshal.Copy((System.IntPtr)s, B, 0, Count);
                    // Invalid UTF-8 sequences decode to replacement characters rather than
                    // throwing. Null is returned only when the copy itself fails.
                    return Encoding.UTF8.GetString(B);
            }
            catch (Exception excep)
            {
                System.Diagnostics.Trace.WriteLine("[GetUTF8String] excep:" + excep.Message);
            }
            return null;
        }

        /// <summary>
        /// Writes the string's UTF-8 bytes, cut to Max - 1, and a zero byte.
        /// </summary>
        public unsafe static void SetUTF8String(byte* s, int Max, string Value)
        {
            // A null Value writes just the terminating zero. Max must be at least 1, since Max − 1
            // bytes plus the zero byte fill the field.
            byte[] B = Encoding.UTF8.GetBytes(Value ?? "");
            // The cut counts bytes, not characters. A 70-byte name in a 64-byte field keeps 63
            // bytes, and s[63] becomes zero.
            int Count = Math.Min(B.Length, Max - 1);
            Marshal.Copy(B, 0, (IntPtr)s, Count);
            s[Count] = 0;
        }

        /// <summary>
        /// Compares a guid byte array with the bytes at a pointer.
        /// </summary>
        /// <param name="gb1">The guid bytes.</param>
        /// <param name="gb2">The pointer to compare with.</param>
        /// <returns>True when all bytes match.</returns>
        public unsafe static bool EqualGuid(byte[] gb1, byte* gb2)
        {
                        // Compares gb1.Length bytes, 16 for Guid.ToByteArray. Both sides must use
                        // that byte order, which the writers in this document do through
                        // Marshal.Copy of ToByteArray.
                        try
            {
                System.Int32 i = 0;
                for (; i < gb1.Length; i++)
                {
                    if (gb1[i] != gb2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception excep)
            {
                System.Diagnostics.Trace.WriteLine("[EqualGuid]EqualGuid, excep:" + excep.Message + "," + gb1.Length);
            }
            return false;
        }

        /// <summary>
        /// Gets the glad reg value.
        /// </summary>
        /// <param name="Name">The name.</param>
        /// <returns>The .</returns>
        public static object GetGladRegValue(System.String Name)
        {
                        // Forces the 32-bit registry view under HKEY_LOCAL_MACHINE, so a 64-bit
                        // process reads the same subkey a 32-bit one would. A missing key or any
                        // error gives null.
                        try
            {
                System.Diagnostics.Trace.WriteLine("[CommonUtils]GetUserDatabase, get reg db from 32");
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                        Microsoft.Win32.RegistryView.Registry32))
                {
                    if (baseKey != null)
                    {
                        using (Microsoft.Win32.RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\Tallanor"))
                        {
                            if (subKey != null)
                            {
                                // GetValue returns null when the value does not exist. Otherwise
                                // it returns the raw registry object, which callers must cast
                                // themselves.
                                return subKey.GetValue(Name);
                            }
                        }
                    }
                }
            }
            catch (Exception Excep)
            {
                System.Diagnostics.Trace.WriteLine("[CommonUtils]GetUserDatabase, get reg db:" + Excep.Message);
            }
            return null;
        }

        /// <summary>
        /// Gets the reg value.
        /// </summary>
        /// <param name="Key">The key.</param>
        /// <param name="Name">The name.</param>
        /// <returns>The .</returns>
        public static object GetRegValue(System.String Key, System.String Name)
        {
                        try
            {
                // The Default view follows the bitness of the process, unlike GetGladRegValue,
                // which always uses the 32-bit view.
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                        Microsoft.Win32.RegistryView.Default))
                {
                    if (baseKey != null)
                    {
                        using (Microsoft.Win32.RegistryKey subKey = baseKey.OpenSubKey(Key))
                        {
                            if (subKey != null)
                            {
                                return subKey.GetValue(Name);
                            }
                        }
                    }
                }
            }
            catch (Exception Excep)
            {
                System.Diagnostics.Trace.WriteLine("[GetRegValue]GetUserDatabase, get reg db:" + Excep.Message);
            }
            return null;
        }

        /// <summary>
        /// Gets the current user reg value.
        /// </summary>
        /// <param name="Key">The key.</param>
        /// <param name="Name">The name.</param>
        /// <returns>The .</returns>
        public static object GetCurrentUserRegValue(System.String Key, System.String Name)
        {
                        try
            {
                // Same lookup as GetRegValue but under HKEY_CURRENT_USER, so the result depends on
                // the user the process runs as.
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser,
                                                        Microsoft.Win32.RegistryView.Default))
                {
                    if (baseKey != null)
                    {
                        using (Microsoft.Win32.RegistryKey subKey = baseKey.OpenSubKey(Key))
                        {
                            if (subKey != null)
                            {
                                return subKey.GetValue(Name);
                            }
                        }
                    }
                }
            }
            catch (Exception Excep)
            {
                System.Diagnostics.Trace.WriteLine("[GetRegValue]GetUserDatabase, get reg db:" + Excep.Message);
            }
            return null;
        }


        /// <summary>
        /// Is the cur user win 10 dark mode enabled
        /// </summary>
        /// <returns></returns>
        public static bool IsWin10DarkMode()
        {
             bool retVal = false;

            try
            {
                // Windows stores AppsUseLightTheme as a DWORD, where 0 means apps use the dark
                // theme. A missing value or key leaves the result false.
                object themeMode = CommonUtils.GetCurrentUserRegValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme");
                if (themeMode != null)
                {
                    // The value is compared through its string form, so a DWORD 0 matches "0" and
                    // any other value counts as light mode.
                    if ("0".Equals(themeMode.ToString()))
                    {
                        retVal = true;
                    }        
                }
            }
            catch(Exception)
            {
            }

            return retVal;
        }
    }
}
