/*
 * Stores per-user key/value settings in a SQLite file, with one table per component name and rows
 * holding Key, Value and UserName. Setup opens one shared connection. The read methods share the
 * read side of a reader-writer lock, while WriteSetting, DeleteSetting and Dispose take the write
 * side. Component names are sanitized before they are spliced into SQL as table names; key, value
 * and user name travel as parameters. Every public data method logs and swallows exceptions,
 * reporting failure as null or false, including calls made before Setup or after Dispose.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using Evritra.VantageService.Utilities.FileSystemUtil;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Evritra.VantageService.LocalSettings
{
    public static class LocalSettingsDb
    {
        /// <summary>
        /// Table names cannot be bound as parameters, so {0} is filled by string.Format with the
        /// sanitized component. IF NOT EXISTS lets WriteSetting run this before every write.
        /// </summary>
        private const string SqlCreateTable =
            @"CREATE TABLE IF NOT EXISTS  '{0}' (
'Id' INTEGER NOT NULL CONSTRAINT 'PK_{0}' PRIMARY KEY AUTOINCREMENT,
    'Key' TEXT NULL,
    'Value' TEXT NULL,
 'UserName' TEXT NULL
);
";

        /// <summary>
        /// Upsert in two statements: update the matching row, then insert only if changes() shows
        /// the update touched no rows. For example, writing key A for user U a second time updates
        /// that row instead of adding another.
        /// </summary>
        private const string UpdateOrInsertData = @"update '{0}' Set Value =@value where Key =@key and UserName=@username;
insert into '{0}' (Key,Value,UserName) select @key, @value, @username where (select changes() = 0);";

        /// <summary>
        /// Reading a component whose table was never written fails with a missing-table error,
        /// which ReadSetting and ReadAllSettings catch and log.
        /// </summary>
        private const string QueryData = "select Value from '{0}' where Key=@key and UserName=@username";

        private const string QueryAll =
            "select * from '{0}' where UserName=@username";

        private const string DeleteData = "delete from '{0}' where Key=@key and UserName=@username";


        /// <summary>
        /// The shared connection: null before Setup, after a failed open and after Dispose.
        /// </summary>
        private static SQLiteConnection _dbConnection;

        private static readonly ReaderWriterLockSlim RwLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Serializes Setup and Dispose so the connection is created or torn down by one caller at
        /// a time.
        /// </summary>
        private static readonly object SetupLocker = new object();

        public static void Setup(string dbPath = null)
        {
            lock (SetupLocker)
            {
                // Opening only when null makes repeated Setup calls do nothing. A failed open
                // leaves the field null, so a later Setup tries again.
                if (_dbConnection == null)
                {
                    Init(dbPath);
                }
            }
        }

        /// <summary>
        /// Setup can be called again afterwards to reopen. It waits for reads and writes in
        /// progress.
        /// </summary>
        public static void Dispose()
        {
            lock (SetupLocker)
            {
                RwLock.EnterWriteLock();
                // DisposeAction releases the write lock when the using block ends, even if Close
                // or Dispose throws.
                using (new DisposeAction(() => { RwLock.ExitWriteLock(); }))
                {
                    if (_dbConnection != null)
                    {
                        _dbConnection.Close();
                        _dbConnection.Dispose();
                        _dbConnection = null;
                    }
                }
            }
        }


        /// <summary>
        /// Read all LocalSettings
        /// </summary>
        /// <param name="localSetting">Component is the name of data table</param>
        public static Dictionary<string, string> ReadAllSettings(LocalSetting localSetting)
        {
            var result = new Dictionary<string, string>();
            try
            {
                RwLock.EnterReadLock();
                using (new DisposeAction(() => { RwLock.ExitReadLock(); }))
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        // The caller's LocalSetting is changed in place: its Component is replaced
                        // by the sanitized name.
                        localSetting.Component = RemoveSpecialChar(localSetting.Component);
                        cmd.CommandText = string.Format(QueryAll, localSetting.Component);
                        cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (reader.HasRows)
                                {
                                    // A repeated Key overwrites the earlier entry, so the last row
                                    // read wins.
                                    result[reader["Key"].ToString()] = reader["Value"].ToString();
                                }
                            }
                            return result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            // Null, not an empty dictionary, signals failure. An existing table with no rows for
            // the user yields an empty dictionary.
            return null;
        }

        /// <summary>
        /// Read LocalSettings based on key/component/username.
        /// </summary>
        /// <param name="localSetting">It contains key/component/username</param>
        public static string ReadSetting(LocalSetting localSetting)
        {
            string result = null;
            try
            {
                localSetting.Component = RemoveSpecialChar(localSetting.Component);
                RwLock.EnterReadLock();
                using (new DisposeAction(() => { RwLock.ExitReadLock(); }))
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        cmd.CommandText = string.Format(QueryData, localSetting.Component);
                        cmd.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                        cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Only the first matching row is read. With no match, HasRows is false
                            // and the method returns null.
                            reader.Read();
                            if (reader.HasRows)
                            {
                                result = reader["Value"].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Write LocalSettings.
        /// </summary>
        /// <param name="localSetting">It contains key/value/component/username.</param>
        /// <returns>True for successfully write.</returns>
        public static bool WriteSetting(LocalSetting localSetting)
        {
            try
            {
                localSetting.Component = RemoveSpecialChar(localSetting.Component);
                RwLock.EnterWriteLock();
                using (new DisposeAction(() => { RwLock.ExitWriteLock(); }))
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        // Table creation and the upsert run as one batch, so the first write for a
                        // component also creates its table.
                        string sql = string.Format(SqlCreateTable, localSetting.Component) + ";" +
                                     string.Format(UpdateOrInsertData, localSetting.Component);
                        cmd.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                        cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                        cmd.Parameters.Add("@value", DbType.String).Value = localSetting.Value;
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }

                // True means the batch executed; it is returned whether the update or the insert
                // did the work.
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Delete LocalSettings
        /// </summary>
        /// <param name="localSetting">It contains key/value/component/username.</param>
        /// <returns>True for successfully delete.</returns>
        public static bool DeleteSetting(LocalSetting localSetting)
        {
            try
            {
                localSetting.Component = RemoveSpecialChar(localSetting.Component);
                RwLock.EnterWriteLock();
                using (new DisposeAction(() => { RwLock.ExitWriteLock(); }))
                {
                    using (var cmd = _dbConnection.CreateCommand())
                    {
                        string sql = string.Format(DeleteData, localSetting.Component);
                        cmd.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                        cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                        cmd.CommandText = sql;
                        // Deleting a key that is not there affects no rows and still returns true.
                        // A missing table throws, and the method returns false.
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }

        private static void Init(string dbPth = null)
        {
            try
            {
                var path = dbPth ?? GetDbPath();
                // Locking Mode=EXCLUSIVE asks SQLite to keep its file lock once acquired rather
                // than release it after each transaction.
                _dbConnection =
                    new SQLiteConnection("Data Source=" + path + ";Version=3;Locking Mode=EXCLUSIVE;");
                _dbConnection.Open();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                // The half-built connection is disposed and cleared so Setup can try again.
                _dbConnection?.Dispose();
                _dbConnection = null;
            }
        }

        private static string GetDbPath()
        {
            var dbName = "LocalSettings.db";
            // The database lives in a Settings subfolder, created with system-only access before
            // use.
            var sqlfolder = VantageConfigUtil.ServiceConfigRoot + @"\Settings";
            var dbPath = sqlfolder + "\\" + dbName;
            SystemSecureFolder.CreateFolderSystemAccessOnly(sqlfolder);
            // Runs on every default-path open and moves a database left directly under the config
            // root into Settings. If a file already exists at the new path, File.Move throws; the
            // error is logged and the old file stays where it is.
            MigrateOriginDb(dbName, dbPath);
            return dbPath;
        }

        private static void MigrateOriginDb(string dbName, string newDbPath)
        {
            try
            {
                var oldPath = VantageConfigUtil.ServiceConfigRoot + "\\" + dbName;
                if (File.Exists(oldPath))
                {
                    File.Move(oldPath, newDbPath);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }
        }


        private static string RemoveSpecialChar(string text)
        {
            // Characters in this class become underscores, then \W replaces anything else that is
            // not a word character. For example, "My-App.v2" becomes "My_App_v2". A null component
            // makes Regex.Replace throw, which the calling method catches.
            var regexStr =
                @"[\[ \] \^ \-_*×――(^)$%~!@#$…&%￥—+=<>《》!！??？:：•`·.、。，；,;""‘’“”-]";
            var sanitized = Regex.Replace(text, regexStr, "_");
            return Regex.Replace(sanitized, @"\W", "_");
        }
    }
}
