/*
 * PowerShell cmdlet that runs JSONHidePassword.RecoverPassword over a JSON request string to
 * decrypt password values, then writes the indented result to the pipeline. Problems during
 * recovery are not thrown. They arrive through OnError and are logged to the DB at Warning level.
 * The cmdlet still outputs the string it got back, which on failure is the input unchanged.
 */
using LogCmdlet.API;
using SharedModels.Enums;
using System;
using System.Management.Automation;

namespace LogCmdlet.API.Cmdlets
{
    [Cmdlet(VerbsData.Restore, "Simulation")]
    public class RestoreSimulation : Cmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Specify request string to create simulation file")]
        public string SimulationString { get; set; }

        

        protected override void ProcessRecord()
        {
            if (string.IsNullOrWhiteSpace(SimulationString))
            {
                throw new Exception("Cannot save simulation file if RequestString is empty");
            }

            string recoveredString = string.Empty;
            using (var j = new JSONHidePassword())
            {
                j.OnError += PasswordHider_OnError;
                recoveredString = j.RecoverPassword(SimulationString, Newtonsoft.Json.Formatting.Indented);
            }

            WriteObject(recoveredString);
        }

        /// <summary>
        /// Builds a fresh provider pair for each error with minimum level 0, so every message
        /// passes the level filter.
        /// </summary>
        private void PasswordHider_OnError(object sender, string e)
        {
            string EventSource = "RestoreSimulation cmdlet";
            var cnf = LogCmdlet.Helpers.LogHelper.Config;
            var dbPathResolver = LogCmdlet.Helpers.LogHelper.DBPathResolver;
            var logProvider = new ServiceLogProvider(cnf.ConnectorName);
            using (var sysLogProvider = new SharedModels.Providers.SystemLogProvider(EventSource))
            using (var logManager = new LogManager(sysLogProvider, logProvider))
            {
                logManager.WriteDBLog((int)LogLevel.Warning, e);
                logProvider.ManualDispose();
            }
        }
    }
}
