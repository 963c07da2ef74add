/*
 * Holds a download's UI state and its transferred and total byte counts, and round-trips them
 * through one XML element with three attributes. The converting constructor maps a generic
 * download state to the UI enum through DownloadManager, while the parameterless one leaves
 * defaults for the XML serializer to fill through ReadXml. WriteXml emits the attributes that
 * ReadXml parses back, so the attribute names in both must stay in step.
 */
using System;
using System.ServiceProcess;
using System.Xml;
using Torritix.Core;
using Torritix.NamedPipe;
using System.IO.Pipes;
using Torritix.ClientFulfillmentService.DownloadManagerImpl;

namespace Torritix.ClientFulfillmentService
{
    /// <summary>
    /// Xml serializable class representing the state of an entitlement
    /// </summary>
    public class EntitlementState : System.Xml.Serialization.IXmlSerializable
    {
        #region Properties

        public EntitlementUiState State { get; private set; }
        public UInt64 BytesTransferred { get; private set; }
        public UInt64 BytesTotal { get; private set; }

        #endregion

        #region Contructors

        public EntitlementState()
        {
        }

        public EntitlementState(GenericDownloadState state, UInt64 bytesTransferred, UInt64 bytesTotal)
        {
            // Only the converted UI state is kept; the original download state is not stored.
            this.State = DownloadManager.ConvertDownloadStatusToUiStatus(state);
            BytesTransferred = bytesTransferred;
            BytesTotal = bytesTotal;
        }

        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// Get the schema
        /// </summary>
        /// <returns>the schema</returns>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        
        /// <summary>
        /// Read the Xml string
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Any parse failure, such as a missing attribute, an unknown enum name or non-numeric
            // text, is swallowed, and properties assigned before the failing line keep their new
            // values.
            try
            {
                if (reader.Read())
                {
                    this.State = (EntitlementUiState)Enum.Parse(typeof(EntitlementUiState), reader.GetAttribute("state"));
                    // Parsed as unsigned 64-bit, so text like "-1" throws and ends up in the empty
                    // catch.
                    BytesTransferred = UInt64.Parse(reader.GetAttribute("trnsf"));
                    BytesTotal = UInt64.Parse(reader.GetAttribute("total"));
                    reader.ReadStartElement("EntitlementState");
                    reader.ReadEndElement();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This method will write the entitlement state in to the XmlWriter
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // <EntitlementState state=X trnsf=X total=X />
            writer.WriteStartElement("EntitlementState");
            // The enum is written by name, which Enum.Parse in ReadXml expects, so renaming an
            // enum member makes stored states unreadable.
            writer.WriteAttributeString("state", this.State.ToString());
            writer.WriteAttributeString("trnsf", BytesTransferred.ToString());
            writer.WriteAttributeString("total", BytesTotal.ToString());
            writer.WriteEndElement();
        }
        #endregion
    }
}
