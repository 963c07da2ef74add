/*
 * Bit flags that select which BITS job notifications are wanted; members combine with bitwise OR.
 */
using System;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    [Flags]
    public enum MsBitsNotifyFlags
    {
        BgNotifyJobTransferred = 0x0001,
        BgNotifyJobError = 0x0002,
        BgNotifyDisable = 0x0004,
        BgNotifyJobModification = 0x0008,
        BgNotifyFileTransferred = 0x0010,
        /// <summary>
        /// Combines every flag except BgNotifyDisable: 0x1 | 0x2 | 0x8 | 0x10 = 0x1B.
        /// </summary>
        BgNotifyAll = BgNotifyJobTransferred | BgNotifyJobError | BgNotifyJobModification | BgNotifyFileTransferred
    }
}
