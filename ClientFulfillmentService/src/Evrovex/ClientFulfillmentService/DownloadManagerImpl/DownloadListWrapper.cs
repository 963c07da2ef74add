/*
 * Keeps two maps of downloads keyed by the same big ID, with the DigitalDownload models in _ddMap
 * and the live transport job objects in _map. Only the models in _ddMap are written and read
 * through IXmlSerializable, so they survive a restart. After loading, AddRecoveredItems rejoins
 * recovered transport jobs to their persisted models. Add inserts into both maps. Remove and the
 * working list touch only _map. _ddMap is guarded by a reader/writer lock; _map is used outside
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using log4net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Torritix.Evrovex.Core;
using System;
using System.Threading;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public class DownloadListWrapper : IXmlSerializable
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Recursion is allowed, so a thread already holding this lock can enter it again without
        /// deadlocking.
        /// </summary>
        private readonly ReaderWriterLockSlim _ddMapSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private SerializableDictionary<Guid, DigitalDownload> _ddMap; //Map needed to store serialized List<DigitalDownload>
        /// <summary>
        /// Live job objects keyed by BigId; this is the list the manager iterates, and it is never
        /// serialized.
        /// </summary>
        private readonly Dictionary<Guid, IDownloadObject> _map;

        public DownloadListWrapper()
        {
            _map = new Dictionary<Guid, IDownloadObject>();
        }

        /// <summary>
        /// Returns each package ID once, so two downloads of package 7 yield [7]. Returns null, not
        /// an empty list, while no model has been added or loaded.
        /// </summary>
        public List<long> GetPackageIDs()
        {
            try
            {
                _ddMapSync.EnterReadLock();
                return _ddMap != null ? _ddMap.Values.Select(download => download.PackageID).Distinct().ToList() : null;
            }
            finally
            {
                _ddMapSync.ExitReadLock();
            }
        }

        #region IXmlSerializable methods
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the content written by WriteXml: a _ddMap element wrapping one serialized
        /// dictionary. If the reader has nothing to read, nothing is loaded. Any exception is
        /// swallowed, so bad content leaves _ddMap at its previous value, which is null on a fresh
        /// wrapper.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            try
            {
                _ddMapSync.EnterWriteLock();
                //wl.xml is by default filled by operations with SerializableDictionary<Guid, DigitalDownload>
                //using for serialisation root node of "_ddMap", so except it we have to omit all others nodes to deserialize objects.
                if (reader.Read())
                {
                    reader.ReadStartElement("_ddMap");
                    var xs = new XmlSerializer(typeof(SerializableDictionary<Guid, DigitalDownload>));
                    _ddMap = (SerializableDictionary<Guid, DigitalDownload>)xs.Deserialize(reader);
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

        /// <summary>
        /// Writes nothing when _ddMap is null. The live jobs in _map are not written; they come
        /// back through AddRecoveredItems.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            try
            {
                _ddMapSync.EnterReadLock();
                if (_ddMap != null)
                {
                    writer.WriteStartElement("_ddMap");
                    var xs = new XmlSerializer(_ddMap.GetType());
                    xs.Serialize(writer, _ddMap);
                    writer.WriteEndElement();
                }
            }
            finally
            {
                _ddMapSync.ExitReadLock();
            }
        }
        #endregion IXmlSerializable methods

        /// <summary>
        /// Recovered jobs already in _map are skipped. A recovered job that has no linked model is
        /// linked to the persisted model with the same big ID. If there is no such model, the job
        /// is deleted and left out. An exception thrown outside the per-item delete ends the loop,
        /// so later items are not added.
        /// </summary>
        public void AddRecoveredItems(IList<IDownloadObject> list)
        {
            Log.DebugFormat("AddRecoveredItems({0} items)", list.Count);
            try
            {
                _ddMapSync.EnterReadLock();
                foreach (var item in list)
                {
                    if (!this._map.ContainsKey(item.BigId)) //Bugfix 10716 - sometimes DDs are recovered from MsBits and then added manually and DTable throws an exception
                    {
                        bool addItem = true;
                        if (item.LinkedDD == null)
                        {
                            if (_ddMap != null && _ddMap.ContainsKey(item.BigId))
                                item.SetLinkedDD(_ddMap[item.BigId]); //Reassign reference to DigitalDownload object
                            else
                            {
                                Log.ErrorFormat("_ddMap doesn't have object that matches recovered job DID:{0}-PID:{1}; Deleting it.", item.DId, item.PId);
                                addItem = false;
                                try
                                {
                                    item.Delete(); //Delete recovered job from BITS manager and recovery log file
                                }
                                catch (Exception e)
                                {
                                    Log.Error("Couldn't delete the recovered job.", e);
                                }
                            }
                        }
                        if (addItem)
                            _map.Add(item.BigId, item);
                    }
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
        /// Checks only the live map. A model still stored in _ddMap does not block a new add.
        /// </summary>
        public bool CanAdd(DigitalDownload dd)
        {
            var bigID = Package.GetBigID(dd);
            return !_map.ContainsKey(bigID);
        }
        
        /// <summary>
        /// Add item without copying its properties from
        /// provided model object - used only internally!
        /// </summary>
        public void Add(IDownloadObject item)
        {
            // The model is required and the big ID must not already be live; either failure logs
            // and returns without touching _ddMap.
            var dd = item.LinkedDD;
            Guid bigID = Package.GetBigID(dd);

            if (dd == null)
            {
                Log.ErrorFormat("item.linkedDD is null; Item not added to download list.");
                return;
            }

            if (_map.ContainsKey(bigID))
            {
                Log.ErrorFormat("_map.ContainsKey(bigID) is true; Item not added to download list.");
                return;
            }

            try
            {
                _ddMapSync.EnterWriteLock(); //beginning serialization
                if (_ddMap == null)
                {
                    Log.InfoFormat("Initializing _ddMap object.");
                    _ddMap = new SerializableDictionary<Guid, DigitalDownload>();
                }

                // A model already persisted under this ID is kept, and only its DownloadLocations
                // are replaced. The new item still links to the dd passed in.
                if (_ddMap.ContainsKey(bigID))
                {
                    _ddMap[bigID].DownloadLocations = dd.DownloadLocations;
                    Log.InfoFormat("Inserted job DID:{0}-PID:{1} already exists in _ddMap. Locations will be updated.", item.DId, item.PId);
                }
                else
                    _ddMap.Add(bigID, dd);
            }
            finally
            {
                _ddMapSync.ExitWriteLock(); //end serialization
            }

            // The live map is updated after the write lock is released.
            _map.Add(bigID, item);
        }

        /// <summary>
        /// Returns a new list on each call, so callers can remove items while looping over it.
        /// </summary>
        public IList<IDownloadObject> WorkingList
        {
            get { return _map.Values.ToList(); }
        }

        /// <summary>
        /// Removes the job from the live map only. Its model stays in _ddMap and still counts in
        /// GetPackageIDs.
        /// </summary>
        public void Remove(IDownloadObject item)
        {
            if (_map.ContainsKey(item.BigId))
                _map.Remove(item.BigId);
        }
    }
}
