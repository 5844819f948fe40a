/*
 * Holds one set of connector settings as properties that report their own changes, and lets
 * callers compare, hash, clone, print and detach them. Every setter compares the incoming value
 * with the stored field. Only when they differ does it store the value and raise PropertyChanged
 * with the property's name, so listeners see each real change once and never a repeated
 * assignment. Equals, GetHashCode and ToString each walk the same group of settings, and
 * SecureStringAttributes takes part in none of them. Dispose drops every listener; setters keep
 * storing values afterwards but notify no one.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ConfigManager.ConfigEntities;
using ConfigManager.Attributes;
using ConfigManager.Enums;

namespace ConfigManager
{
    /// <summary>
    /// Being sealed lets Equals test the exact type with one as-cast. The IEquatable&lt;object&gt;
    /// contract is met by the Equals(object) override further down.
    /// </summary>
    public sealed class ConfigInstance : ICloneable, IDisposable, INotifyPropertyChanged, IEquatable<object>
    {
        /// <summary>
        /// Raised synchronously inside the setter, after the field already holds the new value, so
        /// a handler that reads the property back sees the new value. A handler attached later is
        /// not told about earlier changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private string connectorName;

        [BasicConfigProperty(ConfigPropertyType.String, false, false)]
        public string ConnectorName
        {
            get
            {
                return connectorName;
            }
            set
            {
                // string.Equals is ordinal and case-sensitive, so changing "Conn" to "conn" raises
                // the event, and null to an empty string also counts as a change.
                if (!string.Equals(connectorName, value))
                {
                    connectorName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectorName)));
                }
            }
        }

        private int logLevel;

        [BasicConfigProperty(ConfigPropertyType.Number, false, false)]
        public int LogLevel
        {
            get { return logLevel; }
            set
            {
                // No range is enforced; any int, negative or zero, is stored and reported.
                if (!logLevel.Equals(value))
                {
                    logLevel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogLevel)));
                }
            }
        }

        private bool isSaveRequestEnabled;

        [BasicConfigProperty(ConfigPropertyType.Bool, false, false)]
        public bool IsSaveRequestEnabled
        {
            get
            {
                return isSaveRequestEnabled;
            }
            set
            {
                if (!isSaveRequestEnabled.Equals(value))
                {
                    isSaveRequestEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSaveRequestEnabled)));
                }
            }
        }

        private bool isRabbitMQEnabled;

        [BasicConfigProperty(ConfigPropertyType.Bool, false, false)]
        public bool IsRabbitMQEnabled
        {
            get
            {
                return isRabbitMQEnabled;
            }
            set
            {
                if (!isRabbitMQEnabled.Equals(value))
                {
                    isRabbitMQEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRabbitMQEnabled)));
                }
            }
        }

        private bool isStatusLogEnabled;

        [BasicConfigProperty(ConfigPropertyType.Bool, false, false)]
        public bool IsStatusLogEnabled
        {
            get
            {
                return isStatusLogEnabled;
            }
            set
            {
                if (!isStatusLogEnabled.Equals(value))
                {
                    isStatusLogEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStatusLogEnabled)));
                }
            }
        }

        private string rabbitMQHost;

        [BasicConfigProperty(ConfigPropertyType.String, false, false)]
        public string RabbitMQHost
        {
            get
            {
                return rabbitMQHost;
            }
            set
            {
                // Same ordinal, case-sensitive test as the other string settings, so a host
                // differing only in letter case is a change.
                if (!string.Equals(rabbitMQHost, value))
                {
                    rabbitMQHost = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RabbitMQHost)));
                }
            }
        }

        private string rabbitMQUsername;

        [BasicConfigProperty(ConfigPropertyType.String, true, false)]
        public string RabbitMQUsername
        {
            get
            {
                return rabbitMQUsername;
            }
            set
            {
                if (!string.Equals(rabbitMQUsername, value))
                {
                    rabbitMQUsername = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RabbitMQUsername)));
                }
            }
        }

        private string rabbitMQPassword;

        [BasicConfigProperty(ConfigPropertyType.String, true, false)]
        public string RabbitMQPassword
        {
            get
            {
                return rabbitMQPassword;
            }
            set
            {
                if (!string.Equals(rabbitMQPassword, value))
                {
                    rabbitMQPassword = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RabbitMQPassword)));
                }
            }
        }

        /// <summary>
        /// The ushort type limits the port to 0 through 65535, and no further check is made, so 0
        /// is stored as given.
        /// </summary>
        private ushort rabbitMQPort;

        [BasicConfigProperty(ConfigPropertyType.Number, false, false)]
        public ushort RabbitMQPort
        {
            get
            {
                return rabbitMQPort;
            }
            set
            {
                if (!rabbitMQPort.Equals(value))
                {
                    rabbitMQPort = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RabbitMQPort)));
                }
            }
        }

        private string rabbitMQVhost;

        [BasicConfigProperty(ConfigPropertyType.String, true, false)]
        public string RabbitMQVhost
        {
            get
            {
                return rabbitMQVhost;
            }
            set
            {
                if (!string.Equals(rabbitMQVhost, value))
                {
                    rabbitMQVhost = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RabbitMQVhost)));
                }
            }
        }

        private ConfigCollection<RabbitMQQueue> rabbitMQQueues;

        /// <summary>
        /// Newtonsoft.Json reads and writes this property through the named converter instead of
        /// its default collection handling.
        /// </summary>
        [JsonConverter(typeof(JSONConverterConfigCollection<RabbitMQQueue>))]
        public ConfigCollection<RabbitMQQueue> RabbitMQQueues
        {
            // When the field is null, each read builds a new empty collection, so callers never
            // receive null. The field itself stays null until the setter assigns something.
            get { return rabbitMQQueues ?? ConfigCollection<RabbitMQQueue>.CreateEmpty(); }
            set
            {
                // Compares against the raw field, not the getter. Assigning an empty collection
                // while the field is null is therefore decided by ConfigCollection's Equals with a
                // null first argument.
                if (!ConfigCollection<RabbitMQQueue>.Equals(rabbitMQQueues, value))
                {
                    rabbitMQQueues = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RabbitMQQueues)));
                }
            }
        }

        private ushort executionTimeoutMin;
        [BasicConfigProperty(ConfigPropertyType.Number, false, false)]
        public ushort ExecutionTimeoutMin
        {
            get
            {
                return executionTimeoutMin;
            }
            set
            {
                // Object.Equals boxes both ushort values and compares them by value, so the
                // outcome matches a plain != test.
                if (!Object.Equals(executionTimeoutMin, value))
                {
                    executionTimeoutMin = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExecutionTimeoutMin)));
                }
            }
        }

        private bool isTLSEnabled;

        [BasicConfigProperty(ConfigPropertyType.Bool, false, false)]
        public bool IsTLSEnabled
        {
            get
            {
                return isTLSEnabled;
            }
            set
            {
                if (!isTLSEnabled.Equals(value))
                {
                    isTLSEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTLSEnabled)));
                }
            }
        }

        private int logSize;

        [BasicConfigProperty(ConfigPropertyType.Number, false, false)]
        public int LogSize
        {
            get
            {
                return logSize;
            }
            set
            {
                // Same boxed value comparison as ExecutionTimeoutMin, here on int; negative sizes
                // are accepted unchanged.
                if (!Object.Equals(logSize, value))
                {
                    logSize = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogSize)));
                }
            }
        }

        private string requestRunnerPath;

        [BasicConfigProperty(ConfigPropertyType.String, false, false)]
        public string RequestRunnerPath
        {
            get
            {
                return requestRunnerPath;
            }
            set
            {
                if (!string.Equals(requestRunnerPath, value))
                {
                    requestRunnerPath = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RequestRunnerPath)));
                }
            }
        }

        private uint searchResponseBatchSize;

        [BasicConfigProperty(ConfigPropertyType.Number, false, false)]
        public uint SearchResponseBatchSize
        {
            get { return searchResponseBatchSize; }
            set
            {
                // The uint type rules out negatives, but 0 is accepted and stored like any other
                // size.
                if (!Object.Equals(searchResponseBatchSize, value))
                {
                    searchResponseBatchSize = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchResponseBatchSize)));
                }
            }
        }

        private bool logSearchResponses;

        [BasicConfigProperty(ConfigPropertyType.Bool, false, false)]
        public bool LogSearchResponses
        {
            get
            {
                return logSearchResponses;
            }
            set
            {
                if (logSearchResponses != value)
                {
                    logSearchResponses = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogSearchResponses)));
                }
            }
        }

        private bool isCleanupTaskActive;

        [BasicConfigProperty(ConfigPropertyType.Bool, false, false)]
        public bool IsCleanupTaskActive
        {
            get
            {
                return isCleanupTaskActive;
            }
            set
            {
                if (isCleanupTaskActive != value)
                {
                    isCleanupTaskActive = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCleanupTaskActive)));
                }
            }
        }

        private int flushTimer;

        [BasicConfigProperty(ConfigPropertyType.Number, false, false)]
        public int FlushTimer
        {
            get { return flushTimer; }
            set
            {
                // Plain int comparison; 0 and negative values are stored without checks.
                if (flushTimer != value)
                {
                    flushTimer = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlushTimer)));
                }
            }
        }

        private string _logDBType;
        [BasicConfigProperty(ConfigPropertyType.String, false, false)]
        public string LogDBType
        {
            get { return _logDBType; }
            set
            {
                // The string != operator compares contents ordinally and case-sensitively, so it
                // behaves like string.Equals. Equals, however, compares this setting ignoring
                // case.
                if (_logDBType != value)
                {
                    _logDBType = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogDBType)));
                }
            }
        }

        private string _logDBConnectionString;
        [BasicConfigProperty(ConfigPropertyType.String, false, false)]
        public string LogDBConnectionString
        {
            get { return _logDBConnectionString; }
            set
            {
                if (_logDBConnectionString != value)
                {
                    _logDBConnectionString = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogDBConnectionString)));
                }
            }
        }

        private bool _disableManSysHealthcheckRequests;

        [BasicConfigProperty(ConfigPropertyType.Bool, false, false)]
        public bool DisableManSysHealthcheckRequests
        {
            get { return _disableManSysHealthcheckRequests; }
            set
            {
                if (_disableManSysHealthcheckRequests != value)
                {
                    _disableManSysHealthcheckRequests = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisableManSysHealthcheckRequests)));
                }
            }
        }

        private List<string> _secureStringAttributes;

        [BasicConfigProperty(ConfigPropertyType.String, false, true)]
        public List<string> SecureStringAttributes
        {
            get { return _secureStringAttributes; }
            set
            {
                // A change is seen when the counts differ, null counting as different from any
                // count, or when the new list holds an entry missing from the current one,
                // ignoring case, or the current list holds one missing from the new list. For
                // example, ["A","b"] replaced by ["a","B"] has equal counts and no missing entry,
                // so nothing is stored and no event fires, while ["a","a"] replacing ["a","b"] is a
                // change. Order is likewise ignored. The Except calls only run when the counts
                // match and value is non-null, which means the current list is non-null too.
                if (value?.Count != _secureStringAttributes?.Count
                    || value != null && value.Except(_secureStringAttributes, StringComparer.OrdinalIgnoreCase).Any()
                    || value != null && _secureStringAttributes.Except(value, StringComparer.OrdinalIgnoreCase).Any())
                {
                    // The caller's list reference is kept, not a copy, so the caller's later edits
                    // to that list show up here without any event.
                    _secureStringAttributes = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecureStringAttributes)));
                }
            }
        }

        public object Clone()
        {
            // Returns whatever ObjectTransformationHelper.DeepClone produces for this instance,
            // typed as object as ICloneable requires, so callers cast it back to ConfigInstance.
            return ObjectTransformationHelper.DeepClone(this);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // With both operands typed as object, == is reference identity, so this is a quick
            // exit for the same instance before the field-by-field checks.
            if (this == obj) return true;
            ConfigInstance config = obj as ConfigInstance;
            if (config == null) return false;
            if (!string.Equals(ConnectorName, config.ConnectorName)) return false;
            // Inside the class, a two-argument Equals call binds to the static object.Equals. It
            // boxes both bools and compares them by value.
            if (!Equals(IsRabbitMQEnabled, config.IsRabbitMQEnabled)) return false;
            if (!Equals(IsSaveRequestEnabled, config.IsSaveRequestEnabled)) return false;
            if (!Equals(IsStatusLogEnabled, config.IsStatusLogEnabled)) return false;
            if (!Equals(LogLevel, config.LogLevel)) return false;
            if (!string.Equals(RabbitMQHost, config.RabbitMQHost)) return false;
            if (!string.Equals(RabbitMQPassword, config.RabbitMQPassword)) return false;
            // Reads the port fields directly rather than the getters; the result is the same
            // because the getter returns the field unchanged.
            if (!Equals(rabbitMQPort, config.rabbitMQPort)) return false;
            // Goes through the getters, so an instance whose queue field is null is compared as if
            // it held an empty collection.
            if (!ConfigCollection<RabbitMQQueue>.Equals(RabbitMQQueues, config.RabbitMQQueues)) return false;
            if (!string.Equals(RabbitMQUsername, config.RabbitMQUsername)) return false;
            if (!string.Equals(RabbitMQVhost, config.RabbitMQVhost)) return false;
            if (!Equals(ExecutionTimeoutMin, config.ExecutionTimeoutMin)) return false;
            if (!Equals(IsTLSEnabled, config.IsTLSEnabled)) return false;
            if (!Equals(LogSize, config.LogSize)) return false;
            if (!string.Equals(RequestRunnerPath, config.RequestRunnerPath)) return false;
            if (SearchResponseBatchSize != config.SearchResponseBatchSize) return false;
            if (LogSearchResponses != config.LogSearchResponses) return false;
            if (IsCleanupTaskActive != config.IsCleanupTaskActive) return false;
            if (FlushTimer != config.FlushTimer) return false;
            // The only case-insensitive comparison here: LogDBType "MsSql" equals "mssql". Every
            // other string must match exactly.
            if (!string.Equals(LogDBType, config.LogDBType, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(LogDBConnectionString, config.LogDBConnectionString)) return false;
            if (DisableManSysHealthcheckRequests != config.DisableManSysHealthcheckRequests) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Joins the settings into one string and hashes that. Null strings join as empty text
            // and bools render as True or False. For example, name "A", RabbitMQ enabled and save
            // disabled begin the text as "A,True,False,". Commas separate only the first ten
            // parts; the rest run together. LogDBType is upper-cased, as Equals ignores its case.
            return (ConnectorName + "," +
                $"{IsRabbitMQEnabled}," +
                $"{IsSaveRequestEnabled}," +
                $"{LogLevel}," +
                RabbitMQHost + "," +
                RabbitMQPassword + "," +
                $"{RabbitMQPort}," +
                RabbitMQQueues?.ToString() + "," +
                RabbitMQUsername + "," +
                RabbitMQVhost +
                $"{IsStatusLogEnabled}" +
                $"{IsTLSEnabled}" +
                $"{ExecutionTimeoutMin}" +
                $"{LogSize}" +
                RequestRunnerPath +
                $"{SearchResponseBatchSize}" +
                $"{LogSearchResponses}" +
                $"{IsCleanupTaskActive}" +
                $"{FlushTimer}" +
                LogDBType?.ToUpperInvariant() +
                LogDBConnectionString +
                $"{DisableManSysHealthcheckRequests}").GetHashCode();
        }

        public override string ToString()
        {
            // The labels are fixed text. IsRabbitMQEnabled appears as
            // IsBroadcastStatusResponseEnabled and IsStatusLogEnabled as IsPingLogOnDebugEnabled,
            // so search output by these labels. From RabbitMQVhost onward the parts run together
            // with no separators, and the last four values carry no label. The password is never
            // shown.
            return "ConnectorName = " + ConnectorName + "; " +
                $"IsBroadcastStatusResponseEnabled = {IsRabbitMQEnabled}; " +
                $"IsSaveRequestEnabled = {IsSaveRequestEnabled}; " +
                $"IsPingLogOnDebugEnabled = {IsStatusLogEnabled}; " +
                $"LogLevel = {LogLevel}; " +
                "RabbitMQHost = " + RabbitMQHost + "; " +
                "RabbitMQPassword = ********;" +
                $"RabbitMQPort = {RabbitMQPort}; " +
                "RabbitMQQueues [ " + RabbitMQQueues?.ToString() + " ]; " +
                "RabbitMQUsername = " + RabbitMQUsername + "; " +
                "RabbitMQVhost = " + RabbitMQVhost +
                $"IsTLSEnabled = {IsTLSEnabled}" +
                $"ExecutionTimeoutMin = {ExecutionTimeoutMin}" +
                $"LogSize = {LogSize}" +
                "RequestRunnerPath = " + RequestRunnerPath +
                $"SearchResponseBatchSize = {SearchResponseBatchSize}" +
                $"LogSearchResponses = {LogSearchResponses}" +
                $"IsCleanupTaskActive = {IsCleanupTaskActive}" +
                $"{FlushTimer}" +
                $"{LogDBType}" +
                $"{LogDBConnectionString}" +
                $"{DisableManSysHealthcheckRequests}";
        }

        public void Dispose()
        {
            // Inside the class the event name refers to the backing delegate, so this checks
            // whether any listener is attached.
            if (PropertyChanged != null)
            {
                // GetInvocationList returns a separate array, so removing handlers while looping
                // over it does not disturb the loop.
                foreach (var handler in PropertyChanged.GetInvocationList())
                {
                    PropertyChanged -= handler as PropertyChangedEventHandler;
                }

                // Leaves the delegate null even if a handler was attached in between. Later setter
                // calls then skip notification through the null-conditional Invoke.
                PropertyChanged = null;
            }
        }
    }
}
