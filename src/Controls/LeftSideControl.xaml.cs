/*
 * Code-behind for a WPF side panel inside a settings window. It lists the account manager's
 * accounts, switches which header section is shown, and forwards clicks to the settings window's
 * pages. It also builds a plain-text diagnostics report from system, account and camera data. The
 * constructor binds the list to the manager's Accounts and uses the control itself as the
 * DataContext. It subscribes to the settings window's Activated event so an open diagnostics
 * dialog comes back to the front, and removes that subscription when the control unloads. Picking
 * an account sets the manager's CurrentAccount, while the two buttons clear the list selection and
 * open the general settings or login pages.
 */
using SeldeRo.API;
using SeldeRo.Framework;
using SeldeRo.Managers;
using SeldeRo.Models;
using SeldeRo.Objects;
using SeldeRo.Windows;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SeldeRo.Controls
{
    /// <summary>
    /// Interaction logic for LeftSideControl.xaml
    /// </summary>
    public partial class LeftSideControl : BaseUserControl
    {
        /// <summary>
        /// Class-wide logger, used here only for debug traces of construction and selection
        /// changes.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set true only by the general settings button; cleared by account selection, the
        /// diagnostics button and the sign-in button.
        /// </summary>
        public static readonly DependencyProperty IsGeneralSettingsSelectedProperty = DependencyProperty.Register(
            "IsGeneralSettingsSelected",
            typeof(bool),
            typeof(LeftSideControl),
            new PropertyMetadata(false));

        /// <summary>
        /// Set true by the sign-in button and cleared by the general settings button; account
        /// selection leaves it unchanged.
        /// </summary>
        public static readonly DependencyProperty IsSignupSelectedProperty = DependencyProperty.Register(
            "IsSignupSelected",
            typeof(bool),
            typeof(LeftSideControl),
            new PropertyMetadata(false));

        /// <summary>
        /// Written only by SetHeaderSectionType, and true only for the AccountList type when the
        /// shared manager holds at least one account.
        /// </summary>
        public static readonly DependencyProperty IsGeneralSettingsHeaderVisibleProperty = DependencyProperty.Register(
            "IsGeneralSettingsHeaderVisible",
            typeof(bool),
            typeof(LeftSideControl),
            new PropertyMetadata(false));

        /// <summary>
        /// One of four section flags that SetHeaderSectionType resets together before setting at
        /// most one group back to true.
        /// </summary>
        public static readonly DependencyProperty IsSignupHeaderVisibleProperty = DependencyProperty.Register(
            "IsSignupHeaderVisible",
            typeof(bool),
            typeof(LeftSideControl),
            new PropertyMetadata(false));

        /// <summary>
        /// Replaced on every SetHeaderSectionType call with that call's headerText argument; null
        /// until the first call.
        /// </summary>
        public static readonly DependencyProperty SectionHeaderTextProperty = DependencyProperty.Register(
            "SectionHeaderText",
            typeof(string),
            typeof(LeftSideControl),
            new PropertyMetadata((object)null));

        public static readonly DependencyProperty IsLoginHeaderVisibleProperty = DependencyProperty.Register(
            "IsLoginHeaderVisible",
            typeof(bool),
            typeof(LeftSideControl),
            new PropertyMetadata(false));

        public static readonly DependencyProperty SectionHeaderAvatarProperty = DependencyProperty.Register(
            "SectionHeaderAvatar",
            typeof(string),
            typeof(LeftSideControl),
            new PropertyMetadata((object)null));

        public static readonly DependencyProperty IsAccountListVisibleProperty = DependencyProperty.Register(
            "IsAccountListVisible",
            typeof(bool),
            typeof(LeftSideControl),
            new PropertyMetadata(false));

        /// <summary>
        /// Injected by the constructor; supplies the Accounts list shown in the panel and the
        /// CurrentAccount that this control reads and writes.
        /// </summary>
        internal AccountManager accountManager { get; set; }

        public string AvatarUrl { get; set; }

        /// <summary>
        /// Is the general settings entry selected
        /// </summary>
        public bool IsGeneralSettingsSelected
        {
            get
            {
                // The CLR wrappers read and write through the dependency properties, so XAML
                // bindings on this control (its own DataContext) and code see the same value.
                return (bool)this.GetValue(IsGeneralSettingsSelectedProperty);
            }
            set
            {
                this.SetValue(IsGeneralSettingsSelectedProperty, value);
            }
        }

        public bool IsSignupSelected
        {
            get
            {
                return (bool)this.GetValue(IsSignupSelectedProperty);
            }
            set
            {
                this.SetValue(IsSignupSelectedProperty, value);
            }
        }

        /// <summary>
        /// Is the general settings header visible
        /// </summary>
        public bool IsGeneralSettingsHeaderVisible
        {
            get
            {
                return (bool)this.GetValue(IsGeneralSettingsHeaderVisibleProperty);
            }
            set
            {
                this.SetValue(IsGeneralSettingsHeaderVisibleProperty, value);
            }
        }

        /// <summary>
        /// Is the header with a login button visible
        /// </summary>
        public bool IsSignupHeaderVisible
        {
            get
            {
                return (bool)this.GetValue(IsSignupHeaderVisibleProperty);
            }
            set
            {
                this.SetValue(IsSignupHeaderVisibleProperty, value);
            }
        }

        /// <summary>
        /// Is the login header visible
        /// </summary>
        public bool IsLoginHeaderVisible
        {
            get
            {
                return (bool)this.GetValue(IsLoginHeaderVisibleProperty);
            }
            set
            {
                this.SetValue(IsLoginHeaderVisibleProperty, value);
            }
        }

        /// <summary>
        /// The header text to display
        /// </summary>
        public string SectionHeaderText
        {
            get
            {
                return (string)this.GetValue(SectionHeaderTextProperty);
            }
            set
            {
                this.SetValue(SectionHeaderTextProperty, value);
            }
        }

        /// <summary>
        /// The header avatar to display
        /// </summary>
        public string SectionHeaderAvatar
        {
            get
            {
                return (string)this.GetValue(SectionHeaderAvatarProperty);
            }
            set
            {
                this.SetValue(SectionHeaderAvatarProperty, value);
            }
        }

        /// <summary>
        /// Is the account list visible
        /// </summary>
        public bool IsAccountListVisible
        {
            get
            {
                return (bool)this.GetValue(IsAccountListVisibleProperty);
            }
            set
            {
                this.SetValue(IsAccountListVisibleProperty, value);
            }
        }

        /// <summary>
        /// Non-null only while a diagnostics dialog is open: assigned by the Diagnostics click,
        /// cleared by the dialog's Closed handler, read by the activation handler.
        /// </summary>
        private DiagnosticWindow diagnosticWindow;
 /// <summary>
 /// Host window passed to the constructor; its Activated event is forwarded to the diagnostics
 /// dialog, and its Show methods are called on navigation.
 /// </summary>
 private SettingsWindow settingsWindow;

        public delegate void AccountClicked(Account account);

        public LeftSideControl(string title, AccountManager accountManager, SettingsWindow settingsWindow, AccountClicked accountClickedDelegate)
            : base("Leftie")
        {
            // Stored before RegisterEventHandlers runs, because registration reads this field.
            this.settingsWindow = settingsWindow;

            this.accountManager = accountManager;

            // Must run before SetTitle and the GeneralSettingsHeader assignments, since it creates
            // the named elements TitleLabel, GeneralSettingsHeader and AccountsListBox.
            InitializeComponent();

            SetTitle(title);

            // Show the general settings header only when an account is signed in
            if (accountManager.CurrentAccount == null)
            {
                this.GeneralSettingsHeader.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.GeneralSettingsHeader.Visibility = Visibility.Visible;
            }

            // Set the data context
            this.DataContext = this;

            // Set the source of the accounts list to the the account manager
            AccountsListBox.ItemsSource = accountManager.Accounts;

            // When the list box loads, make sure we highlight the first option by default
            AccountsListBox.Loaded += AccountsListBox_Loaded;

            // Hook up window activation and unload events
            this.RegisterEventHandlers();
     
            log.Debug("LeftSideControl: constructor");
        }

        /// <summary>
        /// Selects the first account once the list loads; the count guard leaves the list with no
        /// selection when there are no accounts.
        /// </summary>
        private void AccountsListBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (accountManager.Accounts.Count > 0)
            {
                AccountsListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The Activated subscription is skipped when no settings window was supplied. The Unloaded
        /// hook pairs it with UnregisterEventHandlers, so the window's event does not keep holding
        /// this control after it leaves the tree.
        /// </summary>
        private void RegisterEventHandlers()
        {
            if (settingsWindow != null)
            {
                settingsWindow.Activated += this.ParentWindow_Activated;
            }

            this.Unloaded += this.LeftSideControl_Unloaded;
        }

        private void LeftSideControl_Unloaded(object sender, RoutedEventArgs e)
        {
            UnregisterEventHandlers();
        }

        private void UnregisterEventHandlers()
        {
            // The handler also removes itself. Registration happens only in the constructor, so
            // after the first unload both subscriptions stay removed.
            this.Unloaded -= this.LeftSideControl_Unloaded;
            if (settingsWindow != null)
            {
                settingsWindow.Activated -= this.ParentWindow_Activated;
            }
        }

        /// <summary>
        /// When the settings window gains focus while a diagnostics dialog is open, the dialog is
        /// re-activated on top; any exception from Activate is ignored.
        /// </summary>
        private void ParentWindow_Activated(object sender, EventArgs e)
        {
            try
            {
                if (diagnosticWindow != null)
                {
                    diagnosticWindow.Activate();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes straight to the label's Content, so it needs InitializeComponent to have run.
        /// </summary>
        public void SetTitle(string title)
        {
            TitleLabel.Content = title;
        }

        /// <summary>
        /// Clears all four section flags and replaces the header text first, so only the flags for
        /// the chosen type end up true. None leaves every section hidden. Example: AccountList with
        /// two accounts gives IsAccountListVisible and IsGeneralSettingsHeaderVisible true and the
        /// other two false.
        /// </summary>
        public void SetHeaderSectionType(SectionHeaderType headerType, string headerText = "")
        {
            IsAccountListVisible = false;
            IsLoginHeaderVisible = false;
            IsSignupHeaderVisible = false;
            IsGeneralSettingsHeaderVisible = false;
            SectionHeaderText = headerText;

            // Recomputed on each call because CurrentAccount can change between calls; the element
            // is shown only while an account is current, whatever headerType is.
            if (accountManager.CurrentAccount == null)
            {
                this.GeneralSettingsHeader.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.GeneralSettingsHeader.Visibility = Visibility.Visible;
            }

            switch (headerType)
            {
                case SectionHeaderType.Login:
                    IsLoginHeaderVisible = true;
                    break;
                case SectionHeaderType.Signup:
                    IsSignupHeaderVisible = true;
                    break;
                case SectionHeaderType.AccountList:
                    IsAccountListVisible = true;
                    // The count comes from the static InstanceAccountManager, not from the
                    // injected accountManager field.
                    IsGeneralSettingsHeaderVisible = AccountManager.InstanceAccountManager.Accounts.Count > 0;
                    break;
            }
        }

        /// <summary>
        /// Acts only when an item is added. When the buttons set SelectedItem to null, the change
        /// has only removed items, so it is ignored and CurrentAccount is kept.
        /// </summary>
        internal void OnAccountListSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            log.Debug("OnAccountListSelectionChanged");
            if (args.AddedItems.Count > 0)
            {
                IsGeneralSettingsSelected = false;

                // The as cast gives null for an item that is not an Account, and that null becomes
                // the current account.
                var account = args.AddedItems[0] as Account;
                accountManager.CurrentAccount = account;

                // CurrentAccount is set before this call, so the settings control it shows can
                // read the newly chosen account.
                settingsWindow.ShowSettingsControl();
            }
        }

        /// <summary>
        /// Call this after CurrentAccount is changed elsewhere, so the list highlight follows the
        /// manager.
        /// </summary>
        public void CurrentAccountChanged()
        {
            AccountsListBox.SelectedItem = accountManager.CurrentAccount;
        }

        /// <summary>
        /// Builds the report header and then appends the account blocks and camera blocks. Example:
        /// THROTTLE_SPEED "500" gives "Upload cap: 500 kB/s", while an empty value or "0" gives "No
        /// limit".
        /// </summary>
        private string GetDiagnosticsData()
        {
            string systemVersion = Environment.OSVersion.ToString();
            string ourVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            string serverUrl = SydetraAPI.BaseUrl;
            // The user count falls back to 0 when HasAccounts reports none, without reading
            // Accounts.Count.
            int accountCount = (accountManager.HasAccounts()) ? accountManager.Accounts.Count : 0;
            int cameraCount = CameraManager.InstanceCameraManager.Cameras.Length;
            string netLimit = KeyValueStore.InstanceKeyValueStore.GetVariable("THROTTLE_SPEED");
            if (string.IsNullOrEmpty(netLimit) || netLimit.Equals("0"))
            {
                netLimit = "No limit";
            }
            else
            {
                netLimit += " kB/s";
            }

            // Placeholder {3} is the upload cap even though it comes after the server in the
            // argument order; account blocks ({6}) come before camera blocks ({7}).
            string output = string.Format("Operating System: {0}\nApp Version: {1}\nServer: {2}\nUpload cap: {3}\n\nActive users: {4}\nActive cameras: {5}\n{6}{7}\n\n", systemVersion, ourVersion, serverUrl, netLimit, accountCount, cameraCount, this.GetAccountData(), this.GetCameraData());
            return output;
        }

        /// <summary>
        /// Adds one CAMERA block per camera. For a connected camera with clipVersion 2, it requests
        /// four JSON properties in turn and blocks on each with Wait(), so the method returns only
        /// after all four calls finish. A callback appends its JSON only when it is non-null, and
        /// the error argument is not used.
        /// </summary>
        private string GetCameraData()
        {
            var cameraData = "";
            foreach (var camera in CameraManager.InstanceCameraManager.Cameras)
            {
                // The owner is the first account whose serial list contains this camera's serial;
                // if none matches, the Owner line is left blank.
                var account = GetAccountWithCamera(camera);
                cameraData += (camera == null) ? "" : string.Format("\n---------- CAMERA ----------\nOwner: {0}\nCamera Id: {1}\nBattery status: {2}\nFirmware version: {3}\n", (account == null) ? "" : account.Email, camera.SerialNumber, camera.BatteryLevelFormatted, camera.FirmwareVersion);
                if (camera.IsConnected && camera.clipVersion == 2)
                {
                    camera.getPropertyAsJsonAsync("DeviceName", (json, e) => {
                        if (json != null)
                        {
                            cameraData += json + "\n";
                        }
                    }).Wait();
                    camera.getPropertyAsJsonAsync("Networks", (json, e) =>
                    {
                        if (json != null)
                        {
                            cameraData += json + "\n";
                        }
                    }).Wait();
                    camera.getPropertyAsJsonAsync("BSS", (json, e) =>
                    {
                        if (json != null)
                        {
                            cameraData += json + "\n";
                        }
                    }).Wait();
                    camera.getPropertyAsJsonAsync("Status", (json, e) =>
                    {
                        if (json != null)
                        {
                            cameraData += json + "\n";
                        }
                    }).Wait();
                }
            }
            return cameraData;
        }

        /// <summary>
        /// Adds up file lengths in bytes, recursing into every subdirectory. Any IO or access
        /// exception propagates, and the callers catch it and use fallback text.
        /// </summary>
        static long DirectorySize(DirectoryInfo dInfo)
        {
            return dInfo.EnumerateFiles().Sum(file => file.Length) +
                      dInfo.EnumerateDirectories().Sum(dir => DirectorySize(dir));
        }

        /// <summary>
        /// Produces one ACCOUNT block per account. Each of the six storage measurements has its own
        /// try/catch, so a failure replaces only that field's text and the other fields are still
        /// reported.
        /// </summary>
        private string GetAccountData()
        {
            var accountOutput = "";
            foreach (var account in accountManager.Accounts)
            {
                var preferenceType = account.UserStoragePreference.ToString();
                var userStorageDriveSpaceRemaining = "unknown";
                try
                {
                    // The second DriveInfo is built from the first one's Name, the drive root, and
                    // its free space is reported in decimal gigabytes. Example: 250,000,000,000
                    // bytes gives "250.00GB free".
                    var driveForAccount = new DriveInfo(Path.Combine(account.LocalPath, account.Email));
                    var actualDrive = new DriveInfo(driveForAccount.Name);
                    userStorageDriveSpaceRemaining = ((actualDrive.AvailableFreeSpace / 1000.0) / 1000 / 1000).ToString("0.00") + "GB free";
                }
                catch
                {
                    userStorageDriveSpaceRemaining = "Unable to find";
                }

                var userStorageFolderFileCount = "no files";
                try
                {
                    var currentDirectory = Path.Combine(account.LocalPath, account.Email);
                    if (Directory.Exists(currentDirectory))
                    {
                        try
                        {
                            // Counts files in all subfolders; a missing folder keeps "no files"
                            // and a failing enumeration gives "unable to count".
                            userStorageFolderFileCount = Directory.GetFiles(currentDirectory, "*", SearchOption.AllDirectories).Length + " files";
                        }
                        catch
                        {
                            userStorageFolderFileCount = "unable to count";
                        }
                    }
                }
                catch
                {
                    userStorageFolderFileCount = "no files";
                }


                var userStorageFolderSize = "empty";

                try
                {
                    var currentDirectory = Path.Combine(account.LocalPath, account.Email);
                    if (Directory.Exists(currentDirectory))
                    {
                        try
                        {
                            // Decimal gigabytes to three places. Example: 1,500,000,000 bytes
                            // gives "1.500GB".
                            var dirSize = DirectorySize(new DirectoryInfo(currentDirectory)) / 1000.0 / 1000 / 1000;
                            userStorageFolderSize = dirSize.ToString("0.000") + "GB";
                        }
                        catch
                        {
                            userStorageFolderSize = "unable to find size";
                        }
                    }
                }
                catch
                {
                    userStorageFolderSize = "empty";
                }

                // CACHE DRIVE DATA

                var cacheFolderDriveSpaceRemaining = "unknown";
                try
                {
                    // The cache folder comes from the account's upload controller; a failure
                    // anywhere along that chain falls into the catch and gives "Unable to find".
                    var driveForAccount = new DriveInfo(account.UserUploadController.LocalStorageEngine.cacheFolder);
                    var actualDrive = new DriveInfo(driveForAccount.Name);
                    cacheFolderDriveSpaceRemaining = ((actualDrive.AvailableFreeSpace / 1000.0) / 1000 / 1000).ToString("0.00") + "GB free";
                }
                catch
                {
                    cacheFolderDriveSpaceRemaining = "Unable to find";
                }

                var cacheFolderFileCount = "no files";
                try
                {
                    var currentDirectory = account.UserUploadController.LocalStorageEngine.cacheFolder;
                    if (Directory.Exists(currentDirectory))
                    {
                        try
                        {
                            cacheFolderFileCount = Directory.GetFiles(currentDirectory, "*", SearchOption.AllDirectories).Length + " files";
                        }
                        catch
                        {
                            cacheFolderFileCount = "unable to count";
                        }
                    }
                }
                catch
                {
                    cacheFolderFileCount = "no files";
                }


                var cacheFolderSize = "empty";

                try
                {
                    var currentDirectory = account.UserUploadController.LocalStorageEngine.cacheFolder;
                    if (Directory.Exists(currentDirectory))
                    {
                        try
                        {
                            // Unlike the storage size, the cache size is divided only once, giving
                            // kilobytes. Example: 2,345,678 bytes gives "2345.678KB".
                            var dirSize = DirectorySize(new DirectoryInfo(currentDirectory)) / 1000.0;
                            cacheFolderSize = dirSize.ToString("0.000") + "KB";
                        }
                        catch
                        {
                            cacheFolderSize = "unable to find size";
                        }
                    }
                }
                catch
                {
                    cacheFolderSize = "empty";
                }



                // "Camera connected" shows YES whenever the account has a non-null Camera object;
                // the three drive fields are the fallback or measured texts computed above.
                accountOutput += string.Format("\n---------- ACCOUNT ----------\nUserId: {0}\nName: {1}\nEmail: {2}\nCamera serial(s): {3}\nCamera connected: {4}\nStorage option: {5}\nLocal storage path: {6}\nLocal storage drive: {7}\nLocal storage: {8}\nLocal storage size: {9}\nCache drive: {10}\nUpload cache: {11}\nUpload cache size: {12}\n", account.Uuid, account.FullName, account.Email, account.CameraSerialNumber, (account.Camera == null) ? "NO" : "YES", preferenceType, account.LocalPath, userStorageDriveSpaceRemaining, userStorageFolderFileCount, userStorageFolderSize, cacheFolderDriveSpaceRemaining, cacheFolderFileCount, cacheFolderSize);
            }
            return accountOutput;
        }

        /// <summary>
        /// Returns the first account whose CameraSerialNumber contains the serial wrapped in single
        /// quotes. The quotes stop partial matches: serial 12 matches a list containing '12' but
        /// not one containing only '123'. An empty serial never matches.
        /// </summary>
        private Account GetAccountWithCamera(SydetraCamera camera)
        {
            foreach (var account in accountManager.Accounts)
            {
                if (!string.IsNullOrEmpty(camera.SerialNumber) &&
                    account.CameraSerialNumber.Contains(("'" + camera.SerialNumber + "'")))
                {
                    return account;
                }
            }

            return null;
        }

        /// <summary>
        /// The report, including any blocking camera queries, is built before the window is
        /// created. ShowDialog is modal, and by the time it returns the Closed handler has already
        /// cleared the field.
        /// </summary>
        private void DiagnosticsButton_Click(object sender, RoutedEventArgs e)
        {
            IsGeneralSettingsSelected = false;

            diagnosticWindow = new DiagnosticWindow(this.settingsWindow, this.GetDiagnosticsData());
            if (diagnosticWindow != null)
            {
                diagnosticWindow.Closed += diagnosticWindow_Closed;
                diagnosticWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Unsubscribes and clears the field, so later activations of the settings window no longer
        /// try to bring back a closed dialog.
        /// </summary>
        private void diagnosticWindow_Closed(object sender, EventArgs e)
        {
            if (diagnosticWindow != null)
            {
                // Remove the close handler and clear the instance
                diagnosticWindow.Closed -= this.diagnosticWindow_Closed;
                diagnosticWindow = null;
            }
        }

        /// <summary>
        /// Clearing the list selection removes the highlight only; because the change adds no item,
        /// CurrentAccount stays as it was.
        /// </summary>
        private void GeneralSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            IsGeneralSettingsSelected = true;
            IsSignupSelected = false;
            AccountsListBox.SelectedItem = null;
            this.settingsWindow.ShowGeneralSettings();
        }

        /// <summary>
        /// Same pattern as the general settings button, but it marks sign-up as selected and opens
        /// the login page.
        /// </summary>
        private void SigninButton_Click(object sender, RoutedEventArgs e)
        {
            IsGeneralSettingsSelected = false;
            IsSignupSelected = true;
            AccountsListBox.SelectedItem = null;
            this.settingsWindow.ShowLoginControl("");
        }

        /// <summary>
        /// Picks the header section that SetHeaderSectionType shows; None hides all four sections.
        /// </summary>
        public enum SectionHeaderType
        {
            None,
            Login,
            Signup,
            AccountList
        };
   }
}
