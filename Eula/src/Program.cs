using System;
using System.Globalization;
using System.IO;
using System.Threading;
using log4net;
using Torritix.Core;


namespace Eula
{
static class Program
    {
        private static readonly ILog Log = Logging.GetClientLogger();

        [STAThread]
        static void Main(string[] args)
        {
            Log.Info("EULA: EULA App Launched.");
            // Every instance uses the same mutex name, so only one EULA prompt can run at a time.
            Mutex mutex = new Mutex(false, "921927a6-8dbf-4d40-80ce-c3af73938785");

            using (mutex)
            {
                if (AnotherInstanceIsRunning(mutex))
                {
                    Log.Info("EULA: Another instance is running.  Closing this instance.");
                    return;
                }

                // Verify the command-line argument is OK.
                bool argsAreCorrect = false;
                // Only the first argument is compared, case-insensitively, because the loop breaks
                // after one pass. The switch must come first.
                foreach (String s in args)
                {
                    if (s.ToLower() == Torritix.Core.k.File.EulaCommandLineSwitch.ToLower())
                    {
                        argsAreCorrect = true;
                    }
                    break;
                }

                if (!argsAreCorrect)
                {
                    Log.Info("EULA: Special argument not found.  Closing EULA app.");
                    return;
                }

                try
                {
                    string cultureString = null;
                    int index = 0;
                    foreach (var arg in args)
                    {
                        index++;

                        // "/c" takes the next argument as the culture. The index is already one
                        // past the current argument, so args[index] is that next value, and the
                        // length check keeps it in range. A later "/c" overrides an earlier one.
                        if (arg.ToLower() == "/c" && args.Length > index)
                        {
                            cultureString = args[index].Trim();
                        }

                        if (!string.IsNullOrEmpty(cultureString))
                        {
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureString);
                        }

                    }

                }
                catch (Exception ex)
                {
                    // An unknown culture name throws. It is logged, and the default UI culture
                    // stays.
                    Log.Info("EULA: Error setting culture.", ex);
                }

                Log.Info("EULA: Launching Main Window.");
                
                var app = new App();
                app.Run();

                Log.InfoFormat("EULA: Exiting with exit code {0}.", Environment.ExitCode);
            }
        }

        private static bool AnotherInstanceIsRunning(Mutex mutex)
        {
            // The zero timeout returns at once. Failing to acquire the mutex means another
            // instance holds it.
            if (!mutex.WaitOne(0, false))
            {
                    return true;
            }

            return false;

        }

    }
}
