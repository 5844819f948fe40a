/*
 * Runs one connector request in its own process: Main reads eight arguments, builds a log manager
 * tagged with the request ID and request type, starts a timeout timer, then waits on a pipe server
 * for a single request. RequestHandler builds a secure string transformer and a PowerShell worker
 * for that request and replies with the worker's result as JSON. Both the end of listening and a
 * timer tick go through ShutdownApp, which works on the static fields they share and ends the
 * process through the Terminator with code 0 or 1.
 */
using Autofac;

using IPCommunicator.Interfaces;
using IPCommunicator.Models;

using LogCmdlet.API.Interfaces;

using Newtonsoft.Json;

using SharedModels;
using SharedModels.Enums;

using System;
using System.IO;
using System.Threading.Tasks;

using ConnectorRequestRunner.Builders;
using ConnectorRequestRunner.Helpers;
using ConnectorRequestRunner.Interfaces;
using ConnectorRequestRunner.Workers.Interfaces;

namespace ConnectorRequestRunner
{
    public class Program
    {
        // PowerShell script that is used to invoke Powershell script over C# script that will bring it out as RunPowerShellScript command
        public const string ConnectorFileName = "Connector.ps1";

        // default timeout 10 minutes
        public static readonly TimeSpan DefaultConnectorTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Set once in Main from the fourth argument before the timer is built.
        /// </summary>
        private static TimeSpan ConnectorTimeout;

        private const string ModuleName = nameof(ConnectorRequestRunner);

        private static int _logSize = 0;

        internal static ILogManager _logManager;

        internal static string ExecutingDirectoryPath;

        // timer that terminates application after a specific period (to prevent stuck instances)
        private static ITimer _timer;

        // autofac container
        private static IContainer _container;

        // terminator - implementation of shutdown behaviour
        private static ITerminator _terminator;

        /// <summary>
        /// Request ID and type are kept in fields so every log entry, including those written from
        /// the timer tick, carries them.
        /// </summary>
        private static RequestTypes _requestType;

        private static string _requestID;

        // the timer thread and the main thread may both reach shutdown
        private static readonly object _shutdownLock = new object();

        public static async Task Main(string[] args)
        {
            // Built before the argument check, so a wrong count throws with the container already
            // created and no timer running.
            _container = AutofacContainerBuilder.BuildContainer();
            _terminator = Terminator.Create();

            // Argument order: 0 system name, also the pipe server ID and log name; 1 log level; 2
            // connector name; 3 timeout in minutes; 4 log size; 5 executing directory; 6 request
            // ID; 7 request type.
            int expectedArgumentsCount = 8;

            if (args.Length != expectedArgumentsCount)
            {
                throw new ArgumentException($"Exactly {expectedArgumentsCount} arguments are required, but we got {args.Length} args.");
            }

            string systemName = args[0];
            // Unparsable log level or log size stays 0 since TryParse results are not checked.
            int.TryParse(args[1], out int logLevel);
            string connectorName = args[2];
            int.TryParse(args[4], out _logSize);
            ExecutingDirectoryPath = args[5];
            _requestID = args[6];

            // get log manager and use correct arguments that are meant for log manager
            var logManagerBuilder = _container.Resolve<ILogManagerBuilder>();

            logManagerBuilder.SetConnectorName(connectorName);
            logManagerBuilder.SetLogLevel(logLevel);
            logManagerBuilder.SetLogSize(_logSize);
            logManagerBuilder.SetSystemLogName(systemName);
            logManagerBuilder.SetRequestID(args[6]);

            // Blank or whitespace-only text is mapped the same way as an empty string.
            _requestType = string.IsNullOrWhiteSpace(args[7]) ? StringHelper.GetRequestType("") : StringHelper.GetRequestType(args[7]);

            // Built before the timeout is parsed so the timeout decision can be logged.
            _logManager = logManagerBuilder.Build();

            // E.g. "15" gives 15 minutes, "0" or "-2" gives 1 minute, and "abc" falls back to the
            // 10-minute default.
            if (int.TryParse(args[3], out int connectorTimeout))
            {
                if (connectorTimeout < 1)
                {
                    // log warning message that connector timeout is set too low
                    // set DefaultConnectorTimeout to be safe
                    ConnectorTimeout = TimeSpan.FromMinutes(1);
                    _logManager?.LogDataOrNonDebugBroadcast(
                        LogLevel.Warning,
                        $"Connector timeout was set too low by service - '{connectorTimeout} min.' Using 1 minute instead.",
                        ReflectionHelper.GetFullMethodName(),
                        requestId: _requestID,
                        requestType: _requestType);
                }
                else
                {
                    ConnectorTimeout = TimeSpan.FromMinutes(connectorTimeout);
                    _logManager?.LogDataOrNonDebugBroadcast(
                        LogLevel.Info,
                        $"Connector timeout that was set by connector service = '{connectorTimeout} min.'",
                        ReflectionHelper.GetFullMethodName(),
                        requestId: _requestID,
                        requestType: _requestType);
                }
            }
            else
            {
                // default value is taken
                ConnectorTimeout = DefaultConnectorTimeout;
                _logManager?.LogDataOrNonDebugBroadcast(
                    LogLevel.Warning,
                    $"Could not parse connector timeout from service request. Will use degault = '{ConnectorTimeout}'",
                    ReflectionHelper.GetFullMethodName(),
                    requestId: _requestID,
                    requestType: _requestType);
            }

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                $"Connector runner started with arguments: requestID = {args[6]}, logLevel = {logLevel}, connectorName = {connectorName}, connectorTimeout = '{ConnectorTimeout}'," +
                $" requestType = '{_requestType}'",
                ReflectionHelper.GetFullMethodName(),
                requestId: _requestID,
                requestType: _requestType);

