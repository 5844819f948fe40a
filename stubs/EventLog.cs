/*
 * Stand-in for the Windows event log (System.Diagnostics.EventLog), which throws on Linux. Each log
 * is one text file in a folder (EVENTLOG_DIR, or eventlog under the temp folder), one line an entry
 * with its time, source and type; a registered source is a line in sources.txt.
 */
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4
    }

    public class EventLog : IDisposable
    {
        private readonly string _logName;

        public EventLog(string logName)
        {
            _logName = logName;
        }

        public string Source { get; set; }

        private static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("EVENTLOG_DIR");
                folder = string.IsNullOrWhiteSpace(folder) ? Path.Combine(Path.GetTempPath(), "eventlog") : folder;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string SourcesFile => Path.Combine(Folder, "sources.txt");

        public static bool SourceExists(string source)
        {
            return File.Exists(SourcesFile) && File.ReadAllLines(SourcesFile).Any(l => l.StartsWith(source + "\t"));
        }

        public static void CreateEventSource(string source, string logName)
        {
            File.AppendAllText(SourcesFile, source + "\t" + logName + Environment.NewLine);
        }

        public void WriteEntry(string message, EventLogEntryType type)
        {
            var line = $"{DateTime.Now:O}\t{Source}\t{type}\t{message.Replace(Environment.NewLine, " ")}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(Folder, _logName + ".log"), line);
        }

        public void Dispose()
        {
        }
    }
}
