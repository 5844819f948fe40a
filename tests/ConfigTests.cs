/*
 * These tests cover Configurator<ConfigInstance> against a real Connector.config on disk, together
 * with the value semantics of ConfigInstance itself. The Configurator tests cover four cases:
 * loading an existing file, picking up later edits of the file, writing back a setting changed in
 * code, and creating a missing file with defaults. Change notifications come from
 * OnPropertyChanged(selector).Subscribe and reach only subscribers whose property actually
 * changed. The remaining tests cover ConfigInstance on its own: when PropertyChanged fires, how
 * Equals compares, what ToString leaves out, and that Clone is a deep copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ConfigManager;
using ConfigManager.ConfigEntities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Returns the Connector.config path inside TestHelper.TempFolder; with json null nothing
        /// is written, so a test can start without the file.
        /// </summary>
        private static string ConfigFile(string json = null)
        {
            var path = Path.Combine(TestHelper.TempFolder(), "Connector.config");
            if (json != null)
            {
                File.WriteAllText(path, json);
            }
            return path;
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 seconds, and returns silently if the condition
        /// never holds, leaving the failure to the asserts that follow.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void ExistingFileIsLoaded()
        {
            var path = ConfigFile("{\"ConnectorName\":\"Conn\",\"LogLevel\":2,\"RabbitMQQueues\":[{\"RabbitMQReceiveQueue\":\"in\",\"Concurrency\":3}]}");

            using var configurator = new Configurator<ConfigInstance>(path);

            Assert.Equal("Conn", configurator.Config.ConnectorName);
            Assert.Equal(2, configurator.Config.LogLevel);
            Assert.Equal("in", configurator.Config.RabbitMQQueues[0].RabbitMQReceiveQueue);
            Assert.Equal(3, configurator.Config.RabbitMQQueues[0].Concurrency);
        }

        [Fact]
        public void ChangeOnDiskReachesSubscribersUntilTheyUnsubscribe()
        {
            var path = ConfigFile("{\"ConnectorName\":\"Conn\",\"LogLevel\":1}");
            using var configurator = new Configurator<ConfigInstance>(path);
            var levels = new List<int>();
            var names = new List<string>();
            var levelSubscription = configurator.OnPropertyChanged(x => x.LogLevel).Subscribe(levels.Add);
            var nameSubscription = configurator.OnPropertyChanged(x => x.ConnectorName).Subscribe(names.Add);

            File.WriteAllText(path, "{\"ConnectorName\":\"Conn\",\"LogLevel\":4}");
            WaitFor(() => levels.Count > 0);
            levelSubscription.Dispose();
            // Waits over a second between the two writes to the file.
            Thread.Sleep(1100);
            File.WriteAllText(path, "{\"ConnectorName\":\"Conn\",\"LogLevel\":3}");
            // Waiting for the second write to be loaded means the LogLevel 3 change has been
            // handled before the asserts; had the disposed subscription still been live, it would
            // have been told.
            WaitFor(() => configurator.Config.LogLevel == 3);

            // Only 4 arrives: the change to 3 came after Dispose, and ConnectorName stayed "Conn"
            // in both writes, so its subscriber was never called.
            Assert.Equal(new[] { 4 }, levels);
            Assert.Empty(names);
            configurator.Dispose();
            nameSubscription.Dispose();
        }

        [Fact]
        public void BareFileNameIsLoadedFromTheWorkingFolder()
        {
            var name = "Connector-" + Guid.NewGuid().ToString("N") + ".config";
            // A bare name is relative to the working folder, so the file is made there and removed
            // in the finally block.
            File.WriteAllText(name, "{\"ConnectorName\":\"Bare\"}");
            try
            {
                using var configurator = new Configurator<ConfigInstance>(name);

                Assert.Equal("Bare", configurator.Config.ConnectorName);
            }
            finally
            {
                File.Delete(name);
            }
        }

        [Fact]
        public void SettingChangedInCodeIsSavedAndTold()
        {
            var path = ConfigFile("{\"ConnectorName\":\"Conn\",\"LogLevel\":1}");
            using var configurator = new Configurator<ConfigInstance>(path);
            var sizes = new List<int>();
            configurator.OnPropertyChanged(x => x.LogSize).Subscribe(sizes.Add);

            // The asserts follow with no wait, so both the save to disk and the notification
            // happen before the setter returns.
            configurator.Config.LogSize = 42;

            Assert.Equal(42, (int)JObject.Parse(File.ReadAllText(path))["LogSize"]);
            Assert.Equal(new[] { 42 }, sizes);
        }

        [Fact]
        public void MissingFileIsWrittenWithDefaults()
        {
            var path = ConfigFile();

            using var configurator = new Configurator<ConfigInstance>(path);

            var written = JObject.Parse(File.ReadAllText(path));
            // A missing file is created at once with the defaults: LogLevel 0 and an empty
            // RabbitMQQueues array.
            Assert.Equal(0, (int)written["LogLevel"]);
            Assert.Empty((JArray)written["RabbitMQQueues"]);
        }

        [Fact]
        public void PropertyChangedIsRaisedOnceForARealChange()
        {
            var config = new ConfigInstance();
            var changes = new List<string>();
            config.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            // The second FlushTimer = 5 is no change and raises nothing. The list {"B","a"} counts
            // as equal to {"A","b"}, so order and case are ignored and it also raises nothing.
            // Only {"B","c"} raises again, which gives the three names asserted below.
            config.FlushTimer = 5;
            config.FlushTimer = 5;
            config.SecureStringAttributes = new List<string> { "A", "b" };
            config.SecureStringAttributes = new List<string> { "B", "a" };
            config.SecureStringAttributes = new List<string> { "B", "c" };

            Assert.Equal(new[] { "FlushTimer", "SecureStringAttributes", "SecureStringAttributes" }, changes);
        }

        [Fact]
        public void EqualsIgnoresTheCaseOfLogDBTypeOnly()
        {
            var first = new ConfigInstance { ConnectorName = "Conn", LogDBType = "SQLite" };

            // Equals compares LogDBType without regard to case, but ConnectorName "Conn" against
            // "conn" is a difference.
            Assert.True(first.Equals(new ConfigInstance { ConnectorName = "Conn", LogDBType = "sqlite" }));
            Assert.False(first.Equals(new ConfigInstance { ConnectorName = "conn", LogDBType = "SQLite" }));
        }

        [Fact]
        public void ToStringLeavesThePasswordOut()
        {
            var text = new ConfigInstance { RabbitMQHost = "broker", RabbitMQPassword = "s3cret" }.ToString();

            Assert.Contains("RabbitMQHost = broker", text);
            Assert.DoesNotContain("s3cret", text);
        }

        [Fact]
        public void CloneIsADeepCopy()
        {
            var queues = new ConfigCollection<RabbitMQQueue> { new RabbitMQQueue { RabbitMQReceiveQueue = "in" } };
            var config = new ConfigInstance { ConnectorName = "Conn", RabbitMQQueues = queues };

            var clone = (ConfigInstance)config.Clone();
            // Changing the clone's queue must leave the original's queue as it was; once the value
            // is set back, Equals and GetHashCode agree again.
            clone.RabbitMQQueues[0].RabbitMQReceiveQueue = "other";

            Assert.Equal("in", config.RabbitMQQueues[0].RabbitMQReceiveQueue);
            Assert.False(config.Equals(clone));
            clone.RabbitMQQueues[0].RabbitMQReceiveQueue = "in";
            Assert.True(config.Equals(clone));
            Assert.Equal(config.GetHashCode(), clone.GetHashCode());
        }
    }
}
