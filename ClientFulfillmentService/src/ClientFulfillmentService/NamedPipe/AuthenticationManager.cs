using Torritix.Core;
using log4net;

namespace Torritix.NamedPipe
{
    /// <summary>
    /// Authentication of the tray apps that connect to the pipe. The pipe binding's Windows
    /// transport security authenticates each caller (WcfServiceUtil), and Controller takes the
    /// caller's identity from its process (ClientInitialize), so the manager only records that
    /// it runs, once per service process.
    /// </summary>
    public sealed class AuthenticationManager
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public static readonly AuthenticationManager Singleton = new AuthenticationManager();

        public bool IsRunning { get; private set; }

        public void StartAsync()
        {
            IsRunning = true;
            Log.Info("Pipe callers are authenticated by the pipe's Windows transport security.");
        }
    }
}
