/*
 * Carries an entitlement's UI state and byte progress, and converts it to and from one XML element
 * with three attributes. The constructor maps a download-manager state to the UI state. WriteXml
 * emits the element and ReadXml parses it back, so both must use the same names.
 */
using System;
using Torritix.Evrovex.NamedPipe;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl;

namespace Torritix.Evrovex.ClientFulfillmentService
{
    public class EntitlementState : IXmlSerializable
    {
        public EntitlementUiState State { get; private set; }
        public UInt64 BytesTransferred { get; private set; }
        public UInt64 BytesTotal { get; private set; }

        public EntitlementState()
        {
        }

        public EntitlementState(GenericDownloadState state, UInt64 bytesTransferred, UInt64 bytesTotal)
        {
            // The stored state is the UI form, not the raw download state, so a round trip through
            // XML never restores the GenericDownloadState.
            this.State = DownloadManager.ConvertDownloadStatusToUiStatus(state);
            this.BytesTransferred = bytesTransferred;
            this.BytesTotal = bytesTotal;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            try
            {
                if (reader.Read())
                {
                    // Enum.Parse expects the member name that ToString writes in WriteXml; if any
                    // parse throws, the empty catch leaves properties not yet set at their earlier
                    // values.
                    this.State = (EntitlementUiState)Enum.Parse(typeof(EntitlementUiState), reader.GetAttribute("state"));
                    this.BytesTransferred = UInt64.Parse(reader.GetAttribute("trnsf"));
                    this.BytesTotal = UInt64.Parse(reader.GetAttribute("total"));
                    reader.ReadStartElement("EntitlementState");
                    reader.ReadEndElement();
                }
            }
            catch (Exception) { }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("EntitlementState");
            writer.WriteAttributeString("state", this.State.ToString());
            // Counts are written as decimal strings, e.g. trnsf="500" total="1000", which
            // UInt64.Parse reads back.
            writer.WriteAttributeString("trnsf", BytesTransferred.ToString());
            writer.WriteAttributeString("total", BytesTotal.ToString());
            writer.WriteEndElement();
        }
    }
}
