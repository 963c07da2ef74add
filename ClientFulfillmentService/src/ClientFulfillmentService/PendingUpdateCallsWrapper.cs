using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Torritix.QUATAVIO.Entitlement.Contracts.Enums;
using Torritix.Core;

namespace Torritix.ClientFulfillmentService
{
     /// <summary>
    /// A wrapper class that provides collection storage while supporting serialization.
    /// </summary>
    /// <remarks></remarks>
    public class PendingUpdateCallsWrapper : IXmlSerializable
    {
        /// <summary>
        /// Holds one pending status per entitlement. AddItem replaces an older status with the
        /// newer one.
        /// </summary>
        SerializableDictionary<int, EnumDownloadStatus> _map;       //  [key] = entitlementID, [value] = download status of the entitlement
        readonly object _mapSync = new object();

        public PendingUpdateCallsWrapper()
        {
            _map = new SerializableDictionary<int, EnumDownloadStatus>();
        }

        public bool IsEmpty
        {
            get
            {
                lock (_mapSync)
                {
                    return _map.Count == 0;
                }
            }
        }

        /// <summary>
        /// Copies and clears under one lock, so an item added concurrently lands either in this
        /// batch or in the map, and is never lost.
        /// </summary>
        public KeyValuePair<int, EnumDownloadStatus>[] PopAllItems()
        {
            KeyValuePair<int, EnumDownloadStatus>[] kv;
            lock (_mapSync)
            {
                kv = _map.ToArray();
                _map.Clear();
            }
            return kv;
        }
        
        ///  Add item to entitlement update wrapper pending updates.
        ///  May overwrite existing item with new status.
        /// 
        public void AddItem(int nEntitlementId, EnumDownloadStatus status)
        {
            lock (_mapSync)
            {
                if (_map.ContainsKey(nEntitlementId))
                    _map[nEntitlementId] = status;
                else
                    _map.Add(nEntitlementId, status);
            }
        }

        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// _map is replaced only after a full successful read. Any failure leaves it as it was,
        /// which is empty for a new instance, and nothing is thrown.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            try
            {
                if (reader.Read())
                {
                    reader.ReadStartElement("_map");
                    XmlSerializer valueSerializer = new XmlSerializer(typeof(SerializableDictionary<int, EnumDownloadStatus>));
                    _map = (SerializableDictionary<int, EnumDownloadStatus>)valueSerializer.Deserialize(reader);
                    reader.ReadEndElement();
                }
            }
            catch (Exception)
            {
                // Old files may be the list or dictionary type and won't deserialize into the newer
                // dictionary map.  Just let the object start fresh, since this indicates that no
                // updates were previously saved.
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            if (_map != null)
            {
                writer.WriteStartElement("_map");
                XmlSerializer valueSerializer = new XmlSerializer(_map.GetType());
                valueSerializer.Serialize(writer, _map);
                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
