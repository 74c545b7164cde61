/*
 * Checks that accounts and general settings written through SaveToDb, a raw Insert or SetVariable
 * come back when read anew, either through LoadAndInitializeAccountsFromDb or through a second
 * KeyValueStore instance. The helper that gives a signed-in account comes from World through the
 * static using. Tests that write fixed keys or a fixed uuid undo them at the end so that other
 * tests don't see them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldeRo.Database;
using SeldeRo.Managers;
using SeldeRo.Objects;
using SeldeRo.Repositories;
using Xunit;
using static SeldeRo.Tests.World;

namespace SeldeRo.Tests
{
    /// <summary>
    /// Accounts in the local database, as AccountManager loads them at start.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// Materialised with ToList, so each test filters and indexes one result of the load rather
        /// than enumerating it more than once.
        /// </summary>
        private static List<Account> LoadedAtNextStart() => AccountManager.LoadAndInitializeAccountsFromDb().ToList();

        [Fact]
        public void AnAccountSavedAtLoginIsLoadedAtTheNextStartAndDuplicateRowsAreSkipped()
        {
            Account account = SignIn();
            // This quoted, comma-separated form must come back unchanged after the reload, not
            // just the serials themselves.
            account.CameraSerialNumber = "'SN1', 'SN2'";
            account.SaveToDb();

            // A second row with the same email under another uuid, as an old version could leave.
            SQLiteDatabase.InstanceSQLiteDatabase.Insert("User", new Dictionary<string, string>
            {
                { "uuid", "zz" + account.Uuid }, { "name", "Old" }, { "email", account.Email },
                { "accesstoken", "old" }, { "avatarurl", "" }, { "cameraserial", "" }, { "storageopt", "1" }
            });

            // The extra row shares the email but not the uuid. A single result carrying the
            // original uuid and token therefore shows that the duplicate was skipped, neither
            // loaded alongside nor kept in place of the first.
            var loaded = LoadedAtNextStart().Where(a => a.Email == account.Email).ToList();
            Assert.Single(loaded);
            Assert.Equal(account.Uuid, loaded[0].Uuid);
            Assert.Equal(account.AccessToken, loaded[0].AccessToken);
            Assert.Equal("'SN1', 'SN2'", loaded[0].CameraSerialNumber);
            Assert.True(loaded[0].IsSignedIn);
        }

        [Fact]
        public void LoggingOutRemovesTheAccountFromTheListAndTheDatabase()
        {
            var manager = AccountManager.InstanceAccountManager;
            Account account = SignIn();
            // Logout acts on the account made current here, which the event assert below confirms
            // by identity.
            manager.CurrentAccount = account;

            AccountManager.UserLogoutEventArgs loggedOut = null;
            // The handler is a plain EventHandler, so the args are cast. Any other args type would
            // make the cast throw inside the event.
            EventHandler handler = (s, e) => loggedOut = (AccountManager.UserLogoutEventArgs)e;
            manager.OnUserLogout += handler;
            manager.Logout();
            // Unsubscribed right after Logout so that this handler does not run for later logouts
            // on the same manager instance.
            manager.OnUserLogout -= handler;

            Assert.Same(account, loggedOut.Account);
            Assert.DoesNotContain(account, manager.Accounts);
            Assert.DoesNotContain(LoadedAtNextStart(), a => a.Uuid == account.Uuid);
        }

        [Fact]
        public void TheLocalStorageAccountIsSavedOnceAndFoundAgainByItsUuid()
        {
            const string localUuid = "0123456789ABCDEF0123456789ABCDEF";
            new Account(localUuid, "Lifelog Clip", "", "", "", "SN1", "2").SaveToDb();
            // Saved twice under one uuid. The asserts require a single loaded account and a single
            // stored row, so a second save must not add another.
            new Account(localUuid, "Lifelog Clip", "", "", "", "SN1", "2").SaveToDb();

            var local = LoadedAtNextStart().Where(a => a.Uuid == localUuid).ToList();
            Assert.Single(local);
            Assert.Equal("2", local[0].UserStoragePreference);
            Assert.True(local[0].IsSignedIn);
            // Checked again at the store itself, so a duplicate row that the load step happened to
            // skip would still fail here.
            Assert.Single(AccountStore.Instance.GetAll().Select($"uuid = '{localUuid}'"));
            AccountStore.Instance.Delete(localUuid);
        }

        [Fact]
        public void GeneralSettingsAreReadBackAfterAReload()
        {
            KeyValueStore.InstanceKeyValueStore.SetVariable("THROTTLE_SPEED", "250");
            KeyValueStore.InstanceKeyValueStore.SetVariable("FW_UPDATE_ENABLED", "False");
            // Setting the same key twice must overwrite, because the reload expects only the last
            // value, "True".
            KeyValueStore.InstanceKeyValueStore.SetVariable("FW_UPDATE_ENABLED", "True");

            // Passing true lets Activator call the non-public constructor, giving a second
            // KeyValueStore apart from InstanceKeyValueStore, so the asserts read what that new
            // instance loads.
            var reloaded = (KeyValueStore)Activator.CreateInstance(typeof(KeyValueStore), true);
            Assert.Equal("250", reloaded.GetVariable("THROTTLE_SPEED"));
            Assert.Equal("True", reloaded.GetVariable("FW_UPDATE_ENABLED"));
            // A key that was never set reads back as null, not as an empty string.
            Assert.Null(reloaded.GetVariable("TRAY_CLOSED_FEEDBACK_SHOWN"));
            // Set to 0 afterwards so that the 250 written above does not stay in effect for later
            // tests.
            KeyValueStore.InstanceKeyValueStore.SetVariable("THROTTLE_SPEED", "0");
        }
    }
}
