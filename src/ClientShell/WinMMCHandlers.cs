/*
 * Exposes the local client's sync, backup, restore, scheduled-task and folder controls as HTTP
 * endpoints on LocalWebServer under /clientctrl/. Initialize binds each path string to a static
 * handler that takes an HttpListenerContext, and Uninitialize unbinds paths by the same strings. A
 * handler that needs input reads the whole request body as text: an id, a folder path, a JSON or
 * other blob passed through unparsed, or two values on separate lines. It forwards that text to a
 * backend class such as ClientBackupMgr, TaskScheduler, FileServer or AttachedFolders, then
 * answers through LocalWebServer.SendResponse with Success or Failure and a string payload. Each
 * handler wraps its work in try/catch, traces any exception with its own tag and returns the
 * exception text as a Failure payload.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace ClientShell
{
    /// <summary>
    /// Has no fields and only static members, so the handlers keep nothing between requests; any
    /// state they share lives in the backend classes they call.
    /// </summary>
    public class WinMMCHandlers
    {
        /// <summary>
        /// Binds each endpoint path to its handler. The exact strings here are the names callers
        /// send, including the spellings edittargetfoder, addtargetfoders, deletetargetfoder and
        /// getbackuptargetfoledrs. Renaming a path means changing every caller and any matching
        /// RemoveRequestHandler line in Uninitialize, or the two methods stop agreeing on which
        /// paths exist.
        /// </summary>
        public static void Initialize()
        {
            // Status and identity endpoints: overall client state, a system summary with sync
            // progress, sign-out, the branded product icon, and the lists of scheduled and
            // system-failed tasks. None of these six handlers reads the request body.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/status", HandleGetStatus);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/sysinfo", HandleGetSysInfo);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/signout", HandleSignout);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/prodicon", HandleGetProdIcon);            
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getscheduledtasks", HandleGetScheduledTasks);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getsystemfailedtasks", HandleGetSystemFailedTasks);

            // Combined sync-task endpoints. Pause and resume act on TaskScheduler's sync task as a
            // whole and read no body, while enablequicktrack needs a body that bool.Parse accepts.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/syncstatus", HandleGetSyncStatus);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/pausesynctask", HandlePauseSyncTask);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/resumesynctask", HandleResumeSyncTask);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/enablequicktrack", HandleEnableQuickTrack);            

            // Per-task control; each of these four handlers reads the whole body as taskId and
            // passes it to a TaskScheduler method without any validation.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/pausetask", HandlePauseTask);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/resumetask", HandleResumeTask);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/forcestart", HandleForceStartTask);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/deletetask", HandleDeleteTask);

            // Subtask listings for one taskId. Both return a JSON array and substitute an empty
            // list when SubTaskMgr returns null, so the payload is "[]" rather than "null".
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/pendingsubtasks", HandlePendingSubtasks);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/failedsubtasks", HandleFailedSubtasks);

            // Running subtasks come from TaskScoreBoard rather than SubTaskMgr, but the reply has
            // the same shape: a JSON array, empty when nothing is returned.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/runningsubtasks", HandleGetRunningTasks);            

            // Task statistics. taskstats and getstaskinfoex1 return counters serialized with
            // Json.NET; deletesubtask takes two newline-separated values, the second of which must
            // parse as an Int32.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/taskstats", HandleTaskStats);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getstaskinfoex1", HandleGetSTaskInfoEx1);            
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/deletesubtask", HandleDeleteSubtask);

            // Backup-set endpoints. Each forwards the raw body, or nothing for getbackupsets, to
            // ClientBackupMgr and sends back the returned Result's Context string on success or
            // its Reason on failure.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getbackupsets", HandleGetBackupSets);            
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getbackupsetstatus", HandleGetBackupSetStatus);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/pausebackupset", HandlePauseBackupSet);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/resumebackupset", HandleResumeBackupSet);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/forcestartbackupset", HandleForceStartBackupSet);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/addbackupsetsnapshot", HandleAddBackupSetSnapshot);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/deletebackupset", HandleDeleteBackupSet);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/edittargetfoder", HandleEditTargetFolder);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/addtargetfoders", HandleAddTargetFolders);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/deletetargetfoder", HandleDeleteTargetFolder);

            // Snapshot enumeration and directory listing, for this device and for other devices;
            // the body is handed to ClientBackupMgr unparsed as an operands string.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/enumsnapshots", HandleEnumSnapshots);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/enumdevicesnapshots", HandleEnumDeviceSnapshots);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/listsnapshot", HandleListSnapshotDir);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/listdevicesnapshot", HandleListDeviceSnapshotDir);

            // Backup run history, pending subtasks and per-status subtask counts, each backed by a
            // ClientBackupMgr query that returns a Result.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getbackuptaskruns", HandleGetBackupTaskRuns);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getbackuppendingtasks", HandleGetBackupPendingTasks);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getbackuptaskcountbystatus", HandleGetBackupTaskCountByStatus);
                                                                                            
            // Restore task listing, deletion and retry. Delete and retry read the whole body as
            // restoreTaskId.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getrestoretasks", HandleGetRestoreTasks);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/deleterestoretask", HandleDeleteRestoreTask);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/retryrestoretask", HandleRetryRestoreTask);

            // Device enumeration and user settings come from the namespace API and are serialized
            // to JSON here. The remaining restore endpoints in this group forward the body to
            // ClientBackupMgr and relay its Result.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/enumuserdevices", HandleEnumUserDevices);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getusersettings", HandleGetUserSettings);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/addrestoretask", HandleAddRestoreTask);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/addbackupset", HandleAddBackupSet);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getrestoreaudits", HandleGetRestoreAudits);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getrestorependingtasks", HandleGetRestorePendingTasks);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getrestorependingtaskcount", HandleGetRestorePendingTaskCount);            
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getrestoretask", HandleGetRestoreTask);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getrestoretaskitems", HandleGetRestoreTaskItems);

            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getrestorerunningtasks", HandleGetRestoreRunningTasks);

            // Backup-set detail reads for target folders and schedule settings.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getbackuptargetfoledrs", HandleGetBackupSetTargetFolders);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getbackupschedule", HandleGetBackupSetSchedule);

            // Backup-set edits. setbackupsetname takes two newline-separated values;
            // saveschedulesetting forwards the raw body.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/setbackupsetname", HandleSetBackupSetName);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/saveschedulesetting", HandleSaveBackupScheduleSetting);            

            // purgecache reads no body and replies Success even when ClientOSEnv.DotNetOnlyClient
            // skips the purge.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/purgecache", HandlePurgeCache);

            // attachfolder takes two newline-separated values. getattachfolders returns the
            // current list serialized with Json.NET.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/attachfolder", HandleAttachFolder);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getattachfolders", HandleGetAttachFolders);

            // Folder sync and exclusion endpoints backed by AttachedFolders, plus the
            // offline-folder list read from FileSysDB.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/stopsync", HandleStopSync);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/detach", HandleDetach);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getexcludedfolders", HandleGetExcludedFolders);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/removeexcludedfolder", HandleRemoveExcludedFolder);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/addexcludedfolder", HandleAddExcludedFolder);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getofflinefolders", HandleGetOfflineFolders);

            // Offline toggling per folder through FileServer. Each reads the folder as the whole
            // body; disableoffline is bound to HandleDisableffline.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/enableoffline", HandleEnableOffline);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/disableoffline", HandleDisableffline);

            // forcedownload passes the body to FileServer.ForceSyncFolder as a cloud folder path.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/forcedownload", HandleForceDownload);

            // Policy endpoints. The read returns the device policy list with the live trace level
            // appended. The write takes a name and a value on two lines.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/getdevicepolicysettings", HandleDevicePolicySettings);
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/setdevicepolicysetting", HandleSetPolicySetting); 
            // logevent writes the first body line to the event log through WinLogEvent, with an
            // optional numeric entry type on the second line.
            PelleNex.LocalWebServer.AddRequestHandler("/clientctrl/logevent", HandleLogEvent);
        }

        /// <summary>
        /// Unbinds endpoint paths. Each string must match the one given to AddRequestHandler in
        /// Initialize exactly, so when an endpoint is added or renamed, its removal line here has
        /// to be added or changed to match.
        /// </summary>
        public static void Uninitialize()
        {
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/status");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/sysinfo");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/signout");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/prodicon");            
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/getscheduledtasks");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/getsystemfailedtasks");

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/syncstatus");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/pausesynctask");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/resumesynctask");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/enablequicktrack");            

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/pausetask");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/resumetask");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/forcestart");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/deletetask");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/pendingsubtasks");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/failedsubtasks");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/runningsubtasks");

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/taskstats");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/getstaskinfoex1");            

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/purgecache");

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/attachfolder");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/getattachfolders");

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/stopsync");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/detach");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/getexcludedfolders");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/removeexcludedfolder");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/addexcludedfolder");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/getofflinefolders");

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/enableoffline");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/disableoffline");

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/forcedownload");

            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/getdevicepolicysettings");
            PelleNex.LocalWebServer.RemoveRequestHandler("/clientctrl/setdevicepolicysetting"); 
        }

        /// <summary>
        /// Reads the whole body as a folder path, hands it to FileServer.EnableOfflineEx and
        /// replies Success with an empty payload once that call returns. The string is not trimmed
        /// or checked, so an empty body or a trailing newline from the caller reaches
        /// EnableOfflineEx as is.
        /// </summary>
        static void HandleEnableOffline(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                // StreamReader defaults to UTF-8 with byte-order-mark detection, so a path in
                // another encoding arrives garbled; the same applies to every handler below that
                // reads the body this way.
                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String folder = reader.ReadToEnd();

                FileServer.EnableOfflineEx(folder);

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                // The catch reports the full exception text, stack trace included, as the Failure
                // payload; callers see that string rather than a short message.
                PelleNex.GTrace.TraceE("[HandleEnableOffline][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Mirrors HandleEnableOffline but calls FileServer.DisableOffline. An empty body passes an
        /// empty string, since nothing here checks the folder before the call. Success carries no
        /// payload.
        /// </summary>
        static void HandleDisableffline(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String folder = reader.ReadToEnd();
                FileServer.DisableOffline(folder);

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleDisableffline][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }

        }

        /// <summary>
        /// Reads the body as cloudFolder and asks FileServer.ForceSyncFolder to sync it. Success is
        /// sent as soon as that call returns without throwing; the reply carries no result from the
        /// sync itself.
        /// </summary>
        static void HandleForceDownload(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String cloudFolder = reader.ReadToEnd();

                FileServer.ForceSyncFolder(cloudFolder);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleForceDownload][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Passes the raw body to AttachedFolders.AddExcludFolder. That call returns nothing that
        /// is checked, so the reply is Success whenever it does not throw, whether or not the
        /// folder was already excluded.
        /// </summary>
        static void HandleAddExcludedFolder(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String folder = reader.ReadToEnd();

                AttachedFolders.AddExcludFolder(folder);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleAddExcludedFolder][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reverse of HandleAddExcludedFolder. The untrimmed body goes to
        /// AttachedFolders.RemoveExcludedFolder, so the string must match the stored entry exactly
        /// as far as this handler is concerned; Success means only that no exception was raised.
        /// </summary>
        static void HandleRemoveExcludedFolder(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String folder = reader.ReadToEnd();

                AttachedFolders.RemoveExcludedFolder(folder);

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleRemoveExcludedFolder][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reads the whole body as nameToDetach and calls AttachedFolders.Detach. The catch traces
        /// under the tag [Deatch], so search logs for that string when tracking failures of this
        /// endpoint.
        /// </summary>
        static void HandleDetach(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String nameToDetach = reader.ReadToEnd();

                AttachedFolders.Detach(nameToDetach);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[Deatch][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reads the body as a folder and calls AttachedFolders.StopTwoWaySync on it. Errors are
        /// traced under [StopSync] rather than the handler's full name.
        /// </summary>
        static void HandleStopSync(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String folder = reader.ReadToEnd();           

                AttachedFolders.StopTwoWaySync(folder);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[StopSync][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Turns quick task tracking on or off through RunningScheduledTask.EnableQuickTaskTrack.
        /// </summary>
        static void HandleEnableQuickTrack(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String value = reader.ReadToEnd();

                // bool.Parse accepts "true" or "false" in any letter case, with surrounding
                // whitespace allowed. Any other body, including an empty one, throws
                // FormatException, and the catch replies Failure before EnableQuickTaskTrack is
                // reached.
                RunningScheduledTask.EnableQuickTaskTrack(bool.Parse(value));

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleEnableQuickTrack][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Attaches a local folder through FileServer.AttachLocalFolder using two newline-separated
        /// values from the body. This is one of the few handlers in this file that inspects a
        /// backend status code instead of relying only on exceptions.
        /// </summary>
        static void HandleAttachFolder(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String allValue = reader.ReadToEnd();

                // Splitting on '\n' must give exactly two parts. For example, "A\nB" passes, while
                // "A\nB\n" gives three parts, the last empty, and is rejected. A CRLF body still
                // passes because Trim below strips the '\r' left on the first part.
                String[] paras = allValue.Split('\n');
                if (paras.Length != 2)
                {
                    PelleNex.GTrace.TraceE("[AttachFolder][badpara]" + allValue);
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, "Bad parameter");
                    return;
                }

                // The trimmed parts become the first and second arguments of AttachLocalFolder, in
                // that order.
                PelleNex.WOSRESULT wosResult = FileServer.AttachLocalFolder(paras[0].Trim(),
                    paras[1].Trim());
                if (!wosResult.Success)
                {
                    // A WOSRESULT that is not Success is turned into a readable Failure payload.
                    // The WR_ACCESS_DENIED code gets fixed text, and any other code reports the
                    // result's Reason after the "failed to attach:" prefix.
                    if (wosResult.mErrorCode == FileServer.WR_ACCESS_DENIED)
                        PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, "failed to attach: Access Denied");
                    else
                        PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, "failed to attach:" + wosResult.Reason);
                }
                else
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");                                
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[AttachFolder][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Stores one policy setting by name through ClientPolicySettings.SetPolicySetting. When
        /// the name is a trace-level setting, it also applies the level at once through
        /// TraceCounterWin.
        /// </summary>
        static void HandleSetPolicySetting(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String allValue = reader.ReadToEnd();

                String[] paras = allValue.Split('\n');
                // The body must be exactly name and value on two lines; more or fewer parts are
                // traced and rejected with "Bad parameter" before anything is stored.
                if (paras.Length != 2)
                {
                    PelleNex.GTrace.TraceE("[HandleSetPolicySetting][badpara]" + allValue);
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, "Bad parameter");
                    return;
                }

                // The trace-level name is matched case-insensitively in both the plain form and
                // the "@1" form. The "@1" form is the name HandleDevicePolicySettings adds to its
                // reply, so a value read from that endpoint can be written back here.
                if (String.Compare(paras[0].Trim(), "TraceLevel@1", true) == 0 ||
                    String.Compare(paras[0].Trim(), "TraceLevel", true) == 0)
                {
                    // UInt32.Parse throws for an empty, non-numeric, negative or too-large value.
                    // The empty catch swallows that, so the live trace level stays as it was while
                    // the raw string is still stored by SetPolicySetting below.
                    try
                    {
                        TraceCounterWin.SetTraceLevel(UInt32.Parse(paras[1].Trim()));
                    }
                    catch (System.Exception)
                    {
                    }                    
                }

                // Runs for every well-formed name, trace level included, after the trace-level
                // step; both parts are trimmed so a CRLF body does not leave '\r' in the stored
                // value.
                PelleNex.ClientPolicySettings.SetPolicySetting(paras[0].Trim(),
                    paras[1].Trim());

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleSetPolicySetting][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Writes a message to the event log through WinLogEvent.Log. The body is message and type
        /// on two lines, so the message itself cannot contain a newline without the request being
        /// rejected.
        /// </summary>
        static void HandleLogEvent(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String allValue = reader.ReadToEnd();

                String[] paras = allValue.Split('\n');
                if (paras.Length != 2)
                {
                    PelleNex.GTrace.TraceE("[HandleLogEvent][badpara]" + allValue);
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, "Bad parameter");
                    return;
                }

                // Information is the fallback used whenever the second line does not parse.
                System.Diagnostics.EventLogEntryType entryType = System.Diagnostics.EventLogEntryType.Information;
                try
                {
                    // int.Parse accepts surrounding whitespace, including a trailing '\r'. A
                    // non-numeric value throws into the empty catch and leaves Information. The
                    // cast accepts any int, defined member of EventLogEntryType or not.
                    entryType = (System.Diagnostics.EventLogEntryType)int.Parse(paras[1]);
                }
                catch (System.Exception)
                {
                }

                // paras[0] is passed untrimmed, so any leading or trailing whitespace in the
                // message is written as sent.
                WinLogEvent.Log(paras[0], entryType);

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleLogEvent][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Clears the file cache through FileServer.PurgeCache, except when
        /// ClientOSEnv.DotNetOnlyClient is true. In that case nothing is called and the reply is
        /// still Success, so callers cannot tell the two cases apart from the result code.
        /// </summary>
        static void HandlePurgeCache(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                if (!PelleNex.ClientOSEnv.DotNetOnlyClient)
                   FileServer.PurgeCache();

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[purgecache][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }  
        }
            
        /// <summary>
        /// Pauses the sync task through TaskScheduler.PauseSyncTask. No body is read, and the reply
        /// is Success with an empty payload whenever the call does not throw.
        /// </summary>
        static void HandlePauseSyncTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                PelleNex.TaskScheduler.PauseSyncTask();

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandlePauseSyncTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }  
        }

        /// <summary>
        /// Counterpart of HandlePauseSyncTask; calls TaskScheduler.ResumeSyncTask and replies in
        /// the same way.
        /// </summary>
        static void HandleResumeSyncTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                PelleNex.TaskScheduler.ResumeSyncTask();

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleResumeSyncTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            } 
        }

        /// <summary>
        /// Reads the body as taskId and calls TaskScheduler.PauseScheduledTask. The id is not
        /// trimmed or checked, so an unknown or malformed id is handled only by whatever
        /// TaskScheduler does with it.
        /// </summary>
        static void HandlePauseTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                PelleNex.TaskScheduler.PauseScheduledTask(taskId);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandlePauseTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reads taskId from the body and calls TaskScheduler.ResumeScheduledTask; same reply rules
        /// as HandlePauseTask.
        /// </summary>
        static void HandleResumeTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                PelleNex.TaskScheduler.ResumeScheduledTask(taskId);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleResumeTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reads taskId from the body and calls TaskScheduler.DeleteScheduledTask. Success carries
        /// an empty payload, so a caller that needs to confirm the removal must list the tasks
        /// again through getscheduledtasks.
        /// </summary>
        static void HandleDeleteTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                PelleNex.TaskScheduler.DeleteScheduledTask(taskId);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleDeleteTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Forwards the raw body to ClientBackupMgr.GetBackupSetStatus. On success the reply
        /// payload is the Result's Context string, passed through without re-serializing.
        /// </summary>
        static void HandleGetBackupSetStatus(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetBackupSetStatus(body);
                // A Result whose Success is false makes its Reason the Failure payload; nothing is
                // traced on this path, only in the catch.
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);                    
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);                                
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetBackupSetStatus][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Forwards the body to ClientBackupMgr.GetRestoreAuditEx and relays Context on success or
        /// Reason on failure. The body's format is defined by that method, since it is passed
        /// through unchanged.
        /// </summary>
        static void HandleGetRestoreAudits(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetRestoreAuditEx(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetRestoreAudits][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Returns restore subtasks that are still pending, using
        /// ClientBackupMgr.GetRestorePendingSubTasks with the raw body as its argument.
        /// </summary>
        static void HandleGetRestorePendingTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetRestorePendingSubTasks(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetRestorePendingTasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Despite the path name getrestorependingtaskcount, this calls
        /// ClientBackupMgr.GetRestoreSubTaskCountByStatus, so the body carries whatever status
        /// selection that method expects.
        /// </summary>
        static void HandleGetRestorePendingTaskCount(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetRestoreSubTaskCountByStatus(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetRestorePendingTaskCount][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Fetches one restore task through ClientBackupMgr.GetRestoreTask using the body as its
        /// argument, and relays Context or Reason.
        /// </summary>
        static void HandleGetRestoreTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetRestoreTask(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetRestoreTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Lists the items of a restore task through ClientBackupMgr.GetRestoreTaskItems, with the
        /// same relay of Context on success and Reason on failure.
        /// </summary>
        static void HandleGetRestoreTaskItems(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetRestoreTaskItems(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetRestoreTaskItems][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Queries running restore tasks through ClientBackupMgr.GetRestoreRunningTasks. Unlike
        /// HandleGetRunningTasks, this reads from the backup manager, not TaskScoreBoard.
        /// </summary>
        static void HandleGetRestoreRunningTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetRestoreRunningTasks(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetRestoreRunningTasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Reads the body as deviceId and fetches user settings through
        /// NamespaceAPI.XAGetUserSettings, then serializes the result with Json.NET itself rather
        /// than relaying a Context string.
        /// </summary>
        static void HandleGetUserSettings(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String deviceId = reader.ReadToEnd();

                user.MetaResult myResult = PelleNex.NamespaceAPI.XAGetUserSettings(deviceId);
                // A null result becomes an empty MetaResult, so the payload is always a JSON
                // object. The reply is Success even when that object reports failure, so callers
                // must check its own fields.
                if (myResult == null)
                    myResult = new user.MetaResult();
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(myResult, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetUserSettings][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reads schedule settings for a backup set through
        /// ClientBackupMgr.GetBackupSetScheduleSettings. HandleSaveBackupScheduleSetting is the
        /// write side, through SaveBackupSetScheduleSettings.
        /// </summary>
        static void HandleGetBackupSetSchedule(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetBackupSetScheduleSettings(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetBackupSetSchedule][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reads the body as backupSetId and returns past runs from
        /// ClientBackupMgr.GetPastBackupRuns.
        /// </summary>
        static void HandleGetBackupTaskRuns(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String backupSetId = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetPastBackupRuns(backupSetId);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetBackupTaskRuns][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }

        }

        /// <summary>
        /// Lists pending backup subtasks for display through
        /// ClientBackupMgr.GetDisplayPendingSubTasks, as distinct from SubTaskMgr.GetPendingTasks
        /// used by HandlePendingSubtasks.
        /// </summary>
        static void HandleGetBackupPendingTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetDisplayPendingSubTasks(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetBackupPendingTasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Returns backup subtask counts grouped by status through
        /// ClientBackupMgr.GetSubTaskCountByStatus; the restore-side equivalent is
        /// HandleGetRestorePendingTaskCount.
        /// </summary>
        static void HandleGetBackupTaskCountByStatus(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetSubTaskCountByStatus(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetBackupTaskCountByStatus][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }        

        /// <summary>
        /// Returns the target folders of a backup set through
        /// ClientBackupMgr.GetBackupSetTargetFolders. The three target-folder edit endpoints change
        /// this list.
        /// </summary>
        static void HandleGetBackupSetTargetFolders(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetBackupSetTargetFolders(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetBackupSetTargetFolders][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }



        /// <summary>
        /// Reads the body as backupSetId and pauses that set through
        /// ClientBackupMgr.PauseBackupSet. Unlike the scheduled-task pause, this relays the backend
        /// Result, so a refused pause comes back as Failure with a Reason.
        /// </summary>
        static void HandlePauseBackupSet(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String backupSetId = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.PauseBackupSet(backupSetId);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandlePauseBackupSet][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Resumes a backup set through ClientBackupMgr.ResumeBackupSet, relaying its Context on
        /// success or its Reason on failure.
        /// </summary>
        static void HandleResumeBackupSet(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String backupSetId = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.ResumeBackupSet(backupSetId);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleResumeBackupSet][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Deletes a backup set through ClientBackupMgr.DeleteBackupSet, with backupSetId read as
        /// the whole body. No confirmation step exists at this layer, so one request is enough to
        /// delete the set.
        /// </summary>
        static void HandleDeleteBackupSet(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String backupSetId = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.DeleteBackupSet(backupSetId);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleDeleteBackupSet][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

       

        /// <summary>
        /// Reads the body as restoreTaskId and deletes that restore task through
        /// ClientBackupMgr.DeleteRestoreTask.
        /// </summary>
        static void HandleDeleteRestoreTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String restoreTaskId = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.DeleteRestoreTask(restoreTaskId);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleDeleteRestoreTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Retries a restore task through ClientBackupMgr.RetryRestoreTask, with restoreTaskId read
        /// as the whole body.
        /// </summary>
        static void HandleRetryRestoreTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String restoreTaskId = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.RetryRestoreTask(restoreTaskId);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleRetryRestoreTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Creates a restore task from the body text, read as restoreTaskStr, through
        /// ClientBackupMgr.AddRestoreTask. The string's layout is whatever that method parses; the
        /// handler does not look inside it.
        /// </summary>
        static void HandleAddRestoreTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String restoreTaskStr = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.AddRestoreTask(restoreTaskStr);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleAddRestoreTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Creates a backup set from the body through ClientBackupMgr.AddNewBackupSet and relays
        /// the Result. A new set is returned as the Context string when the backend succeeds.
        /// </summary>
        static void HandleAddBackupSet(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.AddNewBackupSet(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleAddBackupSet][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Starts a backup set at once through ClientBackupMgr.ForceStartBackupSet. Compare
        /// HandleForceStartTask, which starts a scheduled task through TaskScheduler and ignores
        /// any result.
        /// </summary>
        static void HandleForceStartBackupSet(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String backupSetId = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.ForceStartBackupSet(backupSetId);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleForceStartBackupSet][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Changes a backup-set target folder through ClientBackupMgr.EditTargetFolder, passing the
        /// body unchanged.
        /// </summary>
        static void HandleEditTargetFolder(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.EditTargetFolder(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleEditTargetFolder][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Adds target folders through ClientBackupMgr.AddTargetFolder. The path is addtargetfoders
        /// and the backend method name is singular, but the whole body, whatever it lists, goes in
        /// one call.
        /// </summary>
        static void HandleAddTargetFolders(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.AddTargetFolder(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleAddTargetFolders][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }       
        }

        /// <summary>
        /// Removes a target folder through ClientBackupMgr.DeleteTargetFolder using the raw body.
        /// </summary>
        static void HandleDeleteTargetFolder(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.DeleteTargetFolder(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleDeleteTargetFolder][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Lists snapshots through ClientBackupMgr.GetSnapshots, passing the body as operands
        /// without splitting it.
        /// </summary>
        static void HandleEnumSnapshots(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String operands = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetSnapshots(operands);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleEnumSnapshots][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Device-level counterpart of HandleEnumSnapshots; it calls
        /// ClientBackupMgr.GetDeviceSnapshots with the same untouched operands string.
        /// </summary>
        static void HandleEnumDeviceSnapshots(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String operands = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.GetDeviceSnapshots(operands);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleEnumDeviceSnapshots][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Lists one directory inside a snapshot through ClientBackupMgr.ListSnapshotDir. Whatever
        /// identifies the snapshot and the directory is carried in operands and parsed by the
        /// backend.
        /// </summary>
        static void HandleListSnapshotDir(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String operands = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.ListSnapshotDir(operands);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleListSnapshotDir][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Device-level counterpart of HandleListSnapshotDir, calling
        /// ClientBackupMgr.ListDeviceSnapshotDir.
        /// </summary>
        static void HandleListDeviceSnapshotDir(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String operands = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.ListDeviceSnapshotDir(operands);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleListDeviceSnapshotDir][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Renames a backup set through ClientBackupMgr.SetBackupSetName, taking two
        /// newline-separated values from the body.
        /// </summary>
        static void HandleSetBackupSetName(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();
                // Only the first two parts are used and neither is trimmed. A body such as "X\nY"
                // passes "X" and "Y"; a body with no newline makes strs[1] throw, and the catch
                // replies Failure with the exception text. A CRLF body leaves '\r' at the end of
                // the first value.
                string[] strs = body.Split('\n');
                user.Result ret = PelleNex.ClientBackupMgr.SetBackupSetName(strs[0], strs[1]);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleSetBackupSetName][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Saves backup schedule settings through ClientBackupMgr.SaveBackupSetScheduleSettings,
        /// passing the raw body and relaying the Result.
        /// </summary>
        static void HandleSaveBackupScheduleSetting(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.SaveBackupSetScheduleSettings(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleSaveBackupScheduleSetting][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Adds a snapshot to a backup set through ClientBackupMgr.AddSnapshot with the body as its
        /// argument.
        /// </summary>
        static void HandleAddBackupSetSnapshot(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();

                user.Result ret = PelleNex.ClientBackupMgr.AddSnapshot(body);
                if (ret == null || (!ret.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, ret.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, ret.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleAddBackupSetSnapshot][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reads taskId and starts that scheduled task at once through
        /// TaskScheduler.StartNowScheduledTask. Nothing is checked afterwards, so Success means
        /// only that the call did not throw.
        /// </summary>
        static void HandleForceStartTask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                PelleNex.TaskScheduler.StartNowScheduledTask(taskId);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleForceStartTask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Replies with BrandingMgrBase.ProductIcon as the payload.
        /// </summary>
        static void HandleGetProdIcon(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                // With no branded icon set, the reply is Failure with a single space as payload,
                // not an error message; callers can use that Failure to fall back to a default
                // icon.
                if (String.IsNullOrEmpty(PelleNex.BrandingMgrBase.ProductIcon))
                {
                    PelleNex.GTrace.TraceI("use default icon");
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, " ");
                    return;
                }
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, 
                    PelleNex.BrandingMgrBase.ProductIcon);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetProdIcon][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Signs the client out through the client object held in ClientOSEnv. The payload mirrors
        /// the result code as the text "true" or "false".
        /// </summary>
        static void HandleSignout(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                // With no client object there is nothing to log out, so the reply is Failure
                // "false" and nothing is called.
                if (PelleNex.ClientOSEnv.GladClient == null)
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, "false");                                            
                    return;
                }
                PelleNex.ClientOSEnv.GladClient.LogoutClient(true);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "true");                                            
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleSignout][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Builds a ClientCtrlStatus snapshot of the shell and returns it through its own GetString
        /// serializer.
        /// </summary>
        static void HandleGetStatus(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                PelleNex.ClientCtrlStatus status = new PelleNex.ClientCtrlStatus();
                status.ClientShellState = PelleNex.ClientCtrl.ClientShellState;
                // The four mount fields are always "n/a" in this handler, whatever the state.
                status.MountProcess = "n/a";
                status.MountShare = "n/a";
                status.MountLoc = "n/a";
                status.MountShareLoc = "n/a";
                status.MainColorCode = PelleNex.BrandingMgrBase.ProductColodCode;


                // Session, user and branding fields are filled only in the Mounted state; in any
                // other state they keep whatever defaults ClientCtrlStatus gives them.
                if (PelleNex.ClientCtrl.ClientShellState == PelleNex.ClientState.Mounted)
                {
                    status.AccessPoint = PelleNex.ClientCtrl.AccessPoint;
                    status.SessionToken = PelleNex.ClientCtrl.SessionToken;
                    status.InstanceId = PelleNex.ClientCtrl.InstanceId;
                    status.UserName = PelleNex.ClientCtrl.CurrentUser.Email;
                    status.SystrayIconLoc = PelleNex.BrandingMgrBase.SysTrayIconLoc;
                    status.UserId = PelleNex.ClientCtrl.SessionUserId;


                    // DnsSafeHost keeps only the host name of AccessPoint, without scheme, port or
                    // path. A relative or malformed AccessPoint makes the Uri constructor throw,
                    // and the whole status request then fails through the catch.
                    status.CookieDomain = new Uri(status.AccessPoint).DnsSafeHost;
                    status.ProductName = PelleNex.BrandingMgrBase.ProductName;

                    String appIcon = PelleNex.BrandingMgrBase.ProductIcon;
                    if (!String.IsNullOrEmpty(appIcon))
                    {
                        // A leading '/' means a server-relative path, so AccessPoint is prefixed.
                        // For example, "/icons/app.png" becomes AccessPoint followed by
                        // "/icons/app.png"; any other value is used as given.
                        if (appIcon.StartsWith("/"))
                            status.ProductIcon = PelleNex.ClientCtrl.AccessPoint + appIcon;
                        else
                            status.ProductIcon = appIcon;
                        PelleNex.GTrace.TraceI("[AppIcon]" + status.ProductIcon);
                    }
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, status.GetString());
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetStatus][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Returns the offline folders from FileSysDB as a JSON array of NamedValue. Unlike the
        /// task lists, a null list is not replaced, so it would serialize as "null". The payload is
        /// also traced at info level.
        /// </summary>
        static void HandleGetOfflineFolders(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                List<user.NamedValue> offlineFolders = PelleNex.FileSysDB.GetOfflineFolders();                
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(offlineFolders, Newtonsoft.Json.Formatting.None);
                PelleNex.GTrace.TraceI("[websvr]HandleGetOfflineFolders:jsonResponse: " + jsonResonse);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetOfflineFolders][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Returns the device policy settings serialized with Json.NET.
        /// </summary>
        static void HandleDevicePolicySettings(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                user.MetaResult myResult = PelleNex.ClientPolicySettings.GetDevicePolicySettings();
                // The live trace level is appended as "TraceLevel@1" only when the result
                // succeeded and has a list. That name is one of the two that
                // HandleSetPolicySetting matches to apply a level, so the UI can read and write it
                // through the same name.
                if (myResult != null && myResult.Success && myResult.MetaList != null)
                {
                    user.NamedValue myV = new user.NamedValue();
                    myV.Name = "TraceLevel@1";
                    // Concatenating with "" turns the numeric trace level into its decimal string,
                    // since NamedValue.Value is filled with text here.
                    myV.Value = "" + PelleNex.ClientOSEnv.GetTraceLevel();
                    myResult.MetaList.Add(myV);
                }
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(myResult, Newtonsoft.Json.Formatting.None);
                PelleNex.GTrace.TraceI("[websvr]HandleDevicePolicySettings:jsonResponse: " + jsonResonse);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleDevicePolicySettings][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Serializes the string list from AttachedFolders.GetExcludedFolders with Json.NET, traces
        /// it at info level and replies Success.
        /// </summary>
        static void HandleGetExcludedFolders(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                List<String> list = AttachedFolders.GetExcludedFolders("");
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.None);
                PelleNex.GTrace.TraceI("[websvr]HandleGetExcludedFolders:jsonResponse: " + jsonResonse);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetExcludedFolders][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Serializes the attached folders as GladLinkedFolder objects with Json.NET. A null list
        /// serializes as "null", since no empty list is substituted here. Errors are traced under
        /// [getattachfolders].
        /// </summary>
        static void HandleGetAttachFolders(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                List<user.GladLinkedFolder> list = AttachedFolders.GetAttachedFolders();
      
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.None);
                PelleNex.GTrace.TraceI("[websvr]HandleGetAttachedFolders:jsonResponse: " + jsonResonse);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[getattachfolders][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Returns SubTaskMgr's system-failed subtasks as a JSON array, replacing null with an
        /// empty list so callers always get "[]" or a populated array.
        /// </summary>
        static void HandleGetSystemFailedTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                List<PelleNex.SubTask> systemFailedList =
                    PelleNex.SubTaskMgr.GetSystemFailedTasks();
                if (systemFailedList == null)
                    systemFailedList = new List<PelleNex.SubTask>();
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(systemFailedList, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetSystemFailedTasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Serializes TaskScheduler's scheduled task list, with null replaced by an empty list. The
        /// ids in this list are what the pausetask, resumetask, forcestart and deletetask endpoints
        /// expect as their body.
        /// </summary>
        static void HandleGetScheduledTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                List<PelleNex.WOSCheduledTask> taskList =
                    PelleNex.TaskScheduler.GetScheduleTasks();
                if (taskList == null)
                    taskList = new List<PelleNex.WOSCheduledTask>();
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(taskList, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);                                            
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetScheduledTasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }        
        }

        /// <summary>
        /// Reads taskId from the body and returns that task's pending subtasks from
        /// SubTaskMgr.GetPendingTasks as a JSON array, empty when null comes back.
        /// </summary>
        static void HandlePendingSubtasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                List<PelleNex.SubTask> subTask =
                    PelleNex.SubTaskMgr.GetPendingTasks(taskId);
                if (subTask == null) subTask = new List<PelleNex.SubTask>();
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(subTask, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandlePendingSubtasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }        
        }

        /// <summary>
        /// Same shape as HandlePendingSubtasks but reads failed subtasks through
        /// SubTaskMgr.GetFailedTasks.
        /// </summary>
        static void HandleFailedSubtasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                List<PelleNex.SubTask> subTask =
                    PelleNex.SubTaskMgr.GetFailedTasks(taskId);
                if (subTask == null) subTask = new List<PelleNex.SubTask>();
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(subTask, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);                                            
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleFailedSubtasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }        
        }

        /// <summary>
        /// Returns the running subtasks for taskId from TaskScoreBoard as WOSTaskScoreBoardTask
        /// objects; null becomes an empty array.
        /// </summary>
        static void HandleGetRunningTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                List<PelleNex.WOSTaskScoreBoardTask> runningTask =
                    TaskScoreBoard.GetRunningTasks(taskId);
                if (runningTask == null) runningTask = new List<PelleNex.WOSTaskScoreBoardTask>();
                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(runningTask, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);                                            
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetRunningTasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }        
        }

        /// <summary>
        /// Deletes one subtask through SysControlCore.WOSScheduler_DeleteSubTask. The reply payload
        /// is "done" rather than the empty string used by the other action endpoints.
        /// </summary>
        static void HandleDeleteSubtask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String body = reader.ReadToEnd();
                String[] strs = body.Split('\n');
                // Exactly two lines are required; a wrong count is rejected without the trace that
                // HandleAttachFolder writes in the same case.
                if (strs.Length != 2)
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, "Bad parameter");
                    return;
                }

                // The first line is passed untrimmed as a string, so a CRLF body leaves '\r' on
                // it. The second must parse as Int32, where surrounding whitespace is accepted; a
                // non-numeric value throws and becomes a Failure.
                SysControlCore.WOSScheduler_DeleteSubTask(strs[0], int.Parse(strs[1]));

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, "done");
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleDeleteSubtask][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Returns one task's state and counters as a ClientSyncStatus serialized with Json.NET.
        /// </summary>
        static void HandleTaskStats(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                PelleNex.ClientSyncStatus status = new PelleNex.ClientSyncStatus();

                // Every counter starts at zero and is passed by ref, so any value GetTaskStateEx
                // does not write is reported as 0.
                Int32 taskState = 0;
                Int32 nTotalSubTasks = 0;
                Int32 nTotalSubTasksProcessed = 0;
                Int32 nTotalSubTasksFailed = 0;
                Int32 nTotalSubtasksVerifyErr = 0;

                Int32 Cancelling = 0;
                Int32 Running = 0;

                // A false return sends a fixed "failed to query" Failure without any counters.
                // Only some of the values filled by the call are copied into the reply below.
                if (!PelleNex.TaskScheduler.GetTaskStateEx(taskId, ref taskState, ref nTotalSubTasksProcessed,
                    ref nTotalSubTasks, ref nTotalSubtasksVerifyErr, ref Running,
                    ref nTotalSubTasksFailed, ref Cancelling))
                {
                    PelleNex.GTrace.TraceE("[HandleTaskStats]failed");
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure,
                        "failed to query");
                    return;
                }
                status.Pending = nTotalSubtasksVerifyErr;
                status.Failed = nTotalSubTasksFailed;
                // The raw state integer is cast to SyncTaskStatus without range checking, so the
                // numbering has to agree with what TaskScheduler writes.
                status.TaskStatus = (PelleNex.SyncTaskStatus)taskState;
                status.TotalSub = nTotalSubTasks;

                
                status.Running = Running;

                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(status, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);                        
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleTaskStats][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }        
        }

        /// <summary>
        /// Returns extended counters and sizes for one task as an STaskInfoEx1 object serialized
        /// with Json.NET.
        /// </summary>
        static void HandleGetSTaskInfoEx1(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                System.IO.StreamReader reader = new System.IO.StreamReader(request.InputStream);
                String taskId = reader.ReadToEnd();

                PelleNex.STaskInfoEx1 status = new PelleNex.STaskInfoEx1();

                Int32 nTotalSubTasks = 0;
                Int32 nRunningSubTasks = 0;
                Int32 nTotalSubTasksFailed = 0;
                Int32 nVerify = 0;
                Int32 nTotalSubTasksProcessed = 0;

                Int64 nTotalSize = 0;
                Int64 nTotalSizeProcessed = 0;
                // nSpeed starts at 40*1024, which is 40960; if
                // RunningScheduledTask.GetSTaskInfoEx1 leaves it unchanged, that number is what
                // the reply's Speed carries. The other values start at zero in the same way.
                Int32 nSpeed = 40*1024;
                    

                // A false return sends a fixed "failed to query" Failure, and none of the partly
                // filled values are sent.
                if (!RunningScheduledTask.GetSTaskInfoEx1(taskId,
                                            ref nTotalSubTasks,
                                            ref nRunningSubTasks,
                                            ref nTotalSubTasksFailed,
                                            ref nTotalSubTasksProcessed,
                                            ref nVerify,
                                            ref nTotalSize,
                                            ref nTotalSizeProcessed,
                                            ref nSpeed))
                {
                    PelleNex.GTrace.TraceE("[HandleGetSTaskInfoEx1]failed");
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure,
                        "failed to query");
                    return;
                }
                status.TotalSub = nTotalSubTasks;
                status.Running = nRunningSubTasks;

                status.Failed = nTotalSubTasksFailed;
                status.Verify = nVerify;
                status.Processed = nTotalSubTasksProcessed;

                status.TotalSize = nTotalSize;
                status.Processing = nTotalSizeProcessed;
                status.Speed = nSpeed;

                String jsonResonse = Newtonsoft.Json.JsonConvert.SerializeObject(status, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResonse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetSTaskInfoEx1][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Reports the combined state of all sync tasks. Unlike HandleTaskStats, it serializes the
        /// same ClientSyncStatus type through its own GetString rather than Json.NET.
        /// </summary>
        static void HandleGetSyncStatus(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                PelleNex.ClientSyncStatus status = new PelleNex.ClientSyncStatus();
                Int32 nTotalSubTasks = 0;
                Int32 nTotalSubTasksProcessed = 0;
                Int32 nTotalSubTasksEstimated = 0;
                Int32 nTotalSubTasksFailed = 0;
                Int32 syncTaskState = 0;

                // This call's return value is not checked, so if it fails to fill the counters the
                // reply is still Success with zeros and an Idle-or-zero state cast.
                PelleNex.TaskScheduler.GetCombinedTaskStateEx(
                                        ref syncTaskState, 
                                        ref nTotalSubTasks, 
                                        ref nTotalSubTasksProcessed, 
                                        ref nTotalSubTasksEstimated,
                                        ref nTotalSubTasksFailed);
                status.TotalSub = nTotalSubTasks;

                // Progress carries the processed count and ECount the estimated count as raw
                // numbers; the percentage is computed only in HandleGetSysInfo.
                status.Progress = nTotalSubTasksProcessed;

                status.ECount = nTotalSubTasksEstimated;
                status.Failed = nTotalSubTasksFailed;

                status.TaskStatus = (PelleNex.SyncTaskStatus)syncTaskState;
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, status.GetString());                                            
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetSyncStatus][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Builds the summary panel data: user, server, product, version, feature switches, storage
        /// quota, cache size, transfer speeds, and a sync icon and status line chosen from the
        /// combined task state.
        /// </summary>
        static void HandleGetSysInfo(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                PelleNex.ClientSystemStatus status = new PelleNex.ClientSystemStatus();
                status.UserName = PelleNex.ClientCtrl.CurrentUser.Email;
                status.AccessPoint = PelleNex.ClientCtrl.AccessPoint;

                status.Product = PelleNex.BrandingMgrBase.ProductName;

                // ClientType is the fixed text "Server Agent" for every client that serves this
                // endpoint.
                status.ClientType = "Server Agent";
                status.ClientVersion = PelleNex.ClientOSEnv.ClientVersion;
                // Both switches default to false when the setting is missing, leaving attach and
                // settings enabled.
                status.DisableAttach = PelleNex.WOSSettings.GetBoolean("DisableClientAttach", false);
                status.DisableSetting = PelleNex.WOSSettings.GetBoolean("DisableSettings", false);

                String lastQuota = PelleNex.WOSSettings.GetString("SavedQuota");
                String lastQuotaUsed = PelleNex.WOSSettings.GetString("SavedQuotaUsed");

                // The quota line is blank unless both saved values exist.
                if (String.IsNullOrEmpty(lastQuota) || String.IsNullOrEmpty(lastQuotaUsed))
                {
                    status.StorageQuota = "";
                }
                else
                {
                    // Int64.Parse throws on malformed saved text, and that failure reaches the
                    // outer catch, so the whole sysinfo request fails rather than only the quota
                    // line.
                    Int64 nLastQuota = Int64.Parse(lastQuota);
                    Int64 nLastQuotaUsed = Int64.Parse(lastQuotaUsed);
                    // A saved quota of 0 is shown as unlimited. For example, used 1048576 with
                    // quota 0 gives the FormatBytes text for 1048576 followed by "/Unlimited".
                    if (nLastQuota == 0)
                        status.StorageQuota = PelleNex.CommonUtilsShared.FormatBytes(nLastQuotaUsed) + "/Unlimited";
                    else
                        status.StorageQuota = PelleNex.CommonUtilsShared.FormatBytes(nLastQuotaUsed) + "/" +
                            PelleNex.CommonUtilsShared.FormatBytes(nLastQuota);
                }


                // Joins two 32-bit counter reads into one 64-bit byte count, with counter 85 as
                // the high half and counter 86 as the low half. For example, high 1 and low 0 give
                // 4294967296.
                Int64 nCache = ((Int64)PelleNex.TraceCounter.GetCounter(85u) << 32) | PelleNex.TraceCounter.GetCounter(86u);
                status.CacheSize = PelleNex.CommonUtilsShared.FormatBytes(nCache);

                Int64 nInbound = PelleNex.TraceCounter.WOS_BANDWIDTH_INBOUND;
                Int64 nOutbound = PelleNex.TraceCounter.WOS_BANDWIDTH_OUTBOUND;                

                // The byte counts are divided by 1024.0 and printed with at most two decimals, so
                // 1536 becomes "1.5" and 2048 becomes "2".
                status.UploadSpeed = String.Format("{0:0.##}", (nOutbound / 1024.0));
                status.DownloadSpeed = String.Format("{0:0.##}", (nInbound / 1024.0));                

                Int32 nTotalSubTasks = 0;
                Int32 nTotalSubTasksProcessed = 0;
                Int32 nTotalSubTasksEstimated = 0;
                Int32 nTotalSubTasksFailed = 0;
                Int32 syncTaskState = 0;

                PelleNex.TaskScheduler.GetCombinedTaskStateEx(
                                        ref syncTaskState, 
                                        ref nTotalSubTasks, 
                                        ref nTotalSubTasksProcessed, 
                                        ref nTotalSubTasksEstimated,
                                        ref nTotalSubTasksFailed);

                status.TaskStatus = (PelleNex.SyncTaskStatus)syncTaskState;
                // Each handled state sets both SyncIcon and SyncStatus. A state not listed leaves
                // both at their ClientSyncStatus defaults.
                switch (status.TaskStatus)
                {
                    case PelleNex.SyncTaskStatus.Idle:
                        // Icons are written as HTML character references and decoded to single
                        // characters before being sent.
                        status.SyncIcon = System.Net.WebUtility.HtmlDecode("&#x156;");
                        // Idle with no subtasks left is shown exactly like Completed, with the
                        // same icon and the same "all synced" text.
                        if (nTotalSubTasks == 0)
                        {
                            status.SyncIcon = System.Net.WebUtility.HtmlDecode("&#xF9;");
                            status.SyncStatus = CorrectLable("All data has been synced to Tallanor Cloud.", 25);
                        }
                        else
                            status.SyncStatus = BrandingMgrWin.GetUIString("Sync is pending (%d subtasks remaining)", 30).
                                Replace("%d", "" + nTotalSubTasks);
                        break;
                    case PelleNex.SyncTaskStatus.Processing:
                        status.SyncIcon = System.Net.WebUtility.HtmlDecode("&#x153;");

                        // Skipped when the total is zero, so the division below never has a zero
                        // divisor; SyncProgress then keeps its default.
                        if (nTotalSubTasks != 0)
                        {
                            // The estimated count acts as the fractional part of the processed
                            // count in ten-thousandths of a subtask. For example, 3 processed,
                            // 5000 estimated and 10 total give 35000 * 100 / 100000, which is 35
                            // percent.
                            Double dTotal = nTotalSubTasksProcessed * 10000.0 + nTotalSubTasksEstimated;
                            Double dPercent = dTotal * 100 / (nTotalSubTasks * 10000.0);

                            // The cap of 99.9 followed by the int cast means Processing shows at
                            // most 99; only the Completed or Idle branches show the finished
                            // state.
                            if (dPercent > 99.9)
                                dPercent = 99.9;

                            status.SyncProgress = (int)dPercent;
                        }
                        status.SyncStatus = BrandingMgrWin.GetUIString("Syncing (%d items)", 32).
                            Replace("%d", "" + nTotalSubTasks);
                        break;
                    case PelleNex.SyncTaskStatus.Pausing:
                        status.SyncIcon = System.Net.WebUtility.HtmlDecode("&#x155;");
                        status.SyncStatus = BrandingMgrWin.GetUIString("Sync is paused (%d subtasks remaining)", 29).
                            Replace("%d", "" + nTotalSubTasks);
                        break;
                    case PelleNex.SyncTaskStatus.Error:
                        status.SyncIcon = System.Net.WebUtility.HtmlDecode("&#x154;");
                        status.SyncStatus = BrandingMgrWin.GetUIString("Sync failed (%d subtasks remaining)", 31).
                            Replace("%d", "" + nTotalSubTasks);
                        break;
                    case PelleNex.SyncTaskStatus.Completed:
                        status.SyncIcon = System.Net.WebUtility.HtmlDecode("&#xF9;");
                        status.SyncStatus = CorrectLable("All data has been synced to Tallanor Cloud.", 25);
                        break;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, status.GetString());                        
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetSysInfo][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }


        /// <summary>
        /// Returns all backup sets from ClientBackupMgr.GetAllBackupSets without reading a body,
        /// relaying the Result's Context on success or its Reason on failure.
        /// </summary>
        static void HandleGetBackupSets(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                user.Result backupSetsResult = PelleNex.ClientBackupMgr.GetAllBackupSets();

                if (backupSetsResult == null || (!backupSetsResult.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, backupSetsResult.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, backupSetsResult.Context);                
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetBackupSets][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Returns all restore tasks from ClientBackupMgr.GetRestoreTasks, with no body read; the
        /// same relay rules as HandleGetBackupSets apply.
        /// </summary>
        static void HandleGetRestoreTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                user.Result restoreTasksResult = PelleNex.ClientBackupMgr.GetRestoreTasks();

                if (restoreTasksResult == null || (!restoreTasksResult.Success))
                {
                    PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, restoreTasksResult.Reason);
                    return;
                }

                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, restoreTasksResult.Context);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleGetRestoreTasks][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Lists the signed-in user's devices through NamespaceAPIBase.XAGetOwnDevices, replacing
        /// null with an empty EnumDeviceResult so the Success payload is always a JSON object.
        /// </summary>
        static void HandleEnumUserDevices(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                user.EnumDeviceResult result = PelleNex.NamespaceAPIBase.XAGetOwnDevices();
                if (result == null)
                    result = new user.EnumDeviceResult();
                String jsonResponse = Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None);
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Success, jsonResponse);
                return;
            }
            catch (System.Exception exc)
            {
                PelleNex.GTrace.TraceE("[HandleEnumUserDevices][ex]" + exc.ToString());
                PelleNex.LocalWebServer.SendResponse(context, PelleNex.WebResultCode.Failure, exc.ToString());                
                return;
            }      
        }

        /// <summary>
        /// Looks up the localized text for s at index, then replaces the built-in brand name in it
        /// with BrandingMgrBase.ProductName, so the "all synced" line names the branded product.
        /// Both callers pass index 25.
        /// </summary>
        static String CorrectLable(String s, int index)
        {
            s = BrandingMgrWin.GetUIString(s, index);
            return s.Replace("Tallanor Cloud", PelleNex.BrandingMgrBase.ProductName);
        }
    }
}
