/*
 * PowerShell cmdlet that writes one message to the DB log. It drops the call when LogLevel is
 * below MinLogLevel or the message is blank. Otherwise it builds a short-lived LogManager over
 * fresh providers from LogHelper's configuration and disposes it after the single write.
 */
using LogCmdlet.API.Enums;
using System;
using System.Management.Automation;
using System.Web;

namespace LogCmdlet.API.Cmdlets
{
    [Cmdlet(VerbsCommon.Add, "DbLog")]
    public class AddDbLog : Cmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "String to be written to log destination")]
        public string Message { get; set; }

        [Parameter]
        public string RequestID { get; set; }

        [Parameter]
        public string IdentityValue { get; set; }

        [Parameter(Mandatory = true)]
        public int LogLevel { get; set; }

        [Parameter(Mandatory = true)]
        public int MinLogLevel { get; set; }




        protected override void ProcessRecord()
        {
            // For example, LogLevel 1 with MinLogLevel 2 returns here, while equal values go on.
            // The config and path checks come after this, so filtered calls never touch the
            // configuration.
            if (MinLogLevel > LogLevel) return;
            if (String.IsNullOrWhiteSpace(Message)) return;

            var cnf = LogCmdlet.Helpers.LogHelper.Config ?? throw new Exception("LogHelper.Config is NULL");
            if(String.IsNullOrWhiteSpace((LogCmdlet.Helpers.LogHelper.DBPathResolver ?? throw new Exception("LogHelper.DBPathResolver is NULL")).Path)) throw new Exception("dbPathResolver.Path is NULL");

            var logProvider = new ServiceLogProvider(cnf.ConnectorName);
            using (var sysLogProvider = new SharedModels.Providers.SystemLogProvider(eventSourceName: null))
            {
                using (var logManager = new LogManager(MinLogLevel, sysLogProvider, logProvider))
                {
                    // No event source is passed, so LogManager takes the caller from the stack,
                    // normally AddDbLog.ProcessRecord, and records it as PowerShell script.
                    logManager.WriteDBLog(LogLevel, Message, requestID: RequestID, identityValue: IdentityValue);
                    logProvider.ManualDispose();
                }
            }
        }
    }
}
