/*
 * End-to-end tests for the ConnectorRequestRunner executables. Each test writes a small PowerShell
 * connector script into a fresh temp folder and starts a runner as a child dotnet process. It then
 * sends one request over a named pipe through PipesClient and parses the reply. The plain runner
 * takes eight arguments and the V1 runner six, both sharing the pipe name as the RequestID.
 * Further tests cover logging through an in-process LogServiceWCF host, replacement of secure
 * attributes, refusal of a wrong argument count, a client with no server, and the exit code after
 * a timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using IPCommunicator;
using IPCommunicator.Models;
using LogService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class RunnerTests
    {
        /// <summary>
        /// The connector script branches on $connectorOperation and writes JSON for each case; Echo
        /// wraps the received $requestString in userList so a test can see exactly what the script
        /// was given, and Fail writes both a warning and an error.
        /// </summary>
        private const string Script = @"
switch ($connectorOperation) {
  'SearchUsers'  { '{""userList"":[{""login"":""jdoe""}]}' }
  'SearchGroups' { '{""groupList"":[{""name"":""admins""}]}' }
  'Login'        { '{""passwordValidationResponse"":{""accountFound"":false,""THROW_FAIL"":true}}' }
  'Fail'         { Write-Warning 'careful'; Write-Error 'broken' }
  'Echo'         { @{ userList = @($requestString) } | ConvertTo-Json -Compress }
}";

        /// <summary>
        /// Arguments are added one by one to ArgumentList, so no quoting is needed; the method is
        /// internal because RunnerTimeoutTests uses it too.
        /// </summary>
        internal static Process StartRunner(string part, params string[] args)
        {
            // Output streams are redirected so a test can read standard error after the process
            // exits.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(TestHelper.Module(part, "ConnectorRequestRunner.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        private static async Task<JObject> Request(string part, string operation, string data = "{\"login\":\"jdoe\"}", string connectorName = "SampleConnector", params string[] secureAttributes)
        {
            var folder = TestHelper.TempFolder();
            File.WriteAllText(Path.Combine(folder, "Connector.ps1"), Script);
            // The same random name serves as the pipe name and as the RequestID in the header, so
            // concurrent requests never share a pipe.
            var pipe = "req" + Guid.NewGuid().ToString("N");
            // The first six arguments are the same for both runners; the eight-argument form adds
            // the pipe name again and the operation.
            using var runner = part == "ConnectorRequestRunner"
                ? StartRunner(part, pipe, "0", connectorName, "1", "10", folder, pipe, operation)
                : StartRunner(part, pipe, "0", connectorName, "1", "10", folder);

            var header = JsonConvert.SerializeObject(new { ConnectorOperation = operation, RequestID = pipe, SecureStringAttributes = secureAttributes });
            var client = new PipesClient(new IPCJsonReader(new IPCStringReader()));
            // The call waits up to 30 seconds for the runner to answer on the pipe.
            var reply = await client.RequestProcessing(new MessageInfo { Header = header, Data = data }, TimeSpan.FromSeconds(30), pipe);

            // After one answered request the runner is expected to exit on its own with code 0.
            Assert.True(runner.WaitForExit(30000));
            Assert.Equal(0, runner.ExitCode);
            return JObject.Parse(reply.Data);
        }

        [Fact]
        public async Task RunnerWithEightArgumentsAnswersWithTheScriptsUsers()
        {
            var result = await Request("ConnectorRequestRunner", "SearchUsers");

            // The script's userList comes back in the reply as UsersResponse.
            Assert.Equal("jdoe", (string)result.SelectToken("UsersResponse[0].login"));
        }

        [Fact]
        public async Task RunnerWithSixArgumentsAnswersWithTheScriptsUsers()
        {
            var result = await Request("ConnectorRequestRunner.V1", "SearchUsers");

            Assert.Equal("jdoe", (string)result.SelectToken("UsersResponse[0].login"));
        }

        [Fact]
        public async Task GroupsAndLoginResultsReachTheReply()
        {
            // Both requests are started before either is awaited, each with its own folder, pipe
            // and process, so they run side by side.
            var groups = Request("ConnectorRequestRunner", "SearchGroups");
            var login = Request("ConnectorRequestRunner", "Login");

            Assert.Equal("admins", (string)(await groups).SelectToken("GroupsResponse[0].name"));
            // The fields of the script's passwordValidationResponse come back under
            // PasswordResponse.
            var password = (await login)["PasswordResponse"];
            Assert.False((bool)password["accountFound"]);
            Assert.True((bool)password["THROW_FAIL"]);
        }

        [Fact]
        public async Task ScriptErrorsAndWarningsReachTheReplyAndTheLogUnderTheWorkersMethod()
        {
            // A unique connector name is used both for the log host and for the runner, so this
            // test's runner logs to this host.
            var name = "Runner" + Guid.NewGuid().ToString("N");
            var host = new LogServiceWCF();
            host.Start(name);
            try
            {
                var failed = await Request("ConnectorRequestRunner.V1", "Fail", connectorName: name);
                Assert.Contains("broken", (string)failed["ErrorMessages"][0]);
                Assert.Contains("careful", (string)failed["WarningMessages"][0]);

                // The log messages are read in-process from LogServiceWorker, and both the error
                // and the warning must carry the worker's event source.
                var logged = LogServiceWorker.LogMessages.ToArray();
                Assert.Contains(logged, m => m.Message.Contains("broken") && m.EventSource == "PowershellWorker.LogMessages");
                Assert.Contains(logged, m => m.Message.Contains("careful") && m.EventSource == "PowershellWorker.LogMessages");
            }
            finally
            {
                // The log host is stopped even when an assertion fails.
                host.Stop();
            }
        }

        [Fact]
        public async Task SecureStringAttributeIsReplacedBeforeTheScriptSeesIt()
        {
            // The password attribute holds p1 and the login attribute holds jdoe, so the two can
            // be told apart after the runner processes them.
            var data = "{\"attributes\":[{\"attributes\":[{\"name\":\"password\",\"values\":[{\"value\":\"p1\"}]},{\"name\":\"login\",\"values\":[{\"value\":\"jdoe\"}]}]}]}";

            // The last argument lists password as a secure attribute.
            var result = await Request("ConnectorRequestRunner", "Echo", data, "SampleConnector", "password");

            // Echo returns the request string itself, so the first user entry is parsed again as
            // JSON.
            var seen = JObject.Parse((string)result.SelectToken("UsersResponse[0]"));
            var value = (string)seen.SelectToken("attributes[0].attributes[0].values[0].value");
            Assert.NotEqual("p1", value);
            // The password must reach the script as a lowercase hex string rather than p1, while
            // the login stays as it was.
            Assert.Matches("^[0-9a-f]+$", value);
            Assert.Equal("jdoe", (string)seen.SelectToken("attributes[0].attributes[1].values[0].value"));
        }

        [Fact]
        public void RunnerRefusesAnotherArgumentCount()
        {
            // Seven arguments instead of eight are given to the plain runner.
            using var runner = StartRunner("ConnectorRequestRunner", "a", "0", "SampleConnector", "1", "10", "/tmp", "r");

            Assert.True(runner.WaitForExit(30000));
            Assert.NotEqual(0, runner.ExitCode);
            // The refusal is expected on standard error together with a non-zero exit code.
            Assert.Contains("Exactly 8 arguments are required", runner.StandardError.ReadToEnd());
        }

        [Fact]
        public async Task ClientGivesNullWhenNoServerAnswers()
        {
            var client = new PipesClient(new IPCJsonReader(new IPCStringReader()));

            // With no server on the pipe, RequestProcessing is expected to give null once the 300
            // ms timeout passes.
            Assert.Null(await client.RequestProcessing(new MessageInfo { Header = "{}", Data = "{}" }, TimeSpan.FromMilliseconds(300), "nobody-" + Guid.NewGuid()));
        }
    }

    public class RunnerTimeoutTests
    {
        [Fact]
        public void RunnerExitsWithOneWhenItsTimeoutPasses()
        {
            // No client ever connects to this pipe, so the runner can only stop on its own; the
            // test allows up to two minutes and expects exit code 1.
            using var runner = RunnerTests.StartRunner("ConnectorRequestRunner.V1", "never-" + Guid.NewGuid().ToString("N"), "0", "SampleConnector", "0", "10", "/tmp");

            Assert.True(runner.WaitForExit(120000));
            Assert.Equal(1, runner.ExitCode);
        }
    }
}
