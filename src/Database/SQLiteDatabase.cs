/*
 * Keeps the program's local settings in one SQLite file, settings.db in a Sydetra folder under the
 * user's local application data, behind a lazily built singleton. The constructor fills the {Path}
 * placeholder of the SQLiteDb connection string from the app config. It rebuilds the schema when
 * the file is missing or its user_version is below DB_VERSION. Every statement opens and disposes
 * its own connection while holding one per-instance lock, so calls from different threads run one
 * at a time. Insert, InsertOrReplace, Update, Delete and ClearTable compose SQL text, run it
 * through ExecuteNonQuery and report failure as false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace SeldeRo.Database
{
    class SQLiteDatabase
    {
        private const long DB_VERSION = 3;
        private static Object _createSingletonLockObject = new Object();
        private static SQLiteDatabase _instanceSQLiteDatabase = null;
        /// <summary>
        /// Serializes every database call of this instance. C# lock is reentrant on one thread, so
        /// Insert and the other helpers can hold it and still call ExecuteNonQuery, which takes it
        /// again.
        /// </summary>
        private Object _dbAccessLockObject = new Object();

        public static SQLiteDatabase InstanceSQLiteDatabase
        {
            get
            {
                lock (_createSingletonLockObject)
                {
                    // Created at most once under the lock; if the constructor throws, the field
                    // stays null and the next access tries again.
                    return _instanceSQLiteDatabase ?? (_instanceSQLiteDatabase = new SQLiteDatabase());
                }
            }
        }

        private string connectionString;

        private SQLiteDatabase()
        {
            string dbFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sydetra");
            if (!System.IO.Directory.Exists(dbFolder))
            {
                System.IO.Directory.CreateDirectory(dbFolder);
            }

            string dbPath = System.IO.Path.Combine(dbFolder, "settings.db");
            // ConnectionStrings returns null for an unknown name, so a config without a SQLiteDb
            // entry fails here with NullReferenceException.
            String dbConnectionString = ConfigurationManager.ConnectionStrings["SQLiteDb"].ConnectionString;
            this.connectionString = dbConnectionString.Replace("{Path}", dbPath);

            // connectionString must already be set because GetVersion opens a connection with it;
            // the short-circuit means the version is read only from a file that exists.
            if (!File.Exists(dbPath) || GetVersion() < DB_VERSION)
            {
                CreateDatabase(dbPath);
            }
        }

        public void CreateDatabase(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            SQLiteConnection.CreateFile(path);

            // Create user table
            string user = "CREATE TABLE User" +
                    " (" +
                        "uuid VARCHAR(255) PRIMARY KEY NOT NULL," +
                        " name VARCHAR(255) NOT NULL," +
                        " email VarCHAR(255) NOT NULL," +
                        " accesstoken VARCHAR(255) NOT NULL," +
                        " avatarurl VARCHAR(255)," +
                        " cameraserial VARCHAR(255)," +
                        "storageopt VARCHAR(255)" +
                    ")";
            this.ExecuteNonQuery(user);

            // Create KeyValueStore table
            string kvstore = "CREATE TABLE KeyValueStore" +
                    " (" +
                        "key VARCHAR(255) PRIMARY KEY NOT NULL," +
                        " value VARCHAR(255) NOT NULL" +
                    ")";
            this.ExecuteNonQuery(kvstore);

            // Set last, so if creating a table throws, the new file keeps version 0 and the next
            // start rebuilds it again.
            SetVersion(DB_VERSION);
        }

        public int SetVersion(long version)
        {
            return this.ExecuteNonQuery("PRAGMA user_version = " + version);
        }

        public long GetVersion()
        {
            return (long)this.GetDataTable("PRAGMA user_version;").Rows[0].ItemArray[0];
        }

        public int ExecuteNonQuery(string sql)
        {
            lock (_dbAccessLockObject)
            {
                int rowsUpdated = 0;

                using (SQLiteConnection cnn = new SQLiteConnection(connectionString))
                {
                    cnn.Open();

                    var mycommand = new SQLiteCommand(sql, cnn);
                    mycommand.CommandType = CommandType.Text;
                    using (mycommand)
                        rowsUpdated = mycommand.ExecuteNonQuery();
                }
                return rowsUpdated;
            }
        }

        /// <summary>
        /// Like ExecuteNonQuery, with the values bound as parameters (for example @uuid).
        /// </summary>
        public int ExecuteNonQuery(string sql, Dictionary<String, Object> parameters)
        {
            // Keys must match the placeholders in sql, for example key @uuid for @uuid in the
            // text; values are bound rather than spliced in, so they need no quote escaping.
            lock (_dbAccessLockObject)
            {
                using (SQLiteConnection cnn = new SQLiteConnection(connectionString))
                {
                    cnn.Open();

                    using (var mycommand = new SQLiteCommand(sql, cnn))
                    {
                        foreach (KeyValuePair<String, Object> parameter in parameters)
                            mycommand.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        return mycommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row as text; no row gives null from ExecuteScalar
        /// and so an empty string, and a NULL value (DBNull) also prints as empty.
        /// </summary>
        public string ExecuteQuery(string sql)
        {
            lock (_dbAccessLockObject)
            {
                object value;
                using (SQLiteConnection cnn = new SQLiteConnection(connectionString))
                {
                    cnn.Open();

                    var mycommand = new SQLiteCommand(sql, cnn);
                    mycommand.CommandType = CommandType.Text;
                    using (mycommand)
                        value = mycommand.ExecuteScalar();
                }
                return value != null ? value.ToString() : "";
            }
        }

        /// <summary>
        /// Every row is copied into the DataTable before the connection closes, so the result stays
        /// usable after the lock is released.
        /// </summary>
        public DataTable GetDataTable(string sql)
        {
            lock (_dbAccessLockObject)
            {
                DataTable dt = new DataTable();

                using (SQLiteConnection cnn = new SQLiteConnection(connectionString))
                {
                    cnn.Open();

                    var mycommand = new SQLiteCommand(sql, cnn);
                    mycommand.CommandType = CommandType.Text;

                    using (mycommand)
                    using (SQLiteDataReader reader = mycommand.ExecuteReader())
                    {
                        dt.Load(reader);
                    }
                }
                return dt;
            }
        }

        /// <summary>
        /// Builds a column list and a quoted value list from data, then trims each trailing comma.
        /// Single quotes are doubled for SQL literals: {key: it's} gives INSERT INTO t( key)
        /// VALUES( 'it''s');. Table and column names go in as given. A constraint error such as a
        /// duplicate primary key comes back as false.
        /// </summary>
        public bool Insert(String table, Dictionary<String, String> data)
        {
            lock (_dbAccessLockObject)
            {
                String vals = "";
                String cols = "";
                Boolean returnCode = true;
                foreach (KeyValuePair<String, String> val in data)
                {
                    cols += String.Format(" {0},", val.Key.ToString());
                    vals += String.Format(" '{0}',", val.Value.Replace("'", "''"));
                }

                cols = cols.Substring(0, cols.Length - 1);
                vals = vals.Substring(0, vals.Length - 1);

                try
                {
                    this.ExecuteNonQuery(String.Format("INSERT INTO {0}({1}) VALUES({2});", table, cols, vals));
                }
                catch
                {
                    returnCode = false;
                }

                return returnCode;
            }
        }

        /// <summary>
        /// Same text as Insert but with INSERT OR REPLACE, so an existing row with the same primary
        /// key (uuid in User, key in KeyValueStore) is removed and the new row inserted; columns
        /// left out of data do not keep old values.
        /// </summary>
        public bool InsertOrReplace(String table, Dictionary<String, String> data)
        {
            lock (_dbAccessLockObject)
            {
                String vals = "";
                String cols = "";
                Boolean returnCode = true;
                foreach (KeyValuePair<String, String> val in data)
                {
                    cols += String.Format(" {0},", val.Key.ToString());
                    vals += String.Format(" '{0}',", val.Value.Replace("'", "''"));
                }

                cols = cols.Substring(0, cols.Length - 1);
                vals = vals.Substring(0, vals.Length - 1);

                try
                {
                    this.ExecuteNonQuery(String.Format("INSERT OR REPLACE INTO {0}({1}) VALUES({2});", table, cols, vals));
                }
                catch
                {
                    returnCode = false;
                }

                return returnCode;
            }
        }

        /// <summary>
        /// where is SQL text placed verbatim: data {name: A, email: B} with where uuid = 'u1' gives
        /// UPDATE User SET  name = 'A', email = 'B' WHERE uuid = 'u1';. The row count is not
        /// checked, so a where matching nothing still returns true.
        /// </summary>
        public bool Update(String table, Dictionary<String, String> data, String where)
        {
            lock (_dbAccessLockObject)
            {
                String vals = "";
                Boolean returnCode = true;
                if (data.Count >= 1)
                {
                    foreach (KeyValuePair<String, String> val in data)
                    {
                        vals += String.Format(" {0} = '{1}',", val.Key.ToString(), val.Value.Replace("'", "''"));
                    }
                    vals = vals.Substring(0, vals.Length - 1);
                }
                try
                {
                    this.ExecuteNonQuery(String.Format("UPDATE {0} SET {1} WHERE {2};", table, vals, where));
                }
                catch
                {
                    returnCode = false;
                }

                return returnCode;
            }
        }

        /// <summary>
        /// As with Update, true means the statement ran, not that any row was deleted.
        /// </summary>
        public bool Delete(String table, String where)
        {
            lock (_dbAccessLockObject)
            {
                Boolean returnCode = true;
                try
                {
                    this.ExecuteNonQuery(String.Format("DELETE FROM {0} WHERE {1};", table, where));
                }
                catch
                {
                    returnCode = false;
                }
                return returnCode;
            }
        }

        /// <summary>
        /// Removes every row but keeps the table.
        /// </summary>
        public bool ClearTable(string table)
        {
            lock (_dbAccessLockObject)
            {
                Boolean returnCode = true;
                try
                {
                    this.ExecuteNonQuery(String.Format("DELETE FROM {0};", table));
                }
                catch
                {
                    returnCode = false;
                }
                return returnCode;
            }
        }
    }
}
