using System;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.ClientFulfillmentService.DTOExtensions;
using Torritix.Core;
using static Torritix.Core.k;
using Torritix.NamedPipe;
using log4net;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public partial class DownloadManager : IDownloadEventHandler
    {
        /// <summary>
        /// Both paths are made full before comparing, so ".." parts cannot climb out of the folder.
        /// The trailing separator keeps "C:\a\bc" from counting as inside "C:\a\b". The case is
        /// ignored.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            var fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.EndsWith(separator)) fullFolder += separator;
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            return fullPath.Length >= fullFolder.Length
                && fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
        void IDownloadEventHandler.HandleEvent(EventAddDigitalDownload evt)
        {
            var dd = evt.DigitalDownload; 

            // An entitlement that is not enabled is kept and tried again on each later pass until
            // it is enabled.
            if (!Controller.Instance.IsEntitlementEnabled(dd))
            {
                _requeueEvents.Enqueue(evt);
                return;
            }

            Log.InfoFormat("Adding DID:{0}-PID:{1}, {2} to Download Manager.", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
            Log.DebugFormat("    IDownloadEventHandler->EventAddDigitalDownload(DID:{0}-PID:{1})", dd.DigitalDownloadID, dd.PackageID);
            if (dd.DownloadLocations == null)
            {
                Log.Error("DigitalDownload.DownloadLocations is null");
                return;
            }
            if (dd.DownloadLocations.Count == 0)
            {
                Log.FatalFormat("Payload.DownloadLocations has count of 0 for DigitalDownload object with ID = '{0}'", dd.DigitalDownloadID);
                return;
            }

            // A package that is already tracked is ignored without any error.
            if (!Downloads.CanAdd(dd))
            {
                Log.DebugFormat("Attempt to readd active download DID:{0}-PID:{1}", dd.DigitalDownloadID, dd.PackageID);
                return;
            }

            Log.DebugFormat("Creating new job for {0}:{1}", dd.DigitalDownloadID, dd.PackageID);

            var filename = DigitalDownloadExtension.GetInstructionValue(dd, InstructType.Filename);
            if (filename.Length == 0)
            {
                var url = new Uri(dd.DownloadLocations[0]);
                // For example, "/files/setup.exe" gives "setup.exe". A name with no dot is
                // replaced by a Guid, and a later install is logged as likely to fail.
                filename = url.LocalPath.Substring(url.LocalPath.LastIndexOf('/') + 1);
                Log.DebugFormat("Guessed filename is '{0}'", filename);
                if (filename.IndexOf('.') == -1)
                {
                    filename = Guid.NewGuid().ToString();
                    Log.FatalFormat("Cannot guess filename of DigitalDownload object with ID = {0} !!! Installation will fail!'", dd.DigitalDownloadID);
                }
            }
            else
                Log.DebugFormat("Given filename is '{0}'", filename);

            var entitlementName = FileUtils.CleanDirNameForInvalidChars(dd.TorritixDescription);
            Log.DebugFormat("Directory safe entitlement name is '{0}'", entitlementName);

            var catName = dd.Category.ToString();
            // Wallpapers are stored under the RedemptionCodes folder and not under a folder of
            // their own name.
            if (catName.ToLower() == "wallpaper") catName = "RedemptionCodes";

            // enforce existance of %AppData%\Torritix\ADF\DownloadedEntitlements\RedemptionCodes\ - otherwise BITS crashes msbits.dll
            var catPath = Path.Combine(Torritix.Core.k.File.DownloadedEntitlementsPath, catName);
            if (!Directory.Exists(catPath))
                FileUtils.CreateSecureDirectory(catPath);

            // %AppData%\Torritix\ADF\DownloadedEntitlements\Category\PkgName\Wallpaper_foobar.bmp
            var destFolder = Path.Combine(Torritix.Core.k.File.DownloadedEntitlementsPath, catName + "\\" + entitlementName + "\\");

            Log.DebugFormat("Final download folder is '{0}'", destFolder);

            try
            {
                // The description comes from the record, so the folder built from it must be
                // checked to stay under the category path before anything is deleted.
                if (!IsPathInsideFolder(destFolder, catPath))
                {
                    Log.ErrorFormat("Download folder '{0}' of DigitalDownload object with ID = {1} is outside of '{2}'; Item not added.", destFolder, dd.DigitalDownloadID, catPath);
                    return;
                }

                // Any earlier content for this entitlement is wiped, so each download starts from
                // an empty folder; a folder that holds another listed download's file is kept.
                if (Directory.Exists(destFolder) && !Downloads.WorkingList.Any(d => d.DestinationPath != null && IsPathInsideFolder(d.DestinationPath, destFolder)))
                {
                    Log.Debug("Final download folder already exists. Deleting...");
                    Directory.Delete(destFolder, true);
                }

                Log.Debug("Creating final download folder...");
                FileUtils.CreateSecureDirectory(destFolder);

                var fullPath = Path.Combine(destFolder, filename);
                Log.DebugFormat("Full path to destination file '{0}'", fullPath);
                // The filename comes from the record or the URL too, so it gets the same check
                // inside the new folder.
                if (!IsPathInsideFolder(fullPath, destFolder))
                {
                    Log.ErrorFormat("Destination file '{0}' of DigitalDownload object with ID = {1} is outside of '{2}'; Item not added.", fullPath, dd.DigitalDownloadID, destFolder);
                    return;
                }
                if (System.IO.File.Exists(fullPath)) System.IO.File.Delete(fullPath);

                if (RegistryHelper.GetSetting(ConfigKey.Debug_ForceHttp403Failure, "0") == "1")
                {
                    dd.DownloadLocations[0] = "http://downloads.example/software/package.zip?AuthGUID=00000000-0000-0000-0000-000000000000";
                }

                var item = _msBitsManager.CreateJob(dd, fullPath);
                Log.InfoFormat("New MS BITS job created for DID:{0}-PID:{1}, {2} ({3})", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription, fullPath);

                // The server is told Downloading before the job is even allowed to start; it may
                // wait behind the limit as Pending.
                Controller.Instance.UpdateEntitlementStatusOnServer(dd, /*EntitlementStatus*/EnumDownloadStatus.Downloading);

                Downloads.Add(item);
                ResumeIfPossible(item);
                return;

            }
            catch( Exception ex )
            {
                Log.Error("Exception", ex );
            }
        }

        // Called when a download job ONE file is done
        void IDownloadEventHandler.HandleEvent(EventCompleted evt)
        {
            var dob = evt.DownloadObject;
            if (dob == null || dob.LinkedDD == null)
                return;
            
            Log.DebugFormat("   IDownloadEventHandler->EventCompleted(DID:{0}-PID:{1})", dob.DId, dob.PId);

            if (GenericDownloadState.Acknowledged != dob.State)
            {
                var reason = string.Format("Job (DID {0}) is not in Acknowledged state!", dob.DId);
                Log.Fatal(reason);
                OnDownloadFailed(dob, reason);
                return;
            }

            InvokeOnDownloadCompleted(dob);

            // remove possible pending status update notifications
            lock (_pendingEvents) // _pendingEvent access must be protected by lock!
            {
                // Once completion is handled, any other queued completion events for this same
                // object are marked so that they do nothing.
                foreach (var completedEvent in _pendingEvents.OfType<EventCompleted>().Where(tmp => tmp.DownloadObject == dob))
                    completedEvent.Ignored = true;
            }

            if (_activeTransfers > 0)
                _activeTransfers--;
            else
                Log.Fatal("Can't decrement _activeTransfers because it is 0 !!!");

            // A slot has been freed, so waiting jobs may start.
            ResumeAll(false);
        }

        void IDownloadEventHandler.HandleEvent(EventUpdated evt)
        {
            var dob = evt.DownloadObject;
            if (dob.Visible)
            {
                var updateInfo = evt.State;
                Controller.Instance.UpdateUiEntitlementStatus(dob.LinkedDD, updateInfo.State, updateInfo.BytesTransferred, updateInfo.BytesTotal);
            }
        }

        void IDownloadEventHandler.HandleEvent(EventTemporaryError evt)
        {
            var dob = evt.DownloadObject;
            Log.DebugFormat("   IDownloadEventHandler->EventTemporaryError(DID:{0}-PID:{1})", dob.DId, dob.PId);
            if( dob.Visible )
                Controller.Instance.UpdateUiEntitlementStatus(dob.LinkedDD, EntitlementUiState.TemporaryError, 0, 0);
        }

        void IDownloadEventHandler.HandleEvent(EventError evt)
        {
            var errItem = evt.DownloadObject;
            if (errItem == null || errItem.LinkedDD == null)
                return;

            Log.Error(string.Format("Can't download: '{0}'. Reason: {1}", errItem.Url, evt.Reason));
            Log.DebugFormat("   IDownloadEventHandler->EventError(DID:{0}-PID:{1})", errItem.DId, errItem.PId);

            Log.DebugFormat("   Deleting download object..");
            errItem.Delete();
            if (_activeTransfers > 0)
                _activeTransfers--;
            else
                Log.Fatal("   Can't decrement _activeTransfers because it is 0 !!!");

            // A timeout or an HTTP 403 asks the server for a fresh record instead of ending in an
            // error state. The waits below block the worker thread for about 22 s in total.
            if (errItem.ErrorType == DownloadErrorType.RetryTimeout  || errItem.ErrorType == DownloadErrorType.Http403 )
            {
                Log.InfoFormat("   RerequestEntitlement(DID:{0}-PID:{1})", errItem.DId, errItem.PId);
                Downloads.Remove(errItem);
                if (errItem.ErrorType == DownloadErrorType.Http403)
                {
                    if (errItem.Visible)
                    {
                        Thread.Sleep(2000); // display error state before server responds with 403
                        Controller.Instance.UpdateUiEntitlementStatus(errItem.LinkedDD, EntitlementUiState.Error, 0, 0);
                    }

                    Thread.Sleep(20000); // pretend we retry, to avoid log spam in case AuthGuid is accesible again
                }

                Controller.Instance.ReRequestDownload(errItem.DId, errItem.PId);
            }
            else
            {
                if (errItem.Visible)
                {
                    Controller.Instance.UpdateUiEntitlementStatus(errItem.LinkedDD, EntitlementUiState.Error, 0, 0);
                }
            }

            ResumeAll(false);
        }

        void IDownloadEventHandler.HandleEvent(EventCancelled evt)
        {
            var errItem = evt.DownloadObject;
            if (errItem == null || errItem.LinkedDD == null)
                return;

            Log.InfoFormat("DID:{0}-PID:{1} Download cancelled.", errItem.DId, errItem.PId);
            Log.DebugFormat("   Deleting download object..");
            errItem.Delete();
            if (_activeTransfers > 0)
                _activeTransfers--;
            else
                Log.Fatal("   Can't decrement _activeTransfers because it is 0 !!!");
            Downloads.Remove(errItem);

            ResumeAll(false);
        }

        void IDownloadEventHandler.HandleEvent(EventPauseAll evt)
        {
            Log.Debug("   IDownloadEventHandler->EventPauseAll()");
            foreach (var item in Downloads.WorkingList)
            {
                switch (item.State)
                {
                    case GenericDownloadState.Queued:
                    case GenericDownloadState.Connecting:
                    case GenericDownloadState.Transferring:
                    case GenericDownloadState.TemporaryError:
                        // Only states that ResumeDownload counted are subtracted from the counter;
                        // a Pending job was never counted.
                        _activeTransfers--;
                        item.Stop();
                        break;
                    case GenericDownloadState.Pending:
                        item.Stop();
                        break;
                }
            }
        }

        void IDownloadEventHandler.HandleEvent(EventResumeAll evt)
        {
            Log.DebugFormat("   IDownloadEventHandler->EventResumeAll(force:{0})", evt.ForceStopped);
            // When no slot is free nothing is done, so stopped jobs are not moved to paused here
            // either.
            if (_activeTransfers >= _maxSimultaneousDownloads)
                return;
            foreach (var item in Downloads.WorkingList)
            {
                if (evt.ForceStopped && item.State == GenericDownloadState.Stopped)
                {
                    /**
                     * DE274059: Cannot Pause the download from user first manually then 
                     * while reboot it will download automately - Pause Feature is ignored
                     * 
                     * Background jobs persist (thats a feature of them).
                     * In this session (or in subsequent service/app restarts) they forced us to setting to
                     * start all background jobs instantly.
                     * 
                     * Since we dont control that setting directly, what can happen is:
                     * 
                     * 1. Client requests download 
                     * 2. Service writes 'normal' setting to MS BITS that sets job to start downloading immediately.
                     * 3. MS BITS starts download
                     * 3.a Clent user chooses "Pause after completion of current job"
                     * 4. Service writes 'postpone' setting to MS BITS telling it to pause all jobs.
                     * 4.a. Immediately DownloadManager(which works 100& of the time) detects that and pauses jobs.
                     * 5. MS BITS finishes job and reports back
                     * 5.a App.exe recieves job completed event
                     * 6. Chooses to start next download ( *which it does* jobs are pending wait for UserAck)
                     * 6.e ClientService default is 'AutoAck' - previous job goes to Ack state
                     * 7. Service next download is with normal setting (due to having to ACK all jobs) and MS BITS starts download again, ignoring
                     *  BG_JOB_PROPERTY_POSTPONE_STATE = Postpone settings from #4.
                     * 
                     * The Fix is simple - when job is resumed and is in Stopped state _and_ RevealWork class informs service of 'pause all'  command pass
                     * resume job as should be (= in Paused state)
                     */ 

                    item.Pause(); // b/c when we invoke force resume all, we have to move jobs to either paused or stopped state
                    // otherwise "Stopped" state is handled improperly (yeah cool)
                }

                // Each call checks the limit again and skips any job that is not Pending.
                ResumeIfPossible(item);       
            }
        }
    }
}
