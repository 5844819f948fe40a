/*
 * Keeps a typed settings object and a JSON file in step in both directions. The constructor writes
 * a default file if none exists, copies the file's values into Config, then listens to
 * Config.PropertyChanged and to a FileSystemWatcher on the file. A property change in memory
 * rewrites the whole file and notifies that property's subscribers. A file change reloads the file
 * into the same Config object and notifies subscribers of every property whose value differs. Both
 * paths run under SimpleLock and switch off the watcher and the PropertyChanged handler while they
 * work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using ConfigManager.Entities;
using ConfigManager.Extensions;
using ConfigManager.Helpers;
using Newtonsoft.Json;

namespace ConfigManager
{
    /// <summary>
    /// T must be cloneable so a reload can snapshot old values, must raise PropertyChanged to
    /// trigger saves, and needs a parameterless constructor for defaults.
    /// </summary>
    public class Configurator<T> : IDisposable
        where T : class, ICloneable, INotifyPropertyChanged, IDisposable, IEquatable<object>, new()
    {
        /// <summary>
        /// Total time ReadConfigContent keeps retrying while the file reads as empty; at 50 ms per
        /// pause that is roughly 60 attempts.
        /// </summary>
        private readonly TimeSpan _readTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Property subscriptions, added and removed under SimpleLock; Dispose sets this to null,
        /// which is why the removal in OnPropertyChanged is null-conditional.
        /// </summary>
        private List<Subscriber> _subscribers = new List<Subscriber>();
        private FileSystemWatcher _watcher;
        private bool _isDisposed;
        /// <summary>
        /// Last-write time of the newest file event already handled; only ConfigFile_Changed
        /// updates it, and MinValue lets the first event through.
        /// </summary>
        private DateTime _lastWriteTimeUTC = DateTime.MinValue;
        /// <summary>
        /// Serializes both change handlers and edits to _subscribers; Monitor locks are reentrant,
        /// so a subscriber callback on the same thread can take it again.
        /// </summary>
        private object SimpleLock = new object();
        /// <summary>
        /// May be relative; the watcher resolves it to a full path to find the directory.
        /// </summary>
        private string _configFilePath;

        /// <summary>
        /// Order matters: Config must exist before the PropertyChanged subscription, and the
        /// watcher starts last, so the initial save and load raise no file events here.
        /// </summary>
        public Configurator(string configPath)
        {
            _configFilePath = configPath;

            // Whitespace-only paths are rejected as well as null or empty ones.
            if (string.IsNullOrWhiteSpace(_configFilePath))
            {
                OnConfigError?.Invoke(this, "configPath cannot be empty at Configurator ctor".ToLogRecordEntity("Configurator.ctor", new ArgumentNullException(nameof(configPath))));
                throw new ArgumentNullException(nameof(configPath), "configPath cannot be empty at Configurator ctor");
            }

            // A missing file is first written from a default T, so the load below has content to
            // read.
            if (!File.Exists(_configFilePath))
            {
                Config = CreateConfigObject();
                SaveConfig();
            }

            // Copies the file's values into Config; if the file still reads empty after the retry
            // window, LoadConfig(string) throws out of the constructor.
            LoadConfig();
            Config.PropertyChanged += ConfigInstance_PropertyChanged;
            CreateFileWatcher();
        }

        public T Config { get; private set; }

        public event EventHandler<LogRecordEntity> OnConfigError;

        public event EventHandler<LogRecordEntity> OnDebugLog;

        /// <summary>
        /// Unhooks the handler before disposing so the old instance can no longer trigger saves,
        /// then clears Config so LoadConfig creates a fresh one.
        /// </summary>
        private void DisposeConfigInstance()
        {
            if (Config != null)
            {
                Config.PropertyChanged -= ConfigInstance_PropertyChanged;
                Config.Dispose();
                Config = null;
            }
        }

        /// <summary>
        /// Disposes any current instance first, so the returned default replaces it rather than
        /// sitting beside it.
        /// </summary>
        private T CreateConfigObject()
        {
            DisposeConfigInstance();

            return new T();
        }

        /// <summary>
        /// Applies JSON text as if it had been read from the file, copying its values into Config;
        /// blank input returns early instead of reaching the exception in LoadConfig(string).
        /// </summary>
        public void ImportConfig(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            LoadConfig(json);
        }

        /// <summary>
        /// The null check allows calls before CreateFileWatcher and after RemoveFileWatcher.
        /// </summary>
        private void SetWatcherEventsEnabled(bool isEnabled)
        {
            if (_watcher != null)
                _watcher.EnableRaisingEvents = isEnabled;
        }

        /// <summary>
        /// Turns events off and detaches both handlers before disposing; a dispose exception is
        /// reported, and _watcher is cleared either way.
        /// </summary>
        private void RemoveFileWatcher()
        {
            var methodName = ReflectionHelper.GetFullMethodName();
            OnDebugLog?.Invoke(this, "Entered".ToLogRecordEntity(methodName));

            if (_watcher != null)
            {
                OnDebugLog?.Invoke(this, "Watcher is not null, running dispose".ToLogRecordEntity(methodName));

                _watcher.EnableRaisingEvents = false;
                OnDebugLog?.Invoke(this, "Disabled rising events".ToLogRecordEntity(methodName));

                _watcher.Created -= ConfigFile_Changed;
                OnDebugLog?.Invoke(this, "Unsubscribed from creaded file event".ToLogRecordEntity(methodName));

                _watcher.Changed -= ConfigFile_Changed;
                OnDebugLog?.Invoke(this, "Unsubscribed from changed file event".ToLogRecordEntity(methodName));

                try
                {
                    _watcher.Dispose();
                }
                catch (Exception e)
                {
                    OnConfigError?.Invoke(this, "RemoveFileWatcher exception. See inner exception for details.".ToLogRecordEntity(methodName, e));
                }
                
                OnDebugLog?.Invoke(this, "Dispose complete".ToLogRecordEntity(methodName));

                _watcher = null;

                OnDebugLog?.Invoke(this, "Watcher completely removed".ToLogRecordEntity(methodName));
            }

            OnDebugLog?.Invoke(this, "Exiting".ToLogRecordEntity(methodName));
        }

        /// <summary>
        /// Returns early once disposed; an existing watcher is removed first, so at most one
        /// watcher feeds ConfigFile_Changed.
        /// </summary>
        private void CreateFileWatcher()
        {
            var methodName = ReflectionHelper.GetFullMethodName();
            OnDebugLog?.Invoke(this, "Entered".ToLogRecordEntity(methodName));

            if (_isDisposed)
            {
                OnDebugLog?.Invoke(this, "Disposed flag is up, cancelling setting the file watcher".ToLogRecordEntity(methodName));
                return;
            }

            if (_watcher != null)
            {
                OnDebugLog?.Invoke(this, "We have existing file watcher. Need to dispose it first".ToLogRecordEntity(methodName));

                RemoveFileWatcher();

                OnDebugLog?.Invoke(this, "Exited RemoveFileWatcher".ToLogRecordEntity(methodName));
            }

            // Watches the file's directory, filtered to its name; a relative path is resolved
            // against the current directory at this moment.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(_configFilePath)))
            {
                // Only write-time and size changes raise Changed; Created goes to the same
                // handler, covering a file that is deleted and written anew.
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                Filter = Path.GetFileName(_configFilePath)
            };

            OnDebugLog?.Invoke(this, "File watcher object created".ToLogRecordEntity(methodName));

            _watcher.Created += ConfigFile_Changed;
            OnDebugLog?.Invoke(this, "Subscribed on file created".ToLogRecordEntity(methodName));

            _watcher.Changed += ConfigFile_Changed;
            OnDebugLog?.Invoke(this, "Subscribed on file changed".ToLogRecordEntity(methodName));

            _watcher.EnableRaisingEvents = true;
            OnDebugLog?.Invoke(this, "Enabled rising events".ToLogRecordEntity(methodName));

            OnDebugLog?.Invoke(this, "Exiting".ToLogRecordEntity(methodName));
        }

        /// <summary>
        /// Runs when code sets a Config property: it saves the whole object to disk, then notifies
        /// that property's subscribers.
        /// </summary>
        private void ConfigInstance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (SimpleLock)
            {
                var methodName = ReflectionHelper.GetFullMethodName();

                try
                {
                    // The watcher is off during this save's write, and the handler is detached so
                    // a subscriber that assigns a Config property does not recurse into another
                    // save. The finally block restores both, even on the early return or an
                    // exception.
                    SetWatcherEventsEnabled(false);

                    Config.PropertyChanged -= ConfigInstance_PropertyChanged;

                    OnDebugLog?.Invoke(this, "Entered".ToLogRecordEntity(methodName));

                    if (_isDisposed)
                    {
                        OnDebugLog?.Invoke(this, "Disposed flag is up, cancelling operation".ToLogRecordEntity(methodName));
                        return;
                    }

                    OnDebugLog?.Invoke(this, "Invoking SaveConfig".ToLogRecordEntity(methodName));
                    SaveConfig();
                    OnDebugLog?.Invoke(this, "Exited SaveConfig".ToLogRecordEntity(methodName));

                    OnDebugLog?.Invoke(this, "Invoking FirePropertySubscriberNotifications".ToLogRecordEntity(methodName));
                    // Matches on the raised name, so a notifier passing null or an empty name
                    // reaches no subscriber.
                    FirePropertySubscriberNotifications(e.PropertyName);
                    OnDebugLog?.Invoke(this, "Exited FirePropertySubscriberNotifications".ToLogRecordEntity(methodName));

                    OnDebugLog?.Invoke(this, "Exiting".ToLogRecordEntity(methodName));
                }
                catch (Exception exception)
                {
                    OnConfigError?.Invoke(this, "Exception at ConfigInstance_PropertyChanged.".ToLogRecordEntity(methodName, exception));
                }
                finally
                {
                    SetWatcherEventsEnabled(true);
                    Config.PropertyChanged += ConfigInstance_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Runs on watcher threads for writes to the file from any process, this one included.
        /// </summary>
        private void ConfigFile_Changed(object sender, FileSystemEventArgs e)
        {
            lock (SimpleLock)
            {
                if (_isDisposed)
                {
                    OnDebugLog?.Invoke(this, "Disposed flag is up, cancelling operation".ToLogRecordEntity());
                    return;
                }

                // A single write often raises several Changed events with the same timestamp, and
                // only an event newer than _lastWriteTimeUTC passes. For example, two events both
                // stamped T1 after a stored T0 cause one reload.
                var lastWriteTime = File.GetLastWriteTimeUtc(e.FullPath);

                if (lastWriteTime <= _lastWriteTimeUTC)
                {
                    OnDebugLog?.Invoke(this, "Current last wite time is less than specified at file system. Proabaly we have already handled event.".ToLogRecordEntity());
                    return;
                }

                _lastWriteTimeUTC = lastWriteTime;

                var methodName = ReflectionHelper.GetFullMethodName();
                OnDebugLog?.Invoke(this, "Entered".ToLogRecordEntity(methodName));

                try
                {
                    SetWatcherEventsEnabled(false);
                    // Detached so the property sets made by the reload do not run
                    // ConfigInstance_PropertyChanged and write the file back.
                    Config.PropertyChanged -= ConfigInstance_PropertyChanged;

                    OnDebugLog?.Invoke(this, "Disabling firing PropertyChangd event while applying changes to Config object directly".ToLogRecordEntity(methodName));

                    OnDebugLog?.Invoke(this, "Entering HandleFileChange".ToLogRecordEntity(methodName));
                    RaiseOnChanged();
                    OnDebugLog?.Invoke(this, "Exiting HandleFileChange".ToLogRecordEntity(methodName));
                }
                catch (Exception exception)
                {
                    OnConfigError?.Invoke(this, "Got exception at HandleFileChange. See inner exception for details".ToLogRecordEntity(methodName, exception));
                }
                finally
                {
                    SetWatcherEventsEnabled(true);
                    OnDebugLog?.Invoke(this, "Enabling 'created' event after event handled".ToLogRecordEntity(methodName));
                    Config.PropertyChanged += ConfigInstance_PropertyChanged;
                    OnDebugLog?.Invoke(this, "Subscribed to property changed back.".ToLogRecordEntity(methodName));
                }

                OnDebugLog?.Invoke(this, "Exiting".ToLogRecordEntity(methodName));
            }
        }

        /// <summary>
        /// Serializes Config and overwrites the file; I/O and serialization errors are reported
        /// through OnConfigError instead of being thrown.
        /// </summary>
        private void SaveConfig()
        {
            var methodName = ReflectionHelper.GetFullMethodName();
            OnDebugLog?.Invoke(this, "Entered".ToLogRecordEntity(methodName));

            if (_isDisposed)
            {
                OnDebugLog?.Invoke(this, "Disposed flag is up, cancelling operation".ToLogRecordEntity(methodName));
                return;
            }

            try
            {
                var json = GetJson(Config);
                OnDebugLog?.Invoke(this, "Got serialized config file string".ToLogRecordEntity(methodName));

                // OpenOrCreate followed by SetLength(0) truncates in place. Without the
                // truncation, 80 bytes written over a 100-byte file would keep the old last 20.
                // FileShare.ReadWrite lets other processes keep the file open, and Encoding.UTF8
                // writes a byte-order mark first.
                using (var stream = File.Open(_configFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    stream.SetLength(0);

                    using (TextWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8))
                        writer.Write(json);
                }

                OnDebugLog?.Invoke(this, "Config is written to disk".ToLogRecordEntity(methodName));
            }
            catch (Exception e)
            {
                OnConfigError?.Invoke(this, "Got exception while saving config. See inner exception.".ToLogRecordEntity(methodName, e));
            }

            OnDebugLog?.Invoke(this, "Exiting".ToLogRecordEntity(methodName));
        }

        /// <summary>
        /// Public, so callers get the same indented text the file holds; the settings match those
        /// used for reading in LoadConfig(string).
        /// </summary>
        public static string GetJson(T obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings()
            {
                MaxDepth = int.MaxValue
            });
        }

        /// <summary>
        /// Reads the file and copies it into Config, creating a default Config first if none
        /// exists. A failed read is reported, then reaches LoadConfig(string) as null, which
        /// throws.
        /// </summary>
        private void LoadConfig()
        {
            var methodName = ReflectionHelper.GetFullMethodName();
            OnDebugLog?.Invoke(this, "Entered".ToLogRecordEntity(methodName));

            if (_isDisposed)
            {
                OnDebugLog?.Invoke(this, "Disposed flag is up, cancelling operation".ToLogRecordEntity(methodName));
                return;
            }

            if (Config == null)
            {
                OnDebugLog?.Invoke(this, "Config object is empty - creating default config record".ToLogRecordEntity(methodName));
                Config = CreateConfigObject();
            }

            string oldConfigContent = null;
            // Anchors the retry window for ReadConfigContent across all of its recursive calls.
            var startReadTime = DateTime.Now;

            try
            {
                oldConfigContent = ReadConfigContent(_configFilePath, startReadTime);
            }
            catch (Exception e)
            {
                OnConfigError?.Invoke(this, "Could not read old config.".ToLogRecordEntity(methodName, e));
            }

            LoadConfig(oldConfigContent);
        }

        /// <summary>
        /// Deserializes into a separate object, then copies each public property onto the existing
        /// Config. The instance, its PropertyChanged subscription and the instance captured by
        /// OnPropertyChanged selectors stay the same. Malformed JSON or a null result leaves Config
        /// unchanged.
        /// </summary>
        private void LoadConfig(string json)
        {
            var methodName = ReflectionHelper.GetFullMethodName();

            T newConfig = default(T);

            if (string.IsNullOrWhiteSpace(json))
            {
                throw new Exception($"JSON was read as null or empty as the result of {nameof(ReadConfigContent)}");
            }

            OnDebugLog?.Invoke(this, $"Read config file string. Length = {json.Length}".ToLogRecordEntity(methodName));

            try
            {
                newConfig = JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings()
                {
                    MaxDepth = int.MaxValue
                });
            }
            catch (Exception e)
            {
                OnConfigError?.Invoke(this, $"Could not deserializ old config. Json - '{e}'".ToLogRecordEntity(methodName, e));
            }

            OnDebugLog?.Invoke(this, "Deserialized config string to object".ToLogRecordEntity(methodName));

            // For example, the text null deserializes to a null object and ends here.
            if (newConfig == null)
            {
                OnConfigError?.Invoke(this, ("newConfig could not be loaded. Config string was '" + json + "'").ToLogRecordEntity(methodName));
                OnConfigError?.Invoke(this, "Skiping LoadConfig operation. Further actions with this change will be ignored.".ToLogRecordEntity(methodName));
                return;
            }

            // Values are copied as they are, so reference-typed properties end up shared with
            // newConfig rather than cloned.
            var configProperties = newConfig.GetType().GetProperties();
            OnDebugLog?.Invoke(this, $"Iterating through '{configProperties.Length}' config object properties. Setting value from new config to old".ToLogRecordEntity(methodName));

            foreach (var prop in configProperties)
            {
                var newValue = prop.GetValue(newConfig);
                prop.SetValue(Config, newValue);
            }
            OnDebugLog?.Invoke(this, "Config values replaced with new one".ToLogRecordEntity(methodName));
            OnDebugLog?.Invoke(this, "Exited".ToLogRecordEntity(methodName));
        }

        /// <summary>
        /// Reads the whole file as UTF-8 with sharing that tolerates a writer holding it open. An
        /// empty result within _readTimeout waits 50 ms and reads again; if content appears 120 ms
        /// in, the read at about 150 ms returns it. After the window the empty text is returned,
        /// and read errors are wrapped and propagate, including from retries.
        /// </summary>
        private string ReadConfigContent(string configFilePath, DateTime startReadTime)
        {
            string oldConfigContent = null;

            try
            {
                using (var stream = File.Open(configFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (TextReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                        oldConfigContent = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                throw new Exception("Unknown exception while reading config file content.", e);
            }

            // Recursion keeps the same startReadTime, so one 3-second window covers every attempt.
            if (string.IsNullOrEmpty(oldConfigContent) && DateTime.Now - startReadTime < _readTimeout)
            {
                Thread.Sleep(50);
                oldConfigContent = ReadConfigContent(configFilePath, startReadTime);
            }

            return oldConfigContent;
        }

        /// <summary>
        /// Registers a callback for one property of T and returns a Resolve: its Subscribe sets the
        /// action and its Dispose removes the registration. Returns null after Dispose or when the
        /// selector is not a direct property of T.
        /// </summary>
        public Resolve<TResult> OnPropertyChanged<TResult>(Expression<Func<T, TResult>> expression)
        {
            var methodName = ReflectionHelper.GetFullMethodName();
            OnDebugLog?.Invoke(this, "Entered".ToLogRecordEntity(methodName));

            if (_isDisposed)
            {
                return null;
            }

            Type type = typeof(T);
            // Captured once; reloads copy into this same object, so later evaluations see current
            // values.
            var instance = Config;

            // Only a bare member access passes, e.g. c => c.Port with TResult matching the
            // property's type. An int property selected as object arrives as a conversion node and
            // is rejected here.
            var body = expression.Body as MemberExpression;
            if (body == null)
            {
                var message = "Expression '" + expression.ToString() + "' refers to a method, not a property.";
                OnConfigError?.Invoke(this, message.ToLogRecordEntity(methodName, new ArgumentException(message)));
                return null;
            }

            var propertyInfo = body.Member as PropertyInfo;
            if (propertyInfo == null)
            {
                var message = "Expression '" + expression.ToString() + "' refers to a field, not a property.";
                OnConfigError?.Invoke(this, message.ToLogRecordEntity(methodName, new ArgumentException(message)));
                return null;
            }

            // Rejects a nested access such as c => c.Inner.Port, whose property is reflected on
            // Inner's type rather than on T.
            if (type != propertyInfo.ReflectedType &&
                !type.IsSubclassOf(propertyInfo.ReflectedType))
            {
                var message = $"Expression '{expression.ToString()}' refers to a property that is not of type {type}.";
                OnConfigError?.Invoke(this, message.ToLogRecordEntity(methodName, new ArgumentException(message)));
                return null;
            }

            var resolver = new Resolve<TResult>();

            // The selector is compiled again on every notification, not once.
            Action action = () =>
                {
                    TResult result = expression.Compile()(instance);
                    resolver.DoAction(result);
                };

            // Keyed by property name, which is what FirePropertySubscriberNotifications matches
            // on.
            var subscriber = new Subscriber(propertyInfo.Name, action);
            lock (SimpleLock)
            {
                _subscribers.Add(subscriber);
            }

            // Disposing the Resolve removes the subscriber and clears its callback; the
            // null-conditional covers a Configurator already disposed, whose list is null.
            resolver.OnDisposable += (o, e) =>
                {
                    lock (SimpleLock)
                    {
                        _subscribers?.Remove(subscriber);
                    }
                    subscriber.Dispose();
                };

            OnDebugLog?.Invoke(this, "Exited".ToLogRecordEntity(methodName));

            return resolver;
        }

        /// <summary>
        /// Snapshots Config with Clone, reloads from disk, then compares each property of the
        /// snapshot and the reloaded object, notifying only changed ones.
        /// </summary>
        private void RaiseOnChanged()
        {
            var methodName = ReflectionHelper.GetFullMethodName();
            OnDebugLog?.Invoke(this, "Entered".ToLogRecordEntity(methodName));

            if (_isDisposed)
            {
                OnDebugLog?.Invoke(this, "Disposed flag is up, cancelling operation".ToLogRecordEntity(methodName));
                return;
            }

            // Whether changes inside reference-typed properties are detected depends on how deeply
            // T.Clone copies and on each type's Equals.
            var oldConfig = (T)(Config?.Clone());
            OnDebugLog?.Invoke(this, "Cloned current config to oldConfig".ToLogRecordEntity(methodName));

            if (oldConfig == null)
            {
                OnDebugLog?.Invoke(this, "oldConfig is empty - setting it to default object".ToLogRecordEntity(methodName));
                oldConfig = new T();
            }

            OnDebugLog?.Invoke(this, "Invoking LoadConfig".ToLogRecordEntity(methodName));
            LoadConfig();
            OnDebugLog?.Invoke(this, "Exited LoadConfig".ToLogRecordEntity(methodName));

            var listOfProps = Config?.GetType().GetProperties() ?? new PropertyInfo[0];

            OnDebugLog?.Invoke(this, $"Got '{listOfProps.Length}' properties in Config. Iterating.".ToLogRecordEntity(methodName));

            foreach (var prop in listOfProps)
            {
                if (Config == null)
                    break;

                var newPropValue = prop.GetValue(Config);
                var oldPropValue = prop.GetValue(oldConfig);

                // Notifies when the values differ by Equals or exactly one of them is null. Old 5
                // to new 5 is skipped, old null to new 5 notifies, and old null to new null fails
                // the inner check.
                if (newPropValue == null || oldPropValue == null || !newPropValue.Equals(oldPropValue))
                {
                    if (newPropValue != null || oldPropValue != null)
                    {
                        OnDebugLog?.Invoke(this, $"Detected change in '{prop.Name}' property with new value '{newPropValue}'. Invoking subscribers notification.".ToLogRecordEntity(methodName));

                        // A subscriber exception stops the remaining subscribers for this
                        // property; it is reported, and the loop continues with the next property.
                        try
                        {
                            FirePropertySubscriberNotifications(prop.Name);
                        }
                        catch (Exception e)
                        {
                            OnConfigError?.Invoke(this, "Exception during firing event to subscribers".ToLogRecordEntity(methodName, e));
                        }

                        OnDebugLog?.Invoke(this, $"'{prop.Name}' subsctibers notification is complete.".ToLogRecordEntity(methodName));
                    }
                }
            }

            OnDebugLog?.Invoke(this, "Exiting.".ToLogRecordEntity(methodName));
        }

        /// <summary>
        /// Invokes each subscriber registered under propertyName by ordinal name equality, while
        /// callers hold SimpleLock. The Where query is lazy, so Count and the foreach each walk the
        /// list, and disposed subscribers with a null Resolver are skipped.
        /// </summary>
        private void FirePropertySubscriberNotifications(string propertyName)
        {
            var methodName = ReflectionHelper.GetFullMethodName();
            OnDebugLog?.Invoke(this, $"Entered for property '{propertyName}'".ToLogRecordEntity(methodName));

            var propertySubscribers = _subscribers.Where(s => s.Name.Equals(propertyName));
            if (propertySubscribers.Count() > 0)
            {
                OnDebugLog?.Invoke(this, $"We have '{propertySubscribers.Count()}' subscribers. Notifying them.".ToLogRecordEntity(methodName));

                foreach (var subscriber in propertySubscribers)
                {
                    OnDebugLog?.Invoke(this, $"Notifying subsctiber of '{subscriber.Name}'.".ToLogRecordEntity(methodName));
                    subscriber?.Resolver?.Invoke();
                }

                OnDebugLog?.Invoke(this, $"Subscribers are notified, exiting.".ToLogRecordEntity(methodName));
                return;
            }

            OnDebugLog?.Invoke(this, $"No direct subscribers for property '{propertyName}'.".ToLogRecordEntity(methodName));
        }

        #region IDisposable members

        /// <summary>
        /// Raises the disposed flag first so later handler and public calls return early. It then
        /// tears down the subscribers, the watcher, the error event and Config, clearing OnDebugLog
        /// last so every step can still be logged.
        /// </summary>
        public void Dispose()
        {
            var methodName = ReflectionHelper.GetFullMethodName();
            OnDebugLog?.Invoke(this, $"Dispose entered.".ToLogRecordEntity(methodName));

            _isDisposed = true;
            OnDebugLog?.Invoke(this, $"isDisposed flag is set to true.".ToLogRecordEntity(methodName));

            if (_subscribers != null)
            {
                OnDebugLog?.Invoke(this, $"Disposing '{_subscribers.Count}' subscribers".ToLogRecordEntity(methodName));

                for (int i = 0; i < _subscribers.Count; i++)
                {
                    // Subscriber.Dispose only clears the callback, so the list stays intact for
                    // the Clear below.
                    _subscribers[i].Dispose();
                }

                _subscribers.Clear();
            }

            OnDebugLog?.Invoke(this, $"Subscribers disposed".ToLogRecordEntity(methodName));
            _subscribers = null;

            OnDebugLog?.Invoke(this, $"Stopping file watcher".ToLogRecordEntity(methodName));
            RemoveFileWatcher();
            OnDebugLog?.Invoke(this, $"File watcher stopped".ToLogRecordEntity(methodName));

            // Once cleared, errors raised during the rest of this Dispose go unreported.
            if (OnConfigError != null)
            {
                OnDebugLog?.Invoke(this, $"Unsubscribing error event subscribers".ToLogRecordEntity(methodName));

                foreach (var d in OnConfigError.GetInvocationList())
                {
                    OnConfigError -= d as EventHandler<LogRecordEntity>;
                }

                OnConfigError = null;

                OnDebugLog?.Invoke(this, $"Event subscribers unsubscribed".ToLogRecordEntity(methodName));
            }

            OnDebugLog?.Invoke(this, $"Disposing config entity".ToLogRecordEntity(methodName));
            Config?.Dispose();
            OnDebugLog?.Invoke(this, $"Config entity disposed".ToLogRecordEntity(methodName));

            _configFilePath = null;

            OnDebugLog?.Invoke(this, $"Disposing debug logger".ToLogRecordEntity(methodName));

            if (OnDebugLog != null)
            {
                foreach (var d in OnDebugLog.GetInvocationList())
                {
                    OnDebugLog -= d as EventHandler<LogRecordEntity>;
                }

                OnDebugLog = null;
            }
        }

        #endregion //IDisposable members
    }
}
