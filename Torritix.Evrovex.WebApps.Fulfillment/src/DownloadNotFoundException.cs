/*
 * Exception for a download that cannot be found, with a default and a message constructor; marked
 * Serializable.
 */
using System;


namespace Torritix.Evrovex.WebApps.Fulfillment
{
    [Serializable]
    public class DownloadNotFoundException : Exception
    {
        public DownloadNotFoundException()
        {
        }

        public DownloadNotFoundException(string message)
            : base(message)
        {
        }
    }
}
