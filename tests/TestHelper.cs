/*
 * Helpers shared by the tests: they find the repository root by walking up to ConnectorSuite.sln,
 * build paths to compiled project outputs, run PowerShell scripts in-process and create unique
 * temp folders.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;

namespace Tests
{
    internal static class TestHelper
    {
        internal static readonly string Root = FindRoot();

        /// <summary>
        /// Walks up from the test output folder; if no ancestor holds the solution file,
        /// GetDirectoryName eventually returns null and Path.Combine throws.
        /// </summary>
        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ConnectorSuite.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        internal static string Module(string part, string dll)
        {
            // The project must already be built in Debug for net10.0 in a folder named after part.
            return Path.Combine(Root, part, "bin", "Debug", "net10.0", dll);
        }

        /// <summary>
        /// Runs a script in PowerShell as a user does, failing on any error it writes.
        /// </summary>
        internal static Collection<PSObject> RunPowerShell(string script)
        {
            using (var powerShell = PowerShell.Create())
            {
                var result = powerShell.AddScript(script).Invoke();
                // HadErrors also covers non-terminating errors, so anything written to the error
                // stream fails the call, with all messages joined into the exception text.
                if (powerShell.HadErrors)
                {
                    throw new Exception(string.Join(Environment.NewLine, powerShell.Streams.Error.Select(e => e.ToString())));
                }
                return result;
            }
        }

        internal static string TempFolder()
        {
            // Each call gets a new folder under the system temp path, and nothing here deletes it.
            var folder = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
