/*
 * Keeps the rows of the KeyValueStore table of the shared SQLite database in memory for lookup by
 * key. The singleton loads every row when first created. SetVariable writes one row with
 * insert-or-replace and then reloads the table, so reads never query the database.
 */
using SeldeRo.Database;
using System.Collections.Generic;
using System.Data;

namespace SeldeRo.Managers
{
    class KeyValueStore
    {
        private static object _createSingletonLockObject = new object();

        private static KeyValueStore _instanceKeyValueStore = null;

        public static KeyValueStore InstanceKeyValueStore
        {
            get
            {
                lock (_createSingletonLockObject)
                {
                    if (null == _instanceKeyValueStore)
                    {
                        _instanceKeyValueStore = new KeyValueStore();
                    }
                }

                return _instanceKeyValueStore;
            }
        }

        /// <summary>
        /// Refreshing only assigns entries, so a key deleted from the table outside this class
        /// stays cached.
        /// </summary>
        private Dictionary<string, string> variables = new Dictionary<string, string>();

        private KeyValueStore()
        {
            this.RefreshFromDB();
        }

        /// <summary>
        /// Returns null for an unknown key; the firmware check treats that as its default.
        /// </summary>
        public string GetVariable(string key)
        {
            return !variables.ContainsKey(key) ? null : variables[key];
        }

        public void SetVariable(string key, string value)
        {
            SQLiteDatabase sqliteDatabase = SQLiteDatabase.InstanceSQLiteDatabase;
            var values = new Dictionary<string, string>();
            values.Add("key", key);
            values.Add("value", value);
            sqliteDatabase.InsertOrReplace("KeyValueStore", values);
            this.RefreshFromDB();
        }

        private void RefreshFromDB()
        {
            SQLiteDatabase sqliteDatabase = SQLiteDatabase.InstanceSQLiteDatabase;
            string query = "SELECT key, value FROM KeyValueStore";
            DataTable dataTable = sqliteDatabase.GetDataTable(query);
            foreach (DataRow dataTableRow in dataTable.Rows)
            {
                string key = dataTableRow["key"].ToString();
                string value = dataTableRow["value"].ToString();
                // Indexer assignment overwrites an existing key instead of throwing on a
                // duplicate.
                variables[key] = value;
            }
        }
    }
}
