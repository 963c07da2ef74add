/*
 * Keeps two maps keyed by a download's Guid BigId. _ddMap holds the DigitalDownload records and is
 * the only part written to and read back from XML; _map holds the live download objects. On
 * restart, AddRecoveredItems matches recovered transfer jobs to their saved records and deletes
 * jobs that have none. Remove drops only the live object, so the saved record stays and its
 * package ID is still reported by GetPackageIDs. Only _ddMap is guarded by the reader-writer lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.Core;
using log4net;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    /// <see cref="Torritix.ClientFulfillmentService.State.Downloads"/>
    public class DownloadListWrapper : IXmlSerializable
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Recursion is allowed, so a thread that already holds this lock can enter it again
        /// without deadlocking.
        /// </summary>
        private readonly ReaderWriterLockSlim _ddMapSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Stays null until Add creates it or ReadXml restores it.
        /// </summary>
        private SerializableDictionary<Guid, DigitalDownload> _ddMap;
        private readonly Dictionary<Guid, IDownloadObject> _map;

        public DownloadListWrapper()
        {
            _map = new Dictionary<Guid, IDownloadObject>();
        }

        /// <summary>
        /// This method retrieves a new list of all packageIds that are currently in pending or downloading state.
        /// </summary>
        /// <returns>List of all packageIds that are in pending or downloading state.</returns>
        public List<long> GetPackageIDs()
        {
            try
            {
                _ddMapSync.EnterReadLock();
                // Returns null, not an empty list, when nothing has been added or loaded. Distinct
                // collapses downloads that share a package ID into one entry.
                return (_ddMap == null) ? null : _ddMap.Select(download => download.Value.PackageID).Distinct().ToList();
            }
            finally
            {
                _ddMapSync.ExitReadLock();
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            try
            {
                _ddMapSync.EnterWriteLock();
                // Any exception while reading is swallowed, so a failed load leaves _ddMap as it
                // was unless deserialization had already completed.
                if (reader.Read())
                {
                    reader.ReadStartElement("_ddMap");
                    var ddSerializer = new XmlSerializer(typeof(SerializableDictionary<Guid, DigitalDownload>));
                    _ddMap = (SerializableDictionary<Guid, DigitalDownload>)ddSerializer.Deserialize(reader);
                    reader.ReadEndElement();
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                _ddMapSync.ExitWriteLock();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            try
            {
                _ddMapSync.EnterReadLock();
                // With no records nothing is written. The finally block still releases the read
                // lock.
                if (_ddMap == null) return;

                writer.WriteStartElement("_ddMap");
                var ddSerializer = new XmlSerializer(_ddMap.GetType());
                ddSerializer.Serialize(writer, _ddMap);
                writer.WriteEndElement();
            }
            finally
            {
                _ddMapSync.ExitReadLock();
            }
        }

        /// <summary>
        /// Skips objects that are already live. An object with no linked record gets its record
        /// from _ddMap by BigId; one with no saved record is deleted and left out of the list. A
        /// read lock is enough here because only _map is written.
        /// </summary>
        public void AddRecoveredItems(IList<IDownloadObject> list)
        {
            Log.DebugFormat("AddRecoveredItems({0} items)", list.Count);
            try
            {
                _ddMapSync.EnterReadLock();

                foreach (var item in list)
                {
                    if (_map.ContainsKey(item.BigId)) continue;

                    var add = true;
                    if (item.LinkedDD == null)
                    {
                        if (_ddMap != null && _ddMap.ContainsKey(item.BigId))
                            item.SetLinkedDD(_ddMap[item.BigId]);
                        else
                        {
                            Log.ErrorFormat("_ddMap doesn't have object that matches recovered job DID:{0}-PID:{1}; Deleting it.", item.DId, item.PId);
                            // most probably this never happens.
                            // this means that msbits job was added, but we didn't get around to linkedDd on it and we've extited *.exe without saving _ddMap
                            // downloading package will never complete, so just kill that msbits job and move on.
                            add = false;
                            try
                            {
                                item.Delete();
                            }
                            catch (Exception e)
                            {
                                Log.Error("Couldn't delete the recovered job.", e);
                            }
                        }
                    }

                    if (add) _map.Add(item.BigId, item);
                }
            }
            catch
            {
            }
            finally
            {
                _ddMapSync.ExitReadLock();
            }
        }

        /// <summary>
        /// Checks only the live map, so a download whose record is still in _ddMap after Remove can
        /// be added again.
        /// </summary>
        public bool CanAdd(DigitalDownload dd)
        {
            return !_map.ContainsKey(Package.GetBigID(dd));
        }

        public void Add(IDownloadObject item)
        {
            var dd = item.LinkedDD;
            var bigId = Package.GetBigID(dd);

            if (dd == null)
            {
                Log.ErrorFormat("item.linkedDD is null; Item not added to download list.");
                return;
            }

            if (_map.ContainsKey(bigId))
            {
                Log.ErrorFormat("_map.ContainsKey(bigID) is true; Item not added to download list.");
                return;
            }

            try
            {
                _ddMapSync.EnterWriteLock();
                if (_ddMap == null)
                {
                    Log.InfoFormat("Initializing _ddMap object.");
                    _ddMap = new SerializableDictionary<Guid, DigitalDownload>();
                }

                // An existing record keeps all its other fields; only DownloadLocations is taken
                // from the new record.
                if (_ddMap.ContainsKey(bigId))
                {
                    _ddMap[bigId].DownloadLocations = dd.DownloadLocations;
                    Log.InfoFormat("Inserted job DID:{0}-PID:{1} already exists in _ddMap. Locations will be updated.", item.DId, item.PId);
                }
                else
                    _ddMap.Add(bigId, dd);
            }
            finally
            {
                _ddMapSync.ExitWriteLock();
            }

            // The ContainsKey check above keeps this Add from hitting a duplicate key.
            _map.Add(bigId, item);
        }

        public IList<IDownloadObject> WorkingList
        {
            // Returns a copy, so callers can remove items from the wrapper while iterating over
            // the result.
            get { return _map.Values.ToList(); }
        }

        public void Remove(IDownloadObject item)
        {
            if (_map.ContainsKey(item.BigId))
                _map.Remove(item.BigId);
        }
    }
}
