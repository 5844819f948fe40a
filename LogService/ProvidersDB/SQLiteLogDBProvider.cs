/*
 * Stores log entries in an SQLite Logs table, one insert per entry. Each Save first checks that
 * the database opens and creates the table if needed. It then measures the file; above the limit
 * it archives a compressed copy and empties the table. A file SQLite does not recognize as a
 * database is copied aside and deleted, so the next save starts afresh. Anything not inserted is
 * handed back for a retry, and a static lock runs saves in this process one at a time.
 */
using LogService.Interfaces;
using Microsoft.Data.Sqlite;
using SharedModels.Enums;
using SharedModels.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LogService.ProvidersDB
{
    internal class SQLiteLogDBProvider : ILogDBProvider
    {
        private const int WarningLogLevel = (int)LogLevel.Warning;
        private const int ErrorLogLevel = (int)LogLevel.Error;

        private string _connectionString;
        private IEventLogProvider _eventLogProvider;
        private int _logSize;
        /// <summary>
        /// Floor in megabytes below which the database is never rotated, whatever the configured
        /// size.
        /// </summary>
        const int _minLogRotationSize = 256;
        private static object _lockObj = new object();

        public SQLiteLogDBProvider(string connectionString, int logSize, IEventLogProvider eventLogProvider) 
        { 
            _connectionString = connectionString;
            _eventLogProvider = eventLogProvider;
            _logSize = logSize;
        }

        public void Save(Queue<LogMessage> messages, out IEnumerable<LogMessage> unsuccessfulMessages)
        {
            var unsuccessful = new List<LogMessage>();
            unsuccessfulMessages = unsuccessful;

            // Nothing to store, and the failure list stays empty.
            if (messages == null || messages.Count == 0) { return;}

            lock (_lockObj)
            {
                string stm = "INSERT INTO Logs (Time,LogLevel,Message,RequestID,IdentityValue,EventSource) VALUES ($Time,$LogLevel,$Message,$RequestID,$IdentityValue,$EventSource)";

                try
                {
                    // Each of these steps opens its own connection, in this order: check, create
                    // table, then measure.
                    TestConnection();

                    EnsureDatabaseExists();

                    var info = GetDBInfo();

                    // Rotation needs more than 256 MB and at least the configured size, so the
                    // larger of the two rules. With a limit of 100, a 200 MB file is kept and a
                    // 300 MB file is rotated.
                    if (info.GetSizeInMB() > _minLogRotationSize && info.GetSizeInMB() >= _logSize)
                    {
                        RotateDb(info);
                    }
                                        
                    using (SqliteConnection conn = new SqliteConnection(_connectionString))
                    {
                        conn.Open();

                        // One command is reused for the whole batch. With no transaction, each
                        // insert commits on its own, so a failure part-way leaves earlier rows
                        // stored.
                        var cmd = conn.CreateCommand();
                        cmd.CommandText = stm;

                        while (messages.Count != 0)
                        {
                            var m = messages.Peek();
                            cmd.Parameters.AddWithValue("$Time", m.EventTime);
                            cmd.Parameters.AddWithValue("$LogLevel", m.LogLevel);
                            // Message is a NOT NULL column, so a null message is stored as an
                            // empty string.
                            cmd.Parameters.AddWithValue("$Message", m.Message ?? string.Empty);

                            // Empty or null optional fields are stored as NULL rather than as
                            // empty text.
                            if (string.IsNullOrEmpty(m.RequestID))
                            {
                                cmd.Parameters.AddWithValue("$RequestID", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("$RequestID", m.RequestID);
                            }

                            if (string.IsNullOrEmpty(m.IdentityValue))
                            {
                                cmd.Parameters.AddWithValue("$IdentityValue", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("$IdentityValue", m.IdentityValue);
                            }

                            if (string.IsNullOrEmpty(m.EventSource))
                            {
                                cmd.Parameters.AddWithValue("$EventSource", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("$EventSource", m.EventSource);
                            }

                            cmd.ExecuteNonQuery();
                            // Only a stored entry leaves the queue; a failed one is handed back.
                            messages.Dequeue();

                            // Parameters are added again for each entry, so they are cleared here
                            // to avoid adding the same names twice.
                            cmd.Parameters.Clear();
                        }
                    }
                }
                catch (SqliteException sq_ex)
                {
                    // SQLite result code 26 means the file is not a database.
                    if (sq_ex.SqliteErrorCode == 26)
                    {
                        _eventLogProvider.WriteLog("Unknown format database detected", WarningLogLevel);
                        // The file path is taken from the Data Source of the connection string.
                        SqliteConnectionStringBuilder sqliteConnectionStringBuilder = new SqliteConnectionStringBuilder(_connectionString);
                        
                        if (!string.IsNullOrEmpty(sqliteConnectionStringBuilder.DataSource))
                        {
                            ReplaceDbFile(sqliteConnectionStringBuilder);
                        }
                        else
                        {
                           _eventLogProvider.WriteLog("SQLite datasource is empty ", ErrorLogLevel);
                        }

                    }
                    else
                    {
                        _eventLogProvider.WriteLog("Could not write log message: " + sq_ex.ToString(), ErrorLogLevel);
                    }
                    
                    // The remaining entries are returned and retried on a later tick, against the
                    // replaced file if it was moved aside.
                    unsuccessful.AddRange(messages);
                }
                catch (Exception ex)
                {
                    _eventLogProvider.WriteLog("Could not write log message: " + ex.ToString(), ErrorLogLevel);
                    unsuccessful.AddRange(messages);
                }
            }
        }        

        /// <summary>
        /// Checks the database is usable by opening a connection and rolling back an empty
        /// transaction. On failure it releases the connection, clears the connection pools and runs
        /// pending finalizers so no handle keeps the file open. It then rethrows to Save, where a
        /// not-a-database error leads to the file being replaced.
        /// </summary>
        private void TestConnection()
        {
            SqliteConnection conn = null;
            SqliteCommand cmd = null;
            SqliteTransaction transaction = null;

            try
            {
                conn = new SqliteConnection(_connectionString);
                conn.Open();
                using (transaction = conn.BeginTransaction())
                {
                    transaction.Rollback();
                }
                conn.Dispose();
            }
            catch (Exception ex)
            {
                transaction?.Dispose();
                transaction = null;

                cmd?.Dispose();
                cmd = null;

                conn?.Close();
                conn?.Dispose();
                conn = null;

                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                throw ex;
            }
        }

        /// <summary>
        /// Moves a bad database aside by copying it next to itself as name_copiedN, keeping the
        /// original extension, for the first free N from 0, then deleting the original. Example:
        /// C:\logs\app.db goes to C:\logs\app_copied0.db, or to app_copied1.db if that exists. The
        /// delete is tried up to ten times, one second apart; when all ten fail the copy is deleted
        /// too and the next save tries again. All errors are written to the event log and none is
        /// thrown. With the original gone, the next save's connection creates a new, empty
        /// database file.
        /// </summary>
        private void ReplaceDbFile(SqliteConnectionStringBuilder sqliteConnectionStringBuilder)
        {
            try
            {
                string dbFileNameTemplate = Path.GetFileNameWithoutExtension(sqliteConnectionStringBuilder.DataSource);
                string dbExtension = Path.GetExtension(sqliteConnectionStringBuilder.DataSource);
                string dbDirPath = Path.GetDirectoryName(sqliteConnectionStringBuilder.DataSource);

                dbFileNameTemplate += "_copied";

                int count = 0;
                bool done = false;

                const int maxAttempts = 1000;

                for (int i = 0; i < maxAttempts; i++)
                {
                    string target = Path.Combine(dbDirPath, dbFileNameTemplate + count.ToString() + dbExtension);

                    if (!File.Exists(target))
                    {
                        File.Copy(sqliteConnectionStringBuilder.DataSource, target);
                        _eventLogProvider.WriteLog("Unknown format database: File was copied to " + target, WarningLogLevel);

                        for (int j = 0; j < 10; j++)
                        {
                            try
                            {
                                File.Delete(sqliteConnectionStringBuilder.DataSource);
                                done = true;
                                break;
                            }
                            catch (Exception deleteEx)
                            {
                                done = false;

                                _eventLogProvider.WriteLog("Could not delete file " + sqliteConnectionStringBuilder.DataSource + ":" + deleteEx.ToString(), ErrorLogLevel);
                                
                                if (j == 9)
                                {
                                    try
                                    {
                                        File.Delete(target);
                                        _eventLogProvider.WriteLog("Unknown format database: copied file was deleted " + target, WarningLogLevel);
                                    }
                                    catch (Exception diEx)
                                    {
                                        _eventLogProvider.WriteLog("Could not delete file " + target + ":" + diEx.ToString(), ErrorLogLevel);
                                    }
                                }

                                Thread.Sleep(1000);
                            }
                        }

                        // One round of ten attempts only: the lock is held meanwhile, and the
                        // entries handed back bring the next save here again.
                        break;
                    }
                    count++;
                }

                if (!done)
                {
                    throw new Exception("Could not created sqlite database");
                }
            }
            catch (Exception ex)
            {
                _eventLogProvider.WriteLog(ex.ToString(), ErrorLogLevel);
            }
        }

        /// <summary>
        /// Archives the database by copying it to the first name whose .gz archive is free,
        /// compressing that copy and emptying the live table. For C:\logs\app.db the archives are
        /// C:\logs\app0.db.gz, app1.db.gz and so on. A file that cannot be found is only logged.
        /// </summary>
        private void RotateDb(DBInfo dBInfo)
        {
            if (!File.Exists(dBInfo.file))
            {
                _eventLogProvider.WriteLog("Could not rotate db by file path: " + dBInfo.file, ErrorLogLevel);
                return;
            }

            for (ushort i = 0; i < ushort.MaxValue; i++)
            {
                // Drops the last three characters of the path, the .db extension, before adding
                // the number.
                string fileOutPath = string.Format(@"{0}{1}.db", dBInfo.file.Substring(0, dBInfo.file.Length - 3), i);
                string fileOutPathZip = fileOutPath + ".gz";
                if (!File.Exists(fileOutPathZip))
                {
                    File.Copy(dBInfo.file, fileOutPath, true);
                    // Writes the .gz archive and removes the uncompressed copy.
                    StaticHelpers.FileRotator.CompressAndDeleteFile(fileOutPath, fileOutPathZip);
                    TruncateLogs();
                    break;
                }
            }
        }

        /// <summary>
        /// Deleting rows alone leaves the file size unchanged; VACUUM rebuilds the file so the next
        /// size check sees the smaller database.
        /// </summary>
        private void TruncateLogs()
        {
			using (SqliteConnection conn = new SqliteConnection(_connectionString))
			{
				conn.Open();
				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = "Delete from Logs;";
					cmd.ExecuteNonQuery();

					cmd.CommandText = "VACUUM;";
					cmd.ExecuteNonQuery();
				}
			}
		}

        /// <summary>
        /// Reads the page count and page size to get the database size, and takes the main
        /// database's file path from column 2 of database_list.
        /// </summary>
        private DBInfo GetDBInfo()
        {
            DBInfo info = new DBInfo();

            using (SqliteConnection conn = new SqliteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT page_count, page_size FROM pragma_page_count() JOIN pragma_page_size();";
                    var reader = cmd.ExecuteReader();
                    reader.Read();
                    info.page_count = reader.GetInt32(0);
                    info.page_size = reader.GetInt32(1);
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"PRAGMA database_list;";
                    var reader = cmd.ExecuteReader();
                    reader.Read();
                    info.file = reader.GetString(2); // name, seq, file
                }
            }

            return info;
        }

        /// <summary>
        /// Creates the Logs table on first use and does nothing if it already exists. ID is
        /// SQLite's row id and is filled in automatically, since inserts leave it out.
        /// </summary>
        private void EnsureDatabaseExists()
        {
            using (SqliteConnection conn = new SqliteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS Logs(" +
                                  "ID INTEGER PRIMARY KEY, " +
                                  "Time TEXT NOT NULL, " +
                                  "LogLevel INTEGER," +
                                  "Message TEXT NOT NULL, " +
                                  "RequestID TEXT NULL, " +
                              "IdentityValue TEXT NULL, " +
                              "EventSource TEXT NULL" +
                    ");";

                    cmd.ExecuteNonQuery();
                }
            }
        }

        struct DBInfo
        {
            public int page_size;
            public int page_count;
            public string file;

            /// <summary>
            /// Computes whole megabytes with long arithmetic, rounding down; a non-positive product
            /// gives 0. Example: 65536 pages of 4096 bytes is 268435456 bytes, or 256 MB, which is
            /// not above the 256 MB floor, so no rotation.
            /// </summary>
            public int GetSizeInMB()
            {
                long ret = (long)page_size * page_count;
                if (ret > 0)
                {
                    return (int)(ret / 1024 / 1024);
                }
                return 0;
            }
        }

    }
}
