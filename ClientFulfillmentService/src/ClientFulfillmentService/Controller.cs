/*
 * Runs a Windows service's fulfillment loop. A single worker thread drains a queue of deferred
 * actions that ask a remote fulfillment service for work, fetch the entitlement list and pending
 * downloads, hand downloads to the download manager and finished packages to the installation
 * manager, and report status back to the server and to a connected UI over WCF. Actions are
 * closures in a linked list: retries and the waits before them go to the front so they run next,
 * new work is appended, and events wake or stop the blocking waits. Persistent data lives in
 * State.Default and is saved after most changes: entitlements, downloaded packages, the last
 * polling time and server updates that failed. Package folders under the downloads root are
 * scanned, verified and pruned. Initialize must run before the worker thread, UI handlers or
 * manager events are used, and Dispose stops the thread and shuts down the host and managers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Torritix.QUATAVIO.ClientServices.Contracts;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;
using Torritix.ClientFulfillmentService.DownloadManagerImpl;
using Torritix.ClientFulfillmentService.DTOExtensions;
using Torritix.Core;
using Torritix.Core.DawsClient;
using Event = Torritix.Core.DawsClient.Event;
using Torritix.Core.Localization;
using Torritix.NamedPipe;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using Microsoft.Win32;
using log4net;

namespace Torritix.ClientFulfillmentService
{
    /// <summary>
    /// Process-wide singleton that owns the action queue, the worker thread and the WCF host; UI
    /// session events, download-manager events and installation-manager events all land on this one
    /// instance.
    /// </summary>
    public class Controller : System.IDisposable
    {
        /// <summary>
        /// Nested holder for the single Controller; the runtime's type initializer creates it
        /// exactly once, even when several threads read Instance at the same time.
        /// </summary>
        private static class Inner
        {
            internal static readonly Controller Instance = new Controller();
        }

        public static Controller Instance
        {
            get { return Inner.Instance; }
        }

        /// <summary>
        /// Guards userDlChoice, which is read and written by the worker thread, timer callbacks and
        /// UI handlers.
        /// </summary>
        private readonly object userDlChoiceSync = new object();

        /// <summary>
        /// Backing field for UserDlChoice; go through the property so the lock is taken.
        /// </summary>
        private UserDownloadChoice userDlChoice;

        /// <summary>
        /// Seconds to wait before retrying a failed server call. InvokeWithRetryAfterWait doubles
        /// it after each failure while it is below 960 and the machine is online, so the waits go
        /// 60, 120, 240, 480, 960 and then stay at 960. Each fresh request resets it to 60. It is
        /// static and shared by every queued call.
        /// </summary>
        private static int ServerRequestInterval = 60;

        /// <summary>
        /// Interval between automatic polls, written only through PollingIntervalMin; it stays at
        /// five minutes until Initialize or SetPollingIntervals assigns a positive value.
        /// </summary>
        private TimeSpan _pollingInterval = new TimeSpan(0, 5, 0);

        /// <summary>
        /// Lock for DownloadedPackages. Readers copy the values to a list under it before
        /// iterating, so other threads can add or remove packages meanwhile.
        /// </summary>
        private readonly object _packagesSync = new object();

        /// <summary>
        /// Auto-reset event set by a manual poll request. A wait action built to poll consumes it
        /// and queues an immediate GetHasWork check; a plain wait consumes it and polls nothing.
        /// </summary>
        private readonly AutoResetEvent _forcePollEntitlementServiceEvt = new AutoResetEvent(false);

        /// <summary>
        /// Manual-reset stop signal: it stays set, so every wait and loop check sees it until
        /// WorkingThread resets it on exit.
        /// </summary>
        private readonly EventWaitHandle _stopThreadEvt = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Auto-reset event that cuts the current wait short so newly queued actions run without
        /// waiting for the timeout; on its own it never queues a poll.
        /// </summary>
        private readonly EventWaitHandle _interrupWaitEvt = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Thread running WorkingThread; null when it was never started or after Dispose.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// One-shot timer that relaunches the UI 24 hours after the user picks Later; a non-null
        /// value means one is already pending, so repeated Later choices don't stack timers.
        /// </summary>
        private Timer _timer24Hours;

        /// <summary>
        /// FIFO work queue of closures run by TimerSingleCycle. Normal work goes to the back; a
        /// retry and the wait before it go to the front so they run next. Every access locks on the
        /// list itself.
        /// </summary>
        private readonly LinkedList<System.Action> _actions = new LinkedList<System.Action>();

        /// <summary>
        /// WCF host that the UI session connects to; Dispose closes it.
        /// </summary>
        private ServiceHost _host;

        /// <summary>
        /// Slow polling interval in minutes, applied whenever SlowPollingMode turns on.
        /// </summary>
        private int _slowPollingInterval;

        /// <summary>
        /// False until the first round of polling work finishes; while false, GetAppState reports
        /// Initializing.
        /// </summary>
        private bool _initComplete;

        private IInstallationManager _installationManager;

        private IDownloadManager _downloadManager;

        /// <summary>
        /// One-shot 150 ms timer started when the user chooses Now; PingManagers disposes it and
        /// clears the field.
        /// </summary>
        private Timer _PingManagersTimer;

        public static bool _trayAppLaunched = false; //Valid values are: false (DDD UI is not running), true (DDD UI is running)

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Service name passed to Initialize; OnArchiveAndResetSettings refuses to run when it is
        /// empty.
        /// </summary>
        private string WindowsServiceName;

        /// <summary>
        /// Thread-safe accessor. Initialize loads the value from the registry, and
        /// OnSetUserDownloadChoice changes it.
        /// </summary>
        public UserDownloadChoice UserDlChoice
        {
            get
            {
                lock (userDlChoiceSync)
                {
                    return userDlChoice;
                }
            }
            set
            {
                lock (userDlChoiceSync)
                {
                    userDlChoice = value;
                }
            }
        }

        /// <summary>
        /// Polling interval in whole minutes. The setter ignores zero or negative values and keeps
        /// the previous interval: setting 0 when the interval is 5 leaves 5.
        /// </summary>
        private int PollingIntervalMin
        {
            get { return (int)_pollingInterval.TotalMinutes; }
            set
            {
                if (value > 0)
                    _pollingInterval = new TimeSpan(0, value, 0);
            }
        }

        /// <summary>
        /// Entitlement list held in State.Default; static so the static helpers and the UI launch
        /// check share it with the instance.
        /// </summary>
        private static EntitlementListWrapper Entitlements
        {
            get { return State.Default.Entitlements; }
            set { State.Default.Entitlements = value; }
        }

        /// <summary>
        /// Downloaded packages keyed by BigID, held in State.Default. The getter creates an empty
        /// PackagesMap holder when there is none, but it still returns null when that holder's Map
        /// is null, and FilterExistingContent reads that as "not scanned yet". The setter writes
        /// through State.Default.Packages without creating it.
        /// </summary>
        private static SerializableDictionary<System.Guid, Package> DownloadedPackages
        {
            get
            {
                if (State.Default.Packages == null)
                    State.Default.Packages = new PackagesMap();
                return State.Default.Packages.Map;
            }
            set { State.Default.Packages.Map = value; }
        }

        /// <summary>
        /// Time of the last successful GetHasWork call; the pending-updates action compares it with
        /// PollingIntervalMin to decide whether to poll now or wait.
        /// </summary>
        private static System.DateTime LastPollingTime
        {
            get
            {
                return State.Default.LastPollingTime;
            }
            set
            {
                Log.InfoFormat("Setting LastPollingTime to {0}", value);
                State.Default.LastPollingTime = value;
            }
        }

        /// <summary>
        /// Persisted flag; while it is on, the slow interval is used. It turns on when the server
        /// reports no work, when all visible entitlements are installed, or when the user picks
        /// DontRemindMe; nothing in this class sets it back to false.
        /// </summary>
        private static bool SlowPollingMode
        {
            get
            {
                return State.Default.SlowPollingMode;
            }
            set
            {
                Log.InfoFormat("Turning SlowPollingMode {0}", value ? "ON" : "OFF");
                State.Default.SlowPollingMode = value;
            }
        }

        /// <summary>
        /// Not assigned in this class; when true, GetAppState reports that a reboot is required
        /// once everything is installed.
        /// </summary>
        internal bool PendingRebootIsSet { get; set; }

        #region Helper Methods

        /// <summary>
        /// Removes from pendingDownloads every download whose package is already on disk, and
        /// reconciles each such package's entitlement state. If the package map has never been
        /// built, it scans the disk first. Returns true when a scan happened or any package exists,
        /// which tells ProcessPendingDownloads to refresh the UI list. The caller's list is
        /// replaced through ref only when something was removed.
        /// </summary>
        private bool FilterExistingContent(ref List<DigitalDownload> pendingDownloads)
        {
            Log.Info("Entering FilterExistingContent()");

            bool ret = false;

            // Returns before the map is touched, so an empty pending list never triggers a disk
            // scan.
            if (pendingDownloads.Count == 0)
            {
                Log.DebugFormat("Empty pending download list. Nothing to scan.");
                return ret;
            }

            lock (_packagesSync)
            {
                // A null map means the disk has not been scanned since the state was created; the
                // scan also checks package hashes against this pending list.
                if (DownloadedPackages == null)
                {
                    ReScanPreloadedContent(pendingDownloads);
                    ret = true;
                }

                if (DownloadedPackages != null && DownloadedPackages.Count > 0)
                {
                    // Keyed by BigID so each downloaded package removes its pending entry in one
                    // step. ToDictionary throws if two pending downloads share a BigID.
                    Dictionary<System.Guid, DigitalDownload> pendings = pendingDownloads.ToDictionary(Package.GetBigID);

                    // Fetched once, outside the loop: IDs of entitlements that must not be
                    // reinstalled.
                    List<int> dnrEntitlementIds = Entitlements.GetDnrList();

                    foreach (Package package in DownloadedPackages.Values)
                    {
                        // Every package on disk is dropped from the pending list, whatever its
                        // state below, so it is not downloaded again from here.
                        pendings.Remove(package.BigID);
                        ret = true;

                        EntitlementDTO ent = Entitlements.FindEntitlementByPackageId(package.PackageID);
                        DigitalDownload dd = package.DigitalDownload;
                        // A package with no entitlement is only removed from the pending list; no
                        // state changes.
                        if (ent != null)
                        {
                            EntitlementUiWrapper uiEnt = Entitlements.FindEntitlementWrapperById(ent.ID);

                            // Server says Installed and UI says Completed, so there is nothing to
                            // reconcile.
                            if (ent.DownloadStatus == EnumDownloadStatus.Installed && uiEnt != null && uiEnt.State == EntitlementUiState.Completed)
                            {
                                Log.InfoFormat("DID:{0}-PID:{1}, {2} is installed and client/server are in agreement; Ignoring Package.", package.DigitalDownloadID, package.PackageID, package.DigitalDownload.TorritixDescription);
                            }
                            else
                            {
                                // In every other case the entitlement becomes visible before its
                                // state is chosen.
                                Entitlements.MakeVisible(ent.ID);

                                if ((uiEnt != null) && (uiEnt.State == EntitlementUiState.Disabled))
                                {
                                    Log.InfoFormat("DID:{0}-PID:{1}, {2} is downloaded but DISABLED; Ignoring Downloaded or Pre-Loaded Package.", package.DigitalDownloadID, package.PackageID, package.DigitalDownload.TorritixDescription);
                                }
                                else if (ent.DownloadStatus == EnumDownloadStatus.InstalledWithError)
                                {
                                    // The UI shows Failed only when the server update returns
                                    // true.
                                    if (UpdateEntitlementStatusOnServer(dd, EnumDownloadStatus.InstalledWithError))
                                        UpdateUiEntitlementStatus(ent.ID, EntitlementUiState.Failed, 100, 100);
                                }
                                else if (package.InstalledAccordingToRegistry)
                                {
                                    // The registry shows the product installed, so the server and
                                    // UI are brought up to date without reinstalling.
                                    Log.InfoFormat("DID:{0}-PID:{1}, {2} is downloaded and already installed; Updating server status to InstalledWithoutError.", package.DigitalDownloadID, package.PackageID, package.DigitalDownload.TorritixDescription);
                                    if (UpdateEntitlementStatusOnServer(dd, EnumDownloadStatus.Installed))
                                        UpdateUiEntitlementStatus(ent.ID, EntitlementUiState.Completed, 100, 100);
                                }
                                else if (dnrEntitlementIds.Contains(ent.ID))
                                {
                                    // On the DNR list but not installed: marked Completed locally
                                    // only, and the server is not told.
                                    Log.InfoFormat("DID:{0}-PID:{1}, {2} is downloaded but not installed.  However, it is on the DNR list, so we're marking as installed.  (This likely indicates that the user uninstalled the application after DDD installed it.", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
                                    UpdateUiEntitlementStatus(ent.ID, EntitlementUiState.Completed, 100, 100);
                                }
                                else
                                {
                                    // InstallFailed is the UI state that
                                    // CreateActionInstallPreloadedPackages later picks up to
                                    // install the package.
                                    Log.InfoFormat("DID:{0}-PID:{1}, {2} is downloaded but not installed; It will be installed.", package.DigitalDownloadID, package.PackageID, package.DigitalDownload.TorritixDescription);
                                    UpdateUiEntitlementStatus(ent.ID, EntitlementUiState.InstallFailed, 100, 100);
                                }
                            }
                        }
                    }

                    // The caller's list is rebuilt only when an entry was removed; 5 pending
                    // downloads with 2 already on disk leaves 3.
                    if (pendings.Count != pendingDownloads.Count)
                        pendingDownloads = pendings.Select(pair => pair.Value).ToList();
                }
            }

            return ret;
        }

        /// <summary>
        /// Deletes downloaded package folders whose package ID no longer appears in the entitlement
        /// list. It does so only after more than four whole days have passed since the first
        /// recorded run date, so a newly set up machine has time to receive its entitlements.
        /// Errors are logged and swallowed, and the package map itself is not changed.
        /// </summary>
        private static void DeleteAnyUnusedDormantBits()
        {
            try
            {
                // On the first run this records today's date, so the check below sees zero days
                // and deletes nothing.
                if (!RegistryHelper.SettingExists(k.ConfigKey.OOBETime))
                    RegistryHelper.SaveSetting(k.ConfigKey.OOBETime, System.DateTime.Now.Date.ToString());

                // A stored value that DateTime.Parse can't read throws into the outer catch, and
                // nothing is deleted.
                DateTime OOBEDateTime = System.DateTime.Parse(RegistryHelper.GetSetting(k.ConfigKey.OOBETime, System.DateTime.Now.ToString()));

                if ((System.DateTime.Now - OOBEDateTime).Days > 4) //Only delete downloaded packages for entitlements not in the entitlement list after X days have expired.  X days allow the entitlement list to be populated after OOBE, etc!
                {
                    // TimeSpan.Days counts whole days: four days and 23 hours gives 4 and deletes
                    // nothing, while five days gives 5 and proceeds.
                    if (DownloadedPackages != null)
                    {
                        foreach (Package package in DownloadedPackages.Values)
                        {
                            if (Entitlements.FindEntitlementByPackageId(package.PackageID) == null)
                            {
                                Log.InfoFormat("\tLocal package DID:{0}-PID:{1} not found in entitlements list.", package.DigitalDownloadID, package.PackageID);
                                Log.InfoFormat("\tDeleting '{0}'.", package.Path);
                                try
                                {
                                    // Only paths starting with the downloads root, compared
                                    // without case, are deleted; a package whose path lies
                                    // elsewhere is logged instead.
                                    if (package.Path.ToLower().StartsWith(Torritix.Core.k.File.DownloadedEntitlementsPath.ToLower()))
                                        System.IO.Directory.Delete(package.Path, true);
                                    else
                                        Log.ErrorFormat("\tNOT Deleting '{0}' because it doesn't fall under entitlements path.", package.Path);
                                }
                                catch (Exception e)
                                {
                                    Log.Error(string.Format("\tCan't delete folder {0}", package.Path), e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("DeleteAnyUnusedDormantBits Error (ignored)", e);
            }
        }

        /// <summary>
        /// Rebuilds DownloadedPackages from disk. Package folders are expected two levels below the
        /// downloads root, each with an info.xml: folders without one are skipped, and unreadable
        /// ones or duplicates by BigID are deleted. A package that matches a pending download takes
        /// that download's data and is kept only if the registry shows it installed or its binary
        /// signature checks out; otherwise it is deleted. After the four-day grace period, packages
        /// not in the pending list are deleted from disk, and the state is saved.
        /// </summary>
        private static void ReScanPreloadedContent(ICollection<DigitalDownload> pendingDownloads)
        {
            Log.Info("Scanning for preloaded content.");

            // The map is replaced first, so even an early return leaves an empty, non-null map and
            // FilterExistingContent won't rescan.
            DownloadedPackages = new SerializableDictionary<System.Guid, Package>();

            if (!System.IO.Directory.Exists(Torritix.Core.k.File.DownloadedEntitlementsPath))
            {
                Log.InfoFormat("{0} doesn't exist. No preloaded content to scan.",
                               Torritix.Core.k.File.DownloadedEntitlementsPath);
                return;
            }

            string[] localeFolders = System.IO.Directory.GetDirectories(Torritix.Core.k.File.DownloadedEntitlementsPath);

            foreach (string folder in localeFolders)
            {
                string[] subdirs = System.IO.Directory.GetDirectories(folder);
                foreach (string subdir in subdirs)
                {
                    Log.InfoFormat("\tFound: {0}", subdir);

                    // Folders without info.xml are neither loaded nor deleted.
                    if (!System.IO.File.Exists(subdir + "\\info.xml"))
                    {
                        continue;
                    }

                    Package package = Package.FromInfoFile(subdir);
                    if (package != null)
                    {
                        // The first folder found for a BigID wins; later folders with the same
                        // BigID are removed from disk.
                        if (!DownloadedPackages.ContainsKey(package.BigID))
                            DownloadedPackages.Add(package.BigID, package);
                        else
                        {
                            try
                            {
                                Log.InfoFormat("\tPackage with ID {0} already in package list; Deleting {0}.", subdir);
                                System.IO.Directory.Delete(subdir, true);
                            }
                            catch (Exception e)
                            {
                                Log.Error(string.Format("\tCan't delete folder {0}", subdir), e);
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            Log.InfoFormat("\tInfo.xml invalid; Deleting {0}.", subdir);
                            System.IO.Directory.Delete(subdir, true);
                        }
                        catch (Exception e)
                        {
                            Log.Error(string.Format("\tCan't delete folder {0}", subdir), e);
                        }
                    }
                }
            }

            var validPackages = new List<Package>();

            Log.InfoFormat("{0} preloaded packages were found. Verifying them against {1} pending download(s) from DFE.",
                           DownloadedPackages.Count, pendingDownloads.Count);

            foreach (DigitalDownload pending in pendingDownloads)
            {
                // A pending download with no local package is left for the download manager.
                if (DownloadedPackages.ContainsKey(Package.GetBigID(pending)))
                {
                    Package package = DownloadedPackages[Package.GetBigID(pending)];
                    package.DigitalDownload = pending; //We need to set this because this will be populated from the INFO.XML file and info.xml has no CDN hash.

                    // An installed package skips the hash check and stays in the map.
                    if (package.InstalledAccordingToRegistry)
                    {
                        Log.InfoFormat("\tLocal Package in {0} matches Digital Download DID:{1}-PID:{2}; Already installed so skipping hash check (hash will be validated upon reinstallation).",
                                        package.Path, pending.DigitalDownloadID, pending.PackageID);
                        validPackages.Add(package);
                    }
                    else if (package.IsBinarySignatureValid())
                    {
                        Log.InfoFormat("\tLocal Package in {0} matches hash of Digital Download DID:{1}-PID:{2} obtained from server.",
                                        package.Path, pending.DigitalDownloadID, pending.PackageID);
                        validPackages.Add(package);
                    }
                    else
                    {
                        Log.ErrorFormat("\tHash of preloaded content in {0} doesn't match hash from the server!",
                                        package.Path);

                        try
                        {
                            if (package.Path.ToLower().StartsWith(Torritix.Core.k.File.DownloadedEntitlementsPath.ToLower()))
                            {
                                Log.InfoFormat("\tDeleting '{0}'.", package.Path);
                                System.IO.Directory.Delete(package.Path, true);
                            }
                            else
                            {
                                Log.ErrorFormat("\tNOT Deleting '{0}' because it doesn't fall under entitlements path.", package.Path);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(string.Format("\tCan't delete folder {0}", package.Path), e);
                        }
                        // The entry leaves the map even if the folder delete failed, so
                        // FilterExistingContent keeps this download pending and it is queued
                        // again.
                        DownloadedPackages.Remove(package.BigID);
                    }
                }
            }


            //Delete any unmatched packages
            if (!RegistryHelper.SettingExists(k.ConfigKey.OOBETime))
                RegistryHelper.SaveSetting(k.ConfigKey.OOBETime, System.DateTime.Now.Date.ToString());
            else
            {
                // Reached only when the first-run date already existed; on the very first run the
                // date is recorded above and nothing is deleted.
                DateTime OOBEDateTime = System.DateTime.Parse(RegistryHelper.GetSetting(k.ConfigKey.OOBETime, System.DateTime.Now.ToString()));

                if ((System.DateTime.Now - OOBEDateTime).Days > 4) //Only delete downloaded packages for entitlements not in the entitlement list after X days have expired.  X days allow the entitlement list to be populated after OOBE, etc!
                {
                    // A package is deleted when the pending list does not contain its
                    // DigitalDownload, again only under the downloads root.
                    foreach (Package package in DownloadedPackages.Values)
                    {
                        if (!pendingDownloads.Contains(package.DigitalDownload))
                        {
                            Log.InfoFormat("\tLocal package DID:{0}-PID:{1} not found in pending downloads list.", package.DigitalDownloadID, package.PackageID);
                            Log.InfoFormat("\tDeleting '{0}'.", package.Path);
                            try
                            {
                                if (package.Path.ToLower().StartsWith(Torritix.Core.k.File.DownloadedEntitlementsPath.ToLower()))
                                    System.IO.Directory.Delete(package.Path, true);
                                else
                                    Log.ErrorFormat("\tNOT Deleting '{0}' because it doesn't fall under entitlements path.", package.Path);
                            }
                            catch (Exception e)
                            {
                                Log.Error(string.Format("\tCan't delete folder {0}", package.Path), e);
                            }
                        }
                    }
                }
            }

            // Persists the rebuilt map so a later start finds it and does not rescan.
            State.Default.Save();

        }

        /// <summary>
        /// Overload that takes the path and visibility from the finished download object.
        /// </summary>
        private Package CreatePackageObject(IDownloadObject downloadObject)
        {
            return CreatePackageObject(downloadObject.LinkedDD, downloadObject.DestinationPath, downloadObject.Visible);
        }

        /// <summary>
        /// Creates a Package, records it in DownloadedPackages, saves state and writes its
        /// info.xml, all under _packagesSync so the map, the saved state and the disk agree.
        /// Dictionary.Add throws if a package with the same BigID is already present.
        /// </summary>
        private Package CreatePackageObject(DigitalDownload digitalDownload, string destinationPath, bool isVisible)
        {
            Log.DebugFormat("Creating new Package object for {0}", digitalDownload.TorritixDescription);
            Package package = new Package(digitalDownload, destinationPath, isVisible);

            lock (_packagesSync)
            {
                DownloadedPackages.Add(package.BigID, package);
                State.Default.Save();
                package.CreateInfoFile();
            }

            return package;
        }

        /// <summary>
        /// Updates only the locally held UI wrapper and ignores unknown IDs; the DigitalDownload
        /// overload further down also pushes the change to the UI session.
        /// </summary>
        private static void UpdateUiEntitlementStatus(int entID, EntitlementUiState state, System.UInt64 bytesDownloaded, System.UInt64 bytesTotal)
        {
            EntitlementUiWrapper uiWrapper = Entitlements.FindEntitlementWrapperById(entID);
            if (uiWrapper != null)
            {
                uiWrapper.State = state;
                uiWrapper.BytesTransferred = bytesDownloaded;
                uiWrapper.BytesTotal = bytesTotal;
            }
        }

        /// <summary>
        /// Prepares the controller and, if asked, starts the worker thread. Returns false only when
        /// hooking the UI handlers, opening the host or building the first queue throws. Order
        /// matters: the managers must be set before their events are hooked, and the entitlement
        /// list must exist before the one-time transfer and ResetInstallStatus. The first action is
        /// queued before the thread starts, so the thread begins by resending failed server
        /// updates.
        /// </summary>
        public bool Initialize(string serviceName,
                               int SlowPollingFrequencyMin,
                               int FastPollingFrequencyMin,
                               IDownloadManager downloadManager = null,
                               IInstallationManager installationManager = null,
                               bool startThread = true)
        {
            // Tears down any earlier thread, host and managers so Initialize can be called again;
            // on a first call there is little to stop besides saving state and shutting down the
            // UI session.
            Dispose();

            try
            {
                // Creates the downloads root with restricted ACLs, or reapplies them to every
                // existing locale folder and its subfolders, children first.
                if (!System.IO.Directory.Exists(Torritix.Core.k.File.DownloadedEntitlementsPath))
                {
                    FileUtils.CreateSecureDirectory(Torritix.Core.k.File.DownloadedEntitlementsPath);
                }
                else
                {
                    //Now find all subfolders and set security ACLs
                    string[] folders = System.IO.Directory.GetDirectories(Torritix.Core.k.File.DownloadedEntitlementsPath);
                    foreach (string folder in folders)
                    {
                        string[] subdirs = System.IO.Directory.GetDirectories(folder);
                        foreach (string subdir in subdirs)
                        {
                            FileUtils.CreateSecureDirectory(subdir);
                        }
                        FileUtils.CreateSecureDirectory(folder);
                    }
                }

            }
            catch (Exception exc)
            {
                //If we can't set folder permissions then log exception and proceed
                Log.ErrorFormat("Exception setting Download folder permissions:" + exc.Message);
            }

            WindowsServiceName = serviceName;
            // Injected managers are used when given; otherwise the process-wide instances.
            _downloadManager = downloadManager ?? DownloadManager.Instance;
            _installationManager = installationManager ?? InstallationManager.Instance;

            if (Entitlements == null)
                Entitlements = new EntitlementListWrapper();

            // Pruning needs a loaded entitlement list; without one every package would look
            // unused.
            if (Entitlements.Initialized)
            {
                DeleteAnyUnusedDormantBits();
            }

            if (State.Default.PendingUpdateCalls == null)
                State.Default.PendingUpdateCalls = new PendingUpdateCallsWrapper();

            //Do a one-time transfer of the 'DONT_REINSTALL_ENTITLEMENTS' list and the disabled state to the local machine
            if (RegistryHelper.GetSetting(k.ConfigKey.CopiedPersistentData, 0) == 0)
            {
                // The flag is saved before the transfer runs, so a failure part way through is
                // logged and never retried.
                try
                {
                    RegistryHelper.SaveSetting(k.ConfigKey.CopiedPersistentData, 1);
                    Log.Info("Doing one-time transfer of installed entitlements to DNR list.");
                    List<EntitlementUiWrapper> entitlements = Entitlements.GetEntitlementWrappers();
                    if (entitlements.Count > 0)
                    {
                        Log.Info("Doing one-time transfer of disabled entitlements to disabled entitlements list.");
                        SaveDisabledEntitlementsToFile();

                        // Completed and Failed entitlements go on the DNR list so that automatic
                        // passes don't reinstall them.
                        foreach (EntitlementUiWrapper uiEnt in entitlements)
                            if (uiEnt.State == EntitlementUiState.Completed || uiEnt.State == EntitlementUiState.Failed)
                                Entitlements.AddEntitlementToDnrList(uiEnt.ID);
                    }
                }
                catch (Exception e)
                {
                    Log.WarnFormat("Error doing one-time transfer of installed entitlements to DNR list: {0}", e);
                }
            }

            // Both frequencies must be positive. Otherwise the slow interval becomes 8 days (11520
            // minutes) and the current polling interval stays as it is.
            if (FastPollingFrequencyMin > 0 && SlowPollingFrequencyMin > 0)
            {
                _slowPollingInterval = SlowPollingFrequencyMin;
                PollingIntervalMin = SlowPollingMode ? _slowPollingInterval : FastPollingFrequencyMin;

                Log.InfoFormat("Slow Polling Mode is {0}; Polling Interval is {1} minutes.",
                               SlowPollingMode ? "ON" : "OFF", PollingIntervalMin);
            }
            else
            {
                _slowPollingInterval = (int)TimeSpan.FromDays(8).TotalMinutes;
            }

            // Installation events drive server updates, UI state and DNR bookkeeping through
            // OnInstallStarted, OnInstallCompleted and OnInstallInterrupted.
            _installationManager.InstallStarted += OnInstallStarted;
            _installationManager.InstallCompleted += OnInstallCompleted;
            _installationManager.InstallInterrupted += OnInstallInterrupted;
            _installationManager.Initialize();

            // Download events and the UI pause, resume and reinstall handlers are hooked only when
            // the download manager is not yet initialized.
            if (!_downloadManager.Initialized)
            {
                Log.Info("Initializing Download Manager");

                UserDlChoice = UserDownloadChoice.Undefined;
                UiWcfSession.OnPause += OnPause;
                UiWcfSession.OnResume += OnResume;
                UiWcfSession.OnReInstall += OnReInstall;
                _downloadManager.DownloadStarted += OnDownloadStarted;
                _downloadManager.DownloadCompleted += OnDownloadCompleted;
                _downloadManager.Initialize();
            }

            try
            {
                // UI session requests arrive as static events, and each one routes to a handler on
                // this instance.
                UiWcfSession.OnInitialize += ClientInitialize;
                UiWcfSession.OnSetAppSetting += SetAppSetting;
                UiWcfSession.OnGetAppSetting += GetAppSetting;
                UiWcfSession.OnUploadLogs += UploadLogs;
                UiWcfSession.OnPauseAllOperations += _downloadManager.PauseAll;
                UiWcfSession.OnResumeAllOperations += OnResumeAllOperations;
                UiWcfSession.OnPollEntitlementService += OnPollEntitlementService;
                UiWcfSession.OnIsEntitlementInstalled += OnIsEntitlementInstalled;
                UiWcfSession.OnRebootMachine += OnRebootMachine;
                UiWcfSession.OnSetUserDownloadChoice += OnSetUserDownloadChoice;
                UiWcfSession.OnEnableEntitlements += OnEnableEntitlements;
                UiWcfSession.OnArchiveAndResetSettings += OnArchiveAndResetSettings;

                // Opens the WCF host the UI connects to; an exception here makes Initialize return
                // false.
                _host = WcfServiceUtil.StandupServiceHost(typeof (UiWcfSession), typeof (IClientFulfillmentPipeService), "DDDService");

                if (!Torritix.NamedPipe.AuthenticationManager.Singleton.IsRunning)
                    Torritix.NamedPipe.AuthenticationManager.Singleton.StartAsync();

                //Get current download choice from registry
                string value = GetAppSetting(k.ConfigKey.UserAgreedToStartDownloading, "0");
                // The setting holds the enum's integer value, with Undefined passed as the
                // fallback; int.Parse throws on non-numeric text, which fails Initialize.
                UserDlChoice = EnumHelper.FromValue(int.Parse(value), UserDownloadChoice.Undefined);

                //Initialize the install status of all the entitlments
                ResetInstallStatus();

                // The first action the worker runs: resend status updates that failed earlier,
                // then decide whether to poll.
                lock (_actions) _actions.AddLast(CreateActionPushPendingUpdateCalls());

                // With startThread false nothing runs the queue here; the queued actions wait
                // until TimerSingleCycle is called some other way.
                if (startThread)
                {
                    _thread = new Thread(WorkingThread);
                    _thread.Start();
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Fatal("Exception", e);
            }

            return false;
        }

        /// <summary>
        /// An entitlement still marked installing at startup can't really be installing, so each
        /// one is marked InstalledWithError locally, on the server and in the UI, and state is
        /// saved after each.
        /// </summary>
        private void ResetInstallStatus()
        {
            if (Entitlements.GetEntitlementsCount() > 0)
            {
                List<long> packageIds = Entitlements.GetPackageIDsWithStatus(EnumDownloadStatus.installing);

                if (packageIds.Count > 0)
                {
                    foreach (long i in packageIds)
                    {
                        EntitlementDTO ed = Entitlements.FindEntitlementByPackageId(i);
                        if (ed != null)
                        {
                            //There should never be a case where download status = Installing. Reset this if it occurs
                            Log.WarnFormat("Found PID:{0}, {1} with DownloadStatus InstallingInProgress! Setting DownloadStatus to InstalledWithError.",
                                i, Entitlements.FindEntitlementWrapperById(ed.ID).Description);
                            
                            ed.DownloadStatus = EnumDownloadStatus.InstalledWithError;
                            UpdateEntitlementStatusOnServer(ed.ID, EnumDownloadStatus.InstalledWithError);
                            UpdateUiEntitlementStatus(ed.ID,  EntitlementUiState.Failed, 100, 100);
                            State.Default.Save();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True unless some downloaded package for the entitlement is not installed according to
        /// the registry. An unknown entitlement (package ID 0) or one with no package on disk also
        /// gives true, because All over an empty list is true.
        /// </summary>
        private bool OnIsEntitlementInstalled(int entitlementId)
        {
            bool retVal = true;
            //Default to installed; We'll set to false below when we find the first downloaded entitlement which still has an executable

            int packageId = Entitlements.GetPackageIdByEntitlementId(entitlementId);

            if (packageId != 0)
            {
                List<Package> packages;

                lock(_packagesSync)
                {
                    packages = DownloadedPackages
                               .Where(pair => pair.Value.PackageID == packageId)
                               .Select(pair => pair.Value)
                               .ToList();
                }

                retVal = packages.All(package => package.InstalledAccordingToRegistry);
            }

            return retVal;
        }

        private void OnResumeAllOperations()
        {
            _downloadManager.ResumeAll(true);
        }

        /// <summary>
        /// Runs on the UI request thread and only signals the worker; a poll follows when the
        /// worker's current wait is one that polls.
        /// </summary>
        private void OnPollEntitlementService()
        {
            Log.Info("Tray app sent manual poll request.");
            _forcePollEntitlementServiceEvt.Set();
        }

        private static void OnRebootMachine()
        {
            Win32Helper.RebootMachine();
        }

        /// <summary>
        /// Applies the user's download choice. Every call first saves the disabled entitlements and
        /// clears the DNR list, even when the choice is unchanged. A changed choice is stored in
        /// the registry: Now schedules the managers to be pinged, and DontRemindMe switches to slow
        /// polling. On every call, DontRemindMe then stops the service and Later arms a 24-hour UI
        /// relaunch.
        /// </summary>
        private void OnSetUserDownloadChoice(UserDownloadChoice newChoice)
        {
            Log.InfoFormat("UserDownloadChoice set to {0}.", newChoice);

            SaveDisabledEntitlementsToFile();
            Entitlements.ClearDnrList();

            if (UserDlChoice != newChoice)
            {
                UserDlChoice = newChoice;
                RegistryHelper.SaveSetting(k.ConfigKey.UserAgreedToStartDownloading, ((int)newChoice).ToString());

                if (newChoice == UserDownloadChoice.Now)
                {
                    //Set a one-time-use timer to start Download Manager and InstallationManager 150msec after return from this event
                    //This delay is neccessary to give the named pipe time to register to the caller (to receive the return value)
                    //Otherwise, this does a pretty good bit of work (making network calls) and the tray app will freeze or
                    //call the service again mistakenly believing that the original call timed out.
                    Log.InfoFormat("Starting 150 msec timer to ping download manager and install manager.");
                    // A period of Timeout.Infinite makes the timer fire only once.
                    _PingManagersTimer = new System.Threading.Timer(PingManagers, null, 150, Timeout.Infinite);
                }

                if (newChoice == UserDownloadChoice.DontRemindMe)
                {
                    SlowPollingMode = true;
                    PollingIntervalMin = _slowPollingInterval;
                }
            }

            if (newChoice == UserDownloadChoice.DontRemindMe)
            {
                Log.InfoFormat("The user does not want to be reminded.  Shutting down service.");
                // Sends a stop request to this service through the service control manager.
                ServiceController svc = new ServiceController(k.WinSvcName);
                svc.Stop();
            }

            if (newChoice == UserDownloadChoice.Later)
            {
                // UserDlChoice already equals Later at this point, so only an existing timer
                // prevents a new one.
                if ((_timer24Hours == null) && (UserDlChoice != UserDownloadChoice.Now))
                {
                    Log.Info("Scheduling relaunch of tray app in 24 hours.");

                    // The callback checks the choice again when it fires, so choosing Now within
                    // the 24 hours skips the relaunch. It then disposes the timer and clears the
                    // field so a later Later can arm a new one.
                    _timer24Hours = new System.Threading.Timer((object e) =>
                    {
                        if (UserDlChoice != UserDownloadChoice.Now) //If user hasn't pressed download now since setting the timer!
                        {
                            Log.Info("Launching tray app after timer expiration.");
                            LaunchTrayAppOnActiveDesktop();
                        }
                        _timer24Hours.Dispose();
                        _timer24Hours = null;
                    },
                    this,
                    new TimeSpan(24, 0, 0), // 24 Hours = 24 Hours * 60 Minutes * 60 Seconds
                    TimeSpan.FromMilliseconds(-1));
                }
            }

        }

        /// <summary>
        /// Timer callback for the Now choice. It queues an install pass for packages already on
        /// disk and wakes the worker from its wait so that pass runs promptly. Then it pings both
        /// managers and disposes the one-shot timer.
        /// </summary>
        private void PingManagers(Object stateInfo)
        {
            Log.InfoFormat("Adding action: CreateActionInstallPreloadedPackages.");
            lock (_actions) _actions.AddLast(CreateActionInstallPreloadedPackages()); //Before polling, install any preloaded packages that are downloaded but not installed

            _interrupWaitEvt.Set();

            Log.InfoFormat("Pinging download manager and installation manager.");
            _downloadManager.PingWorkingThread();
            _installationManager.PingWorkingThread();
            _PingManagersTimer.Dispose();
            _PingManagersTimer = null;
        }

        /// <summary>
        /// Zips the application data folder into a dated archive beside it, deletes the settings
        /// file, and ends the process with exit code 1. Zip errors are swallowed, and the settings
        /// file is deleted regardless.
        /// </summary>
        private void OnArchiveAndResetSettings()
        {
            MiscUtils.LogEventToDaws(new Event { EventType = EventType.PackageResetUserSettings, }, true);

            //Archive current user's settings and change it back to default so the client can start fresh
            Log.Info("Settings reset requested from tray app.");

            if (string.IsNullOrEmpty(WindowsServiceName))
            {
                Log.Error("WindowsServiceName is null or empty. Are you running it under Visual Studio?");
                return;
            }

            // State and the disabled entitlements are written out first so the archive holds their
            // latest copies.
            State.Default.Save();
            SaveDisabledEntitlementsToFile();
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Torritix\\Digital Delivery";
            try
            {
                Log.Info("Zipping up user's settings/log files.");
                // yyyy-M-dd gives a month without a leading zero and a day with one, so there is
                // one archive name per day; an archive with the same day's name is deleted and
                // replaced.
                string dateString = string.Format("{0:yyyy-M-dd}", DateTime.Now);
                string zipFilename = Path.Combine(Path.GetDirectoryName(appDataPath), string.Format("Torritix Digital Delivery Logs {0}.zip", dateString));

                if (System.IO.File.Exists(zipFilename))
                {
                    try
                    {
                        System.IO.File.Delete(zipFilename);
                    }
                    catch (Exception)
                    {
                    }
                }

                string[] excludedItem = { @"C:\ProgramData\Torritix\Digital Delivery\Downloads" };

                // If the old archive could not be deleted, no new one is written.
                if (!System.IO.File.Exists(zipFilename))
                    ZipUtil.ZipUpFolder(zipFilename, appDataPath, excludedItem);
            }
            catch (Exception)
            {
            }

            Log.Info("Deleting settings file and Calling Exit(1) to restart service.");
            string userConfigFilePath = State.Default.GetConfigFilePath();

            System.IO.File.Delete(userConfigFilePath);
            // Ends the process at once; Dispose is not called on this path.
            System.Environment.Exit(1);
        }

        /// <summary>
        /// Rewrites the disabled-entitlements file as a UserDownloadChoices element with one ID
        /// child per disabled entitlement: disabled IDs 12 and 40 give two ID elements holding 12
        /// and 40. When there are no entitlements at all, the existing file is left as it is.
        /// Errors are logged as warnings.
        /// </summary>
        private void SaveDisabledEntitlementsToFile()
        {
            Log.Info("Saving disabled entitlements to file.");
            try
            {
                List<EntitlementUiWrapper> entitlements = State.Default.Entitlements.GetEntitlementWrappers();
                if (entitlements.Count > 0)
                {
                    if (System.IO.File.Exists(Torritix.Core.k.File.DisabledEntitlementsFile))
                        System.IO.File.Delete(Torritix.Core.k.File.DisabledEntitlementsFile);

                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml("<UserDownloadChoices></UserDownloadChoices>");

                    foreach (EntitlementUiWrapper uiEnt in entitlements)
                    {
                        if (uiEnt.State == EntitlementUiState.Disabled)
                        {
                            try
                            {
                                System.Xml.XmlElement el = doc.CreateElement("ID");
                                el.InnerText = uiEnt.ID.ToString();
                                doc.DocumentElement.AppendChild(el);
                            }
                            catch (Exception e)
                            {
                                Log.Error("SaveDisabledEntitlementsToFile had the following error: " + e.Message);
                            }
                        }
                    }

                    // A null encoding makes XmlTextWriter write UTF-8.
                    System.Xml.XmlTextWriter textWriter = new System.Xml.XmlTextWriter(Torritix.Core.k.File.DisabledEntitlementsFile, null);
                    textWriter.Formatting = System.Xml.Formatting.Indented;
                    doc.Save(textWriter);
                    textWriter.Close();
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error writing out disabled entitlements to disabled entitlements file: ", e);
            }
        }

        /// <summary>
        /// Applies enable and disable toggles from the UI. Enabling only affects Disabled
        /// entitlements, which become Queued and have their download requested again. Disabling
        /// affects InstallFailed entitlements and active or waiting downloads, which are cancelled
        /// first; entitlements in other states are left alone. Afterwards state is saved if
        /// anything changed, the disabled list is rewritten and the UI gets a fresh app state.
        /// Enabling also queues an install pass and wakes the worker.
        /// </summary>
        private void OnEnableEntitlements(IList<KeyValuePair<int, bool>> values)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("OnEnableEntitlements called with following values: ");
            if (values != null)
            {
                foreach (var i in values)
                    sb.AppendFormat("{0}:{1}, ", i.Key, i.Value);
            }
            // Drops the trailing ", ". With no values, it drops the ": " at the end of the prefix
            // instead.
            Log.Info(sb.ToString().Substring(0, sb.Length - 2));

            bool changeMode = false;
            bool uiChange = false;
            if (values != null)
            {
                foreach (var kvp in values)
                {
                    int entitlementId = kvp.Key;
                    bool enabled = kvp.Value;

                    EntitlementUiWrapper uiWrapper = Entitlements.FindEntitlementWrapperById(entitlementId);
                    if (uiWrapper != null)
                    {
                        if ((uiWrapper.State == EntitlementUiState.Disabled) && enabled)
                        {
                            Log.InfoFormat("Enabling/Queueing Entitlement {0}", entitlementId);
                            uiWrapper.State = EntitlementUiState.Queued;
                            changeMode = true;
                            UiWcfSession.UpdateEntitlementStatus(uiWrapper.ID, uiWrapper.State, 0, 0);

                            EntitlementDTO ent = Entitlements.FindEntitlementById(uiWrapper.ID);
                            // Calls the server synchronously on the UI request thread.
                            ReQueueDownload(ent);
                        }
                        else if (!enabled)
                        {
                            if (uiWrapper.State == EntitlementUiState.InstallFailed)
                            {
                                Log.InfoFormat("Disabling Entitlement {0}", entitlementId);
                                uiWrapper.State = EntitlementUiState.Disabled;
                                uiChange = true;
                                UiWcfSession.UpdateEntitlementStatus(uiWrapper.ID, uiWrapper.State, 0, 0); //Need to disable infoball!
                            }

                            else if ((uiWrapper.State == EntitlementUiState.Downloading) ||
                                        (uiWrapper.State == EntitlementUiState.Queued) ||
                                        (uiWrapper.State == EntitlementUiState.Pending) ||
                                        (uiWrapper.State == EntitlementUiState.DownloadCompleted))
                            {
                                Log.InfoFormat("Disabling {0} Entitlement {1}", uiWrapper.State, entitlementId);
                                int packageId = Entitlements.GetPackageIdByEntitlementId(uiWrapper.ID);
                                if (packageId != 0)
                                {
                                    _downloadManager.CancelDownload(packageId);
                                    Thread.Sleep(1000); //Give downloader time to clean up (and possibly delete DownloadObjectsmap.xml) before querying
                                    uiChange = true;
                                }

                                uiWrapper.State = EntitlementUiState.Disabled;
                                UiWcfSession.UpdateEntitlementStatus(uiWrapper.ID, uiWrapper.State, 0, 0); //Need to disable infoball!
                            }

                            else
                            {
                                Log.InfoFormat("Not disabling Entitlement {0} because it's in state {1}", entitlementId, uiWrapper.State);
                            }
                        }
                    }
                }
            }

            if (changeMode || uiChange)
                State.Default.Save();

            SaveDisabledEntitlementsToFile();

            if (changeMode)
            {
                AppState appState = GetAppState();
                Log.InfoFormat("Updating App State to '{0}' (Enabled some entitlement)", appState);
                UiWcfSession.SetAppState(appState);

                // Wakes the worker so the queued install pass runs before the next poll.
                lock (_actions) _actions.AddLast(CreateActionInstallPreloadedPackages());
                _interrupWaitEvt.Set();

                Log.Info("Some entitlement was enabled; pinging download manager.");
                _downloadManager.PingWorkingThread();
            }
            else
            {
                AppState appState = GetAppState();
                Log.InfoFormat("Updating App State to '{0}' (Install completed)", appState);
                UiWcfSession.SetAppState(appState);
            }
        }

        /// <summary>
        /// Saves state, stops the worker thread, shuts down the UI session, closes the host and
        /// disposes both managers. It saves again at the end to keep changes made during shutdown.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Controller.Dispose()");

            State.Default.Save();

            if (_thread != null)
            {
                _stopThreadEvt.Set();
                // Waits up to 10 seconds for the current action to finish; a thread still running
                // after that is aborted.
                if (!_thread.Join(TimeSpan.FromSeconds(10)))
                    _thread.Abort();
                _thread = null;
            }

            UiWcfSession.ShutDownApp();

            if (_host != null)
            {
                // Close is called only on an opened host; in any other state the host is just
                // dropped.
                if (CommunicationState.Opened == _host.State)
                    _host.Close();

                _host = null;
            }

            if (_downloadManager != null) //Not really needed
                _downloadManager.Dispose();

            if (_installationManager != null) //Not really needed
                _installationManager.Dispose();

            State.Default.Save();
        }

        /// <summary>
        /// A wait that never queues a poll; used as the back-off before a retry.
        /// </summary>
        private System.Action CreateActionWait(int seconds)
        {
            return CreateActionWait(seconds, false);
        }

        /// <summary>
        /// A wait that queues a GetHasWork check when it times out or a manual poll arrives.
        /// </summary>
        private System.Action CreateActionWaitAndPoll(int seconds)
        {
            return CreateActionWait(seconds, true);
        }

        /// <summary>
        /// Builds a wait action that blocks the worker for up to "seconds", or until the
        /// force-poll, stop or interrupt event fires; the order of the WaitAny array fixes the case
        /// numbers. With queueHasWork, a timeout or a manual poll resets the retry interval and
        /// queues a GetHasWork check, marked user-initiated only for the manual poll. Without it,
        /// the wait just ends. A zero-second wait with no event set returns at once as a timeout.
        /// </summary>
        private System.Action CreateActionWait(int seconds, bool queueHasWork)
        {
            return (() =>
            {
                switch (WaitHandle.WaitAny(new WaitHandle[] { _forcePollEntitlementServiceEvt, _stopThreadEvt, _interrupWaitEvt }, seconds * 1000))
                {
                    case 0: //_forcePollEntitlementServiceEvt
                        if (queueHasWork)
                        {
                            Log.Info("Executing Manual Poll Request.");
                            ServerRequestInterval = 60;
                            lock (_actions) _actions.AddLast(CreateActionCheckHasWork(true));
                        }
                        break;

                    // Stop and interrupt only end the wait; the loops in TimerSingleCycle and
                    // WorkingThread check the stop event.
                    case 1: //_stopThreadEvt
                    case 2: //_interrupWaitEvt
                        break;

                    case WaitHandle.WaitTimeout:
                        if (queueHasWork)
                        {
                            ServerRequestInterval = 60;
                            lock (_actions) _actions.AddLast(CreateActionCheckHasWork(false));
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Builds the startup action, which resends every queued status update. If some fail again,
        /// UpdateEntitlementStatusOnServer queues them again, and this action puts a 60-second wait
        /// and another attempt at the front of the queue. Once nothing is left, it wakes the
        /// download manager if events are pending and picks the next step. That step is a
        /// downloads-required check while some visible entitlement is not installed, a wait until
        /// the polling interval is due, or an immediate poll.
        /// </summary>
        private System.Action CreateActionPushPendingUpdateCalls()
        {
            return(() =>
            {
                // Pops every item at once, so updates that fail during the loop below show up in
                // IsEmpty instead of being resent in this pass.
                var updates = State.Default.PendingUpdateCalls.PopAllItems();
                Log.InfoFormat("{0} pending update calls found.", updates != null && updates.Count() > 0 ? updates.Count() : 0);
                if(updates != null)
                {
                    foreach (var update in updates)
                    {
                        UpdateEntitlementStatusOnServer(update.Key, update.Value);
                    }
                }

                if(!State.Default.PendingUpdateCalls.IsEmpty)
                {
                    lock (_actions)
                    {
                        // Two AddFirst calls put the wait ahead of the retry, so the queue starts
                        // with wait, then push.
                        _actions.AddFirst(CreateActionPushPendingUpdateCalls());
                        _actions.AddFirst(CreateActionWait(60));
                    }
                }
                else
                {
                    Log.InfoFormat("Pending update calls processed; Next step: Should we poll?");
                    if (_downloadManager.PendingEventsCount > 0) // process any queued up download event completions!
                        _downloadManager.PingWorkingThread();

                    // Entitlements are loaded but some visible ones aren't installed, so check
                    // whether downloads must be requested instead of waiting for the interval.
                    if(Entitlements.Initialized && !Entitlements.AllVisibleInstalledIncludingWithError)
                    {
                        Log.Info("\tSpecial Case: Some entitlements not installed; Queueing up a downloads-required check.");
                        lock (_actions) _actions.AddLast(CreateActionCheckIfForcedDownloadCheckRequired());
                    }
                    else
                    {
                        // Minutes since the last successful poll.
                        var t = System.DateTime.Now.Subtract(LastPollingTime).TotalMinutes;
                        Log.InfoFormat("Last Poll was {0}, {1:0.#} minutes ago", LastPollingTime, t);

                        if (t < PollingIntervalMin)
                        {
                            // Truncated to whole minutes: an interval of 60 with 12.7 minutes
                            // elapsed gives 47, a 2820-second wait. With under a minute left it
                            // gives 0, and that zero wait times out at once and polls.
                            Int32 duration = (int)(PollingIntervalMin - t);
                            Log.InfoFormat("\tNothing to do; Waiting for {0} minutes until next poll.", duration);

                            lock (_actions) _actions.AddLast(CreateActionWaitAndPoll(duration * 60));
                            Log.Info("\tSetting _initComplete to true.");
                            _initComplete = true;
                            AppState appState = GetAppState();
                            Log.InfoFormat("Updating App State to '{0}' (Nothing to do)", appState);
                            UiWcfSession.SetAppState(appState);
                        }
                        else
                        {
                            Log.Info("\tPolling now because interval has expired.");
                            ServerRequestInterval = 60;
                            lock (_actions) _actions.AddLast(CreateActionCheckHasWork(false));
                        }
                    }
                }
            });
        }

        // returns true if all ok
        private bool InvokeWithRetryAfterWait(Action serviceCall, Action retryAction)
        {
            // Runs serviceCall. On any exception it queues retryAction and then a wait at the
            // front of the queue, so the wait runs first and the retry next, before anything else.
            // An EndpointNotFoundException while the internet is reachable waits 24 hours (86400
            // seconds). Any other failure waits ServerRequestInterval seconds and may double it
            // for next time.
            try
            {
                serviceCall();
                return true;
            }
            catch (Exception e)
            {
                // Endpoint-not-found is left out of the error log here.
                if (e.GetType() != typeof (EndpointNotFoundException))
                    Log.Error("Error making web service call.", e);

                // Added before the wait, because the wait's AddFirst then places itself ahead of
                // it.
                lock (_actions) _actions.AddFirst(retryAction);

                if (e.GetType() == typeof (EndpointNotFoundException) && NetworkUtils.IsConnectedToTheInternet())
                {
                    lock (_actions) _actions.AddFirst(CreateActionWait(1440 * 60));
                    Log.InfoFormat("Waiting 24 hours before retrying call.");
                }
                else
                {
                    //Wait a little bit before retrying
                    lock (_actions) _actions.AddFirst(CreateActionWait(ServerRequestInterval));
                    Log.InfoFormat("Waiting for {0} seconds before retrying call.", ServerRequestInterval);
                    // Doubles only while online, so offline failures keep retrying at the same
                    // interval; starting from 60 the waits run 60, 120, 240, 480, 960.
                    if (ServerRequestInterval < 960 && NetworkUtils.IsConnectedToTheInternet())
                        ServerRequestInterval *= 2; //Exponential incremental backoff with default interval of 60 sec
                }

                return false;
            }
        }

        /// <summary>
        /// Builds the poll action. It asks the server whether there is work, records the time of a
        /// successful poll, and turns the answer into follow-up actions. AddEntitlement fetches the
        /// entitlement list, DoDeltaDownload and ForceFullDownloadAndInstall fetch entitlements and
        /// downloads, and DoNotCheckServer switches to slow polling. A failed call is retried
        /// through InvokeWithRetryAfterWait with the same user flag.
        /// </summary>
        private System.Action CreateActionCheckHasWork(bool userInitiatedRequest)
        {
            return(() =>
            {
                // On commercial systems automatic polls stop once entitlements exist; only
                // user-requested polls continue.
                if (RegistryHelper.GetSetting(k.ConfigKey.IsCommercial, "0") == "1")
                {
                    if (Entitlements.Initialized && !userInitiatedRequest)
                    {
                        Log.InfoFormat("Commercial system - Not checking for updates because Entitlements.Init= {0} and userInitiatedRequest= {1}", Entitlements.Initialized, userInitiatedRequest);
                        return;
                    }
                }

                Log.Info("Calling GetHasWork()");
                WorkPendingEnum work = WorkPendingEnum.DoNotCheckServer;
                // work keeps DoNotCheckServer unless the call assigns it. When SafeServiceRequest
                // swallows an HTTP 401 or 400, the call counts as successful with that default.
                if (!InvokeWithRetryAfterWait(() => SafeServiceRequest(() =>
                                                                           {
                                                                               IFulfillmentConnection connection = FulfillmentServiceUtils.CreateConnection();
                                                                               work = connection.GetHasWork();
                                                                               Log.InfoFormat("\tGetHasWork() returned {0}", work);
                                                                           }
                                                      ), CreateActionCheckHasWork(userInitiatedRequest)))
                    return;

                // Reset the polling data after a successful connection to the server.
                LastPollingTime = System.DateTime.Now;

                if (!Entitlements.Initialized) //Bugfix to make sure that if the user aborts installation at OOBE before utils finish installing, etc,
                    work = WorkPendingEnum.ForceFullDownloadAndInstall; //we don't get stuck waiting for the
                //1 hour slowmode refresh interval to populate the entitlement list

                // Handle GetHasWork result.
                bool callGetEntitlements = false;
                bool callGetDownloads = false;
                switch (work)
                {
                    case WorkPendingEnum.DoNotCheckServer:
                        // Slow mode starts only once entitlements are loaded, so a new machine
                        // keeps polling at the fast rate.
                        if (!SlowPollingMode && Entitlements.Initialized)
                        {
                            SlowPollingMode = true;
                            PollingIntervalMin = _slowPollingInterval;
                        }

                        break;
                    case WorkPendingEnum.AddEntitlement:
                        callGetEntitlements = true;
                        break;
                    case WorkPendingEnum.DoDeltaDownload:
                        callGetEntitlements = callGetDownloads = true;
                        break;
                    case WorkPendingEnum.ForceFullDownloadAndInstall:
                        callGetEntitlements = callGetDownloads = true;
                        break;
                }


                if(work == WorkPendingEnum.DoNotCheckServer && userInitiatedRequest && Entitlements.Initialized && Entitlements.GetEntitlementsCount() == 0)
                {
                    //We DO want to call GetEntitlements if the server returns false AND
                    //both the user initiated the request AND
                    //the ID list is empty
                    Log.Info("Special case: user has no entitlements and has requested an entitlement check.  Ignoring GetHasWork value.");
                    callGetEntitlements = callGetDownloads = true;
                }

                
                // A user-requested poll with no downloads to fetch shows a balloon tip saying
                // everything is up to date.
                if(!callGetDownloads && userInitiatedRequest)
                    UiWcfSession.ShowBalloonTip(k.AppDisplayName, Strings.BalloonTipUpToDate, BalloonTipIcon.Info);

                // Entitlements are queued before downloads, so the entitlement list is already
                // loaded when the download request runs.
                if (callGetEntitlements || !Entitlements.Initialized)
                {
                    ServerRequestInterval = 60;
                    lock (_actions) _actions.AddLast(CreateActionRequestEntitlements());
                }

                if (callGetDownloads)
                {
                    ServerRequestInterval = 60;
                    lock (_actions) _actions.AddLast(CreateActionRequestDownloads());
                }
                else
                {
                    Log.Info("\tSetting _initComplete to true.");
                    _initComplete = true;
                    AppState appState = GetAppState();
                    Log.InfoFormat("Updating App State to '{0}' (GetHasWork complete)", appState);
                    UiWcfSession.SetAppState(appState);
                }

                if (UserDlChoice == UserDownloadChoice.Now) //If user already wants to download now, prepare to install preloaded content *after* processing every call
                    lock (_actions) _actions.AddLast(CreateActionInstallPreloadedPackages()); //to GetHasWork!
            });
        }

        /// <summary>
        /// Fetches and applies the entitlement list and retries on failure; the UI app state is
        /// refreshed only after success.
        /// </summary>
        private System.Action CreateActionRequestEntitlements()
        {
            return(() =>
            {
                if (!InvokeWithRetryAfterWait(() => { ProcessEntitlements(RequestEntitlements()); }, CreateActionRequestEntitlements()))
                    return;

                AppState appState = GetAppState();
                Log.InfoFormat("Updating App State to '{0}' (Requested entitlements)", appState);
                UiWcfSession.SetAppState(appState);
            });
        }

        /// <summary>
        /// Builds an install pass over the packages on disk. Only entitlements in InstallFailed,
        /// meaning downloaded but not installed, go to the installation manager. Disabled ones are
        /// skipped, and ones on the DNR list are marked Completed and Installed locally. A package
        /// with no matching entitlement throws inside the try and is logged and skipped.
        /// </summary>
        private System.Action CreateActionInstallPreloadedPackages()
        {
            return (() =>
            {
                if (DownloadedPackages == null)
                {
                    Log.Info("DownloadedPackages is null!");
                    return;
                }

                Log.InfoFormat("Examining {0} Downloaded Packages.", DownloadedPackages.Values.Count);
                List<Package> packages;
                // Works on a copy, so installs can change the map without breaking the loop.
                lock (_packagesSync) packages = DownloadedPackages.Values.ToList();
                foreach (Package package in packages)
                {
                    EntitlementDTO ent = Entitlements.FindEntitlementByPackageId(package.PackageID);
                    try
                    {
                        EntitlementUiWrapper uiEnt = Entitlements.FindEntitlementWrapperById(ent.ID);
                        if (uiEnt.State == EntitlementUiState.Disabled)
                        {
                            Log.InfoFormat("DID:{0}-PID:{1}, {2} is downloaded but not installed; However, it is DISABLED, so we will not install it.",
                                            package.DigitalDownloadID, package.PackageID, package.DigitalDownload.TorritixDescription);
                            continue;
                        }

                        if (uiEnt.State == EntitlementUiState.InstallFailed)
                        {
                            List<int> dnrEntitlementIds = Entitlements.GetDnrList();
                            if (dnrEntitlementIds.Contains(ent.ID))
                            {
                                Log.InfoFormat("DID:{0}-PID:{1}, {2} is downloaded but not installed; However, it is on the DNR list, so we will not install it.",
                                                package.DigitalDownloadID, package.PackageID, package.DigitalDownload.TorritixDescription);
                                if (uiEnt != null)
                                    uiEnt.State = EntitlementUiState.Completed;
                                ent.DownloadStatus = EnumDownloadStatus.Installed;
                                UpdateUiEntitlementStatus(ent.ID, uiEnt.State, 0, 0);
                                continue;
                            }

                            Log.InfoFormat("DID:{0}-PID:{1}, {2} is downloaded but not installed; Installing package now.",
                                            package.DigitalDownloadID, package.PackageID, package.DigitalDownload.TorritixDescription);
                            // Uses the same false, false arguments as a fresh download in
                            // OnDownloadCompleted.
                            _installationManager.Install(package, false, false);
                        }
                    }
                    catch (Exception)
                    {
                        Log.ErrorFormat("Error getting corresponding entitlement for PID:{0}!", package.PackageID);
                    }
                }
            });
        }

        /// <summary>
        /// Fetches pending downloads, processes them and retries on failure. It does nothing while
        /// the entitlement list is not loaded, because validation and matching need it.
        /// </summary>
        private System.Action CreateActionRequestDownloads()
        {
            return(() =>
                {
                    if (!Entitlements.Initialized)
                        return;

                    InvokeWithRetryAfterWait(() => ProcessPendingDownloads(RequestPendingDownloads()), CreateActionRequestDownloads());
                });
        }

      

        /// <summary>
        /// Builds a check that requests the download list only when an entitlement is pending
        /// download but its package ID is missing from the download manager's downloads.
        /// Entitlements pending for PIDs 5 and 7 with only 7 downloading leave 5, so downloads are
        /// requested. If nothing is left, initialization is marked complete and the app state is
        /// refreshed.
        /// </summary>
        private System.Action CreateActionCheckIfForcedDownloadCheckRequired()
        {
            // Logged when the action is built, not when it runs.
            Log.Info("Determining if a call to GetPendingDownloads is required...");

            return(() =>
            {
                List<long> pidEntitlementsPendingDownload = Entitlements.GetPackageIDsWithStatus(EnumDownloadStatus.pending);
                List<long> pidsPendingDownload = State.Default.Downloads.GetPackageIDs();
                string s1 = pidEntitlementsPendingDownload !=null && pidEntitlementsPendingDownload.Count > 0 ? string.Join(", ", pidEntitlementsPendingDownload.Select(i => i.ToString()).ToArray()) : null;
                string s2 = pidsPendingDownload != null && pidsPendingDownload.Count > 0 ? string.Join(", ", pidsPendingDownload.Select(i => i.ToString()).ToArray()) : null;
                Log.InfoFormat("\tPIDs of entitlement(s) PendingDownload / PIDs of downloads: {0} / {1}", s1 ?? "[none]", s2 ?? "[none]");

                bool needPendingDownloads = false;
                if (pidEntitlementsPendingDownload != null && pidEntitlementsPendingDownload.Count > 0)
                {
                    if(pidsPendingDownload == null || pidsPendingDownload.Count == 0) //If we haven't requested downloads yet, do so.
                    {
                        Log.InfoFormat("\tFound {0} entitlement(s) pending download but no pending downloads; Download list will be requested.", pidEntitlementsPendingDownload.Count);
                        needPendingDownloads = true;
                    }
                    else
                    {
                        // Removes PIDs the download manager already has; whatever is left has no
                        // download yet.
                        pidEntitlementsPendingDownload.RemoveAll(i => pidsPendingDownload.Contains(i));
                        if(pidEntitlementsPendingDownload.Count > 0)
                        {
                            Log.InfoFormat("\tFound {0} entitlement(s) pending download not in the Download Manager; Download list will be requested.", pidEntitlementsPendingDownload.Count);
                            needPendingDownloads = true;
                        }
                    }
                }

                if (needPendingDownloads)
                {
                    ServerRequestInterval = 60;
                    lock (_actions) _actions.AddLast(CreateActionRequestDownloads());
                }
                else
                {
                    Log.Info("\tDownload list will not be requested");
                    Log.Info("\tSetting _initComplete to true.");
                    _initComplete = true;
                    AppState appState = GetAppState();
                    Log.InfoFormat("Updating App State to '{0}' (No forced download check required)", appState);
                    UiWcfSession.SetAppState(appState);
                }
            });
        }

        /// <summary>
        /// Worker loop that runs queue cycles until the stop event is set, then resets the event on
        /// a normal exit so a later Initialize can start a new thread.
        /// </summary>
        private void WorkingThread()
        {
            Log.Debug("Entering Controller.WorkingThread()");

            while (!_stopThreadEvt.WaitOne(0))
            {
                TimerSingleCycle();
            }

            Log.Debug("Leaving Controller.WorkingThread()");

            _stopThreadEvt.Reset();
        }

        /// <summary>
        /// Runs queued actions in order until the queue is empty or stop is signalled; actions may
        /// queue more actions, and those run in the same cycle. When the queue empties, it queues a
        /// UI launch check and, unless disableDelays is set, a wait that polls after
        /// PollingIntervalMin minutes. The next cycle therefore blocks in that wait. An exception
        /// from an action is logged and ends the cycle; the action was already removed, so it isn't
        /// repeated.
        /// </summary>
        private void TimerSingleCycle(bool disableDelays = false)
        {
            try
            {
                while (_actions.Count > 0 && !_stopThreadEvt.WaitOne(0))
                {
                    System.Action action;
                    lock (_actions)
                    {
                        // Taken off the queue under the lock but run outside it, so other threads
                        // can queue work during long actions such as waits.
                        action = _actions.First.Value;
                        _actions.RemoveFirst();
                    }
                    action();
                }

                if (!_stopThreadEvt.WaitOne(0) && _actions.Count == 0)
                {
                    lock (_actions) _actions.AddLast(LaunchTrayAppIfNecessary);

                    if (!disableDelays)
                    {
                        Log.InfoFormat("Scheduling next automatic poll for {0} minutes from now.", PollingIntervalMin);
                        lock (_actions) _actions.AddLast(CreateActionWaitAndPoll(PollingIntervalMin * 60));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Exception2", e);
            }
        }

        #endregion

        #region Entitlement Downloader

        /// <summary>
        /// Starts the UI on the active desktop when entitlements are loaded and the UI is not
        /// launched or connected yet. The user must not have chosen DontRemindMe, and some visible
        /// entitlement must be queued, downloading, installing or waiting to install. Errors are
        /// logged at info level. It is also queued as an action by method group.
        /// </summary>
        public static void LaunchTrayAppIfNecessary()
        {
            try
            {
                if ((Entitlements != null) && Entitlements.Initialized && !_trayAppLaunched)
                {
                    if (Instance.UserDlChoice == UserDownloadChoice.DontRemindMe)
                    {
                        Log.Info("User has requested not to download applications; Not launching tray app.");
                        return;
                    }

                    int queued = Entitlements.GetVisibleEntitlementWrappersCount(EntitlementUiState.Queued),
                        transferring = Entitlements.GetVisibleEntitlementWrappersCount(EntitlementUiState.Downloading),
                        installing = Entitlements.GetVisibleEntitlementWrappersCount(EntitlementUiState.Installing),
                        installFailed = Entitlements.GetVisibleEntitlementWrappersCount(EntitlementUiState.InstallFailed);

                    if ((queued > 0) || (transferring > 0) || (installing > 0) || (installFailed > 0))
                    {
                        Log.InfoFormat("Entitlements Queued: {0}; Transferring: {1}; Installing: {2}; Downloaded but not installed: {3}.",
                                       queued, transferring, installing, installFailed);
                        Log.Debug("Launching Tray App.");
                        LaunchTrayAppOnActiveDesktop();
                    }
                    else
                    {
                        Log.InfoFormat("Tray app launch not necessary.");
                    }
                }
            }

            catch (Exception e)
            {
                Log.InfoFormat("Exception: {0}", e);
            }
        }

        /// <summary>
        /// Marks the UI as launched before checking that the executable exists, so
        /// LaunchTrayAppIfNecessary does not try again when it is missing.
        /// </summary>
        public static void LaunchTrayAppOnActiveDesktop()
        {
            _trayAppLaunched = true;
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            string CurrentPath = Path.GetDirectoryName(myAssembly.Location);
            if (CurrentPath != null)
            {
                string trayAppExecutable = Path.Combine(CurrentPath, Torritix.Core.k.File.TrayAppExe);
                Log.DebugFormat("Tray App Executable: {0}", trayAppExecutable);
                if (System.IO.File.Exists(trayAppExecutable))
                {
                    ImpersonationHelper.LaunchAppOnActiveDesktop(trayAppExecutable);
                }
            }
        }

        /// <summary>
        /// Gets pending downloads from the server. SafeServiceRequest leaves the result null when
        /// it swallows a 401 or 400. A null result while entitlements exist triggers a
        /// RequestDownload for every entitlement and a second fetch. The value returned is never
        /// null; an empty list replaces null.
        /// </summary>
        private List<DigitalDownload> RequestPendingDownloads()
        {
            Log.Info("Requesting pending downloads list from DFE.");

            List<DigitalDownload> pendingDownloads = null;

            SafeServiceRequest(() =>
                                   {
                                       IFulfillmentConnection connection = FulfillmentServiceUtils.CreateConnection();
                                       pendingDownloads = connection.GetPendingDownloads();
                                   }
                );

            if (pendingDownloads == null)
            {
                if (Entitlements.GetEntitlementsCount() > 0)
                {
                    // We have entitlements but the service didn't return any pending downloads. This isn't "fair":
                    // Kick in extra code that will attempt to re-enable entitlements that indirectly got disabled.
                    var ewl = Entitlements.GetEntitlementWrappers();
                    if (ewl.Count > 0)
                    {
                        var fsc = FulfillmentServiceUtils.CreateConnection();
                        foreach (var ew in ewl)
                        {
                            if (ew != null)
                            {
                                // Called outside SafeServiceRequest, so a failure here propagates
                                // to the caller's retry wrapper.
                                var requestStatus = fsc.RequestDownload(ew.ID);
                                if (requestStatus != EnumRequestStatus.Success)
                                {
                                    Log.WarnFormat("connection.RequestDownload() failed for {0} with error: {1}", ew.Name, requestStatus);
                                }
                            }
                        }

                        SafeServiceRequest(() =>
                            {
                                IFulfillmentConnection connection = FulfillmentServiceUtils.CreateConnection();
                                pendingDownloads = connection.GetPendingDownloads();
                            }
                        );

                        if (pendingDownloads == null)
                            Log.Warn("Service.GetPendingDownloads() returned NULL -- this should not happen; assuming empty list.");
                    }
                }
            }

            return pendingDownloads ?? new List<DigitalDownload>();
        }

        /// <summary>
        /// Handles a fresh download list. It logs the list, drops invalid entries, and copies
        /// icons, sizes, descriptions, URLs and categories onto the entitlements. It removes
        /// downloads already on disk and queues the rest with the download manager, except DNR
        /// entries, which are marked Completed. Then it updates visibility, saves state, refreshes
        /// the UI list and the manual-instructions file if anything changed, and marks
        /// initialization complete. Returns the number of downloads left to queue, DNR entries
        /// included.
        /// </summary>
        private int ProcessPendingDownloads(List<DigitalDownload> pendingDownloads)
        {
            if (pendingDownloads == null) throw new ArgumentNullException("pendingDownloads");

            Logging.WriteEventLogEntry(pendingDownloads.Count == 1
                                           ? string.Format(Strings.EventLogEntryPendingDownloadsSingle)
                                           : string.Format(Strings.EventLogEntryPendingDownloadsMultiple, pendingDownloads.Count),
                                       EventLogEntryType.Information);

            Log.InfoFormat("Got {0} pending download{1}.", pendingDownloads.Count, pendingDownloads.Count == 1 ? "" : "s");

            foreach (DigitalDownload dd in pendingDownloads)
                Log.InfoFormat("\tDID:{0}-PID:{1}, {2}", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);

            ValidateDownloads(ref pendingDownloads);
            Log.InfoFormat("{0} pending downloads are valid.", pendingDownloads.Count);

            foreach (DigitalDownload dd in pendingDownloads)
            {
                // Update entitlement metadata information.
                string iconPath = IconsCache.GetCachedUrl(dd.IconURL);
                string largeIconPath = IconsCache.GetCachedUrl(dd.LargeIconURL);
                Entitlements.SetEntitlementIcons(dd.PackageID, iconPath, largeIconPath);
                Entitlements.SetEntitlementTotalPackageBytes(dd.PackageID, dd.Size);
                Entitlements.SetEntitlementDescription(dd.PackageID, dd.TorritixDescription);
                // Only the first download location is used.
                Entitlements.SetEntitlementDownloadUrl(dd.PackageID, dd.DownloadLocations[0]);
                Entitlements.SetEntitlementDownloadCategory(dd.PackageID, dd.Category);
                if (dd.Category == DownloadCategory.External)
                {
                    Entitlements.SetEntitlementInstallInstructions(dd.PackageID, dd.InstallInstructions);
                }

                if (DownloadedPackages != null)
                {
                    List<Package> packages;
                    lock (_packagesSync) packages = DownloadedPackages.Values.ToList();
                    foreach (Package package in packages)
                    {
                        if (package.PackageID == dd.PackageID)
                            Entitlements.SetEntitlementLocalPath(dd.PackageID, package.FullPath);
                    }
                }
                Log.InfoFormat("\tDID:{0}-PID:{1}, {2}", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
            }

            //Reset package objects for already downloaded or pre-loaded content; Update download statuses for already installed packages.
            bool listNeedsUpdate = FilterExistingContent(ref pendingDownloads);
            if (pendingDownloads.Count > 0)
            {
                Log.InfoFormat("Queueing {0} download object{1}...", pendingDownloads.Count, pendingDownloads.Count == 1 ? "" : "s");
                foreach (DigitalDownload dd in pendingDownloads)
                {
                    if (Instance.IsEntitlementOnDnrList(dd)) //Check to see if the entitlement is on the user-denied-install (DNR) list
                    {
                        Log.InfoFormat("Entitlement '{0}' is on the DNR list; It will not be reinstalled, and the user will not be bothered.", dd.TorritixDescription);
                        // IsEntitlementOnDnrList returns true only when FindEntitlement found the
                        // entitlement, so it is found again here.
                        EntitlementDTO entitlement = Entitlements.FindEntitlement(dd);
                        EntitlementUiWrapper uiEnt = Entitlements.FindEntitlementWrapperById(entitlement.ID);
                        uiEnt.State = EntitlementUiState.Completed;
                        entitlement.DownloadStatus = EnumDownloadStatus.Installed;
                        UpdateUiEntitlementStatus(entitlement.ID, uiEnt.State, 1, 1);
                    }
                    else
                    {
                        _downloadManager.Download(dd);
                    }
                }
            }

            // Visibility follows the downloads still pending after filtering.
            Entitlements.UpdateVisibilityFlags(pendingDownloads);

            State.Default.Save();

            if (listNeedsUpdate || pendingDownloads.Count > 0)
            {
                UiWcfSession.SetEntitlementList(Entitlements.GetVisibleEntitlementWrappers());

                // Runs only when the list changed. An exception from it propagates out, and the
                // whole download request is retried.
                WriteManualDownloadInstructionsToFile(pendingDownloads);
            }

            Log.Info("\tSetting _initComplete to true.");
            _initComplete = true;
            AppState appState = GetAppState();
            Log.InfoFormat("Updating App State to '{0}' (Processed Pending downloads)", appState);
            UiWcfSession.SetAppState(appState);

            return pendingDownloads.Count;
        }

        /// <summary>
        /// Writes a text file that lists, for each pending download, its description, URL, install
        /// command with placeholders filled in, and license key if there is one.
        /// {$DestinationFolder} becomes empty, {$SerialKey} becomes the license key, and
        /// {$DestinationFile} becomes the URL's file name. "{$DestinationFile} /key={$SerialKey}"
        /// with a URL ending in setup.exe and key ABC gives "setup.exe /key=ABC". Errors are logged
        /// and rethrown.
        /// </summary>
        private static void WriteManualDownloadInstructionsToFile(List<DigitalDownload> pendingDownloads)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Manual Download and Installation Instructions");

                foreach (DigitalDownload pd in pendingDownloads)
                {
                    sb.AppendLine();
                    sb.AppendLine(pd.TorritixDescription);
                    sb.AppendLine(String.Format("URL: {0}", pd.DownloadLocations[0]));

                    string cmd = string.Empty;
                    string args = string.Empty;
                    // When several instructions of one type exist, the last one wins.
                    foreach (DDInstallInstruction ii in pd.InstallInstructions)
                    {
                        switch (ii.InstructionType)
                        {
                            case InstructType.Application:
                                cmd = ii.InstructionValue;
                                break;
                            case InstructType.Arguments:
                                args = ii.InstructionValue;
                                break;
                        }
                    }

                    string key = Entitlements.GetEntitlementLicenseKey(pd);
                    cmd = cmd.Replace("{$DestinationFolder}", "");
                    cmd = cmd.Replace("{$SerialKey}", key);
                    cmd = cmd.Replace("{$DestinationFile}", Path.GetFileName(pd.DownloadLocations[0]));
                    args = args.Replace("{$DestinationFolder}", "");
                    args = args.Replace("{$SerialKey}", key);
                    args = args.Replace("{$DestinationFile}", Path.GetFileName(pd.DownloadLocations[0]));

                    sb.AppendLine(String.Format("Installation Command: {0} {1}", cmd, args));

                    if(key.Length > 0)
                        sb.AppendLine(String.Format("License Key: {0}", key));
                }

                System.IO.File.WriteAllText(Torritix.Core.k.File.CirrusManualDownloadInstructionsFile, sb.ToString());
            }
            catch (Exception e)
            {
                Log.WarnFormat("Error writing installation instructions to text file: {0}", e);
                throw;
            }
        }

        /// <summary>
        /// Keeps only the downloads whose Validate accepts them against the current entitlement
        /// list, and replaces the caller's list.
        /// </summary>
        private static void ValidateDownloads(ref List<DigitalDownload> pendingDownloads)
        {
            Log.InfoFormat("Validating {0} pending download{1}.", pendingDownloads.Count, pendingDownloads.Count == 1 ? "" : "s");
            pendingDownloads = pendingDownloads.Where(dd => dd.Validate(Entitlements)).ToList();
        }

        /// <summary>
        /// Applies a fresh entitlement list. The first time ever, it logs the package IDs and
        /// descriptions to the remote event log, and an empty list deletes all preloaded content.
        /// The list is then validated and replaces the stored entitlements. It always returns true;
        /// failures come out as exceptions.
        /// </summary>
        private bool ProcessEntitlements(List<EntitlementDTO> entitlements)
        {
            if (entitlements == null) throw new ArgumentNullException("entitlements");

            Logging.WriteEventLogEntry(entitlements.Count == 1
                                           ? string.Format(Strings.EventLogEntryEntitlementsSingle)
                                           : string.Format(Strings.EventLogEntryEntitlementsMultiple, entitlements.Count),
                                       EventLogEntryType.Information);

            if (RegistryHelper.GetSetting(k.ConfigKey.LoggedEntitlements, 0) == 0)
            {
                string ids = "";
                foreach (EntitlementDTO e in entitlements)
                {
                    // Builds "PID Description," pairs: 101 Alpha and 102 Beta give "101 Alpha,102
                    // Beta" once the trailing comma is trimmed.
                    ids = ids + e.PackageID.ToString() + " " + e.Description + ",";
                }
                char[] trimChar = new char[] { ',' };
                ids = ids.TrimEnd(trimChar);

                MiscUtils.LogEventToDaws(new Event { EventType = EventType.DeliveryStarted, ItemName = "Entitlements", AdditionalData1 = ids }, true);
                RegistryHelper.SaveSetting(k.ConfigKey.LoggedEntitlements, 1);
            }

            Log.InfoFormat("Got {0} entitlement{1}.", entitlements.Count, entitlements.Count == 1 ? "" : "s");

            if (entitlements.Count == 0)
            {
                Log.Info("Cleaning up any pre-loaded content.");
                if (!FileUtils.DeleteAllPreloadedContent())
                    Log.Error("Error cleaning up pre-loaded content.");
            }

            ValidateEntitlements(ref entitlements);
            Entitlements.Initialize(entitlements);

            return true;
        }

        /// <summary>
        /// Runs a server call and sorts its failures. Endpoint-not-found and non-web errors are
        /// rethrown. A WebException, direct or as the inner exception, is rethrown when it has no
        /// response or its status is neither 401 nor 400. A 401 or 400 is logged and swallowed, so
        /// the caller's result variable keeps its initial value, null in every caller here. Each
        /// rethrow passes on the original exception, not the unwrapped one.
        /// </summary>
        private void SafeServiceRequest(Action action)
        {
            try
            {
                action();
            }
            catch (EndpointNotFoundException)
            {
                Log.Error("Endpoint not found; data will be requested again.");
                throw;
            }
            catch (Exception e)
            {
                WebException we;
                if (e.GetType() == typeof (WebException))
                    we = (WebException) e;
                else if (e.InnerException != null && e.InnerException.GetType() == typeof (WebException))
                    we = (WebException) e.InnerException;
                else
                {
                    Log.Error("Error getting data; data will be requested again.");
                    throw;
                }


                if (we.Response == null)
                {
                    Log.Error("Got web exception, but response is null; data will be requested again.");
                    throw;
                }

                HttpStatusCode statusCode = ((HttpWebResponse) we.Response).StatusCode;
                Log.WarnFormat("Got WebException; status code {0}", statusCode);

                switch (statusCode)
                {
                    case HttpStatusCode.Unauthorized: // the current user doesn't have the proper STP for the package.
                        // Send back an empty list of entitlemenets.  eventually we will clean up the entitlement list.
                        // we will do this cleanup once we are sure that we should show the nag.
                        Log.Debug("Keeping empty list.");
                        break;
                    case HttpStatusCode.BadRequest: // the requested user didn't sent an STP.
                        Log.Error("Bad STP?");
                        break;
                    case HttpStatusCode.InternalServerError:
                        Log.Error("Re-throwing InternalServerError; data will be requested again.");
                        throw;
                    default:
                        Log.Error("Re-throwing unhandled web exception; data will be requested again.");
                        throw;
                }
            }
        }

        /// <summary>
        /// Fetches the entitlement list through SafeServiceRequest. A swallowed 401 or 400 gives an
        /// empty list, which ProcessEntitlements treats as no entitlements and uses to delete
        /// preloaded content.
        /// </summary>
        private List<EntitlementDTO> RequestEntitlements()
        {
            Log.Info("Requesting entitlement list from DEE.");

            if (!Entitlements.Initialized)
                Log.Debug("Locally serialized entitlement list is null");
            else
                Log.DebugFormat("Locally serialized entitlement list contains {0} entitlements", Entitlements.GetEntitlementsCount());

            List<EntitlementDTO> entitlements = null;

            SafeServiceRequest(() =>
                                   {
                                       IFulfillmentConnection connection = FulfillmentServiceUtils.CreateConnection();
                                       entitlements = connection.GetEntitlements();
                                   }
                );

            if (entitlements == null)
                Log.Warn("Service.GetEntitlements() returned NULL -- this should not happen; assuming empty list.");

            return entitlements ?? new List<EntitlementDTO>();
        }

        /// <summary>
        /// Keeps only the entitlements that EntitlementDTOValidator.Validate accepts, and replaces
        /// the caller's list.
        /// </summary>
        private static void ValidateEntitlements(ref List<EntitlementDTO> entitlements)
        {
            Log.InfoFormat("Validating {0} entitlement object{1}.", entitlements.Count, entitlements.Count == 1 ? "" : "s");
            entitlements = entitlements.Where(EntitlementDTOValidator.Validate).ToList();
        }

        /// <summary>
        /// Resumes each working download object whose PId matches the entitlement's package.
        /// </summary>
        private static void OnResume(int entitlementId)
        {
            int packageId = Entitlements.GetPackageIdByEntitlementId(entitlementId);
            Log.InfoFormat("Tray app resumes EID:{0}-PID:{1}.", entitlementId, packageId);
            foreach (IDownloadObject item in State.Default.Downloads.WorkingList)
                if (item.PId == packageId)
                    item.Resume();
        }

        /// <summary>
        /// Matches download objects by package ID, so every working download of that package is
        /// stopped.
        /// </summary>
        private static void OnPause(int entitlementId)
        {
            int packageId = Entitlements.GetPackageIdByEntitlementId(entitlementId);
            Log.InfoFormat("Tray app pauses EID:{0}-PID:{1}.", entitlementId, packageId);
            //Stopped, not Pause()'s Pending: the download manager resumes Pending jobs by itself when a slot frees
            foreach (IDownloadObject item in State.Default.Downloads.WorkingList)
                if (item.PId == packageId)
                    item.Stop();
        }

        /// <summary>
        /// Searches the two-level folder layout for the first info.xml with a matching package ID,
        /// deletes that folder and returns true. A folder that can't be deleted is logged and the
        /// search goes on. Returns false when nothing was deleted.
        /// </summary>
        private static bool DeleteInstalledBits(int packageId)
        {
            Log.InfoFormat("Scanning for installed content for EID: {0}.", packageId);

            if (!System.IO.Directory.Exists(Torritix.Core.k.File.DownloadedEntitlementsPath))
            {
                Log.InfoFormat("{0} doesn't exist. No installed content to scan.",
                               Torritix.Core.k.File.DownloadedEntitlementsPath);
                return false;
            }

            string[] localeFolders = System.IO.Directory.GetDirectories(Torritix.Core.k.File.DownloadedEntitlementsPath);

            foreach (string folder in localeFolders)
            {
                string[] subdirs = System.IO.Directory.GetDirectories(folder);
                foreach (string subdir in subdirs)
                {
                    Log.InfoFormat("\tFound: {0}", subdir);

                    if (!System.IO.File.Exists(subdir + "\\info.xml"))
                    {
                        continue;
                    }

                    Package package = Package.FromInfoFile(subdir);
                    if (package != null)
                    {
                        if (package.PackageID == packageId)
                        {
                            try
                            {
                                Log.InfoFormat("\tDeleting Package: {0}.", subdir);
                                System.IO.Directory.Delete(subdir, true);
                                return true;
                            }
                            catch (Exception e)
                            {
                                Log.Error(string.Format("\tCan't delete folder {0}", subdir), e);
                                continue;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Handles a user's reinstall request. The entitlement comes off the DNR list first so the
        /// install is not suppressed. With no known package nothing more happens, and with no
        /// package on disk the download is requested again. Otherwise each package on disk that
        /// fails its signature check is deleted and downloaded again, and each valid one is
        /// installed with the user's runAsUser choice.
        /// </summary>
        private void OnReInstall(int entitlementId, bool runAsUser)
        {
            Log.InfoFormat("OnReInstall called for entitlement {0}, runAsUser: {1}", entitlementId, runAsUser);

            //Because the user explicitly asked for a reinstall, we must make sure the entitlement is not on the DNR list:
            Log.InfoFormat("Explicitly removing entitlement {0} from DNR list because user reuested a reinstall.", entitlementId);
            Entitlements.RemoveEntitlementFromDnrList(entitlementId);

            int packageId = Entitlements.GetPackageIdByEntitlementId(entitlementId);

            if (packageId == 0)
            {
                Log.WarnFormat("Couldn't find package for entitlement {0}.  What to do??? (1)", entitlementId);
            }
            else
            {
                List<Package> packages;

                lock (_packagesSync)
                {
                    packages = DownloadedPackages
                               .Where(pair => pair.Value.PackageID == packageId)
                               .Select(pair => pair.Value)
                               .ToList();
                }

                if(packages.Count == 0)
                {
                    Log.WarnFormat("Package for entitlement {0} is not on disk.  Requeuing using entitlement id.", entitlementId);
                            EntitlementDTO ent = Entitlements.FindEntitlementById(entitlementId);
                            ReQueueDownload(ent);
                    return;
                }

                foreach(Package package in packages)
                {
                    if (!package.IsBinarySignatureValid())
                    {
                        Log.InfoFormat("Package for EID:{0}-PID:{1} is invalid.  Deleting and re-downloading.", entitlementId, packageId);

                        DeleteInstalledBits(packageId);

                        // Removing it from the download manager's map and from DownloadedPackages
                        // lets the re-requested download be queued and recorded anew.
                        DownloadManager.RemoveDownloadFromMap(package.DigitalDownloadID);

                        lock (_packagesSync) DownloadedPackages.Remove(package.BigID);

                        // Blocks this handler for at least 10 seconds inside ReRequestDownload.
                        ReRequestDownload(package.DigitalDownloadID, packageId);
                    }
                    else
                        {
                            Log.InfoFormat("Asking installation manager to install entitlement {0}.", entitlementId);
                            _installationManager.Install(package, runAsUser, true);
                        }
                    }
                }
            }

        /// <summary>
        /// Changes the intervals at runtime. As in Initialize, the fast value applies only while
        /// slow mode is off, and non-positive values leave the interval unchanged.
        /// </summary>
        public void SetPollingIntervals(int slowPollingFrequencyMin, int fastPollingFrequencyMin)
        {
            _slowPollingInterval = slowPollingFrequencyMin;
            PollingIntervalMin = SlowPollingMode ? _slowPollingInterval : fastPollingFrequencyMin;
            Log.InfoFormat("Slow Polling Mode is {0}; Polling Interval is {1} minutes.", SlowPollingMode ? "ON" : "OFF",
                           PollingIntervalMin);
        }

        #endregion

        #region Download Manager Stuff

        /// <summary>
        /// Download-manager callback for a finished download. It logs the completion remotely,
        /// updates the UI for visible downloads, records the package on disk and marks it
        /// Downloaded on the server. Then it installs the package, unless the registry shows it
        /// installed or the entitlement is on the DNR list; in those cases it runs the
        /// install-completed path directly. With no matching entitlement the server update returns
        /// false and nothing is installed.
        /// </summary>
        private void OnDownloadCompleted(object sender, OnDownloadCompletedEventArgs arg)
        {
            IDownloadObject downloadObject = arg.DownloadObject;
            DigitalDownload dd = downloadObject.LinkedDD;
            EntitlementDTO currentEnt = Entitlements.FindEntitlement(dd);
            // Stays 0 when no entitlement matches.
            int entId = 0;
            if(currentEnt != null)
            {
                entId  = currentEnt.ID;
            }

            Log.InfoFormat("DID:{0}-PID:{1}, {2} download complete.", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
            MiscUtils.LogEventToDaws(new Event
            {
                EventType = EventType.DownloadFinished,
                Url = dd.DownloadLocations[0],
                Filename = downloadObject.DestinationPath,
                FileSize = FileUtils.SafeNullableFileSize(downloadObject.DestinationPath),
                ItemName = dd.TorritixDescription,
                AdditionalData1 = downloadObject.LinkedDD.PackageID.ToString(CultureInfo.InvariantCulture),
                AdditionalData2 = downloadObject.LinkedDD.InternalDescription,
            }, true);

            if (downloadObject.Visible)
            {
                Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryDownloadComplete, dd.TorritixDescription),
                                           EventLogEntryType.Information);
                EntitlementState state = downloadObject.GetFullState();
                UpdateUiEntitlementStatus(dd, state.State, state.BytesTransferred, state.BytesTotal);
            }

            Package package = CreatePackageObject(downloadObject);

            if (UpdateEntitlementStatusOnServer(package.DigitalDownload, EnumDownloadStatus.Downloaded))
            {
                if (package.InstalledAccordingToRegistry)
                {
                    Log.InfoFormat("DID:{0}-PID:{1}, {2} is already installed (according to the registry). Not installing; Marking as installed.", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
                    OnInstallCompleted(this, new OnInstallEventArgs(package, true));
                }
                else if (Entitlements.GetDnrList().Contains(entId))
                {
                    Log.InfoFormat("DID:{0}-PID:{1}, {2} is on the DNR list. Not installing; Marking as installed.", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);
                    OnInstallEventArgs args = new OnInstallEventArgs(package, true);
                    // This exit code is carried into the InstallFinished event that
                    // OnInstallCompleted logs.
                    args.ExitCode = -2;
                    OnInstallCompleted(this, args);
                }
                else
                {
                    Log.InfoFormat("Asking installation manager to install entitlement {0}.", entId);
                    _installationManager.Install(package, false, false);
                }
            }
        }

        private void OnDownloadStarted(object sender, OnDownloadStartedEventArgs arg)
        {
            IDownloadObject downloadObject = arg.DownloadObject;
            DigitalDownload dd = downloadObject.LinkedDD;

            Log.InfoFormat("DID:{0}-PID:{1}, {2} download started/resumed.", dd.DigitalDownloadID, dd.PackageID, dd.TorritixDescription);

            if (downloadObject.Visible)
                Log.InfoFormat("Attempting to download DID:{0}-PID:{1}, {2} from {3}",
                                downloadObject.LinkedDD.DigitalDownloadID,
                                downloadObject.LinkedDD.PackageID,
                                downloadObject.LinkedDD.TorritixDescription,
                                downloadObject.Url);


            MiscUtils.LogEventToDaws(new Event
            {
                EventType = EventType.DownloadStarted, 
                Url = downloadObject.LinkedDD.DownloadLocations[0],
                Filename = downloadObject.DestinationPath,
                FileSize = downloadObject.LinkedDD.Size,
                ItemName = downloadObject.LinkedDD.TorritixDescription, 
                AdditionalData1 = downloadObject.LinkedDD.PackageID.ToString(CultureInfo.InvariantCulture),
                AdditionalData2 = downloadObject.LinkedDD.InternalDescription,
            }, true);
        }

        public EntitlementDTO GetEntitlement(DigitalDownload dd)
        {
            return Entitlements.FindEntitlement(dd);
        }

        /// <summary>
        /// False when the entitlement or its UI wrapper is missing; otherwise true unless the
        /// entitlement is Disabled.
        /// </summary>
        public bool IsEntitlementEnabled(DigitalDownload dd)
        {
            EntitlementDTO entitlement = Entitlements.FindEntitlement(dd);
            if (entitlement != null)
            {
                EntitlementUiWrapper uiEnt = Entitlements.FindEntitlementWrapperById(entitlement.ID);
                if (uiEnt != null)
                    return (uiEnt.State != EntitlementUiState.Disabled);
            }

            return false;
        }

        /// <summary>
        /// False for an unknown entitlement.
        /// </summary>
        public bool IsEntitlementOnDnrList(DigitalDownload dd)
        {
            List<int> dnrList = Entitlements.GetDnrList();

            EntitlementDTO entitlement = Entitlements.FindEntitlement(dd);
            if (entitlement != null)
                return dnrList.Contains(entitlement.ID);

            return false;
        }

        public bool IsEntitlementPendingDownload(DigitalDownload dd)
        {
            EntitlementDTO entitlement = Entitlements.FindEntitlement(dd);
            return (entitlement.DownloadStatus == EnumDownloadStatus.pending);
        }

        public string GetEntitlementLicenceKey(DigitalDownload dd)
        {
            return Entitlements.GetEntitlementLicenseKey(dd);
        }

        /// <summary>
        /// Sets the local status before calling the server, so the local view changes even if the
        /// call fails; returns false only when no entitlement matches.
        /// </summary>
        internal bool UpdateEntitlementStatusOnServer(DigitalDownload dd, EnumDownloadStatus newStatus)
        {
            EntitlementDTO entitlement = Entitlements.FindEntitlement(dd);
            if (entitlement != null)
            {
                entitlement.DownloadStatus = newStatus;
                return UpdateEntitlementStatusOnServer(entitlement.ID, newStatus);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a status update to the server. On failure the update is added to
        /// PendingUpdateCalls, and the pending-updates action resends it later. The method returns
        /// true on both paths.
        /// </summary>
        private bool UpdateEntitlementStatusOnServer(int nEntitlementId, EnumDownloadStatus newStatus)
        {
            bool wasSuccessful = true;
            try
            {
                IFulfillmentConnection connection = FulfillmentServiceUtils.CreateConnection();
                connection.UpdateDownloadStatus(nEntitlementId, newStatus);
            }
            catch (Exception e)
            {
                wasSuccessful = false;
                Log.Fatal("Exception", e);
            }

            if (!wasSuccessful)
                State.Default.PendingUpdateCalls.AddItem(nEntitlementId, newStatus);

            return true;
        }

        /// <summary>
        /// Reports the install start remotely and to the server, and shows Installing for visible
        /// packages. It puts the entitlement on the DNR list before the install runs, so later
        /// automatic passes treat it as not to be reinstalled whatever the outcome.
        /// </summary>
        private void OnInstallStarted(object sender, OnInstallEventArgs arg)
        {
            Package package = arg.Package;
            MiscUtils.LogEventToDaws(new Event
            {
                EventType = EventType.InstallStarted,
                Url = package.DigitalDownload.DownloadLocations[0],
                Filename = package.FullPath,
                FileSize = FileUtils.SafeNullableFileSize(package.FullPath),
                ItemName = package.DigitalDownload.TorritixDescription,
                AdditionalData1 = package.DigitalDownload.PackageID.ToString(CultureInfo.InvariantCulture),
                AdditionalData2 = package.DigitalDownload.InternalDescription
            }, true);

            UpdateEntitlementStatusOnServer(package.DigitalDownload, EnumDownloadStatus.installing);

            if (package.Visible)
            {
                Logging.WriteEventLogEntry(
                            string.Format(Strings.EventLogEntryInstalling, package.DigitalDownload.TorritixDescription),
                            EventLogEntryType.Information);
                UpdateUiEntitlementStatus(package.DigitalDownload, EntitlementUiState.Installing, 100, 100);
            }

            EntitlementDTO entitlement = Entitlements.FindEntitlement(package.DigitalDownload);
            if(entitlement != null)
                Entitlements.AddEntitlementToDnrList(entitlement.ID);

            State.Default.Save();
        }

        /// <summary>
        /// Reports success or failure remotely and to the server, and for visible packages to the
        /// event log and UI. Either outcome adds the entitlement to the DNR list, and then state is
        /// saved and the app state recomputed. OnDownloadCompleted also calls it directly for
        /// packages that need no install.
        /// </summary>
        private void OnInstallCompleted(object sender, OnInstallEventArgs arg)
        {
            Package package = arg.Package;
            DigitalDownload dd = package.DigitalDownload;

            if (arg.Installed)
            {
                MiscUtils.LogEventToDaws(new Event
                {
                    EventType = EventType.InstallFinished,
                    Url = package.DigitalDownload.DownloadLocations[0],
                    Filename = package.FullPath,
                    FileSize = FileUtils.SafeNullableFileSize(package.FullPath),
                    ItemName = package.DigitalDownload.TorritixDescription,
                    AdditionalData1 = package.DigitalDownload.PackageID.ToString(CultureInfo.InvariantCulture),
                    AdditionalData2 = package.DigitalDownload.InternalDescription,
                    ExitCode = arg.ExitCode
                }, true);

                UpdateEntitlementStatusOnServer(package.DigitalDownload, EnumDownloadStatus.Installed);

                if (package.Visible)
                {
                    Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryInstallationSuccessful, dd.TorritixDescription), EventLogEntryType.Information);
                    UpdateUiEntitlementStatus(dd,  EntitlementUiState.Completed, 100, 100);
                }

                Log.InfoFormat("DID:{0}-PID:{1}, {2} installation successful.", package.DigitalDownloadID, package.PackageID, package.DigitalDownload.TorritixDescription);
            }
            else
            {
                MiscUtils.LogEventToDaws(new Event
                {
                    EventType = EventType.InstallFailed,
                    Url = package.DigitalDownload.DownloadLocations[0],
                    Filename = package.FullPath,
                    FileSize = FileUtils.SafeNullableFileSize(package.FullPath),
                    ItemName = package.DigitalDownload.TorritixDescription,
                    AdditionalData1 = package.DigitalDownload.PackageID.ToString(CultureInfo.InvariantCulture),
                    AdditionalData2 = package.DigitalDownload.InternalDescription,
                    ExitCode = arg.ExitCode
                }, true);

                UpdateEntitlementStatusOnServer(package.DigitalDownload, EnumDownloadStatus.InstalledWithError);

                if (package.Visible)
                {
                    Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryInstallationFailed, dd.TorritixDescription),
                                               EventLogEntryType.Error);
                    UpdateUiEntitlementStatus(dd,EntitlementUiState.Failed, 100, 100);
                }

                Log.Error(string.Format("DID:{0}-PID:{1}, {2} installation failed!",
                              package.DigitalDownloadID,
                              package.PackageID,
                              package.DigitalDownload.TorritixDescription));
            }

            EntitlementDTO entitlement = Entitlements.FindEntitlement(package.DigitalDownload);
            if (entitlement != null)
                Entitlements.AddEntitlementToDnrList(entitlement.ID);

            State.Default.Save();

            AppState appState = GetAppState();
            Log.InfoFormat("Updating App State to '{0}' (Install completed)", appState);
            UiWcfSession.SetAppState(appState);
        }

        /// <summary>
        /// An interrupted install is reported to the server as InstalledWithError and shown as
        /// Failed; unlike completion, the app state is not recomputed here.
        /// </summary>
        private void OnInstallInterrupted(object sender, OnInstallEventArgs arg)
        {
            Package package = arg.Package;

            UpdateEntitlementStatusOnServer(package.DigitalDownload, EnumDownloadStatus.InstalledWithError);

            if (package.Visible)
            {
                Logging.WriteEventLogEntry(
                            string.Format(Strings.EventLogEntryInstalling, package.DigitalDownload.TorritixDescription),
                            EventLogEntryType.Information);
                UpdateUiEntitlementStatus(package.DigitalDownload, EntitlementUiState.Failed, 100, 100);
            }

            State.Default.Save();
        }

        #endregion

        #region Client/server Events

        /// <summary>
        /// Runs when the UI connects. It marks the UI as launched, sends the visible entitlement
        /// list and app state, and gives the installation manager the UI process's identity. Then
        /// it wakes the installation manager and requests a poll.
        /// </summary>
        private void ClientInitialize(int uiProcessId, string key)
        {
            try
            {
                Log.InfoFormat("Tray app connected (Process ID: {0})", uiProcessId);
                _trayAppLaunched = true;

                //DE200296 This triggered only when UI Launches to resort Entitlements in proper order
                UiWcfSession.SetEntitlementList(Entitlements.GetVisibleEntitlementWrappers());
                AppState appState = GetAppState();
                Log.InfoFormat("Updating App State to '{0}' (Trap App connected)", appState);
                UiWcfSession.SetAppState(appState);
                _installationManager.ClientIdentity = ImpersonationHelper.GetIdentityOfProcess(uiProcessId);
                _installationManager.PingWorkingThread();
                OnPollEntitlementService();
            }
            catch (Exception e)
            {
                Log.Fatal("Exception", e);
            }
        }

        /// <summary>
        /// Writes a setting to the registry. The download-choice setting is never written here and
        /// changes only through OnSetUserDownloadChoice. A max-downloads value is also applied at
        /// once and must parse as a 16-bit integer.
        /// </summary>
        public void SetAppSetting(string settingName, string settingValue)
        {
            if (!settingName.Equals(k.ConfigKey.UserAgreedToStartDownloading))
                RegistryHelper.SaveSetting(settingName, settingValue);

            if (settingName.Equals(k.ConfigKey.MaxSimultaneousDownloads))
                _downloadManager.MaxSimultaneousDownloads = Int16.Parse(settingValue);
        }

        public string GetAppSetting(string settingName, string defaultValue)
        {
            return RegistryHelper.GetSetting(settingName, defaultValue);
        }

        /// <summary>
        /// Zips the log folder into a timestamped temporary file, sends it to the server and
        /// records the upload time. Errors are logged, and the temporary file is deleted both
        /// before and after.
        /// </summary>
        public void UploadLogs()
        {
            Log.Info("Tray app asked to upload the logs.");
            string zipFilename = Path.Combine(Path.GetTempPath(), string.Format("Torritix Digital Delivery Logs {0:yyyy-M-dd-HHmmss}.zip", DateTime.Now));
            try
            {
                System.IO.File.Delete(zipFilename);
                ZipUtil.ZipUpFolder(zipFilename, Torritix.Core.k.File.CirrusLogPath, null);
                using (var log = new MemoryStream(System.IO.File.ReadAllBytes(zipFilename)))
                    FulfillmentServiceUtils.CreateConnection().SendLog(log);
                State.Default.LastLogUploadTime = DateTime.Now;
                State.Default.Save();
            }
            catch (Exception e)
            {
                Log.Error("Uploading the logs failed.", e);
            }
            finally
            {
                System.IO.File.Delete(zipFilename);
            }
        }

        public void ShutDownApp()
        {
            Log.Info("Service shutting down.");
            Dispose();
        }

        public bool SetWallpaper(string filename)
        {
            return UiWcfSession.SetWallpaper(filename);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Builds a Guid from two 64-bit halves. The top 32 bits of high become the first field,
        /// the next 16 bits the second and the low 16 bits the third; low supplies the eight final
        /// bytes, most significant first. High 0x0011223344556677 gives the fields 0x00112233,
        /// 0x4455 and 0x6677.
        /// </summary>
        public static System.Guid MakeGuid(long high, long low)
        {
            uint data1 = (uint)((((ulong)high) & 0xFFFFFFFF00000000) >> 32);
            ushort data2 = (ushort)((((ulong)high) & 0x00000000FFFF0000) >> 16);
            ushort data3 = (ushort)(((ulong)high) & 0x000000000000FFFF);
            byte data4 = (byte)((((ulong)low) & 0xFF00000000000000) >> 56);
            byte data5 = (byte)((((ulong)low) & 0x00FF000000000000) >> 48);
            byte data6 = (byte)((((ulong)low) & 0x0000FF0000000000) >> 40);
            byte data7 = (byte)((((ulong)low) & 0x000000FF00000000) >> 32);
            byte data8 = (byte)((((ulong)low) & 0x00000000FF000000) >> 24);
            byte data9 = (byte)((((ulong)low) & 0x0000000000FF0000) >> 16);
            byte data10 = (byte)((((ulong)low) & 0x000000000000FF00) >> 8);
            byte data11 = (byte)((((ulong)low) & 0x00000000000000FF));
            return new System.Guid(data1, data2, data3, data4, data5, data6, data7, data8, data9, data10, data11);
        }

        /// <summary>
        /// Derives the app state reported to the UI, checked in this order. It is Initializing
        /// until initialization finishes and NothingToDo with no visible entitlements. It is
        /// InstallComplete, or its reboot variant, when all are installed, and
        /// PartiallyCompleteTotal when all are installed counting failures; otherwise
        /// PartiallyComplete. Reaching either installed state also switches to slow polling.
        /// </summary>
        private AppState GetAppState()
        {
            if (!_initComplete)
                return AppState.Initializing;
            if (Entitlements.GetVisibleEntitlementWrappersCount() == 0)
                return AppState.NothingToDo;

            if (Entitlements.AllInstalled)
            {
                if (!SlowPollingMode)
                {
                    SlowPollingMode = true;
                    PollingIntervalMin = _slowPollingInterval;
                }

                return PendingRebootIsSet ? AppState.InstallCompleteRebootRequired : AppState.InstallComplete;
            }

            if (Entitlements.AllInstalledIncludingWithError)
            {
                if (!SlowPollingMode)
                {
                    SlowPollingMode = true;
                    PollingIntervalMin = _slowPollingInterval;
                }

                return AppState.PartiallyCompleteTotal;
            }

            return AppState.PartiallyComplete;
        }

        /// <summary>
        /// Asks the server to queue the entitlement's download again, fetches pending downloads and
        /// finds the one with the same download and package IDs. It waits 10 seconds and queues
        /// that download if it validates. It runs synchronously on the caller's thread, and a
        /// failed request or a missing entry is logged and ends the call.
        /// </summary>
        public void ReRequestDownload(long downloadId, long packageId)
        {
            IFulfillmentConnection connection = FulfillmentServiceUtils.CreateConnection();
            EntitlementDTO entitlement = Entitlements.FindEntitlementByPackageId(packageId);
            if (entitlement != null) {
                Log.InfoFormat("Requesting to queue downloads for entitlement ID {0}", entitlement.ID);
                EnumRequestStatus requestStatus = connection.RequestDownload(entitlement.ID);
                if (requestStatus != EnumRequestStatus.Success) {
                    Log.ErrorFormat("      RequestDownload() has failed with error {0}", requestStatus);
                    return;
                }

                Log.InfoFormat("Requesting pending downloads");
                List<DigitalDownload> pendingDownloads = connection.GetPendingDownloads();

                DigitalDownload newDownload = pendingDownloads.FirstOrDefault(
                    item => downloadId == item.DigitalDownloadID && packageId == item.PackageID);

                if (newDownload == null)
                {
                    Log.ErrorFormat(
                        "DID:{0}-PID:{1} wasn't returned by GetPendingDownloads(). Is RequestDownload() broken?",
                        downloadId,
                        packageId);
                    return;
                }

                System.Threading.Thread.Sleep(10000);

                if (newDownload.Validate(Entitlements))
                    _downloadManager.Download(newDownload);

            }
            else {
                Log.ErrorFormat("Can't find corresponding entitlement for DID:{0}-PID:{1}", downloadId, packageId);
            }
        }

        /// <summary>
        /// Fetches pending downloads and queues the first one for the entitlement's package if it
        /// validates. Unlike ReRequestDownload, it does not ask the server to requeue first and
        /// matches on package ID only.
        /// </summary>
        public void ReQueueDownload(EntitlementDTO ent)
        {
            IFulfillmentConnection connection = FulfillmentServiceUtils.CreateConnection();
            Log.InfoFormat("Requesting pending downloads");
            List<DigitalDownload> pendingDownloads = connection.GetPendingDownloads();

            DigitalDownload newDownload = pendingDownloads.FirstOrDefault(item => ent.PackageID == item.PackageID);
            if (newDownload == null)
            {
                Log.ErrorFormat("EID:{0} wasn't returned by GetPendingDownloads(). Is ReQueueDownload() broken?", ent.ID);
                return;
            }

            if (newDownload.Validate(Entitlements))
                _downloadManager.Download(newDownload);
        }

        /// <summary>
        /// Updates the local UI wrapper and pushes the change to the connected UI; logs an error
        /// when no entitlement matches.
        /// </summary>
        public void UpdateUiEntitlementStatus(DigitalDownload dd, EntitlementUiState state, System.UInt64 bytesDownloaded, System.UInt64 bytesTotal)
        {
            EntitlementDTO entitlement = Entitlements.FindEntitlement(dd);
            if (entitlement != null)
            {
                UpdateUiEntitlementStatus(entitlement.ID, state, bytesDownloaded, bytesTotal);
                UiWcfSession.UpdateEntitlementStatus(entitlement.ID, state, bytesDownloaded, bytesTotal);
            }
            else
            {
                Log.ErrorFormat("Can't find entitlement for DID:{0}-PID:{1}, {2}", dd.DigitalDownloadID, dd.PackageID,
                                dd.TorritixDescription);
            }
        }

        #endregion
    }
}
