namespace Torritix.Core.DawsClient
{
    /// <summary>
    /// One analytics event for the DAWS server, sent by MiscUtils.LogEventToDaws(AndWait). Fields
    /// left unset go as empty values.
    /// </summary>
    public class Event
    {
        public EventType EventType { get; set; }
        public string Url { get; set; }
        public string Filename { get; set; }
        public string FileVersion { get; set; }
        public string EventTrackingCode { get; set; }
        public string ItemName { get; set; }
        public string AdditionalData1 { get; set; }
        public string AdditionalData2 { get; set; }
        public long? FileSize { get; set; }
        /// <summary>Exit code of the installer the event reports on.</summary>
        public int ExitCode { get; set; }
    }
}
