/*
 * Keeps the client's entitlements in two maps keyed by entitlement ID, one of server DTOs and one
 * of UI wrappers, plus an index from package ID to DTO, and saves and loads them through
 * IXmlSerializable. ReadXml restores the maps from the state file, then Initialize either merges a
 * server list into them or, if nothing was loaded, rebuilds them from the server list and asks the
 * server to re-download assigned items. After either path Initialize rebuilds the package index
 * and saves state. Most readers use the _entitlementsSync monitor, while the package index has its
 * own reader-writer lock. The Set... methods resolve package ID to DTO to wrapper, and a
 * do-not-reinstall list of IDs is kept outside the maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Schema;
using System.Xml;
using System.Xml.Serialization;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.QUATAVIO.Entitlement.Contracts.Models;
using Torritix.NamedPipe;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using Torritix.Core;
using log4net;

namespace Torritix.ClientFulfillmentService
{
    // Wrapper for list of Entitlements in order to be able to save/load from file.
    public class EntitlementListWrapper : IXmlSerializable
    {
        /// <summary>
        /// Element names that wrap the two serialized maps; ReadXml expects them in the same order
        /// WriteXml writes them.
        /// </summary>
        private const string XMLNameForMap = "Map";
        private const string XMLNameForMapUiWrapper = "MapUiWrapper";

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// A null _map means the list is uninitialized, and Initialized reports exactly this. The
        /// two maps are filled and cleared together, so a non-null _map is expected to come with a
        /// non-null _mapUiWrapper.
        /// </summary>
        private SerializableDictionary<int, EntitlementDTO> _map;
        private SerializableDictionary<int, EntitlementUiWrapper> _mapUiWrapper;

        /// <summary>
        /// Guards only the package index. FindEntitlementByPackageId and FindEntitlement take this
        /// lock without _entitlementsSync. Initialize calls PopulatePackageIdToEntitlementMap while
        /// holding _entitlementsSync, so on that path the order is _entitlementsSync first, then
        /// this lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _mapPackageIdToEntitlementSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Package ID to DTO. Entries with PackageID 0 are left out, and when two DTOs share a
        /// package ID only the first one enumerated is kept.
        /// </summary>
        private readonly Dictionary<long, EntitlementDTO> _mapPackageIdToEntitlement = new Dictionary<long, EntitlementDTO>();

        #region Properties

        // protect _entitlements from unsychronized read of it outside of the class        
        private readonly object _entitlementsSync = new object();

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// The monitor is re-entrant, so the properties and methods below can read this while they
        /// already hold _entitlementsSync.
        /// </summary>
        public bool Initialized { get { lock (_entitlementsSync) return _map != null; } }

        /// <summary>
        /// Only visible entitlements count. The three "All..." properties differ only in which
        /// states count as done: here Completed or Disabled; below Completed or
        /// Failed; and lastly any of the three.
        /// </summary>
        public bool AllInstalled
        {
            get
            {
                lock (_entitlementsSync)
                {
                    // Starting from Initialized makes an uninitialized list report false. An
                    // initialized list whose visible entries are all Completed or Disabled reports
                    // true, and so does an empty one. For example, visible Completed plus visible
                    // Paused gives false, and an Invisible Paused entry is ignored.
                    bool result = Initialized;
                    if (result && _mapUiWrapper.Values.Any(ent => ent.Visible == VisibilityState.Visible && ent.State != EntitlementUiState.Completed && ent.State != EntitlementUiState.Disabled))
                        result = false;
                    return result;
                }
            }
        }

        public bool AllVisibleInstalledIncludingWithError
        {
            get
            {
                lock (_entitlementsSync)
                {
                    bool result = Initialized;
                    // Invisible and Undefined entries never block a true result. For example, one
                    // visible Failed entry and one visible Completed entry give true here, while
                    // AllInstalled would give false for the same pair.
                    if (result && _mapUiWrapper.Values.Any(ent => ent.Visible == VisibilityState.Visible && ent.State != EntitlementUiState.Completed && ent.State != EntitlementUiState.Failed))
                        result = false;
                    return result;
                }
            }
        }

        public bool AllInstalledIncludingWithError
        {
            get
            {
                lock (_entitlementsSync)
                {
                    bool result = Initialized;
                    // A visible Disabled entry also passes here. Only visible entries still Paused
                    // or in another unfinished state make the result false.
                    if (result && _mapUiWrapper.Values.Any(ent => ent.Visible == VisibilityState.Visible && ent.State != EntitlementUiState.Completed && ent.State != EntitlementUiState.Failed && ent.State != EntitlementUiState.Disabled))
                        result = false;
                    return result;
                }
            }
        }


        public List<long> GetPackageIDsWithStatus(EnumDownloadStatus status)
        {
            lock (_entitlementsSync)
            {
                // Returns null rather than an empty list when uninitialized, so callers must check
                // for it. PackageID 0 is dropped and Distinct merges shared packages. For example,
                // matching entries with package IDs 7, 7 and 0 give [7].
                return _map == null ? null : _map.Values.Where(val => val.DownloadStatus == status && val.PackageID != 0).Select(dto => dto.PackageID).Distinct().ToList();
            }
        }

        public void DebugLogDump()
        {
            lock (_entitlementsSync)
            {
                // Initialize calls this while it already holds _entitlementsSync; the re-entrant
                // monitor lets the nested lock succeed.
                if (Initialized)
                {
                    foreach (var e in _map.Values)
                        Log.DebugFormat("\tEID:{0}-PID:{1} {2} {3}", e.ID, e.PackageID, e.Description, e.DownloadStatus);
                }
            }
        }

        public int GetEntitlementsCount()
        {
            lock (_entitlementsSync)
                return Initialized ? _map.Values.Count : 0;
        }

        public int GetPackageIdByEntitlementId(int entitlementId)
        {
            lock (_entitlementsSync)
            {
                EntitlementDTO entitlement;
                // The same 0 comes back for an unknown ID, an uninitialized list, and an
                // entitlement that has no package.
                if (Initialized && _map.TryGetValue(entitlementId, out entitlement))
                    return (int)entitlement.PackageID;
            }

            return 0;
        }

        public EntitlementDTO FindEntitlementByPackageId(long id)
        {
            // Reads only the package index, so it never waits on _entitlementsSync. It returns
            // null for PackageID 0 and for any package not yet indexed.
            _mapPackageIdToEntitlementSync.EnterReadLock();
            EntitlementDTO result;
            _mapPackageIdToEntitlement.TryGetValue(id, out result);
            _mapPackageIdToEntitlementSync.ExitReadLock();

            return result;
        }

        public List<EntitlementUiWrapper> GetEntitlementWrappers()
        {
            lock (_entitlementsSync)
            {
                if (Initialized)
                    return _mapUiWrapper.Values.ToList();
            }
            return new List<EntitlementUiWrapper>();
        }

        public List<EntitlementUiWrapper> GetVisibleEntitlementWrappers()
        {
            lock (_entitlementsSync)
            {
                return Initialized ? _mapUiWrapper.Values.Where(obj => obj.Visible == VisibilityState.Visible).ToList() : new List<EntitlementUiWrapper>();
            }
        }

        public int GetVisibleEntitlementWrappersCount(EntitlementUiState entUiState)
        {
            lock (_entitlementsSync)
                return !Initialized ? 0 : _mapUiWrapper.Values.Count(ent => ent.State == entUiState && ent.Visible == VisibilityState.Visible);
        }
        public int GetVisibleEntitlementWrappersCount()
        {
            lock (_entitlementsSync)
                return Initialized ? _mapUiWrapper.Values.Count(ent => ent.Visible == VisibilityState.Visible) : 0;
        }

        public void Initialize(List<EntitlementDTO> serverEntitlements)
        {
            // The count and the per-item logging read serverEntitlements before any lock is taken,
            // so a null list throws here.
            Log.DebugFormat("Entering EntitlementListWrapper.Initialize({0} entitlements from service)", serverEntitlements.Count);
            foreach (var e in serverEntitlements)
            {
                Log.InfoFormat("\tEID:{0}-PID:{1} {2} {3}", e.ID, e.PackageID, e.Name, e.DownloadStatus);
            }

            bool bIsDirty = false;
            lock (_entitlementsSync)
            {
                if (null == _map)
                    Log.Debug("\tLocally-stored entitlement list is null.");
                else
                {
                    Log.DebugFormat("\tLocally-stored entitlement list contains {0} items: ", _map.Count);
                    DebugLogDump();
                }

                // Insert each entitlement the server knows about but the local copy lacks,
                // so that we have an up-to-date version of the entitlements list
                if (null != _map)
                {
                    // Where is evaluated lazily while _map.Add runs, so a repeated ID later in the
                    // server list is skipped. For example, server IDs 4, 9 and 9, with only 4
                    // stored locally, add 9 once. Local entries that already exist keep their
                    // stored DTO and wrapper unchanged.
                    foreach (var remote in serverEntitlements.Where(remote => !_map.ContainsKey(remote.ID)))
                    {
                        Log.InfoFormat("   Merging entitlement {0} ({1}) into locally-stored entitlement list...", remote.ID, remote.Name);
                        _map.Add(remote.ID, remote);
                        _mapUiWrapper.Add(remote.ID, new EntitlementUiWrapper(remote));
                        bIsDirty = true;
                    }
                }
                else
                {
                    Log.InfoFormat("\tReplacing locally-stored entitlement list...");

                    bool hadNoMap = (null == _map);
                    _map = new SerializableDictionary<int, EntitlementDTO>();
                    _mapUiWrapper = new SerializableDictionary<int, EntitlementUiWrapper>();

                    // Also check for duplicate ID's from the server
                    foreach (var dto in serverEntitlements)
                    {
                        // The first DTO for an ID wins. Later duplicates are only logged and get
                        // no wrapper.
                        if (!_map.ContainsKey(dto.ID))
                        {
                            _map.Add(dto.ID, dto);
                            _mapUiWrapper.Add(dto.ID, new EntitlementUiWrapper(dto));
                        }
                        else
                            Log.InfoFormat("\tServer gave entitlement with duplicate ID = {0}", dto.ID);
                    }

                    // Check for entitlements that might need "reset and retry" after an uninstall
                    if (_map.Count > 0 && hadNoMap)
                    {
                        Log.Info("\tChecking for entitlements that need to be re-downloaded...");
                        // One connection is opened and reused for every request in the loop below.
                        var conn = FulfillmentServiceUtils.CreateConnection();
                        foreach (var e in _map.Values)
                        {
                            // Only Assigned entitlements that are not already pending are asked
                            // for. For example, an Assigned entry with any status other than
                            // pending sends one RequestDownload, and an Assigned pending entry is
                            // left alone.
                            if (e.Status == EnumEntitlementStatus.Assigned && e.DownloadStatus != EnumDownloadStatus.pending)
                            {
                                Log.Info(string.Format("\tEID:{0}-PID:{1} has download status '{2}'; requesting download; manually changing local download status.", e.ID, e.PackageID, e.DownloadStatus));
                                var status = conn.RequestDownload(e.ID);
                                if (status == EnumRequestStatus.Success)
                                {
                                    // The local status is set to pending and the UI state to
                                    // Paused as soon as the server accepts the request,
                                    // without waiting for a server refresh. A rejected request
                                    // leaves both unchanged, so the item is checked again on the
                                    // next full rebuild.
                                    e.DownloadStatus = EnumDownloadStatus.pending;
                                    _mapUiWrapper[e.ID].State = EntitlementUiState.Paused;
                                }
                                else
                                    Log.ErrorFormat("\t\tRequestDownload() has failed with error {0}", status);
                            }
                        }
                    }
                    // This runs after the wrappers are created and after the re-download loop, so
                    // a Disabled choice overrides the Paused state set above. It
                    // runs only when the list is rebuilt; entries added by the merge branch do not
                    // get the user's disable choices applied here.
                    UpdateUserDownloadChoice();

                    bIsDirty = true;
                }

                // Rebuilding only when something changed keeps the index in step with _map.
                // Without this, merged entitlements could not be found by package ID.
                if (bIsDirty)
                {
                    // rebuild the Pid2Entitlement map
                    PopulatePackageIdToEntitlementMap();
                }
            }

            // Save any changes, after the lock: saving writes this list through WriteXml, which
            // takes _entitlementsSync, while a save on another thread holds the State lock.
            if (bIsDirty)
                State.Default.Save();

        }

        #endregion Public Methods

        #region private methods

        /// <summary>
        /// Find the entitlements that are in the user-defined "disable" list and disable them.
        /// </summary>
        public void UpdateUserDownloadChoice()
        {
            // Expects a file with a UserDownloadChoices root and one ID child per entitlement.
            // Each matching entitlement's wrapper is set to Disabled. It does not take
            // _entitlementsSync itself; Initialize calls it while holding the lock. Any exception,
            // such as malformed XML or a null _map, is logged at debug level and swallowed, and
            // changes already made are kept.
            try
            {
                if (System.IO.File.Exists(k.File.DisabledEntitlementsFile))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    // With no resolver, loading does not fetch external resources such as a DTD
                    // referenced by the file.
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(k.File.DisabledEntitlementsFile);
                    XmlNodeList idNodes;
                    foreach (EntitlementDTO entitlementStatus in _map.Values)
                    {
                        //Get a list of the IDs we wish to disable. 
                        idNodes = xmldoc.SelectNodes("UserDownloadChoices/ID");
                        foreach (XmlNode id in idNodes)
                        {               
                            // This is an exact string comparison, so <ID>42</ID> matches
                            // entitlement 42, while text with surrounding spaces or a leading zero
                            // does not.
                            if (id.InnerText == entitlementStatus.ID.ToString())
                            {
                                //We have a match, so make the entitlement be disabled. 
                                _mapUiWrapper[entitlementStatus.ID].State = EntitlementUiState.Disabled;
                                Log.DebugFormat("Entitlement " + entitlementStatus.Name + " set to state Disabled");
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Debug("UpdateUserDownloadChoice had the following error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the index and refills it from _map under the write lock, so _map must be
        /// non-null; both callers ensure it is. For example, DTOs with package IDs 5, 5 and 0 give
        /// one entry for 5, a log line for the duplicate, and nothing for 0.
        /// </summary>
        private void PopulatePackageIdToEntitlementMap()
        {
            Log.Debug("Populating PackageID-to-Entitlement map..");
            try
            {
                // The lock is entered inside the try, so the finally always releases it, even if
                // filling the index throws.
                _mapPackageIdToEntitlementSync.EnterWriteLock();
                _mapPackageIdToEntitlement.Clear();

                foreach (var entitlement in _map.Values)
                {
                    if (entitlement.PackageID != 0)
                    {
                        // this IF shouldn't be true... the service should never give the app duplicate package IDs
                        if (!_mapPackageIdToEntitlement.ContainsKey(entitlement.PackageID))
                            _mapPackageIdToEntitlement.Add(entitlement.PackageID, entitlement);
                        else
                        {
                            Log.InfoFormat("   Found entitlement (ID {0}) with duplicate Package ID = {1}.", entitlement.ID, entitlement.PackageID);
                        }
                        
                    }
                }

                Log.Debug(string.Format("   {0} entitlements were added into _mapPackageIdToEntitlement", _mapPackageIdToEntitlement.Count));
            }
            finally
            {
                _mapPackageIdToEntitlementSync.ExitWriteLock();
            }
        }

        /// <summary>
        /// A package with no matching entitlement is logged as fatal, but the method still returns
        /// null instead of throwing. The two helpers below turn that null into an empty string.
        /// </summary>
        public EntitlementDTO FindEntitlement(DigitalDownload dd)
        {
            EntitlementDTO entitlement = null;

            if (Initialized)
            {
                _mapPackageIdToEntitlementSync.EnterReadLock();
                if (!_mapPackageIdToEntitlement.TryGetValue(dd.PackageID, out entitlement))
                    Log.Fatal(string.Format("Can't find matching entitlement for download ID:#{0},PackageID{1}", dd.DigitalDownloadID, dd.PackageID));
                _mapPackageIdToEntitlementSync.ExitReadLock();
            }
            else
                Log.Fatal("_entitlements is empty (Web Service is down?)");
            return entitlement;
        }

        public string GetEntitlementLicenseKey(DigitalDownload dd)
        {
            EntitlementDTO entitlement = FindEntitlement(dd);
            return entitlement != null ? entitlement.Key : "";
        }

        public string GetEntitlementName(DigitalDownload dd)
        {
            EntitlementDTO entitlement = FindEntitlement(dd);
            return entitlement != null ? entitlement.Name : "";
        }

        public EntitlementUiWrapper FindEntitlementWrapperById(int id)
        {
            EntitlementUiWrapper wrapper = null;
            lock (_entitlementsSync)
            {
                if (Initialized)
                    _mapUiWrapper.TryGetValue(id, out wrapper);
            }
            return wrapper;
        }

        public EntitlementDTO FindEntitlementById(int id)
        {
            EntitlementDTO entitlement = null;
            lock (_entitlementsSync)
            {
                if (Initialized)
                    _map.TryGetValue(id, out entitlement);
            }
            return entitlement;
        }

        /// <summary>
        /// The do-not-reinstall (DNR) list: entitlements the service already installed once. It is
        /// kept in the registry (comma-separated IDs), not in the state file, so it outlives a
        /// settings reset.
        /// </summary>
        private const string DnrListSetting = "DONT_REINSTALL_ENTITLEMENTS";

        public List<int> GetDnrList()
        {
            // An unset setting gives an empty list. Empty items are removed, so "3,,7" becomes [3,
            // 7]. A non-numeric item makes int.Parse throw to the caller.
            return RegistryHelper.GetSetting(DnrListSetting, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        }

        /// <summary>
        /// The new ID goes at the end, so "3,7" plus 9 is saved as "3,7,9". Adding an ID that is
        /// already listed writes nothing.
        /// </summary>
        public void AddEntitlementToDnrList(int id)
        {
            var list = GetDnrList();
            if (!list.Contains(id))
                RegistryHelper.SaveSetting(DnrListSetting, string.Join(",", list.Concat(new[] { id })));
        }

        public void RemoveEntitlementFromDnrList(int id)
        {
            var list = GetDnrList();
            // List.Remove drops only the first copy of the ID, and the setting is rewritten only
            // when a copy was found. Removing the last ID saves an empty string instead of
            // deleting the setting.
            if (list.Remove(id))
                RegistryHelper.SaveSetting(DnrListSetting, string.Join(",", list));
        }

        public void ClearDnrList()
        {
            // Deletes the whole setting, after which GetDnrList returns an empty list.
            if (RegistryHelper.SettingExists(DnrListSetting))
                RegistryHelper.DeleteSetting(DnrListSetting);
        }

        public void SetEntitlementIcons(long packageID, string smallIconUrl, string largeIconUrl)
        {
            // Every Set... method resolves its target the same way: package index, then wrapper by
            // entitlement ID. An unknown package is silently ignored.
            var dto = FindEntitlementByPackageId(packageID);
            if (null != dto)
            {
                EntitlementUiWrapper ent = FindEntitlementWrapperById(dto.ID);
                ent.IconUrl = smallIconUrl;
                ent.LargeIconUrl = largeIconUrl;
            }
        }
        public void SetEntitlementDescription(long packageID, string description)
        {
            var dto = FindEntitlementByPackageId(packageID);
            if (null != dto)
            {
                EntitlementUiWrapper ent = FindEntitlementWrapperById(dto.ID);
                ent.Description = description;
            }
        }
        public void SetEntitlementDownloadUrl(long packageID, string downloadUrl)
        {
            var dto = FindEntitlementByPackageId(packageID);
            if (null != dto)
            {
                EntitlementUiWrapper ent = FindEntitlementWrapperById(dto.ID);
                ent.DownloadUrl = downloadUrl;
            }
        }
        public void SetEntitlementDownloadCategory(long packageID, DownloadCategory category)
        {
            EntitlementDTO dto = FindEntitlementByPackageId(packageID);
            if (null != dto)
            {
                EntitlementUiWrapper ent = FindEntitlementWrapperById(dto.ID);
                ent.Category = category;
            }
        }
        public void SetEntitlementInstallInstructions(long packageID, List<DDInstallInstruction> installInstructions)
        {
            EntitlementDTO dto = FindEntitlementByPackageId(packageID);
            if (null != dto)
            {
                EntitlementUiWrapper ent = FindEntitlementWrapperById(dto.ID);
                ent.InstallInstructions = installInstructions;
            }
        }
        public void SetEntitlementLocalPath(long packageID, string localPath)
        {
            EntitlementDTO dto = FindEntitlementByPackageId(packageID);
            if (null != dto)
            {
                EntitlementUiWrapper ent = FindEntitlementWrapperById(dto.ID);
                ent.LocalPath = localPath;
            }
        }

        public void SetEntitlementTotalPackageBytes(long packageID, long bytes)
        {
            // Check for negative values.
            UInt64 actual = 0;
            // The size is converted before the entitlement lookup, so the warning is logged even
            // when the package is unknown. For example, -1 is stored as 4294967295, and 1024 is
            // stored unchanged.
            if (bytes < 0)
            {
                Log.WarnFormat("Setting total package size to UInt32.MaxValue because original value was negative ({0})", bytes);
                actual = UInt32.MaxValue;
            }
            else
            {
                actual = Convert.ToUInt64(bytes);
            }
            EntitlementDTO dto = FindEntitlementByPackageId(packageID);
            if (null != dto)
            {
                EntitlementUiWrapper ent = FindEntitlementWrapperById(dto.ID);
                ent.TotalPackageBytes = actual;
            }
        }

        public XmlSchema GetSchema()
        {
            // Returning null is allowed by IXmlSerializable; the element layout is defined by
            // ReadXml and WriteXml.
            return null;
        }

        /// <summary>
        /// The stream must contain the Map element followed by the MapUiWrapper element, in the
        /// order WriteXml writes them. If an exception occurs anywhere, it is logged and the list
        /// stays uninitialized.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            try
            {
                // The reader starts on this wrapper's own element. Read moves to the next node,
                // which should be the Map element. If Read returns false, nothing is loaded and
                // the list stays uninitialized. This method does not take _entitlementsSync.
                if (reader.Read())
                {
                    Log.Debug("Deserializing locally-stored EntitlementListWrapper..");
                    
                    // Load the EntitlementDTO objs
                    reader.ReadStartElement(XMLNameForMap);
                    XmlSerializer deserializer = new XmlSerializer(typeof(SerializableDictionary<int, EntitlementDTO>));
                    _map = (SerializableDictionary<int, EntitlementDTO>)deserializer.Deserialize(reader);
                    reader.ReadEndElement();
                    
                    // Load the EntitlementUiWrapper objs mapped by their entitlementID
                    reader.ReadStartElement(XMLNameForMapUiWrapper);
                    XmlSerializer deserializer2 = new XmlSerializer(typeof(SerializableDictionary<int, EntitlementUiWrapper>));
                    _mapUiWrapper = (SerializableDictionary<int, EntitlementUiWrapper>)deserializer2.Deserialize(reader);
                    reader.ReadEndElement();

                    // load up the wrappers
                    foreach (var entDTO in _map.Values)
                    {
                        EntitlementUiWrapper wrapper;
                        if (_mapUiWrapper.TryGetValue(entDTO.ID, out wrapper))
                            // Copy new information from the web service into the wrapper ... but don't overwrite local information.
                            wrapper.CopyDTOFields(entDTO);
                        else
                        {
                            wrapper = new EntitlementUiWrapper(entDTO);
                            _mapUiWrapper.Add(wrapper.ID, wrapper);
                        }
                    }

                    // The package index is not serialized, so it is rebuilt from the loaded DTOs.
                    PopulatePackageIdToEntitlementMap();
                    Log.Debug("   Done.");
                }
            }
            catch (Exception e)
            {
                Log.Error("Couldn't deserialize the locally-stored EntitlementListWrapper.", e);
                // Clearing both maps makes Initialized false, so the next Initialize call takes
                // the rebuild branch and builds the list from the server.
                _map = null;
                _mapUiWrapper = null;
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            lock (_entitlementsSync)
            {
                // An uninitialized list writes no child elements at all.
                if (null == _map)
                    return;
                try
                {
                    // Any exception during writing is swallowed by the empty catch below. Output
                    // already written stays in the writer.
                    writer.WriteStartElement(XMLNameForMap);
                    XmlSerializer serializer = new XmlSerializer(typeof(SerializableDictionary<int, EntitlementDTO>));
                    serializer.Serialize(writer, _map);
                    writer.WriteEndElement();

                    // If the wrapper map is null, the MapUiWrapper element is left out, and
                    // ReadXml's ReadStartElement for it would then fail and leave the list
                    // uninitialized.
                    if (null != _mapUiWrapper)
                    {
                        writer.WriteStartElement(XMLNameForMapUiWrapper);
                        XmlSerializer serializer2 = new XmlSerializer(typeof(SerializableDictionary<int, EntitlementUiWrapper>));
                        serializer2.Serialize(writer, _mapUiWrapper);
                        writer.WriteEndElement();
                    }
                }
                catch (Exception){}
            }
        }

        // Entitlements whose visibility is still undefined become visible when a download
        // with a matching package ID exists, and invisible otherwise.
        public void UpdateVisibilityFlags(IList<DigitalDownload> list)
        {
            // Run through the packageIDs of all the enabled downloads.
            if (Initialized)
            {
                // The package index is read under its own lock, and the wrappers are then copied
                // under _entitlementsSync. The visibility changes below are made after both locks
                // have been released.
                List<long> downloadPackageIDs = list.Select(download => download.PackageID).Distinct().ToList();
                _mapPackageIdToEntitlementSync.EnterReadLock();
                var downloadEntitlements = _mapPackageIdToEntitlement.Where(pair => downloadPackageIDs.Contains(pair.Key)).Select(valuePair => valuePair.Value.ID).ToList();
                _mapPackageIdToEntitlementSync.ExitReadLock();

                // Debug printout
                Log.InfoFormat("Found {0} entitlement(s) whose Package IDs match pending downloads.", downloadEntitlements.Count);

                IList<EntitlementUiWrapper> ents;
                lock (_entitlementsSync)
                {
                    // Only wrappers with Undefined visibility are changed. Once an entry is
                    // Visible or Invisible, later calls leave it as it is. For example, an
                    // Undefined entry whose package has no download becomes Invisible and stays
                    // so.
                    ents = _mapUiWrapper.Values.Where(val => val.Visible == VisibilityState.Undefined).ToList();
                }

                // Debug printout
                Log.InfoFormat("Visibility status of {0} entitlement(s) is undefined.", ents.Count);

                foreach (var ewUI in ents)
                {
                    if (downloadEntitlements.Contains(ewUI.ID))
                    {
                        Log.InfoFormat("\tMaking EID {0} visible.", ewUI.ID);
                        // This one is visible because it has a download
                        ewUI.Visible = VisibilityState.Visible;
                    }
                    else
                    {
                        Log.InfoFormat("\tMaking EID {0} invisible because there is no corresponding download.", ewUI.ID);
                        // This one is invisible because we can't find a corresponding driver download
                        ewUI.Visible = VisibilityState.Invisible;
                    }
                }
            }
        }

        public void MakeVisible(int id)
        {
            var ewUI = FindEntitlementWrapperById(id);
            if (ewUI != null)
            {
                // An entry that is already Invisible is not made visible here; only Undefined ones
                // change.
                if (ewUI.Visible == VisibilityState.Undefined)
                {
                    ewUI.Visible = VisibilityState.Visible;
                    Log.InfoFormat("Making EID {0} visible.", id);
                }
            }
        }

        #endregion private methods
    }

}
