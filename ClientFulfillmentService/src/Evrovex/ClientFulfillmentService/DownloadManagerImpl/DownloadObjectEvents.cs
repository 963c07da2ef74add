/*
 * Defines the queued events that DownloadManager processes. Each event calls back the handler
 * overload for its own runtime type. Events about a transfer carry the job object, and errors also
 * carry a reason.
 */
using System.Reflection;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;
using Torritix.Evrovex.Core;

namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    public class Event
    {
        /// <summary>
        /// Only Accept reads this; DownloadManager sets it to suppress duplicate completions still
        /// in the queue.
        /// </summary>
        public bool Ignored { private get; set; }

        protected Event()
        {
            Ignored = false; // defaultly all events are enabled
        }

        /// <summary>
        /// An ignored event returns without dispatch. Otherwise reflection finds the HandleEvent
        /// overload whose parameter is exactly this event's runtime type. Exceptions thrown by that
        /// handler arrive wrapped in TargetInvocationException.
        /// </summary>
        public void Accept(IDownloadEventHandler visitor)
        {
            if (Ignored)
                return;

            //Reflection dispatch to the HandleEvent overload matching the runtime event type
            MethodInfo mi = typeof(IDownloadEventHandler).GetMethod("HandleEvent", new[] { GetType() });
            mi.Invoke(visitor, new[] { this });
        }
    }

    public class EventAddDigitalDownload : Event
    {
        public DigitalDownload DigitalDownload { get; private set; }

        public EventAddDigitalDownload(DigitalDownload dd)
        {
            DigitalDownload = dd;
        }
    }

    public class EventPauseAll : Event
    {
        public EventPauseAll() { }
    }

    public class EventResumeAll : Event
    {
        public bool ForceStopped { get; private set; }

        public EventResumeAll(bool forceStopped)
        {
            ForceStopped = forceStopped;
        }
    }


    /// <summary>
    /// Base for events raised by the transport about one job, which DownloadObject holds.
    /// </summary>
    public abstract class EventFromNetworkTransport : Event
    {
        public IDownloadObject DownloadObject { get; private set; }

        protected EventFromNetworkTransport(IDownloadObject dob)
        {
            DownloadObject = dob;
        }
    }

    public class EventCompleted : EventFromNetworkTransport
    {
        public EventCompleted(IDownloadObject dob): base(dob) { }
    }

    public class EventTemporaryError : EventFromNetworkTransport
    {
        public EventTemporaryError(IDownloadObject dob) : base(dob) { }
    }

    public class EventError : EventFromNetworkTransport
    {
        public string Reason { get; private set; }

        public EventError(IDownloadObject item, string errorMessage)
            : base(item)
        {
            Reason = errorMessage;
        }
    }
}
