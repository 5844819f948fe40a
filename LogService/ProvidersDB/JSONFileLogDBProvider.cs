/*
 * Appends log entries to the file named by the connection string, one JSON object per line. Before
 * each batch the file is checked against the size limit. If it is too large, it is compressed away
 * so the batch starts a new file.
 */
using LogService.Interfaces;
using SharedModels.Enums;
using SharedModels.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LogService.ProvidersDB
{
    internal class JSONFileLogDBProvider : ILogDBProvider
    {
        private const int ErrorLogLevel = (int)LogLevel.Error;

        private string _connectionString;
        private int _logSize;
        private IEventLogProvider _eventLogProvider;
        /// <summary>
        /// Static, so every instance in the process takes turns on the file.
        /// </summary>
        private static object _lockObj = new object();

        public JSONFileLogDBProvider(string connectionString, int logSize, IEventLogProvider eventLogProvider)
        {
            _connectionString = connectionString;
            _eventLogProvider = eventLogProvider;
            _logSize = logSize;
        }

        public void Save(Queue<LogMessage> messages, out IEnumerable<LogMessage> unsuccessfulMessages)
        {
            var unsuccessful = new List<LogMessage>();
            unsuccessfulMessages = unsuccessful;

            // Nothing to write, and the failure list stays empty.
            if (messages == null || messages.Count == 0) { return; }

            lock (_lockObj)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(_connectionString);
                    // The limit is in megabytes: a log size of 10 means rotation once the file
                    // reaches 10485760 bytes.
                    if (fileInfo.Exists && fileInfo.Length >= _logSize * 1024L * 1024)
                    {
                        StaticHelpers.FileRotator.RotateFile(_connectionString);
                    }

                    using (StreamWriter sw = new StreamWriter(_connectionString, true, Encoding.UTF8) { AutoFlush = true })
                    {
                        while (messages.Count > 0)
                        {
                            var message = messages.Peek();
                            // Each entry is serialized with all its public properties, one line
                            // per entry, and leaves the queue once its line is on disk.
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(message);

                            sw.WriteLine(json);
                            messages.Dequeue();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _eventLogProvider.WriteLog("Could not write log message: " + ex.ToString(), ErrorLogLevel);
                    // Entries already written are no longer in the queue, so only those still
                    // waiting, the failed one first, are returned for a retry.
                    unsuccessful.AddRange(messages);
                }
            }

        }
    }
}
