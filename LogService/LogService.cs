/*
 * Hosts the log service. On start it opens the pipe listener and arms a repeating timer, and each
 * tick hands one batch from the shared queue to the storage provider. The timer is stopped while a
 * flush runs and restarted afterwards. A lock plus the disposed flag keep a tick from touching the
 * container once stop has disposed it. Errors go to the system event log instead of being thrown.
 * LogMessage, also defined here, is the entry that travels from the pipe to storage.
 */
using Autofac;
using LogService.Interfaces;
using System.ComponentModel;
using System.IO;
using System;
using System.ServiceProcess;
using ConfigManager;
using SharedModels.Providers;
using SharedModels.Enums;

namespace LogService
{
    public class LogService : ServiceBase
    {
        /// <summary>
        /// Level value passed to the system log provider for error reports; the storage providers
        /// use the same number for errors.
        /// </summary>
        private const int ErrorLogLevel = (int)LogLevel.Error;

        private Autofac.IContainer _container;

        /// <summary>
        /// Serializes timer ticks; the disposed flag is checked inside it.
        /// </summary>
        private object _lock = new object();
        private bool _isDisposed;

        private ILogService _logService;
        private Configurator<ConfigInstance> _config;
        private ITimer _queueFlushTimer;

		public LogService()
		{
			InitializeComponent();
			_container =  AutofacContainerBuilder.BuildContainer();
        }

        /// <summary>
        /// Runs the same start and stop path as the service host, blocking on a console read in
        /// between.
        /// </summary>
        public void RunAsConsole(string[] args = null)
        {
            OnStart(args);
            Console.WriteLine("Press any key to exit...");
            Console.ReadLine();
            OnStop();
        }

        /// <summary>
        /// Any failure here is logged and swallowed, and the process keeps running without a
        /// listener or timer. Such failures include an empty connector name or a pipe that cannot
        /// be opened.
        /// </summary>
        protected override void OnStart(string[] args)
        {
			try
			{

                if (_config == null)
                {
                    _config = _container.Resolve<Configurator<ConfigInstance>>();
                }

                _logService = _container.Resolve<ILogService>();
                _logService.Start(_config.Config.ConnectorName);

                _queueFlushTimer = _container.Resolve<ITimer>();
                _queueFlushTimer.Tick += QueueFlushTimer_Tick;
                _queueFlushTimer.Start();
            }
            catch (Exception ex)
            {
                WriteSystemError(ex.ToString());
            }
		}

        /// <summary>
        /// Ticks arrive on thread-pool threads. The timer is stopped while a batch is saved so a
        /// slow save never overlaps the next tick. It is restarted only if the service is still
        /// alive.
        /// </summary>
        private void QueueFlushTimer_Tick(object sender, EventArgs e)
        {
            lock (_lock)
            {
                // After stop the container is null, so resolving from it would throw.
                if (_isDisposed)
                {
                    return;
                }

                _queueFlushTimer.Stop();

                try
                {
                    // The factory is a container singleton that caches its provider, so every tick
                    // writes through the same provider instance.
                    var factory = _container.Resolve<IProviderDBFactory>();
                    var providerDB = factory.Create();
                    _logService.SaveLogs(providerDB);
                }
                catch (Exception ex)
                {
                    WriteSystemError(ex.ToString());
                }

                if (!_isDisposed)
                {
                    _queueFlushTimer.Start();
                }
            }
        }

        /// <summary>
        /// Builds its own provider instead of resolving one, so it still works when the container
        /// failed or has been disposed; any error while reporting is dropped.
        /// </summary>
        private void WriteSystemError(string message)
        {
            try
            {
                using (SystemLogProvider logProvider = new SystemLogProvider("LorneTix log service"))
                {
                    logProvider.WriteLog(message, ErrorLogLevel, null, null, null);
                    logProvider.Dispose();
                }
            }
            catch { }
        }

        protected override void OnStop()
        {
            DisposeService();
        }

        /// <summary>
        /// Runs under the tick's lock, so a flush in progress ends first. The flag is set first, so
        /// a tick that reaches its check afterwards returns at once.
        /// Closing the log service closes the pipe host. Disposing the container also disposes the
        /// timer it created, which detaches Tick.
        /// </summary>
        private void DisposeService() 
        {
            lock (_lock)
            {
                if (!_isDisposed)
                {
                    _isDisposed = true;

                    if (_logService != null)
                    {
                        _logService.Dispose();
                        _logService = null;
                    }

                    if (_container != null)
                    {
                        _container.Dispose();
                        _container = null;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "LorneTix Log Service";
        }

        #endregion
    }

    /// <summary>
    /// One log entry as received over the pipe; its properties are set only through the
    /// constructor.
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// short description of a log event - usually a category
        /// </summary>
        public int LogLevel { get; private set; }

        /// <summary>
        /// Event source: name of integration or other LorneTix component
        /// </summary>
        public string EventSource { get; private set; }

        /// <summary>
        /// Request id for tracking enduser action
        /// </summary>
        public string RequestID { get; private set; }

        /// <summary>
        /// Login during event procedure
        /// </summary>
        public string IdentityValue { get; private set; }

        /// <summary>
        /// Time supplied by the sender, not stamped on arrival.
        /// </summary>
        public DateTimeOffset EventTime { get; private set; }

        public LogMessage(string message, int logLevel, DateTimeOffset eventTime, string eventSource = null, string requestID = null, string identityValue = null)
        {
            Message = message;
            LogLevel = logLevel;
            EventTime = eventTime;
            EventSource = eventSource;
            RequestID = requestID;
            IdentityValue = identityValue;
        }

        public static LogMessage Create(string message, int logLevel, DateTimeOffset eventTime, string eventSource = null, string requestID = null, string identityValue = null)
        {
            return new LogMessage(message, logLevel, eventTime, eventSource, requestID, identityValue);
        }

    }

}
