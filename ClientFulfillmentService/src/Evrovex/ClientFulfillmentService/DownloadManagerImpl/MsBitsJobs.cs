/*
 * Adapts the BITS COM enumerators for jobs and files to the MsBitsEnum base by supplying two
 * delegates. Fetch pulls one item per call through Next and yields null once nothing more is
 * fetched. Count reports the enumerator's total number of items. Each constructor captures its own
 * enumerator in those closures, so each wrapper reads from that one enumerator.
 */
using BackgroundCopyManager;
using log4net;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public class MsBitsJobs : MsBitsEnum<IBackgroundCopyJob>
    {
        public MsBitsJobs(IEnumBackgroundCopyJobs jobs)
        {
            Fetch = delegate {
                IBackgroundCopyJob item;
                uint fetched = 0;

                jobs.Next(1, out item, out fetched);
                // The fetched count, not the return value of Next, decides the result: a count of
                // 1 returns the item, and 0 returns null to end the sequence.
                return fetched == 1 ? item : null;
            };
            Count = delegate {
                uint count;
                jobs.GetCount(out count);
                return (int)count;
            };
        }
    }

    public class MsBitsFiles : MsBitsEnum<IBackgroundCopyFile>
    {
        public MsBitsFiles(IEnumBackgroundCopyFiles files)
        {
            Fetch = delegate {
                IBackgroundCopyFile item;
                uint fetched = 0;

                files.Next(1, out item, out fetched);
                return fetched == 1 ? item : null;
            };
            Count = delegate {
                uint count;
                files.GetCount(out count);
                return (int)count;
            };
        }
    }
}
