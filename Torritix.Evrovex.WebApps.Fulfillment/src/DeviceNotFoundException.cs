/*
 * Exception for a device that cannot be found, with a default and a message constructor; marked
 * Serializable.
 */
using System;


namespace Torritix.Evrovex.WebApps.Fulfillment
{
    [Serializable]
    public class DeviceNotFoundException : Exception
    {
        public DeviceNotFoundException()
        {
        }

        public DeviceNotFoundException(string message)
            : base(message)
        {
        }
    }
}
