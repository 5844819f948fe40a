/*
 * Runs one connector request in a short-lived process: it parses six command-line arguments,
 * builds a database log manager, arms a timeout timer, then waits on a pipe server for a single
 * request that RequestHandler turns into a PowerShell run. The main path and the timer both end in
 * ShutdownApp, which works on the static timer, log manager, terminator and container they share.
 * Code 0 is used when the listener returns and code 1 on timeout. The container must exist before
 * anything is resolved, and the log manager before the timeout is logged.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Autofac;
using LogCmdlet.API;
using LogCmdlet.API.Interfaces;
using IPCommunicator.Interfaces;
using IPCommunicator.Models;

using SharedModels.Enums;
using ConnectorRequestRunner.Builders;
using ConnectorRequestRunner.Interfaces;
using SharedModels;
using IPCommunicator;
using ConnectorRequestRunner.Helpers;

namespace ConnectorRequestRunner
{
    /// <summary>
    /// Startup process of connector request runner. 
    /// <br/>Main entry point of the app.
    /// <para>
    /// This app gets executed by connector service. This app writes loggs into database.
    /// </para>
    /// <para>
    /// This app should receive 6 arguments, and quit after 3 minutes by default time.
    /// </para>
    /// 0. ID of the pipe server (request ID)
    /// 1. Log level
    /// 2. Connector name
    /// 3. Connector timeout in minutes
    /// 4. Log size
    /// 5. Executing directory path
    ///  
    /// </summary>
    public class Program
    {
        private const string ModuleName = "ConnectorRequestRunner";

        /// <summary>
        /// Used when the timeout argument is not an integer, e.g. "abc" gives three minutes.
        /// </summary>
        public static readonly TimeSpan DefaultConnectorTimeout = TimeSpan.FromMinutes(3);
        private static TimeSpan ConnectorTimeout;
        public const string ConnectorFileName = "Connector.ps1";

        private static int _logSize;

        internal static string ExecutingDirectoryPath;

        internal static ILogManager _logManager;
        internal static ILogDBPathResolver _logPathResolver;

        static ITimer _timer;
        static IContainer _container;
        static ITerminator _terminator;
        // the timer thread and the main thread may both reach shutdown
        static readonly object _shutdownLock = new object();

        public static async Task Main(string[] args)
        {
            _container = AutofacContainerBuilder.BuildContainer();
            _terminator = Terminator.Create();

            int validCount = 6;
            if (args.Length != validCount)
            {
                throw new ArgumentException($"Exactly {validCount} argument is required, containing pipes server ID, but we got {args.Length} args");
            }

            string requestID = args[0];

            // Failed parses are ignored: a non-numeric log level or log size leaves 0.
            int.TryParse(args[1], out int logLevel);
            string connectorName = args[2];
            int.TryParse(args[4], out _logSize);
            ExecutingDirectoryPath = args[5];

            var logger = _container.Resolve<ILogManagerBuilder>();
            logger.SetConnectorName(connectorName);
            logger.SetLogLevel(logLevel);
            logger.SetLogSize(_logSize);
            logger.SetSystemLogName(requestID);
            logger.SetRequestID(requestID);

            _logManager = logger.Build();
            // Timeouts below one minute, e.g. "0" or "-5", are raised to one minute; any integer
            // of one or more is used as minutes.
            if (int.TryParse(args[3], out int timeout))
            {
                if(timeout < 1)
                {
                    ConnectorTimeout = TimeSpan.FromMinutes(1);
                    _logManager.WriteDBLog(LogLevel.Warning.ToInt32(), $"Connector timeout was set too low by service - '{timeout} min.' Using 1 minute instead.");
                }
                else
                {
                    ConnectorTimeout = TimeSpan.FromMinutes(timeout);
                    _logManager.WriteDBLog(LogLevel.Debug.ToInt32(), $"Connector timeout that was set by connector service = '{timeout} min.'");
                }
            }
            else
            {
                ConnectorTimeout = DefaultConnectorTimeout;
                _logManager.WriteDBLog(LogLevel.Warning.ToInt32(), $"Could not parse connector timeout from service crquest. Will use degault = '{ConnectorTimeout}'");
            }

            _logManager.WriteDBLog(LogLevel.Debug.ToInt32(), $"Connector runner started with arguments: requestID = {requestID}, logLevel = {logLevel}, connectorName = {connectorName}, connectorTimeout = '{ConnectorTimeout}'");

            var timerBuilder = _container.Resolve<ITimerBuilder>();
            // The timer takes milliseconds, so three minutes becomes 180000.
            timerBuilder.SetTimeOut(ConnectorTimeout.TotalMilliseconds);

            _timer = timerBuilder.Build();
            // Subscribing before Start ensures a tick cannot fire with no handler attached.
            _timer.Tick += TimeoutTimer_Tick;
            _timer.Start();

            _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), $"Starting server to listen to request; Max execution time - '{ConnectorTimeout.TotalSeconds}' seconds");
            var pipesServer = _container?.Resolve<IPipesServer>();
            if (pipesServer != null)
            {
                // Main stays here until the listener returns; if the timer fires first,
                // TimeoutTimer_Tick calls ShutdownApp(1) instead.
                await pipesServer.StartSingleListener(requestID, RequestHandler);
            }

            ShutdownApp(0);
        }

        private static void ShutdownApp(int exitCode)
        {
            // The lock serializes the timer thread and the main thread, and the IsTerminated check
            // makes any second call return without touching already-released objects.
            lock (_shutdownLock)
            {
                if (_terminator?.IsTerminated ?? false)
                {
                    return;
                }

                // The timer is stopped and unsubscribed before disposal so no further tick can
                // start another shutdown.
                _timer?.Stop();
                if (_timer != null)
                {
                    _timer.Tick -= TimeoutTimer_Tick;
                }

                _timer?.Dispose();
                _timer = null;

                // The exit is logged before the log manager is disposed, since the field is null
                // afterwards and later writes are skipped.
                _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), $"Exiting reuest runner app with code '{exitCode}'");
                _logManager?.Dispose();
                // Call last, disposes context (DB log processor)
                _logManager = null;

                _terminator?.Terminate(exitCode);

                _container?.Dispose();
                _container = null;
            }
        }

        private static void TimeoutTimer_Tick(object sender, EventArgs e)
        {
            _logManager.WriteDBLog(LogLevel.Warning.ToInt32(), "Connector runner execution is stopping due timeout");
            ShutdownApp(1);
        }

        public static string RequestHandler(MessageInfo lorneTixRequest)
        {
            // A local copy keeps one log manager reference for the whole request even if
            // ShutdownApp nulls the field meanwhile; the ?. calls cover fields that shutdown may
            // already have cleared.
            var logManager = _logManager;
            logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "Request runner received request");

            var builder = _container?.Resolve<IPowershellWorkerBuilder>();
            builder?.SetLogManager(logManager);
            var powershellWorker = builder?.Build();

            // The connector script is always Connector.ps1 in the directory given as the sixth
            // argument.
            string workspacePSScriptPath = Path.Combine(ExecutingDirectoryPath, ConnectorFileName);
            logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "Invoking PowerShell script: '" + workspacePSScriptPath + "'");

            var result = powershellWorker?.RunPowershellScript(workspacePSScriptPath, lorneTixRequest);
            // A missing worker or result gives a null reply; otherwise the result is sent back as
            // single-line JSON.
            if (result == null)
            {
                return null;
            }

            return JsonConvert.SerializeObject(result, Formatting.None);
        }
    }
}
