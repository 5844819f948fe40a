/*
 * PowerShell cmdlet that stores a request as a numbered JSON file in the Simulation subfolder of
 * the connector folder. The request first goes through JSONHidePassword, which masks or encrypts
 * password values according to PasswordBehavior and reports problems through OnError and
 * OnWarning. Both kinds of problem are logged to the DB, and any error also sets a flag that stops
 * the save. The file name comes from GetNextFileName, which scans the JSON files already in the
 * folder for the highest index.
 */
using LogCmdlet.API;
using LogCmdlet.API.Enums;
using SharedModels.Enums;
using System;
using System.Management.Automation;
using System.Text;

namespace LogCmdlet.API.Cmdlets
{
    [Cmdlet(VerbsData.Save, "Simulation")]
    public class SaveSimulation : Cmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Specify request string to create simulation file")]
        public string RequestString { get; set; }

        [Parameter(Mandatory = false)]
        public string FunctionName { get; set; }

        [Parameter(Mandatory = true)]
        public string ConnectorFolder { get; set; }

        [Parameter]
        public string ConnectorName { get; set; }

        [Parameter]
        public PasswordBehavior PasswordBehavior { get; set; }

        public const string SimulationFolderName = "Simulation";
        

        protected override void ProcessRecord()
        {
            if (string.IsNullOrWhiteSpace(RequestString))
            {
                throw new Exception("Cannot save simulation file if RequestString is empty");
            }
            if (string.IsNullOrWhiteSpace(ConnectorFolder))
            {
                throw new Exception("Cannot save simulation file without knowing ConnectorFolder");
            }
            string outputString = string.Empty;
            bool isHidingFailed = false;
            using (var j = new JSONHidePassword())
            {
                j.OnError += PasswordHider_OnError;
                // A second handler on the same event records that hiding failed, since
                // HidePassword reports its own errors through OnError rather than throwing.
                j.OnError += (sender, e) => isHidingFailed = true;
                j.OnWarning += PasswordHider_OnWarning;
                // PasswordBehavior is Hide when the parameter is omitted, because Hide is the
                // enum's first value.
                outputString = j.HidePassword(RequestString, Newtonsoft.Json.Formatting.Indented, PasswordBehavior);
            }
            // On an error HidePassword hands back the request as it came, passwords included
            if (isHidingFailed)
            {
                throw new Exception("Cannot save simulation file if passwords could not be hidden");
            }

            var folder = System.IO.Path.Combine(ConnectorFolder, SimulationFolderName);
            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }

            // Only JSON files count, and the index is shared across all function names in the
            // folder.
            var existingSimulationFiles = System.IO.Directory.GetFiles(folder, "*.json");
            var outputFilename = GetNextFileName(existingSimulationFiles, FunctionName);
            var outputFilePath = System.IO.Path.Combine(folder, outputFilename);

            // A failed write is logged through the error handler and not rethrown, so the cmdlet
            // finishes normally.
            try
            {
                System.IO.File.WriteAllText(outputFilePath, outputString, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                
                PasswordHider_OnError(this, $"Error writing simulation record to disk - '{ex}'");
            }
        }

        /// <summary>
        /// Example: with Login-0-09_15_00_000.json and Get-User-4-09_20_00_000.json present, the
        /// second-to-last dash parts are 0 and 4. The next index is therefore 5, and a call for
        /// Login at 10:05:30.250 gives Login-5-10_05_30_250.json. Names with fewer than three
        /// parts, or with a non-numeric part in that place, are skipped.
        /// </summary>
        internal string GetNextFileName(string[] existingSimulationFiles, string functionName)
        {
            // With a null list the index is 0 and functionName is used as passed, before the
            // UNDEFINED default below is applied.
            if (existingSimulationFiles is null) return $"{functionName}-0-{DateTime.Now:HH_mm_ss_fff}.json";

            if (string.IsNullOrWhiteSpace(functionName)) functionName = "UNDEFINED";
            int idx = 0;

            foreach (var existingFile in existingSimulationFiles)
            {
                var filename = System.IO.Path.GetFileName(existingFile);
                var splittedName = filename.Split('-');
                if (splittedName.Length >= 3)
                {
                    if (int.TryParse(splittedName[splittedName.Length - 2], out int existingIdx))
                    {
                        if (existingIdx >= idx)
                        {
                            idx = existingIdx + 1;
                        }
                    }
                }
            }

            return $"{functionName}-{idx}-{DateTime.Now:HH_mm_ss_fff}.json";
        }

        /// <summary>
        /// Logs to the DB at Warning level. A blank ConnectorName is first set to a fixed name,
        /// which serves as the system log's event source, while the DB provider takes the
        /// configured connector name.
        /// </summary>
        private void PasswordHider_OnError(object sender, string e)
        {
            if (string.IsNullOrWhiteSpace(ConnectorName))
            {
                ConnectorName = "SaveSimulation cmdlet";
            }
            

            var cnf = LogCmdlet.Helpers.LogHelper.Config;
            var dbPathResolver = LogCmdlet.Helpers.LogHelper.DBPathResolver;
            var logProvider = new ServiceLogProvider(cnf.ConnectorName);
            using (var sysLogProvider = new SharedModels.Providers.SystemLogProvider(ConnectorName))
            using (var logManager = new LogManager(sysLogProvider, logProvider))
            {
                logManager.WriteDBLog((int)LogLevel.Warning, e);
                logProvider.ManualDispose();
            }
        }

        /// <summary>
        /// Same as the error handler but at Info level, for warnings such as a password that is
        /// already encrypted.
        /// </summary>
        private void PasswordHider_OnWarning(object sender, string e)
        {
            if (string.IsNullOrWhiteSpace(ConnectorName))
            {
                ConnectorName = "SaveSimulation cmdlet";
            }


            var cnf = LogCmdlet.Helpers.LogHelper.Config;
            var dbPathResolver = LogCmdlet.Helpers.LogHelper.DBPathResolver;
            var logProvider = new ServiceLogProvider(cnf.ConnectorName);
            using (var sysLogProvider = new SharedModels.Providers.SystemLogProvider(ConnectorName))
            using (var logManager = new LogManager(sysLogProvider, logProvider))
            {
                logManager.WriteDBLog((int)LogLevel.Info, e);
                logProvider.ManualDispose();
            }
        }
    }
}
