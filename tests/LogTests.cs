/*
 * These tests run the logging path from several ends. One starts the LogService process with its
 * own Connector.config and checks that an entry written through ServiceLogProvider lands in
 * SQLite. Others run an in-process LogServiceWCF host under the Add-DbLog cmdlet, and drive the
 * Save-/Restore-Simulation cmdlets. The rest check the providers directly: SystemLogProvider,
 * LogManager level filtering, and how the JSON file and SQLite providers append, rotate and hand
 * back failed entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LogCmdlet;
using LogCmdlet.API;
using LogCmdlet.API.Cmdlets;
using LogCmdlet.API.Enums;
using LogService;
using LogService.ProvidersDB;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using SharedModels.Helpers;
using SharedModels.Interfaces;
using SharedModels.Providers;
using Xunit;

namespace Tests
{
    public class LogTests
    {
        private static readonly string Module = typeof(AddDbLog).Assembly.Location;

        /// <summary>
        /// Every entry has level 2, source "tests" and request "r1", the values later compared with
        /// rows read back.
        /// </summary>
        private static LogMessage Entry(string text) => LogMessage.Create(text, 2, DateTimeOffset.Now, "tests", "r1");

        /// <summary>
        /// Reads the three compared columns from the Logs table; if the table does not exist yet, a
        /// SqliteException is thrown, which the polling loop below catches.
        /// </summary>
        private static List<object[]> ReadLogs(string dbPath)
        {
            using var connection = new SqliteConnection("Data Source=" + dbPath);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Message, LogLevel, RequestID FROM Logs";
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                rows.Add(new object[] { reader.GetString(0), reader.GetInt32(1), reader.GetString(2) });
            }
            return rows;
        }

        [Fact]
        public void LogServiceStoresAnEntryWrittenThroughItsEndpoint()
        {
            var folder = TestHelper.TempFolder();
            // The whole LogService output folder, subfolders included, is copied so the service
            // runs beside its own Connector.config and writes log.db there.
            var source = Path.GetDirectoryName(TestHelper.Module("LogService", "LogService.dll"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // A unique connector name is also given to ServiceLogProvider, which reaches the
            // service by it, so parallel runs do not meet.
            var name = "Svc" + Guid.NewGuid().ToString("N");
            var dbPath = Path.Combine(folder, "log.db");
            File.WriteAllText(Path.Combine(folder, "Connector.config"),
                $"{{\"ConnectorName\":\"{name}\",\"FlushTimer\":1,\"LogDBType\":\"SQLite\",\"LogDBConnectionString\":\"Data Source={dbPath}\",\"LogSize\":10}}");

            var info = new ProcessStartInfo("dotnet", "LogService.dll") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            using var service = Process.Start(info);
            // With a connect timeout of zero the client tries only once, so the call waits until
            // the service has printed its prompt.
            Assert.Contains("Press any key", service.StandardOutput.ReadLine());

            var provider = new ServiceLogProvider(name);
            provider.WriteLog("stored by the service", 3, "tests", "r1");
            // Polls up to 50 times at 200 ms, about 10 seconds, for the flush timer of 1 to store
            // the row.
            for (int i = 0; i < 50; i++)
            {
                Thread.Sleep(200);
                try
                {
                    if (ReadLogs(dbPath).Count > 0) break;
                }
                catch (SqliteException)
                {
                    // the service has not made its table yet
                }
            }

            // A line on standard input ends the service; the row is read only after exit, so it
            // must survive shutdown.
            service.StandardInput.WriteLine();
            Assert.True(service.WaitForExit(10000));
            Assert.Equal(new object[] { "stored by the service", 3, "r1" }, ReadLogs(dbPath).Single());
        }

        [Fact]
        public void AddDbLogWritesThroughTheLogService()
        {
            var host = new LogServiceWCF();
            // The host is started under the configured connector name that Add-DbLog also reads,
            // so the cmdlet's calls reach this in-process worker.
            host.Start(LogCmdlet.Helpers.LogHelper.Config.ConnectorName);
            try
            {
                // The second call has LogLevel 0, which is below MinLogLevel 1, so it is dropped
                // before it is sent.
                TestHelper.RunPowerShell($"Import-Module '{Module}'; Add-DbLog -Message 'from pwsh' -LogLevel 3 -MinLogLevel 1 -RequestID r7; Add-DbLog -Message 'too low' -LogLevel 0 -MinLogLevel 1");

                var entry = LogServiceWorker.LogMessages.ToArray().Single(m => m.RequestID == "r7");
                Assert.Equal("from pwsh", entry.Message);
                Assert.Equal("PowerShell script", entry.EventSource);
                Assert.DoesNotContain(LogServiceWorker.LogMessages, m => m.Message == "too low");
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void SimulationIsSavedNumberedWithPasswordsHiddenAndRestoredDecrypted()
        {
            var folder = TestHelper.TempFolder();
            var request = "{\"login\":\"jdoe\",\"password\":\"p1\"}";

            // The first save uses the default behavior and gets index 0; the second, with Encrypt,
            // gets index 1, and that file is read back through Restore-Simulation.
            TestHelper.RunPowerShell($"Import-Module '{Module}'; Save-Simulation -RequestString '{request}' -FunctionName Search -ConnectorFolder '{folder}'");
            var restored = TestHelper.RunPowerShell(
                $"Import-Module '{Module}'; Save-Simulation -RequestString '{request}' -FunctionName Search -ConnectorFolder '{folder}' -PasswordBehavior Encrypt;"
                + $"Restore-Simulation -SimulationString (Get-Content (Get-ChildItem '{folder}/Simulation/Search-1-*.json') -Raw)");

            var hidden = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Simulation"), "Search-0-*.json").Single()));
            // The hidden file holds twelve asterisks in place of the password, while the restored
            // Encrypt copy decrypts back to "p1".
            Assert.Equal("************", (string)hidden["password"]);
            Assert.Equal("jdoe", (string)hidden["login"]);
            Assert.Equal("p1", (string)JObject.Parse(restored.Single().ToString())["password"]);

            // A PasswordBehavior given as 2 makes Invoke throw, and no third file is written.
            var unhidden = new SaveSimulation { RequestString = request, FunctionName = "Search", ConnectorFolder = folder, PasswordBehavior = (PasswordBehavior)2 };
            Assert.ThrowsAny<Exception>(() => unhidden.Invoke<object>().ToList());
            Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "Simulation")).Length);
        }

        [Fact]
        public void NextSimulationFileTakesTheNextIndex()
        {
            // The highest index found for "Search" is 4, so the next name starts "Search-5-";
            // other.json does not match and is skipped.
            var name = new SaveSimulation().GetNextFileName(new[] { "/x/Search-0-10_00_00_000.json", "/x/Search-4-10_00_01_000.json", "/x/other.json" }, "Search");

            Assert.StartsWith("Search-5-", name);
        }

        [Fact]
        public void SystemLogEntryReachesTheEventLog()
        {
            var message = "event " + Guid.NewGuid();
            using (var provider = new SystemLogProvider("tests source"))
            {
                provider.WriteLog(message, 3, RequestID: "r9");
            }

            // Lines are tab-separated: the source, then "Error" for level 3, then the message
            // followed by its RequestID.
            var folder = Environment.GetEnvironmentVariable("EVENTLOG_DIR") ?? Path.Combine(Path.GetTempPath(), "eventlog");
            var line = File.ReadAllLines(Path.Combine(folder, "Application.log")).Single(l => l.Contains(message));
            Assert.Contains("tests source\tError\t" + message + ". RequestID - 'r9'", line);
        }

        private class RecordingProvider : ILogProvider
        {
            public List<(string Message, int Level, string RequestID)> Entries = new List<(string, int, string)>();
            public event EventHandler<Exception> OnError;
            public event EventHandler<string> OnDebugMessage;

            public void WriteLog(string message, int logLevel, string eventSource = null, string RequestID = null, string identityValue = null)
            {
                Entries.Add((message, logLevel, RequestID));
            }
        }

        [Fact]
        public void LogManagerDropsEntriesUnderItsLevelAndFillsTheRequestId()
        {
            var provider = new RecordingProvider();
            // Level 2 is the minimum, and "r1" fills in any entry that has no request ID of its
            // own.
            using var manager = new LogManager(2, "r1", new SystemLogProvider("tests"), provider);

            manager.WriteDBLog(1, "dropped");
            manager.WriteDBLog(2, "kept");
            manager.WriteDBLog(3, "own id", requestID: "r2");

            // Level 1 is dropped, level 2 gets the default "r1", and an explicit "r2" is kept as
            // given.
            Assert.Equal(new[] { ("kept", 2, "r1"), ("own id", 3, "r2") }, provider.Entries);
        }

        [Fact]
        public void JsonFileProviderAppendsALineAnEntryAndRotatesPastLogSize()
        {
            var file = Path.Combine(TestHelper.TempFolder(), "log.json");
            var events = new SystemLogProvider("tests");

            // With LogSize 1, the first save appends one JSON line per entry and reports no
            // failures.
            new JSONFileLogDBProvider(file, 1, events).Save(new Queue<LogMessage>(new[] { Entry("a"), Entry("b") }), out var failed);
            Assert.Empty(failed);
            Assert.Equal(new[] { "a", "b" }, File.ReadAllLines(file).Select(l => (string)JObject.Parse(l)["Message"]));

            // With LogSize 0, the existing file is compressed to log.json.gz and a new file is
            // started that holds only "c".
            new JSONFileLogDBProvider(file, 0, events).Save(new Queue<LogMessage>(new[] { Entry("c") }), out _);
            Assert.True(File.Exists(file + ".gz"));
            Assert.Equal("c", (string)JObject.Parse(File.ReadAllLines(file).Single())["Message"]);

            // a hidden file is not archived, so it is kept whole
            var hidden = Path.Combine(Path.GetDirectoryName(file), ".hidden.json");
            // Both saves to the dot-file with LogSize 0 keep their lines, so the file holds two.
            new JSONFileLogDBProvider(hidden, 0, events).Save(new Queue<LogMessage>(new[] { Entry("d") }), out _);
            new JSONFileLogDBProvider(hidden, 0, events).Save(new Queue<LogMessage>(new[] { Entry("e") }), out _);
            Assert.Equal(2, File.ReadAllLines(hidden).Length);

            // Writes to /dev/full fail, so both entries come back in failed, in their original
            // order.
            new JSONFileLogDBProvider("/dev/full", 1, events).Save(new Queue<LogMessage>(new[] { Entry("f"), Entry("g") }), out failed);
            Assert.Equal(new[] { "f", "g" }, failed.Select(m => m.Message));
        }

        [Fact]
        public void SqliteProviderHandsBackEntriesAndReplacesAFileThatIsNotADatabase()
        {
            var folder = TestHelper.TempFolder();
            var dbPath = Path.Combine(folder, "log.db");
            // A text file stands where the database should be. The first save hands "first" back
            // and moves the file aside as log_copied0.db. The retry then stores the entry in a new
            // database.
            File.WriteAllText(dbPath, "this is not a database, just some text that is long enough to be read as a header");
            var provider = new SQLiteLogDBProvider("Data Source=" + dbPath, 10, new SystemLogProvider("tests"));

            provider.Save(new Queue<LogMessage>(new[] { Entry("first") }), out var failed);
            Assert.Equal("first", failed.Single().Message);
            Assert.True(File.Exists(Path.Combine(folder, "log_copied0.db")));

            provider.Save(new Queue<LogMessage>(failed), out failed);
            Assert.Empty(failed);
            Assert.Equal(new object[] { "first", 2, "r1" }, ReadLogs(dbPath).Single());

            // After two more saves, at most one extra open handle to log.db is allowed, so a save
            // must not leave its connection open.
            var handles = OpenHandles(dbPath);
            provider.Save(new Queue<LogMessage>(new[] { Entry("second") }), out _);
            provider.Save(new Queue<LogMessage>(new[] { Entry("third") }), out _);
            Assert.True(OpenHandles(dbPath) <= handles + 1);

            // A read-only connection cannot insert, so both entries are handed back.
            new SQLiteLogDBProvider("Data Source=" + dbPath + ";Mode=ReadOnly", 10, new SystemLogProvider("tests")).Save(new Queue<LogMessage>(new[] { Entry("x"), Entry("y") }), out failed);
            Assert.Equal(new[] { "x", "y" }, failed.Select(m => m.Message));
        }

        private static int OpenHandles(string path)
        {
            // Counts this process's file descriptors under /proc/self/fd that link to the path,
            // which works on Linux only.
            return Directory.GetFiles("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget == path);
        }

        [Fact]
        public void ConfigPathIsFoundInAParentFolder()
        {
            // ConfigHelper.GetPath must resolve to the Connector.config at TestHelper.Root.
            Assert.Equal(Path.Combine(TestHelper.Root, "Connector.config"), Path.GetFullPath(ConfigHelper.GetPath()));
        }
    }
}
