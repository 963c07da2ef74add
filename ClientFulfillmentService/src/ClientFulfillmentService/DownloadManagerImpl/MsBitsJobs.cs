/*
 * Adapts the BITS job and file enumerators to MsBitsEnum by handing it three delegates: reset,
 * fetch-next and count. Each fetch asks Next for one item and returns it only when exactly one was
 * fetched, so null stands for no more items. The uint count is cast to int.
 */
using BackgroundCopyManager;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public class MsBitsJobs : MsBitsEnum<IBackgroundCopyJob>
    {
        public MsBitsJobs(IEnumBackgroundCopyJobs jobs)
            : base(jobs.Reset, () =>
                       {
                           IBackgroundCopyJob job;
                           uint fetched = 0;
                           jobs.Next(1, out job, ref fetched);
                           // The result code of Next is not looked at; only the fetched count
                           // decides between the item and null.
                           return (fetched == 1) ? job : null;
                       },
                   delegate
                       {
                           uint count;
                           jobs.GetCount(out count);
                           return (int)count;
                       })
        { }
    }

    public class MsBitsFiles : MsBitsEnum<IBackgroundCopyFile>
    {
        public MsBitsFiles(IEnumBackgroundCopyFiles files)
            : base(files.Reset, () =>
                       {
                           IBackgroundCopyFile file;
                           uint fetched = 0;
                           files.Next(1, out file, ref fetched);
                           return (fetched == 1) ? file : null;
                       },
                   delegate
                       {
                           uint count;
                           files.GetCount(out count);
                           return (int)count;
                       })
        { }
    }
}
