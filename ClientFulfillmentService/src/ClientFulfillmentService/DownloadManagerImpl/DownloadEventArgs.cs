/*
 * Defines the arguments passed to DownloadStarted and DownloadCompleted subscribers, and the Event
 * types that the download manager queues for its worker thread. Each Event is dispatched by
 * Accept, which uses reflection to find the IDownloadEventHandler.HandleEvent overload whose
 * parameter matches the event's runtime type. Events raised by the transfer layer derive from
 * EventFromNetworkTransport and carry the download object they concern.
 */
using System;
using System.Reflection;
using Torritix.QUATAVIO.DigitalFulfillment.Contracts;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public class OnDownloadCompletedEventArgs : EventArgs
    {
        public OnDownloadCompletedEventArgs(IDownloadObject obj) { _obj = obj; }
        private readonly IDownloadObject _obj;
        public IDownloadObject DownloadObject { get { return _obj; } }
    }

    public class OnDownloadStartedEventArgs : EventArgs
    {
        public OnDownloadStartedEventArgs(IDownloadObject obj) { _obj = obj; }
        private readonly IDownloadObject _obj;
        public IDownloadObject DownloadObject { get { return _obj; } }
    }

    public class Event
    {
        /// <summary>
        /// Only Accept reads this flag. Setting it to true turns an event that is already queued
        /// into a no-op when it is dequeued.
        /// </summary>
        public bool Ignored { private get; set; }
        protected Event() { Ignored = false; }
        public void Accept(IDownloadEventHandler visitor)
        {
            // when we detect that completion event that belongs to download object,
            // we cleanup all pending messages for this download object
            if (Ignored) return;
            // The lookup uses the exact runtime type, so an EventCancelled resolves to
            // HandleEvent(EventCancelled). Every concrete subclass therefore needs its own
            // overload on the interface.
            var method = typeof(IDownloadEventHandler).GetMethod("HandleEvent", new Type[] { GetType() });
            method.Invoke(visitor, new Event[] { this });
        }
    }

    public class EventAddDigitalDownload : Event
    {
        public DigitalDownload DigitalDownload { get; private set; }
        public EventAddDigitalDownload(DigitalDownload dd) { DigitalDownload = dd; }
    }

    public class EventPauseAll : Event
    {
        public EventPauseAll() { }
    }

    public class EventResumeAll : Event
    {
        /// <summary>
        /// When true, the resume handler first pauses jobs in the Stopped state and only then tries
        /// to resume them.
        /// </summary>
        public bool ForceStopped { get; private set; }
        public EventResumeAll(bool forceStopped) { ForceStopped = forceStopped; }
    }

    public abstract class EventFromNetworkTransport : Event
    {
        public IDownloadObject DownloadObject { get; private set; }
        protected EventFromNetworkTransport(IDownloadObject dob) { DownloadObject = dob; }
    }

    public class EventCompleted : EventFromNetworkTransport
    {
        public EventCompleted(IDownloadObject dob) : base(dob) { }
    }

    public class EventUpdated : EventFromNetworkTransport
    {
        /// <summary>
        /// This is a snapshot taken when the event is built, not when it is handled, so the values
        /// reported to the UI can be older than the job's live state.
        /// </summary>
        public EntitlementState State { get; private set; }

        public EventUpdated(IDownloadObject dob)
            : base(dob)
        {
            // Warning: is run under lock()
            State = dob.GetFullState();
        }
    }

    public class EventTemporaryError : EventFromNetworkTransport
    {
        public EventTemporaryError(IDownloadObject dob) : base(dob) { }
    }

    public class EventError : EventFromNetworkTransport
    {
        public string Reason { get; private set; }
        public EventError(IDownloadObject item, string errorMessage) : base(item) { Reason = errorMessage; }
    }

    public class EventCancelled : EventFromNetworkTransport
    {
        public EventCancelled(IDownloadObject item) : base(item) { }
    }
}
