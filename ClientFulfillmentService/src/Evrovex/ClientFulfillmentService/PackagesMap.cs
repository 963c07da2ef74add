/*
 * Holds packages in a serializable dictionary keyed by Guid, exposed through one settable
 * property.
 */
using System;
using Torritix.Evrovex.Core;

namespace Torritix.Evrovex.ClientFulfillmentService
{
    public class PackagesMap
    {
        public SerializableDictionary<Guid, Package> Map{ get; set;}

        public PackagesMap()
        {
        }
    }
}