            // instantiate the timer and set its time-out parameter
            // if started application is timeaouted, start the terminating procedure to make sure the process will be killed
            var timerBuilder = _container.Resolve<ITimerBuilder>();
            // SetTimeOut takes milliseconds, so the 10-minute default becomes 600000.
            timerBuilder.SetTimeOut(ConnectorTimeout.TotalMilliseconds);
            _timer = timerBuilder.Build();
            // The handler is attached before Start, so no tick can occur without it.
            _timer.Tick += TimeoutTimer_Tick;
            _timer.Start();

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                $"Starting server to listen to request; Max execution time - '{ConnectorTimeout.TotalSeconds}' seconds",
                ReflectionHelper.GetFullMethodName(),
                requestId: _requestID,
                requestType: _requestType);

            // Main waits on this listener until its single request is done; a timeout meanwhile
            // goes through TimeoutTimer_Tick and ShutdownApp(1).
            IPipesServer ipServer = _container?.Resolve<IPipesServer>();

            if (ipServer != null)
            {
                // listen to request
                await ipServer.StartSingleListener(systemName, RequestHandler);
            }

            ShutdownApp(0);
        }

        // the shutdown method
        private static void ShutdownApp(int exitCode)
        {
            // The lock and the IsTerminated flag let only the first of the main path and the timer
            // run the teardown; a later caller returns immediately.
            lock (_shutdownLock)
            {
                // if already terminated quit
                if (_terminator?.IsTerminated ?? false)
                {
                    return;
                }

                // stop the timer
                _timer?.Stop();

                // unsubscribe the event
                if (_timer != null)
                {
                    _timer.Tick -= TimeoutTimer_Tick;
                }

                // dispose and nullify the timer so that it gets garbage collected quickly
                _timer?.Dispose();
                _timer = null;

                // Logged before the log manager is disposed, because later calls find a null field
                // and write nothing.
                _logManager?.LogDataOrNonDebugBroadcast(
                    LogLevel.Info,
                    $"Exiting reuest runner app with code '{exitCode}'",
                    ReflectionHelper.GetFullMethodName(),
                    requestId: _requestID,
                    requestType: _requestType);

                // cleanup log manager
                _logManager?.Dispose();
                _logManager = null;

                // terminate the process
                _terminator?.Terminate(exitCode);

                // dispose the container
                _container?.Dispose();
                _container = null;
            }
        }

        // the timer tick event
        private static void TimeoutTimer_Tick(Object sender, EventArgs e)
        {
            // Passes 1 so a timeout exits with a different code from a normal finish, which passes
            // 0.
            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Warning,
                "Connector runner execution is stopping due timeout",
                ReflectionHelper.GetFullMethodName(),
                requestId: _requestID,
                requestType: _requestType);

            ShutdownApp(1);
        }

        /// <summary>Request handler - this method is starting point for powershell script execution</summary>
        public static string RequestHandler(MessageInfo lorneTixRequest)
        {
            // The local reference keeps the same log manager for both builders even if shutdown
            // clears the field during the request.
            ILogManager log = _logManager;

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                "Request runner received request",
                ReflectionHelper.GetFullMethodName(),
                requestId: _requestID,
                requestType: _requestType);

            // initialize secure string transformer
            var secureStringTransformer = _container?.Resolve<ISecureStringTransformerWorkerBuilder>();
            secureStringTransformer?.SetLogManager(log);
            // The transformer is built first because the PowerShell worker builder receives it as
            // a dependency.
            var transformerWorker = secureStringTransformer?.Build();

            // initialize PowerShell executor
            var powerShellExecutor = _container?.Resolve<IPowershellWorkerBuilder>();
            powerShellExecutor?.SetLogManager(log);
            powerShellExecutor?.SetSecureStringTransformer(transformerWorker);
            var powerShellWorker = powerShellExecutor?.Build();

            // The script is always Connector.ps1 inside the directory passed as the sixth
            // argument.
            string filePath = Path.Combine(ExecutingDirectoryPath, ConnectorFileName);

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                $"Invoking PowerShell script: '{filePath}'",
                ReflectionHelper.GetFullMethodName(),
                requestId: _requestID,
                requestType: _requestType);

            var powerShellHandlerResponse = powerShellWorker?.RunPowershellScript(filePath, lorneTixRequest);

            // A null worker or result is replied as null; otherwise the result is serialized to
            // JSON with default formatting.
            return powerShellHandlerResponse == null ? null : JsonConvert.SerializeObject(powerShellHandlerResponse);
        }
    }

    /// <summary>
    /// The static constructor creates one instance that Create returns on every call, so each
    /// ShutdownApp call checks the same IsTerminated flag.
    /// </summary>
    public class Terminator : ITerminator
    {
        public bool IsTerminated { get; private set; }

        private static ITerminator _terminator;

        static Terminator()
        {
            _terminator = new Terminator();
        }

        public static ITerminator Create()
        {
            return _terminator;
        }

        public void Terminate(int code)
        {
            // The flag is set first so it is already true while Environment.Exit ends the process
            // with the given code, e.g. 1 after a timeout.
            IsTerminated = true;
            Environment.Exit(code);
        }
    }
}
