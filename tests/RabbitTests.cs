/*
 * Integration tests for the RabbitMQ side of the connector. The first drives the Send-ToLorneTix
 * cmdlet through in-process PowerShell against a broker on localhost and reads the published
 * messages back off a queue it declared itself. The second builds RabbitMQConnectionParams from an
 * encrypted ConfigInstance and checks decryption, port and prefetch values, deep copies and the
 * need for a queue. The third checks that ResponseBuilder marks results with error messages or a
 * THROW_FAIL login as failures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using ConfigManager;
using ConfigManager.ConfigEntities;
using ConnectionConfig = ConfigManager.ConfigEntities.ConnectionConfig;
using CryptCmdlet.API;
using CryptCmdlet.Extensions;
using CryptCmdlet.Workers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQOperator.API;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Workers;
using SharedModels;
using SharedModels.Entities;
using SharedModels.LorneTixEntities;
using Xunit;

namespace Tests
{
    public class RabbitTests
    {
        [Fact]
        public async Task SendToLorneTixPutsTheResponseOnTheRequestsQueue()
        {
            // A fresh name per run keeps this queue apart from any other run on the same broker.
            var queue = "tests-" + Guid.NewGuid().ToString("N");
            var factory = new ConnectionFactory { HostName = "localhost" };
            // Needs a RabbitMQ broker reachable on localhost with the client's default credentials
            // and port.
            await using var connection = await factory.CreateConnectionAsync();
            await using var channel = await connection.CreateChannelAsync();
            // The test declares the queue before the cmdlet runs, so the published responses have
            // somewhere to land and can be read back below.
            await channel.QueueDeclareAsync(queue, durable: false, exclusive: false, autoDelete: true);
            // QueueName routes the response to the test queue, and CorrelationID is expected back
            // on the message properties.
            var requestParams = JsonConvert.SerializeObject(new { RequestId = "r1", IdentityValue = "jdoe", TypeId = "org.example.SearchUsersRequest", QueueName = queue, CorrelationID = "c1" });
            // A second request with another TypeId and no identity or correlation id, used to
            // check how the type header is set.
            var otherTypeParams = JsonConvert.SerializeObject(new { RequestId = "r2", TypeId = "org.example.Ping", QueueName = queue });

            // Both cmdlet calls run in one script, and RunPowerShell throws if either writes an
            // error; the doubled braces produce literal braces in the JSON argument.
            TestHelper.RunPowerShell($"Import-Module '{typeof(RabbitMQResponseCmdLet).Assembly.Location}';"
                + $"Send-ToLorneTix -UserResult '[{{\"login\":\"jdoe\"}}]' -Operation SearchUsers -RequestParamsJson '{requestParams}';"
                + $"Send-ToLorneTix -Operation Ping -RequestParamsJson '{otherTypeParams}'");

            // Messages come back in publish order, so the first one is the SearchUsers response;
            // BasicGetAsync gives null on an empty queue, which would fail at the next line.
            var message = await channel.BasicGetAsync(queue, autoAck: true);
            var body = JObject.Parse(Encoding.UTF8.GetString(message.Body.ToArray()));
            Assert.Equal("jdoe", (string)body.SelectToken("userList[0].login"));
            Assert.Equal("jdoe", (string)body["identity"]);
            Assert.Equal("SUCCESS", (string)body["status"]);
            // AMQP header values arrive as byte arrays and are decoded as UTF-8 before comparing.
            Assert.Equal("SearchUsers", Encoding.UTF8.GetString((byte[])message.BasicProperties.Headers["API_NAME"]));
            // The request type id ending in Request is expected back with a Response suffix.
            Assert.Equal("org.example.SearchUsersResponse", Encoding.UTF8.GetString((byte[])message.BasicProperties.Headers["__TypeId__"]));
            Assert.Equal("c1", message.BasicProperties.CorrelationId);
            var other = await channel.BasicGetAsync(queue, autoAck: true);
            // The Ping type id is expected unchanged.
            Assert.Equal("org.example.Ping", Encoding.UTF8.GetString((byte[])other.BasicProperties.Headers["__TypeId__"]));
        }

        [Fact]
        public void ConnectionParamsDecryptClampAndNeedAQueue()
        {
            // Host and password are stored encrypted and are expected to be decrypted through this
            // crypt; the username stays plain.
            var crypt = new SymmetricCrypt(new DPAPIWorker());
            var config = new ConfigInstance { ConnectorName = "Conn", RabbitMQHost = "localhost".ToEncryptedString(), RabbitMQPassword = "guest".ToEncryptedString(), RabbitMQUsername = "guest", RabbitMQVhost = "/", RabbitMQPort = 65535 };

            // With Concurrency 40 the expected PrefetchCount is 16, while port 65535 is kept as
            // given.
            var many = new RabbitMQConnectionParams(new ConnectionConfig(config, new RabbitMQQueue { RabbitMQReceiveQueue = "in", RabbitMQResponseQueue = "out", Concurrency = 40 }), crypt);
            // The config is changed after the first object is built; the later check that
            // many.Port is still 65535 shows the port is taken at construction.
            config.RabbitMQPort = 0;
            // No Concurrency gives a PrefetchCount of 1, and port 0 gives the default AMQP port
            // 5672; a response queue alone is enough.
            var none = new RabbitMQConnectionParams(new ConnectionConfig(config, new RabbitMQQueue { RabbitMQResponseQueue = "out" }), crypt);

            Assert.Equal("localhost", many.BrokerHost);
            Assert.Equal("guest", many.BrokerPassword);
            Assert.Equal(65535, many.Port);
            Assert.Equal(5672, none.Port);
            Assert.Equal(16, many.PrefetchCount);
            Assert.Equal(1, none.PrefetchCount);
            // DeepCopy is expected to compare equal to its source.
            Assert.Equal(none, none.DeepCopy());
            Assert.Equal("Conn", new RabbitMQBroadcastConnectionParams(many).ConnectorName);
            // Values set after construction must also survive DeepCopy.
            many.ExchangeName = "exchange";
            many.Durable = false;
            var copy = many.DeepCopy();
            Assert.Equal(many, copy);
            Assert.Equal("exchange", copy.ExchangeName);
            Assert.False(copy.Durable);
            // A queue entry with neither a receive nor a response queue is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new RabbitMQConnectionParams(new ConnectionConfig(config, new RabbitMQQueue()), crypt));
        }

        [Fact]
        public void ResultsWithErrorsOrAThrowFailLoginAreFailures()
        {
            var requestParams = new RequestParams.RequestParamsBuilder().SetIdentityValue("jdoe").Build();
            // Any entry in ErrorMessages is enough to make the response a failure.
            var withErrors = new PowerShellExecutionResult();
            withErrors.ErrorMessages.Add("broken");
            var login = new PowerShellExecutionResult { PasswordResponse = new PowershellLoginOperationResponse { THROW_FAIL = true } };

            // BuildSingleResponse returns JSON text, parsed here to check its fields.
            var failed = JObject.Parse(new ResponseBuilder(null).BuildSingleResponse(withErrors, requestParams));
            var loginFailed = JObject.Parse(new ResponseBuilder(null).BuildSingleResponse(login, requestParams));

            Assert.Equal("FAILURE", (string)failed["status"]);
            // Script errors are reported with errorCode USER_ACTION, and the message text is
            // carried in errorText.
            Assert.Equal("USER_ACTION", (string)failed["errorCode"]);
            Assert.Contains("broken", (string)failed["errorText"]);
            Assert.Equal("FAILURE", (string)loginFailed["status"]);
            // A THROW_FAIL login also sets the failure flag as well as the FAILURE status.
            Assert.True((bool)loginFailed["failure"]);
        }
    }
}
