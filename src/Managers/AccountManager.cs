/*
 * Holds the user accounts in an eagerly created singleton. The constructor loads accounts from the
 * database, and a CollectionChanged handler subscribes to every account added to Accounts, so
 * IsUploading, IsTransferringFromCamera and IsAnalyzing changes surface as
 * OnUserTransferProgressChanged events. CurrentAccount falls back to the first account when none
 * is chosen. Logout removes that account, notifies it, clears the choice and raises OnUserLogout.
 * Dispose disposes every account and the shared network monitor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SeldeRo.Helpers;
using SeldeRo.Objects;
using SeldeRo.Repositories;
using NLog;

namespace SeldeRo.Managers
{
    public class AccountManager : BaseModel, IDisposable
    {
        /// <summary>
        /// Declared before _instanceAccountManager; static initializers run in text order, so the
        /// logger exists when the constructor loads accounts and logs duplicates.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        private Account _currentAccount = null;
        /// <summary>
        /// Built when the class is first used, so the database read happens at that moment.
        /// </summary>
        private static AccountManager _instanceAccountManager = new AccountManager();

        public static AccountManager InstanceAccountManager
        {
            get { return _instanceAccountManager; }
        }

        public AccountList Accounts { get; set; }

        /// <summary>
        /// Returns all accounts that are currently logged in
        /// </summary>
        public IEnumerable<Account> LoggedInAccounts
        {
            get
            {
                // Returns a copied list, so later sign-ins or removals do not change a result
                // already handed out.
                if (Accounts != null)
                    return Accounts.Where<Account>(a => a.IsSignedIn).ToList<Account>();
                else
                    return new List<Account>();
            }
        }

        public Account CurrentAccount
        {
            get
            {
                // Accounts is set in the constructor, so Count is safe. With no choice made this
                // returns Accounts[0]; the result is null only when no choice is made and the list
                // is empty.
                if (_currentAccount == null && Accounts.Count > 0) 
                    return Accounts[0];

                return _currentAccount;
            }
            set
            {
                _currentAccount = value;
                this.NotifyPropertyChanged("CurrentAccount");
            }
        }

        public NetworkAvailabilityMonitor NetworkAvailabilityMonitor
        {
            get { return SeldeRo.Helpers.NetworkAvailabilityMonitor.Instance; }
        }

        private AccountManager()
        {
            InitializeAccounts();
        }

        private void InitializeAccounts()
        {
            if (Accounts == null)
            {
                Accounts = new AccountList();
                // Every account added to the list, now or later, relays its transfer flags;
                // RemoveAccount unsubscribes it again.
                Accounts.CollectionChanged += (sender, e) =>
                {
                    // NewItems is null for changes that add nothing, such as removals or Clear,
                    // hence the empty fallback.
                    foreach (Account added in e.NewItems ?? new Account[0])
                        added.PropertyChanged += new PropertyChangedEventHandler(Account_PropertyChanged);
                };
            }
            else
            {
                Accounts.Clear();
            }

            foreach (Account account in LoadAndInitializeAccountsFromDb())
            {
                Accounts.Add(account);
            }
        }

        /// <summary>
        /// Maps each relayed flag to its AccountTransferStateType and passes the flag's new value
        /// as Enabled; other property names are ignored.
        /// </summary>
        private void Account_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("IsUploading"))
            {
                Account account = (Account)sender;
                RaiseUserTransferProgressChanged(account, AccountTransferStateType.Uploading, account.IsUploading);
            }
            else if (e.PropertyName.Equals("IsTransferringFromCamera"))
            {
                Account account = (Account)sender;
                RaiseUserTransferProgressChanged(account, AccountTransferStateType.Transferring, account.IsTransferringFromCamera);
            }
            else if (e.PropertyName.Equals("IsAnalyzing"))
            {
                Account account = (Account)sender;
                RaiseUserTransferProgressChanged(account, AccountTransferStateType.Analyzing, account.IsAnalyzing);
            }
        }

        /// <summary>
        /// Builds a separate list, so no handler is attached here; accounts are subscribed when
        /// InitializeAccounts adds them to Accounts. A row is skipped when an already kept account
        /// has the same uuid or the same email, so the first row wins. Column names match the User
        /// table in SQLiteDatabase.CreateDatabase; a NULL column such as avatarurl becomes an empty
        /// string because DBNull prints as empty.
        /// </summary>
        public static AccountList LoadAndInitializeAccountsFromDb()
        {
            AccountList accountList = new AccountList();

            foreach (System.Data.DataRow dbAccount in AccountStore.Instance.GetAll().Rows)
            {
                bool exists = false;
                foreach(Account existingAccount in accountList)
                {
                    if(existingAccount.Uuid == dbAccount["uuid"].ToString())
                    {
                        log.Debug("Account " + dbAccount["uuid"] + " exists already in AccountList");
                        exists = true;
                    }

                    if (existingAccount.Email == dbAccount["email"].ToString())
                    {
                        log.Debug("Account " + dbAccount["email"] + " exists already in AccountList");
                        exists = true;
                    }
                }

                if(exists)
                {
                    continue;
                }

                string uuid = dbAccount["uuid"].ToString();
                string name = dbAccount["name"].ToString();
                string email = dbAccount["email"].ToString();
                string accesstoken = dbAccount["accesstoken"].ToString();
                string avatarurl = dbAccount["avatarurl"].ToString();
                string cameraserial = dbAccount["cameraserial"].ToString();
                string storageopt = dbAccount["storageopt"].ToString();

                Account account = new Account(uuid, name, email, accesstoken, avatarurl, cameraserial, storageopt);
                account.UpdateAccountData();
                accountList.Add(account);
            }

            return accountList;
        }

        public bool HasAccounts()
            => Accounts.Count > 0;

        /// <summary>
        /// Matches by Uuid and removes only the first match. Detaching with a new delegate works
        /// because delegates compare equal by target and method.
        /// </summary>
        public void RemoveAccount(Account account)
        {
            for (int i = 0; i < Accounts.Count; i++)
            {
                if (Accounts[i].Uuid.Equals(account.Uuid))
                {
                    Accounts[i].PropertyChanged -= new PropertyChangedEventHandler(Account_PropertyChanged);

                    // Any exception from RemoveAt, including one from a CollectionChanged
                    // subscriber, is swallowed.
                    try { Accounts.RemoveAt(i); }
                    catch { }

                    break;
                }
            }
        }

        #region Events

        public event EventHandler OnUserSignupCompleted;

        public void RaiseSignupCompleted()
        {
            if (this.OnUserSignupCompleted != null)
                this.OnUserSignupCompleted(this, new EventArgs());
        }

        /// <summary>
        /// Also ends the shared NetworkAvailabilityMonitor's subscription, which affects every
        /// other user of that singleton.
        /// </summary>
        public void Dispose()
        {
            foreach(Account account in Accounts)
            {
                account.Dispose();
            }

            SeldeRo.Helpers.NetworkAvailabilityMonitor.Instance.Dispose();
        }

        #endregion

        #region Logout events

        public event EventHandler OnUserLogout;

        /// <summary>
        /// The account is captured first because the getter's fallback changes once the list
        /// changes. CurrentAccount is null only when the list is empty, so RemoveAccount then loops
        /// zero times. After the reset the getter returns the new first account: logging out A from
        /// [A, B] leaves B current.
        /// </summary>
        public void Logout()
        {
            var account = CurrentAccount;
            RemoveAccount(CurrentAccount);
            account?.OnAccountRemoved();
            CurrentAccount = null;
            RaiseUserLogout(account);
        }

        private void RaiseUserLogout(Account account)
        {
            if (this.OnUserLogout != null)
                this.OnUserLogout(this, new UserLogoutEventArgs(account));
        }

        /// <summary>
        /// Account is the one logged out, or null when Logout ran with no account.
        /// </summary>
        public class UserLogoutEventArgs : EventArgs
        {
            public Account Account { get; set; }

            public UserLogoutEventArgs(Account account)
            {
                Account = account;
            }
        }

        #endregion

        #region Events: Transfer from camera and upload

        public enum AccountTransferStateType
        {
            Unknown,
            Transferring,
            Uploading,
            Analyzing
        }

        public event EventHandler<AccountTransferProgressChanged> OnUserTransferProgressChanged;

        private void RaiseUserTransferProgressChanged(Account account, AccountTransferStateType stateChanged, bool enabled)
        {
            if (this.OnUserTransferProgressChanged != null)
                this.OnUserTransferProgressChanged(this, new AccountTransferProgressChanged(account, stateChanged, enabled));
        }

        /// <summary>
        /// Enabled is the new value of the flag named by StateChanged.
        /// </summary>
        public class AccountTransferProgressChanged : EventArgs
        {
            public Account Account { get; set; }
            public AccountTransferStateType StateChanged { get; set; }
            public bool Enabled { get; set; }

            public AccountTransferProgressChanged(Account account, AccountTransferStateType stateChanged, bool enabled)
            {
                Account = account;
                StateChanged = stateChanged;
                Enabled = enabled;
            }
        }

        #endregion
    }
}
