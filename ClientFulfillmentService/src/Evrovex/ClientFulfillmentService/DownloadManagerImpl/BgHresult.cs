namespace Torritix.Evrovex.ClientFulfillmentService.DownloadManagerImpl
{
    /// <summary>
    /// Maps BITS result codes to named constants so transfer failures can be matched by value.
    /// Every value is a uint because codes with the high bit set, such as 0x80200001, do not fit in
    /// an int. A COM HRESULT that arrives as an int must therefore be cast unchecked to uint before
    /// it is compared with these constants.
    /// </summary>
    public class BgHresult
    {
        /// <summary>
        /// The requested file name does not exist in the UploadReply or ServerFileList. 
        /// The code is BITS_HRESULT_FROM_WIN32 (ERROR_FILE_NOT_FOUND) 
        /// </summary>
        public const uint BgENotFound = 0x80200001;
        /// <summary>
        /// The method call is invalid. BITS entered an unexpected status condition, or BITS detected an invalid property and entered an error condition. 
        /// The code is BGE_INVALID_STATE. 
        /// </summary>
        public const uint BgEInvalidState = 0x80200002;
        /// <summary>
        /// One or more URLs are missing.
        /// The code is BGE_EMPTY. 
        /// </summary>
        public const uint BgEEmpty = 0x80200003;
        /// <summary>
        /// The server or proxy does not support range headers.
        /// The code is BGE_FILENOTFOUND.
        /// </summary>
        public const uint BgEFileNotAvailable = 0x80200004;
        /// <summary>
        /// The requested protocol is not supported on this receiving client. 
        /// The code is BGE_PROTOCOLNOTAVAILABLE.
        /// </summary>
        public const uint BgEProtocolNotAvailable = 0x80200005;
        /// <summary>
        /// The BITS error context is BGERRORCONTEXT_NONE. The error is not a BITS error. 
        /// The code is BGS_ERRORCONTEXTNONE. 
        /// </summary>
        public const uint BgSErrorContextNone = 0x00200006;
        /// <summary>
        /// The BITS error context is BGERRORCONTEXT_UNKNOWN. 
        /// No error context information is currently available at this layer.
        /// The code is BGE_ERRORCONTEXTUNKNOWN. 
        /// </summary>
        public const uint BgEErrorContextUnknown = 0x80200007;
        /// <summary>
        /// The BITS error context is BGERRORCONTEXT_GENERALQUEUEMANAGER. 
        /// An error occurred in BITS’s queue manager task.
        /// The code is BGE_ERRORCONTEXTGENERALQUEUEMANAGER. 
        /// </summary>
        public const uint BgEErrorContextGeneralQueueManager = 0x80200008;
        /// <summary>
        /// The BITS error context is BGERRORCONTEXT_LOCALFILE. 
        /// An error occurred processing the local file.
        /// The code is BGE_ERRORCONTEXTLOCALFILE. 
        /// </summary>
        public const uint BgEErrorContextLocalFile = 0x80200009;
        /// <summary>
        /// The BITS error context is BGERRORCONTEXT_REMOTEFILE. 
        /// An error occurred processing the remote file.
        /// The code is BGE_ERRORCONTEXTREMOTEFILE.
        /// </summary>
        public const uint BgEErrorContextRemoteFile = 0x8020000A;
        /// <summary>
        /// The BITS error context is BGERRORCONTEXT_GENERALTRANSPORT. 
        /// An error occurred at the general transport level.
        /// The code is BGE_ERRORCONTEXTGENERALTRANSPORT.
        /// </summary>
        public const uint BgEErrorContextGeneralTransport = 0x8020000B;
        /// <summary>
        /// The BITS error context is BGERRORCONTEXT_QUEUEMANAGERNOTIFICATION.
        /// The code is BGE_ERRORCONTEXTQUEUEMANAGERNOTIFICATION. 
        /// </summary>
        public const uint BgEErrorContextQueueManagerNotification = 0x8020000C;
        /// <summary>
        /// Indicates that the destination file is locked by another process. The code is BGE_DESTINATIONLOCKED.
        /// </summary>
        public const uint BgEDestinationLocked = 0x8020000D;
        /// <summary>
        /// Indicates that the volume for the destination file got changed during download. The code is BGE_VOLUMECHANGED.
        /// </summary>
        public const uint BgEVolumeChanged = 0x8020000E;
        /// <summary>
        /// Error information is not currently available for that job. The code is BGE_ERRORINFORMATIONUNAVAILABLE.
        /// </summary>
        public const uint BgEErrorInformationUnavailable = 0x8020000F;
        /// <summary>
        /// Indicates that BITS can only complete the request at a later time.  This is typically because 
        /// BITS does not have the authentication required by the proxy or server.
        /// User intervention may be required to provide that authentication. 
        /// The code is BGE_NETWORKDISCONNECTED.
        /// </summary>
        public const uint BgENetworkDisconnected = 0x80200010;
        /// <summary>
        /// The query map file included in a notification did not include a size attribute for the specified file.
        /// The code is BGE_MISSINGFILESIZE.
        /// </summary>
        public const uint BgEMissingFileSize = 0x80200011;
        /// <summary>
        /// The destination server reports that it does not support the required HTTP verbs (for example, HEAD).
        /// The code is BGE_INSUFFICIENTHTTPSUPPORT.
        /// </summary>
        public const uint BgEInsufficientHttpSupport = 0x80200012;
        /// <summary>
        /// The destination server does not support requests for partial file contents (range requests).  
        /// Requests for partial file contents are required to download to non-NTFS volumes.
        /// The code is BGE_INSUFFICIENTRANGESUPPORT.
        /// </summary>
        public const uint BgEInsufficientRangeSupport = 0x80200013;
        /// <summary>
        /// The specified URL is not supported by the requested BITS function.  For example, the method IBackgroundCopyFile3::GetTemporaryName
        /// only works if the source URL is at http or https. The code is BGE_REMOTENOTSUPPORTED.
        /// </summary>
        public const uint BgERemoteNotSupported = 0x80200014;
        /// <summary>
        /// Indicates that an owner takeover from a different map was attempted.  Owner takeovers from different mappings are not permitted 
        /// because of server version and content changes.
        /// </summary>
        public const uint BgENewOwnerDiffMapping = 0x80200015;
        /// <summary>
        /// Indicates that the new owner does not have file access.  The new owner could have file access if it used the correct credentials.
        /// </summary>
        public const uint BgENewOwnerNoFileAccess = 0x80200016;
        /// <summary>
        /// One or more files failed to transfer.
        /// </summary>
        public const uint BgSPartialComplete = 0x00200017;
        /// <summary>
        /// Proxy list provided is too large - the proxy list is limited to 1024 characters. 
        /// The code is BGE_PROXYLISTTOOLARGE.
        /// </summary>
        public const uint BgEProxyListTooLarge = 0x80200018;
        /// <summary>
        /// Proxy bypass list provided is too large - the proxy bypass list is limited to 4K characters. 
        /// The code is BGE_PROXYBYPASSLISTTOOLARGE.
        /// </summary>
        public const uint BgEProxyBypassListTooLarge = 0x80200019;
        /// <summary>
        /// Some files in the job were not deleted; for example, if files were in use. 
        /// The code is BGS_UNABLETODELETEFILES.
        /// </summary>
        public const uint BgSUnableToDeleteFiles = 0x0020001A;
        /// <summary>
        /// The server returned an invalid range response. 
        /// The code is BGE_INVALIDSERVERRESPONSE.
        /// </summary>
        public const uint BgEInvalidServerResponse = 0x8020001B;
        /// <summary>
        /// The job exceeded the limit allowed on the number of files per job.  This is either in the total number of files in the job 
        /// and/or the total number of file ranges in the job.
        /// </summary>
        public const uint BgETooManyFiles = 0x8020001C;
        /// <summary>
        /// The file being uploaded has changed since the upload job was created, and BITS is unable to continue the upload. 
        /// </summary>
        public const uint BgELocalFileChanged = 0x8020001D;
        /// <summary>
        /// The BITS error context is BGERRORCONTEXT_REMOTEAPPLICATION. An error occurred in the remote application
        /// The code is BGE_ERRORCONTEXTREMOTEAPPLICATION. 
        /// </summary>
        public const uint BgEErrorContextRemoteApplication = 0x8020001E;
        /// <summary>
        /// The session identifer specified is invalid.  The code is BGE_SESSIONNOTFOUND.
        /// </summary>
        public const uint BgESessionNotFound = 0x8020001F;
        /// <summary>
        /// The specified value or file was too large. The code is BGE_TOOLARGE.
        /// </summary>
        public const uint BgETooLarge = 0x80200020;
        /// <summary>
        /// The specified string value was too long. The code is BGE_STRINGTOOLONG.
        /// </summary>
        public const uint BgEStringTooLong = 0x80200021;
        /// <summary>
        /// The Upload-Reply is from an older control-protocol version.  
        /// Upgrade the uploader and resubmit the job. Code is BGE_CLIENTSERVERPROTOCOLMISMATCH.
        /// </summary>        
        public const uint BgEClientServerProtocolMismatch = 0x80200022;
        /// <summary>
        /// The Upload-Reply specified an execute command that is not enabled on the server.  Contact the server administrator.
        /// The code is BGE_SERVEREXECUTEENABLE.
        /// </summary>        
        public const uint BgEServerExecuteEnable = 0x80200023;
        /// <summary>
        /// The Upload-Reply specified that reply progress is expected, but the transfer connection did not provide any progress
        /// guidance for an extended period. The code is BGE_NOPROGRESS.
        /// </summary>        
        public const uint BgENoProgress = 0x80200024;
        /// <summary>
        /// The username is too long.
        /// </summary>
        public const uint BgEUsernameTooLarge = 0x80200025;
        /// <summary>
        /// The password is too long.
        /// </summary>
        public const uint BgEPasswordTooLarge = 0x80200026;
        /// <summary>
        /// An authentication target was provided that is not at the server or proxy.
        /// </summary>
        public const uint BgEInvalidAuthTarget = 0x80200027;
        /// <summary>
        /// The requested authentication scheme is not BG_AUTH_SCHEME_BASIC, BG_AUTH_SCHEME_DIGEST, BG_AUTH_SCHEME_NTLM, or BG_AUTH_SCHEME_NEGOTIATE.
        /// </summary>
        public const uint BgEInvalidAuthScheme = 0x80200028;
        /// <summary>
        /// The file does not exist.  The download will complete the job when it detects that the file exists.
        /// </summary>
        public const uint BgEFileNotFound = 0x80200029;
        /// <summary>
        /// The application communicates with the proxy and the proxy configuration has been changed.
        /// </summary>
        public const uint BgSProxyChanged = 0x0020002A;
        // The range specification is invalid.  The requested range did not lie inside of the file.
        public const uint BgEInvalidRange = 0x8020002B;
        /// <summary>
        /// A supplied range lies atop another supplied range; BITS will not process ranges which overlap in a source file. 
        /// </summary>
        public const uint BgEOverlappingRanges = 0x8020002C;
        /// <summary>
        ///  A non-specific error has occurred when a peer attempt to establish a connection with another peer..
        /// </summary>
        public const uint BgEConnectFailure = 0x8020002d;
        /// <summary>
        /// The connection with the remote peer was unexpectedly closed.
        /// </summary>
        public const uint BgEConnectionClosed = 0x8020002E;
        /// <summary>
        /// A keepalive message was not acknowledged by the peer.
        /// </summary>
        public const uint BgEKeepAliveFailure = 0x8020002F;
        /// <summary>
        /// A protocol message from a peer was longer than the allowable length.
        /// </summary>
        public const uint BgEMessageLengthLimitExceeded = 0x80200030;
        /// <summary>
        /// A name to IP resolution failure occurred in resolution of the requesting URL's hostname.
        /// </summary>
        public const uint BgENameResolutionFailure = 0x80200031;
        /// <summary>
        /// A reply is pending; BITS is waiting to send a list of files to a client.
        /// </summary>
        public const uint BgEPending = 0x80200032;
        /// <summary>
        ///  A pipelined request failed to complete successfully and caused a pipeline abort.
        ///  This is a non-fatal error; BITS will attempt the operation again.
        /// </summary>
        public const uint BgEPipelineFailure = 0x80200033;
        /// <summary>
        /// A protocol violation occurred (e.g., using illegal verbs when making requests and responses, or parsing
        /// a malformed URL); BITS resent request(s) under these circumstances.
        /// </summary>
        public const uint BgEProtocolError = 0x80200034;
        /// <summary>
        /// A name-to-IP resolution failure occurred in the resolution of the local proxy's hostname.
        /// </summary>
        public const uint BgEProxyNameResolutionFailure = 0x80200035;
        /// <summary>
        /// An error occurred when receiving data from the destination host and the proxy.
        /// </summary>
        public const uint BgEReceiveFailure = 0x80200036;
        /// <summary>
        /// The request was canceled, usually by user request.
        /// </summary>
        public const uint BgERequestCanceled = 0x80200037;
        /// <summary>
        /// The channel to the destination server or proxy is secured with SSL, and some part of creating the channel
        /// failed.
        /// </summary>
        public const uint BgESecureChannelFailure = 0x80200038;
        /// <summary>
        /// An error occurred when sending data through the network to the destination host or proxy.
        /// </summary>
        public const uint BgESendFailure = 0x80200039;
        /// <summary>
        /// A server protocol error occurred, e.g., server responses out of order during a pipelining session.
        /// </summary>
        public const uint BgEServerProtocolViolation = 0x8020003A;
        /// <summary>
        /// A timeout occurred.  The length of a connection timeout can be configured through the BITS Policy APIs.
        /// </summary>
        public const uint BgETimeout = 0x8020003B;
        /// <summary>
        /// A transport-level failure occurred that may be due to a client certificate failure.  This is believed to only
        /// happen on the BITS server upload path.
        /// </summary>
        public const uint BgETrustFailure = 0x8020003C;
        /// <summary>
        /// An unknown error occurred while trying to communicate using the HTTP protocol.
        /// </summary>
        public const uint BgEUnknownError = 0x8020003D;
        /// <summary>
        /// Policy has blocked the transfer.
        /// </summary>
        public const uint BgEBlockedByPolicy = 0x8020003E;
        /// <summary>
        /// The proxy information was incorrect or inaccessible.
        /// </summary>
        public const uint BgEInvalidProxyInfo = 0x8020003F;
        /// <summary>
        /// The user's credentials were not valid, or the user is not authorized to perform
        /// the requested operation.
        /// </summary>
        public const uint BgEInvalidCredentials = 0x80200040;

        // HTTP PROTOCOL ERRORS
        public const uint BgEHttpError100 = 0x80190064;
        /// <summary>
        /// HTTP status errors follow one layout: 0x80190000 plus the HTTP status code in hex. For
        /// example, 0x80190064 is 0x64 = 100, and 0x80190194 is 0x194 = 404. A new entry must keep
        /// this sum to match what the transfer service reports.
        /// </summary>
        public const uint BgEHttpError101 = 0x80190065;
        /// <summary>
        /// Success statuses such as 200 still appear as error codes in this range. The value alone
        /// does not mean the transfer failed.
        /// </summary>
        public const uint BgEHttpError200 = 0x801900C8;
        public const uint BgEHttpError201 = 0x801900C9;
        public const uint BgEHttpError202 = 0x801900CA;
        public const uint BgEHttpError203 = 0x801900CB;
        public const uint BgEHttpError204 = 0x801900CC;
        public const uint BgEHttpError205 = 0x801900CD;
        public const uint BgEHttpError206 = 0x801900CE;
        /// <summary>
        /// The 3xx entries cover redirect statuses on the same base: 0x12C = 300, and 0x133 = 307.
        /// </summary>
        public const uint BgEHttpError300 = 0x8019012C;
        public const uint BgEHttpError301 = 0x8019012D;
        public const uint BgEHttpError302 = 0x8019012E;
        public const uint BgEHttpError303 = 0x8019012F;
        public const uint BgEHttpError304 = 0x80190130;
        public const uint BgEHttpError305 = 0x80190131;
        public const uint BgEHttpError307 = 0x80190133;
        /// <summary>
        /// The 4xx entries run from 0x190 = 400 up to 0x1A1 = 417, and 0x1C1 = 449.
        /// </summary>
        public const uint BgEHttpError400 = 0x80190190;
        public const uint BgEHttpError401 = 0x80190191;
        public const uint BgEHttpError402 = 0x80190192;
        public const uint BgEHttpError403 = 0x80190193;
        public const uint BgEHttpError404 = 0x80190194;
        public const uint BgEHttpError405 = 0x80190195;
        public const uint BgEHttpError406 = 0x80190196;
        public const uint BgEHttpError407 = 0x80190197;
        public const uint BgEHttpError408 = 0x80190198;
        public const uint BgEHttpError409 = 0x80190199;
        public const uint BgEHttpError410 = 0x8019019A;
        public const uint BgEHttpError411 = 0x8019019B;
        public const uint BgEHttpError412 = 0x8019019C;
        public const uint BgEHttpError413 = 0x8019019D;
        public const uint BgEHttpError414 = 0x8019019E;
        public const uint BgEHttpError415 = 0x8019019F;
        public const uint BgEHttpError416 = 0x801901A0;
        public const uint BgEHttpError417 = 0x801901A1;
        public const uint BgEHttpError449 = 0x801901C1;
        /// <summary>
        /// The 5xx entries run from 0x1F4 = 500 to 0x1F9 = 505.
        /// </summary>
        public const uint BgEHttpError500 = 0x801901F4;
        public const uint BgEHttpError501 = 0x801901F5;
        public const uint BgEHttpError502 = 0x801901F6;
        public const uint BgEHttpError503 = 0x801901F7;
        public const uint BgEHttpError504 = 0x801901F8;
        public const uint BgEHttpError505 = 0x801901F9;

        /// <summary>
        /// The job was canceled by a user.
        /// </summary>
        public const uint BitsMcJobCancelled = 0x80194000;
        /// <summary>
        /// The BITS service cannot delete one or more files that have completed preventing progression.  
        /// This error is typically caused when a file is in use or there is insufficient permissions to delete the file.
        /// </summary>
        public const uint BitsMcFileDeletionFailed = 0x80194001;
        /// <summary>
        /// The BITS service cannot deliver files.  At the last attempt to deliver files, two or more
        /// failed to become committed (moved to their final location).
        /// </summary>
        public const uint BitsMcFileDeletionFailedMore = 0x80194002;
        /// <summary>
        /// The job was canceled by a user or application.
        /// </summary>
        public const uint BitsMcJobPropertyChange = 0x80194003;
        /// <summary>
        ///  The BITS transport service took ownership of the job.  The most likely cause of this
        /// event is that the lifetime timer expired.
        /// </summary>
        public const uint BitsMcJobTakeOwnership = 0x80194004;
        /// <summary>
        ///  The BITS service encountered a job during scavenging that passed its deadline.
        /// </summary>
        public const uint BitsMcJobScavenged = 0x80194005;
        /// <summary>
        /// A BITS CLSID from the owning job was not listed on the Internet Explorer approved verb list.  
        /// The job continues, and the error code is recorded in the log file.
        /// </summary>
        public const uint BitsMcJobNotificationFailure = 0x80194006;
        /// <summary>
        /// The state file for the BITS service was corrupt. It has been removed, and BITS has initialized a new state file on disk. 
        /// </summary>
        public const uint BitsMcStateFileCorrupt = 0x80194007;
        /// <summary>
        /// The BITS service failed to start because of an error, and the BITS service is terminated.
        /// The specific error code is included in the error message.
        /// </summary>
        public const uint BitsMcFailedToStart = 0x80194008;
        /// <summary>
        /// The Internet Gateway Device (IGD), the firewall or home gateway, has entered a bad state that is unrecoverable. 
        /// Disconnecting and reconnecting the IGD to power may correct the problem. 
        /// Windows also may need to be restarted to reinitialize the IGD.
        /// </summary>
        public const uint BitsMcFatalIgdError = 0x80194009;
        public const uint BitsMcPeercachingPort = 0x8019400a;
        public const uint BitsMcWsdPort = 0x8019400b;
    }
}
