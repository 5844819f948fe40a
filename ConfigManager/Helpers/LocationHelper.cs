/*
 * Returns the part of the assembly's directory from a drive letter up to just before "\bin", e.g.
 * "C:\App" from "C:\App\bin\Debug", or an empty string.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ConfigManager.Helpers
{
    public class LocationHelper
    {
        public string GetApplicationRoot()
        {
            var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);

            Regex rg = new Regex("(?<!fil)[A-Za-z]:\\\\+[\\S\\s]*?(?=\\\\+bin)");
            return rg.Match(assemblyLocation).Value;
        }
    }
}
