/*
 * Builds log4net file loggers on demand, one per area (client, crash, Windows service, service
 * admin, shell execute), and writes entries to the Windows event log. Each Get method creates its
 * logger on first call through CreateLogger and caches it in a static field, so later calls return
 * the same instance. CreateLogger configures log4net once, then gives the named logger an Info
 * level and its own size-rolled file appender. InitEventLog registers the event log source, and
 * WriteEventLogEntry calls it on first use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Torritix.Core
{
    public static class Logging
    {
        #region Constants

        /// <summary>
        /// Paths are fixed when the class is first touched. The main, crash and service admin files
        /// carry Environment.UserName, so each Windows account writes its own file; the service and
        /// shell execute files are shared by every account.
        /// </summary>
        public static readonly string MainLogFileName = Path.Combine(k.File.CirrusLogPath, string.Format("Delivery ({0}).log", Environment.UserName));
        public static readonly string ServiceLogFileName = Path.Combine(k.File.CirrusLogPath, "Service.Log");
        public static readonly string CrashLogFileName = Path.Combine(k.File.CirrusLogPath, string.Format("Crash ({0}).log", Environment.UserName));
        public static readonly string ShellExecuteLogFileName = Path.Combine(k.File.CirrusLogPath, "ShellExecute.log");
        public static readonly string WinSvcAdminLogFileName = Path.Combine(k.File.CirrusLogPath, string.Format("ServiceAdmin ({0}).log", Environment.UserName));
        #endregion

        #region Members

        private static ILog _mainLogger;
        private static ILog _crashLogger;
        private static ILog _serviceLogger;
        private static ILog _shellExecuteLogger;
        private static ILog _winSvcAdminLogger;
        /// <summary>
        /// Set after the first BasicConfigurator call so that later loggers do not configure
        /// log4net again.
        /// </summary>
        private static Boolean _isLog4NetConfigured;

        #endregion

        public static string EventLogSource = "DigitalDelivery";
        public static string EventLogName = "Torritix";
        /// <summary>
        /// Becomes true only once the source is known to belong to EventLogName; while it is false,
        /// every write retries the registration.
        /// </summary>
        private static bool _eventLogInitialized = false;

        /// <summary>
        /// Synchronized on a static method locks the whole type, so two threads cannot both see a
        /// null field and create the same logger twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ILog GetClientLogger()
        {
            return GetClientLogger("Info");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ILog GetShellExecuteLogger()
        {
            return GetShellExecuteLogger("Info");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ILog GetClientLogger(String level)
        {
            if (_mainLogger == null)
            {
                CreateLogger(ref _mainLogger, "ClientFulfillmentApp", MainLogFileName);
            }
            return _mainLogger;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ILog GetCrashLogger()
        {
            if (_crashLogger == null)
            {
                CreateLogger(ref _crashLogger, "Crash", CrashLogFileName);
            }
            return _crashLogger;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ILog GetWinServiceLogger()
        {
            if (_serviceLogger == null)
            {
                CreateLogger(ref _serviceLogger, "Service", ServiceLogFileName);
            }
            return _serviceLogger;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ILog GetWinSvcAdminLogger()
        {
            if (_winSvcAdminLogger == null)
            {
                CreateLogger(ref _winSvcAdminLogger, "WinSvcAdmin", WinSvcAdminLogFileName);
            }
            return _winSvcAdminLogger;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ILog GetShellExecuteLogger(String level)
        {
            if (_shellExecuteLogger == null)
            {
                CreateLogger(ref _shellExecuteLogger, "ShellExecute", ShellExecuteLogFileName);
            }

            return _shellExecuteLogger;
        }

        /// <summary>
        /// If the source is already registered under another log, it is deleted and created again
        /// under EventLogName; a source sitting in Application, for example, moves to EventLogName.
        /// Any exception leaves the flag false, so the next call starts over.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void InitEventLog()
        {
            if (_eventLogInitialized)
                return;

            // Get the log name that the source already belongs to.
            string currentName = EventLog.LogNameFromSourceName(EventLogSource, Environment.MachineName);
            if (EventLog.SourceExists(EventLogSource))
                if (currentName != EventLogName)
                    EventLog.DeleteEventSource(EventLogSource);

            if (!EventLog.SourceExists(EventLogSource))
                EventLog.CreateEventSource(EventLogSource, EventLogName);

            _eventLogInitialized = true;
        }

        /// <summary>
        /// This method is not synchronized itself, but InitEventLog is. Every failure, including
        /// one during registration, is swallowed, so the entry is lost and the caller never sees an
        /// error.
        /// </summary>
        public static void WriteEventLogEntry(string message, EventLogEntryType type)
        {
            try
            {
                if (!_eventLogInitialized)
                    InitEventLog();

                EventLog.WriteEntry(EventLogSource, message, type);
            }

            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates a new logger with the specified name.  A root appender will be created and set
        /// to the specified log level and appended to the logger.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="baseLoggerName"></param>
        /// <param name="filename"></param>
        private static void CreateLogger(ref ILog logger, String baseLoggerName, String filename)
        {

            // BasicConfigurator also puts a console appender on the root logger; the named loggers
            // stay additive, so their events reach it as well as their own file.
            if (!_isLog4NetConfigured)
            {
                BasicConfigurator.Configure();
                _isLog4NetConfigured = true;
            }

            // For baseLoggerName Crash this gives logger CrashLogger and appender
            // CrashLoggerAppender.
            string loggerName = string.Format("{0}Logger", baseLoggerName);

            string appenderName = string.Format("{0}LoggerAppender", baseLoggerName);

            logger = LogManager.GetLogger(loggerName);

            SetLevel(loggerName, "Info");
            AddAppender(loggerName, CreateAppender(appenderName, filename));
        }

        /// <summary>
        /// Sets the specified logger to the specified level.
        /// </summary>
        /// <param name="loggerName"></param>
        /// <param name="levelName">Ex: INFO, DEBUG</param>
        private static void SetLevel(String loggerName, String levelName)
        {
            // The cast reaches the log4net Logger behind ILog, which is what exposes Level and
            // AddAppender; the level is looked up by name in the hierarchy's level map.
            var logger = (Logger) LogManager.GetLogger(loggerName).Logger;
            logger.Level = ((Hierarchy) logger.Hierarchy).LevelMap[levelName];
        }

        /// <summary>
        /// Creates a new appender with the specified name.  The appenders logfile will be
        /// the specified file. The pattern specifies how each log entry will look -
        /// (09/14/09 10:58:40 UTC-W3 [6] INFO  - blah blah.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static IAppender CreateAppender(String name, String fileName)
        {
            // With MaxSizeRollBackups 0 no backup file is kept: once the file reaches 256 * 1024 =
            // 262144 bytes it is truncated and writing starts again. MinimalLock opens the file
            // only for each write, so several processes can share one log file.
            var appender = new RollingFileAppender
                               {
                                   Name = name,
                                   File = fileName,
                                   AppendToFile = true,
                                   LockingModel = new FileAppender.MinimalLock(),
                                   MaxFileSize = 256 * 1024,
                                   MaxSizeRollBackups = 0,
                                   RollingStyle = RollingFileAppender.RollingMode.Size
                               };
            
            appender.AddFilter(new AcceptAllFilter());

            // The layout is activated before it is attached, and the appender is activated last,
            // because log4net applies these settings only on ActivateOptions. The [%method] part
            // adds the calling method name to each line.
            var patternLayout = new PatternLayout { ConversionPattern = "%utcdate [%t] %-5p %m    [%method]%n" };
            patternLayout.ActivateOptions();
            appender.Layout = patternLayout;
            appender.ActivateOptions();

            return appender;
        }

        /// <summary>
        /// Adds the specified appender to the specified logger.
        /// </summary>
        /// <param name="loggerName"></param>
        /// <param name="appender"></param>
        private static void AddAppender(String loggerName, IAppender appender)
        {
            var logger = (Logger)LogManager.GetLogger(loggerName).Logger;
            logger.AddAppender(appender);
        }
    }

    /// <summary>
    /// Accepts every event and ends the filter chain, so only the logger level decides which events
    /// reach the appender.
    /// </summary>
    public class AcceptAllFilter : FilterSkeleton
    {
        public override FilterDecision Decide(LoggingEvent loggingEvent)
        {
            return FilterDecision.Accept;
        }
    }
}
