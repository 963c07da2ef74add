using System;
using System.Linq;
using Torritix.Core;

namespace Torritix.ClientFulfillmentService
{
    /// <summary>
    /// This class holds the packages map which is serialized and deserialized to and from client states file for resuming downloads
    /// </summary>
    public class PackagesMap
    {
        #region Properties

        /// <summary>
        /// the map of packages
        /// </summary>
        public SerializableDictionary<Guid, Package> Map { get; set; }

        #endregion
    }
}
