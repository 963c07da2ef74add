namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/aa362817%28VS.85%29.aspx
    /// </summary>
    public class BgHresult
    {
        /// <summary>
        /// The BITS job is not found.
        /// </summary>
        public const uint BgENotFound                             = 0x80200001;

        /// <summary>
        /// The method cannot run in the current state, such as calling the IBackgroundCopyJob2::SetCredentials method on a job that is in the BG_JOB_STATE_ERROR state.
        /// </summary>
        public const uint  BgEInvalidState                        = 0x80200002;

        /// <summary>
        /// The BITS job is empty; it has no files to download.
        /// </summary>
        public const uint  BgEEmpty                              = 0x80200003;

        /// <summary>
        /// You must use the file interface to complete the task; you cannot call the IBackgroundCopyJob::Complete method.
        /// </summary>
        public const uint  BgEFileNotAvailable                   = 0x80200004;
        
        /// <summary>
        /// You must first set BITS proxy settings by calling one of the following methods: SetProxySettings, IBackgroundCopyJob2::SetProxySettings, or IBackgroundCopyJob3::Take.
        /// </summary>
        public const uint  BgEProtocolNotAvailable               = 0x80200005;
        
        ///////////////////////////
        /// Additional Constrained Values ///
        ///////////////////////////

        /// <summary>
        /// The error count is 0. Only the last error for each file is returned.
        /// </summary>
        public const uint  BgSErrorContextNone                   = 0x200006;
        
        /// <summary>
        /// An unknown error occurred. Check the HRESULT value to determine where the error occurred.
        /// </summary>
        public const uint  BgEErrorContextUnknown                = 0x80200007;
        
        /// <summary>
        /// An error occurred with the id of a BITS job.
        /// </summary>
        public const uint  BgEErrorContextGeneralQueueManager    = 0x80200008;
        
        /// <summary>
        /// An error occurred reading or writing a local file.
        /// </summary>
        public const uint  BgEErrorContextLocalFile              = 0x80200009;
        
        /// <summary>
        /// An error occurred reading or writing a remote file.
        /// </summary>
        public const uint  BgEErrorContextRemoteFile             = 0x8020000A;
        
        /// <summary>
        /// An error occurred during a transfer protocol other than with HTTP.
        /// </summary>
        public const uint  BgEErrorContextGeneralTransport       = 0x8020000B;
        
        /// <summary>
        /// An error occurred with the notify interface pointer.
        /// </summary>
        public const uint  BgEErrorContextQueueManagerNotification = 0x8020000C;

        ////////////////////////////
        /// HTTP Additional Error Values ///
        ////////////////////////////

        /// <summary>
        /// Some other process (not BITS) has a lock on the file.
        /// </summary>
        public const uint  BgEDestinationLocked                  = 0x8020000D;

        /// <summary>
        /// The volume of the local file has changed. BITS has removed the BITS job from the queue; the job does not show in the user interface.
        /// </summary>
        public const uint  BgEVolumeChanged                      = 0x8020000E;
        
        /// <summary>
        /// BITS did not finish processing the request.
        /// </summary>
        public const uint  BgEErrorInformationUnavailable        = 0x8020000F;
        
        /// <summary>
        /// The BITS service cannot connect to the network. The user may have opted out of Internet access for applications.
        /// </summary>
        public const uint  BgENetworkDisconnected                = 0x80200010;
        
        /// <summary>
        /// The file size is -1; the size was not set by the download.
        /// </summary>
        public const uint  BgEMissingFileSize                    = 0x80200011;
        
        ///<summary>
        /// The HTTP server is not BITS-enabled.
        ///</summary>
        public const uint  BgEInsufficientHttpSupport            = 0x80200012;
        
        /// <summary>
        /// The server or a proxy does not recognize the Content-Range header (used for resuming a download).
        /// </summary>
        public const uint  BgEInsufficientRangeSupport           = 0x80200013;
        

        /// <summary>
        /// The remote file is on a Windows file share.
        /// </summary>
        public const uint  BgERemoteNotSupported                 = 0x80200014;

        /// <summary>
        /// You cannot take ownership of another user's job.
        /// </summary>
        public const uint  BgENewOwnerDiffMapping                = 0x80200015;
        /// <summary>
        /// No owner file access code.
        /// </summary>
        public const uint  BgENewOwnerNoFileAccess               = 0x80200016;

        ///////////////////////////////////////
        /// Additional Success Codes ///
        ///////////////////////////////////////

        /// <summary>
        /// One or more of the jobs failed to transfer to the new owner. This error is typically returned when the user has created jobs through more than one authentication package.
        /// </summary>
        public const uint  BgSPartialComplete                    = 0x200017;
        
        ///////////////////////////////////////
        /// Additional Error Values ///
        ///////////////////////////////////////
        

        /// <summary>
        /// The maximum size of the proxy list is 16 KB.
        /// </summary>
        public const uint  BgEProxyListTooLarge                   = 0x80200018;
        /// <summary>
        /// The maximum size of the proxy bypass list is 16 KB.
        /// </summary>
        public const uint  BgEProxyBypassListTooLarge             = 0x80200019;
        
        /// <summary>
        /// Failed to delete one or more job files from the temporary directory. These files will be deleted on subsequent processing.
        /// </summary>
        public const uint  BgSUnableToDeleteFiles                    = 0x20001A;
        
        /// <summary>
        /// The HTTP server returned an invalid response to BITS.
        /// </summary>
        public const uint  BgEInvalidServerResponse              = 0x8020001B;
        
        /// <summary>
        /// BITS cannot add any more files to the job because it is at its file limit.
        /// </summary>
        public const uint  BgETooManyFiles                       = 0x8020001C;
              
        /// <summary>
        /// The local file changed between requests. BITS has removed the BITS job from the queue; the job does not show in the user interface.
        /// </summary>
        public const uint  BgELocalFileChanged                   = 0x8020001D;
        
        /// <summary>
        /// Remote application error context code.
        /// </summary>
        public const uint  BgEErrorContextRemoteApplication      = 0x8020001E;
        
        /// <summary>
        /// The specified session time-out value is not valid.
        /// </summary>
        public const uint  BgESessionNotFound                    = 0x8020001F;
        
        /// <summary>
        /// The HTTP server returned an entity that is larger than expected.
        /// </summary>
        public const uint  BgETooLarge                           = 0x80200020;
        

        /// <summary>
        /// The HTTP header exceeds 256 KB.
        /// </summary>
        public const uint  BgEStringTooLong                      = 0x80200021;
        
        /// <summary>
        /// The server version does not support the client's protocol request.
        /// </summary>
        public const uint  BgEClientServerProtocolMismatch       = 0x80200022;
        
        /// <summary>
        /// The server is not configured to run programs on the server.
        /// </summary>
        public const uint  BgEServerExecuteEnable                = 0x80200023;
        /// <summary>
        /// No progress code.
        /// </summary>
        public const uint  BgENoProgress                         = 0x80200024;
        
        /// <summary>
        /// The username exceeds 256 characters.
        /// </summary>
        public const uint  BgEUsernameTooLarge                   = 0x80200025;
       
        /// <summary>
        /// The password exceeds 256 characters.
        /// </summary>
        public const uint  BgEPasswordTooLarge                   = 0x80200026;
        
        /// <summary>
        /// The authentication target is not valid. The target can be none, the proxy, or the server.
        /// </summary>
        public const uint  BgEInvalidAuthTarget                  = 0x80200027;
        
        /// <summary>
        /// The authentication scheme is not valid. The value must be one of the Scheme enumeration values.
        /// </summary>
        public const uint  BgEInvalidAuthScheme                  = 0x80200028;

        /// <summary>
        /// File not found code.
        /// </summary>
        public const uint  BgEFileNotFound                       = 0x80200029;

        /// <summary>
        /// The proxy settings the client is using changed; the client is impersonating a different user. If the user failed to change proxy settings and no longer has a valid proxy, BITS transfers the job to the load balancing queue.
        /// </summary>
        public const uint  BgSProxyChanged                       = 0x20002A;

        /// <summary>
        /// The specified range is not valid. For example, the range needs to be specified from low to high. 
        /// </summary>
        public const uint  BgEInvalidRange                       = 0x8020002B;
        /// <summary>
        /// Overlapping ranges code.
        /// </summary>
        public const uint  BgEOverlappingRanges                  = 0x8020002C;
        

        /// <summary>
        /// A connection with the server cannot be made.
        /// </summary>
        public const uint  BgEConnectFailure                     = 0x8020002D;

        /// <summary>
        /// The remote host closed the connection inadvertently.
        /// </summary>
        public const uint  BgEConnectionClosed                   = 0x8020002E;

        /// <summary>
        /// A connection that was previously kept alive cannot be maintained. The server may have rejected the Keep Alive header.
        /// </summary>
        public const uint  BgEKeepAliveFailure                    = 0x8020002F;
        
        /// <summary>
        /// One of the message's headers exceeded the maximum limit of 80K or the request itself exceeded the maximum limit of 128K (this includes all headers).
        /// </summary>
        public const uint  BgEMessageLengthLimitExceeded          = 0x80200030;
        
        /// <summary>
        /// The server name or proxy server name could not be resolved.
        /// </summary>
        public const uint  BgENameResolutionFailure               = 0x80200031;

        /// <summary>
        /// The operation has not finished (it is in progress) and no other status is applicable.
        /// </summary>
        public const uint  BgEPending                            = 0x80200032;

        /// <summary>
        /// An outstanding request on the connection denotes that the underlying data stream is not in a state in which the current request can be attempted. Bits will retry the request on a different connection.
        /// </summary>
        public const uint  BgEPipelineFailure                    = 0x80200033;
        
        /// <summary>
        /// A protocol-level failure occurred while trying to service the request. This problem can occur when a request is sent to a protocol failing to adhere to the HTTP specification. 
        /// </summary>
        public const uint  BgEProtocolError                      = 0x80200034;
        
        /// <summary>
        /// A proxy name could not be resolved.
        /// </summary>
        public const uint  BgEProxyNameResolutionFailure          = 0x80200035;
        /// <summary>
        /// Receive failure code.
        /// </summary>
        public const uint  BgEReceiveFailure                     = 0x80200036;

        /// <summary>
        /// The request was canceled by the caller.
        /// </summary>
        public const uint  BgERequestCanceled                    = 0x80200037;
        
        /// <summary>
        /// An error occurred in the secure channel support.
        /// </summary>
        public const uint  BgESecureChannelFailure               = 0x80200038;
        

        /// <summary>
        /// The client request could not be sent due to transport-level errors. This problem might result from all or some the responses not having been received due to transport-level errors.
        /// </summary>
        public const uint  BgESendFailure                        = 0x80200039;

        /// <summary>
        /// The server is not working properly.
        /// </summary>
        public const uint  BgEServerProtocolViolation            = 0x8020003A;
        /// <summary>
        /// Timeout code.
        /// </summary>
        public const uint  BgETimeout                            = 0x8020003B;

        /// <summary>
        /// The trust could not be established with the remote server.
        /// </summary>
        public const uint  BgETrustFailure                       = 0x8020003C;
        /// <summary>
        /// Unknown error, blocked by policy, invalid proxy info and invalid credentials codes.
        /// </summary>
        public const uint  BgEUnknownError                       = 0x8020003D;
        public const uint  BgEBlockedByPolicy                    = 0x8020003E;
        public const uint  BgEInvalidProxyInfo                   = 0x8020003F;
        public const uint  BgEInvalidCredentials                 = 0x80200040;
        
        ///////////////////////////////////////
        /// Http Protocol level NTSTATUS codes ///
        ///////////////////////////////////////

        public const uint  BgEHttpError100                       = 0x80190064;
        public const uint  BgEHttpError101                       = 0x80190065;
        public const uint  BgEHttpError200                       = 0x801900C8;
        public const uint  BgEHttpError201                       = 0x801900C9;
        public const uint  BgEHttpError202                       = 0x801900CA;
        public const uint  BgEHttpError203                       = 0x801900CB;
        public const uint  BgEHttpError204                       = 0x801900CC;
        public const uint  BgEHttpError205                       = 0x801900CD;
        public const uint  BgEHttpError206                       = 0x801900CE;
        public const uint  BgEHttpError300                       = 0x8019012C;
        public const uint  BgEHttpError301                       = 0x8019012D;
        public const uint  BgEHttpError302                       = 0x8019012E;
        public const uint  BgEHttpError303                       = 0x8019012F;
        public const uint  BgEHttpError304                       = 0x80190130;
        public const uint  BgEHttpError305                       = 0x80190131;
        public const uint  BgEHttpError307                       = 0x80190133;
        public const uint  BgEHttpError400                       = 0x80190190;
        public const uint  BgEHttpError401                       = 0x80190191;
        public const uint  BgEHttpError402                       = 0x80190192;
        public const uint  BgEHttpError403                       = 0x80190193;
        public const uint  BgEHttpError404                       = 0x80190194;
        public const uint  BgEHttpError405                       = 0x80190195;
        public const uint  BgEHttpError406                       = 0x80190196;
        public const uint  BgEHttpError407                       = 0x80190197;
        public const uint  BgEHttpError408                       = 0x80190198;
        public const uint  BgEHttpError409                       = 0x80190199;
        public const uint  BgEHttpError410                       = 0x8019019A;
        public const uint  BgEHttpError411                       = 0x8019019B;
        public const uint  BgEHttpError412                       = 0x8019019C;
        public const uint  BgEHttpError413                       = 0x8019019D;
        public const uint  BgEHttpError414                       = 0x8019019E;
        public const uint  BgEHttpError415                       = 0x8019019F;
        public const uint  BgEHttpError416                       = 0x801901A0;
        public const uint  BgEHttpError417                       = 0x801901A1;
        public const uint  BgEHttpError449                       = 0x801901C1;
        public const uint  BgEHttpError500                       = 0x801901F4;
        public const uint  BgEHttpError501                       = 0x801901F5;
        public const uint  BgEHttpError502                       = 0x801901F6;
        public const uint  BgEHttpError503                       = 0x801901F7;
        public const uint  BgEHttpError504                       = 0x801901F8;
        public const uint  BgEHttpError505                       = 0x801901F9;
       
        /// <summary>
        /// BITS event message codes.
        /// </summary>
        public const uint  BitsMcJobCancelled                    = 0x80194000;
        public const uint  BitsMcFileDeletionFailed              = 0x80194001;
        public const uint  BitsMcFileDeletionFailedMore          = 0x80194002;
        public const uint  BitsMcJobPropertyChange               = 0x80194003;
        public const uint  BitsMcJobTakeOwnership                = 0x80194004;
        public const uint  BitsMcJobScavenged                    = 0x80194005;
        public const uint  BitsMcJobNotificationFailure          = 0x80194006;
        public const uint  BitsMcStateFileCorrupt                = 0x80194007;
        public const uint  BitsMcFailedToStart                   = 0x80194008;
        public const uint  BitsMcFatalIgdError                   = 0x80194009;
        public const uint  BitsMcPeercachingPort                 = 0x8019400A;
        public const uint  BitsMcWsdPort                         = 0x8019400B;
    }
}
