/*
 * Exception for an entitlement that cannot be found, with a default and a message constructor;
 * marked Serializable.
 */
using System;


namespace Torritix.Evrovex.WebApps.Fulfillment
{
    [Serializable]
    public class EntitlementNotFoundException : Exception
    {
        public EntitlementNotFoundException()
        {
        }

        public EntitlementNotFoundException(string message)
            : base(message)
        {
        }
    }
}
