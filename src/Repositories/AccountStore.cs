using System;
using System.Collections.Generic;
using System.Data;
using SeldeRo.Database;
using SeldeRo.Objects;

namespace SeldeRo.Repositories
{
    /// <summary>
    /// The accounts' rows in the User table of the local database.
    /// </summary>
    public class AccountStore
    {
        public static AccountStore Instance { get; } = new AccountStore();

        private SQLiteDatabase Database => SQLiteDatabase.InstanceSQLiteDatabase;

        public DataTable GetAll()
        {
            return Database.GetDataTable("SELECT * FROM User");
        }

        /// <summary>
        /// Inserts the account's row, or replaces the row with the same uuid.
        /// </summary>
        public bool Save(Account account)
        {
            return Database.InsertOrReplace("User", new Dictionary<string, string>
            {
                { "uuid", account.Uuid },
                { "name", account.FullName ?? "" },
                { "email", account.Email ?? "" },
                { "accesstoken", account.AccessToken ?? "" },
                { "avatarurl", account.AvatarUrl ?? "" },
                { "cameraserial", account.CameraSerialNumber ?? "" },
                { "storageopt", account.UserStoragePreference ?? "" },
            });
        }

        public void Delete(string uuid)
        {
            Database.ExecuteNonQuery("DELETE FROM User WHERE uuid = @uuid", new Dictionary<String, Object> { { "@uuid", uuid } });
        }
    }
}
