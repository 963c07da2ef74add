/*
 * Keeps a map from entitlement id to download status that callers fill with AddItem and later
 * empty in one step with PopAllItems. IsEmpty, AddItem and PopAllItems all take the same lock. The
 * map is also saved to and loaded from XML inside a "_map" element.
 */
using System.Linq;

namespace Torritix.Evrovex.ClientFulfillmentService
{
    public class PendingUpdateCallsWrapper : System.Xml.Serialization.IXmlSerializable
    {
        private Torritix.Evrovex.Core.SerializableDictionary<int, Torritix.QUATAVIO.Entitlement.Contracts.Enums.EnumDownloadStatus> _map;
        /// <summary>
        /// Lock object used by IsEmpty, PopAllItems and AddItem; ReadXml and WriteXml do not take
        /// it.
        /// </summary>
        private readonly object _mapSync = new object();

        public PendingUpdateCallsWrapper()
        {
            _map = new Torritix.Evrovex.Core.SerializableDictionary<int, Torritix.QUATAVIO.Entitlement.Contracts.Enums.EnumDownloadStatus>();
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

        public  System.Collections.Generic.KeyValuePair<int, QUATAVIO.Entitlement.Contracts.Enums.EnumDownloadStatus>[] PopAllItems()
        {
            System.Collections.Generic.KeyValuePair<int, Torritix.QUATAVIO.Entitlement.Contracts.Enums.EnumDownloadStatus>[] arrResult;
            // Copying and clearing under one lock means a concurrent AddItem lands either in this
            // snapshot or in the emptied map afterwards, never in neither; an empty map yields an
            // empty array.
            lock (_mapSync)
            {
                arrResult = _map.ToArray();
                _map.Clear();
            }
            return arrResult;
        }

        public void AddItem(int nEntitlementId, Torritix.QUATAVIO.Entitlement.Contracts.Enums.EnumDownloadStatus status)
        {
            lock (_mapSync)
            {
                // Only the latest status per id is kept: adding id 7 twice with different statuses
                // leaves one entry holding the second.
                if (_map.ContainsKey(nEntitlementId))
                    _map[nEntitlementId] = status;
                else
                    _map.Add(nEntitlementId, status);
            }
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            try
            {
                // Moves the reader one node forward, then expects the "_map" wrapper that WriteXml
                // produces. An exception before the assignment leaves the current map unchanged.
                if (reader.Read())
                {
                    reader.ReadStartElement("_map");
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Torritix.Evrovex.Core.SerializableDictionary<int, QUATAVIO.Entitlement.Contracts.Enums.EnumDownloadStatus>));
                    _map = (Torritix.Evrovex.Core.SerializableDictionary<int, QUATAVIO.Entitlement.Contracts.Enums.EnumDownloadStatus>)serializer.Deserialize(reader);
                    reader.ReadEndElement();
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // With a null map, nothing is written, so no "_map" element appears.
            if (_map != null)
            {
                writer.WriteStartElement("_map");
                var serializer = new System.Xml.Serialization.XmlSerializer(_map.GetType());
                serializer.Serialize(writer, _map);
                writer.WriteEndElement();
            }
        }
    }
}
