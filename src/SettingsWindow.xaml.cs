/*
 * Runs a settings window whose right panel holds login, signup, two settings variants and general
 * settings controls, all created once at construction and kept hidden until one is made active.
 * SetActiveController hibernates the current control and activates the chosen one, and each Show
 * method picks a control and sets the left panel's header to match. The window and its controls
 * share the AccountManager singleton; after login it builds an Account, makes it current, adds it
 * to the manager and hands off to the tray window, either to claim the attached camera or to show
 * the tray. Closing runs the constructor's callback before the base close logic.
 */
using System.Windows;
using System;
using System.Windows.Controls;

using MahApps.Metro.Controls;

using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Models;
using SeldeRo.Managers;
using SeldeRo.Objects;
using SeldeRo.Framework;
using SeldeRo.Controls;

namespace SeldeRo
{
    public partial class SettingsWindow : SydetraWindow
    {
        /// <summary>
        /// Each Show method sets ControlType to the kind of content it displays; it stays Unknown
        /// until one of them runs.
        /// </summary>
        public enum ContentControlType { Unknown, Login, Signup, Settings, GeneralSettings };
        static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        public delegate void OnDetailWindowClosed();

        // --------- Properties --------- //
        internal AccountManager accountManager;
        public ClaimCameraWindow claimCameraWindow;
        internal LeftSideControl leftSideControl;
        internal LoginControl loginController;
        internal SettingsControl settingsController;
        internal SettingsControlClip2 settingsControllerClip2;
        internal CreateAccountControl createAccountController;
        internal GeneralSettingsControl generalSettingsController;

        /// <summary>
        /// LoginComplete and ShowSettingsControl use this without a null check, so it must be
        /// assigned before they run; NoAccountAvailable checks it and hides the window when it is
        /// null.
        /// </summary>
        public TrayWindow trayWindow { get;  set; }
        public ContentControlType ControlType { get; set; }

        // --------- Constructor --------- //
        public SettingsWindow(OnDetailWindowClosed callback)
        {
            this.closeCallback = callback;
            // The manager is taken before SetupSettingsWindow runs, because every panel control
            // except the general settings one is built with it.
            accountManager = AccountManager.InstanceAccountManager;
            InitializeComponent();
            SetupSettingsWindow();
        }

        /// <summary>
        /// At most one right-panel control is active: the previous one is hibernated before the new
        /// one is activated. Passing the control that is already active returns early, so it is
        /// neither re-activated nor retitled.
        /// </summary>
        internal void SetActiveController(BaseUserControl controller)
        {
            if (this.CurrentController != null)
            {
                if (controller.Equals(this.CurrentController))
                {
                    return;
                }

                this.CurrentController.Hibernate();
            }

            this.CurrentController = controller;
            this.leftSideControl.TitleLabel.Content = controller.Title;
            this.CurrentController.Activate();
        }

        /// <summary>
        /// Passed to LeftSideControl as its AccountClicked callback, so clicking an account in the
        /// left panel changes the manager's current account.
        /// </summary>
        public virtual void OnAccountSelectionChanged(Account selectedAccount)
        {
            this.accountManager.CurrentAccount = selectedAccount;
        }

        /// <summary>
        /// The left panel is added first, then the five right-panel controls;
        /// AddRightPanelController hides each one, so none is visible until SetActiveController
        /// picks one.
        /// </summary>
        private void SetupSettingsWindow()
        {
            this.leftSideControl = new LeftSideControl("Title", accountManager, this, new LeftSideControl.AccountClicked(this.OnAccountSelectionChanged));
            this.AddLeftPanelController(this.leftSideControl);

            this.loginController = new LoginControl(accountManager, this);
            this.settingsController = new SettingsControl(accountManager, this);
            this.settingsControllerClip2 = new SettingsControlClip2(accountManager, this);
            this.createAccountController = new CreateAccountControl(accountManager, this);
            this.generalSettingsController = new GeneralSettingsControl(this);

            this.AddRightPanelController(loginController);
            this.AddRightPanelController(settingsController);
            this.AddRightPanelController(settingsControllerClip2);
            this.AddRightPanelController(createAccountController);
            this.AddRightPanelController(generalSettingsController);
        }

        internal BaseUserControl CurrentController { get; set; }

        internal void OnLogin()
        {

        }

        internal void OnCreateAccount()
        {
        }

        private OnDetailWindowClosed closeCallback;
        /// <summary>
        /// The owner's callback runs before the base closing logic, and is skipped when the
        /// constructor got null.
        /// </summary>
        internal override void OnClosing()
        {
            if (this.closeCallback != null)
            {
                this.closeCallback();
            }
            base.OnClosing();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs args)
        {
        }

        public void AddLeftPanelController(UIElement panel)
        {
            this.LeftPanel.Children.Add(panel);
        }

        public void AddRightPanelController(UIElement panel)
        {
            this.RightPanel.Children.Add(panel);
            panel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Enter goes to the active control's default button first, then to the base handling; with
        /// no active control only the base handling runs.
        /// </summary>
        internal override void OnEnterKeyPressed() {

            if (this.CurrentController != null)
            {
                this.CurrentController.OnDefaultButtonPressed();
            }
            base.OnEnterKeyPressed();
        }

        /// <summary>
        /// Three outcomes: with accounts, or with no tray window, this window just hides; with no
        /// accounts and a camera attached, the tray hides and the login form is reset and shown;
        /// with no accounts and no camera, the tray opens its connect-camera prompt and this window
        /// hides.
        /// </summary>
        public void NoAccountAvailable()
        {
            if (!accountManager.HasAccounts() && trayWindow != null)
            {
                // Turn off and hide the tray menu
                this.trayWindow.Hide();

                // Check to see if the camera is attached
                if (CameraManager.InstanceCameraManager.IsCameraAttached)
                {
                    this.loginController.ResetForm();
                    this.SetActiveController(this.loginController);
                    this.leftSideControl.SetHeaderSectionType(LeftSideControl.SectionHeaderType.Login, "Login/Create");
                }
                else
                {
                    trayWindow.OpenConnectCamera();
                    this.Hide();
                }
            }
            else
            {
                this.Hide();
            }
        }

        private void ClaimCameraYesHandler(User user, SydetraAPI.AuthResponse authRes, SydetraCamera camera)
        {
            trayWindow.ExecuteConnectCameraToAccount(user, authRes, camera);
        }

        public void LoginComplete(User user, SydetraAPI.AuthResponse authRes)
        {
            // The work is run synchronously through the application dispatcher so the account list
            // and windows are touched on the UI thread whatever thread the login result arrives
            // on.
            Application.Current.Dispatcher.Invoke(new Action(() =>   
                {
                    SydetraCamera camera = CameraManager.InstanceCameraManager.CameraAttached;
                    if (camera != null)
                    {
                        // A user with no cameras gets a new current account and is sent to the
                        // claim-camera window for the attached camera.
                        if (user.camera.Count == 0)
                        {
                            Account newAccount = trayWindow.CreateAccount(user, authRes, null);
                            accountManager.CurrentAccount = newAccount;
                            accountManager.Accounts.Add(newAccount);
                            trayWindow.DisplayClaimCameraWindow(user, authRes, camera);
                        }
                        else if (user.camera.Count > 0)
                        {
                            foreach (SeldeRo.API.Objects.Camera cam in user.camera)
                            {
                                // The attached camera belongs to this user when its SerialNumber
                                // equals a listed serial_number; the new account then takes that
                                // camera and the tray is shown.
                                if (camera.SerialNumber == cam.serial_number)
                                {
                                    // Camera is listed in the users account
                                    Account newAccount = trayWindow.CreateAccount(user, authRes, null);
                                    newAccount.Camera = camera;
                                    accountManager.CurrentAccount = newAccount;
                                    accountManager.Accounts.Add(newAccount);
                                    trayWindow.ShowAndBringToFront();
                                    // Returning ends the dispatched action, so the claim-camera
                                    // step below is reached only when no listed camera matched.
                                    return;
                                }
                            }

                            // Camera isnt listed in the users account
                            if (user.camera.Count > 0)
                            {
                                Account newAccount = trayWindow.CreateAccount(user, authRes, null);
                                accountManager.CurrentAccount = newAccount;
                                accountManager.Accounts.Add(newAccount);
                                trayWindow.DisplayClaimCameraWindow(user, authRes, camera);
                            }
                        }
                    }
                    else
                    {
                        // No Camera attached users is used to logging in with just to be able to change settings & what not
                        Account newAccount = trayWindow.CreateAccount(user, authRes, null);
                        accountManager.CurrentAccount = newAccount;
                        accountManager.Accounts.Add(newAccount);
                        trayWindow.ShowAndBringToFront();
                    }
            }));
        }

        public void ShowLoginControl(String flashMessage = "")
        {
            this.ControlType = ContentControlType.Login;
            // The login form is reset, given the flash message, which is empty by default, and
            // then shown.
            this.loginController.ResetForm();
            this.loginController.FlashMessage(flashMessage);
            this.SetActiveController(loginController);
        }

        public void ShowCreateAccountControl()
        {
            this.ControlType = ContentControlType.Signup;
            this.SetActiveController(this.createAccountController);
            this.leftSideControl.SetHeaderSectionType(LeftSideControl.SectionHeaderType.Signup);
        }

        public void ShowSettingsControl()
        {
            this.ControlType = ContentControlType.Settings;
            
            try
            {
                // A clipVersion of 1 selects SettingsControl; any other value, such as 2, selects
                // SettingsControlClip2. If the current account or its camera is null, the
                // exception is caught and SettingsControlClip2 is used as well.
                if (this.accountManager.CurrentAccount.Camera.clipVersion == 1)
                {
                    SetActiveController(this.settingsController);
                    this.settingsController.AccountChanged();
                }
                else
                {
                    SetActiveController(this.settingsControllerClip2);
                    this.settingsControllerClip2.AccountChanged();
                }
                
            }
            catch
            {
                SetActiveController(this.settingsControllerClip2);
                this.settingsControllerClip2.AccountChanged();
            }

            this.leftSideControl.SetHeaderSectionType(LeftSideControl.SectionHeaderType.AccountList);

            // The tray icon is inserted only when at least one account exists and the icon is not
            // already showing.
            if (this.accountManager.HasAccounts() && !this.trayWindow.IconIsVisible)
            {
                this.trayWindow.InsertTrayIcon();
            }
        }

        public void ShowAccountConnectedToAttachedCamera()
        {
            SydetraCamera camera = CameraManager.InstanceCameraManager.CameraAttached;
            if (camera != null)
            {
                // A camera with no serial number cannot be matched to an account, so nothing
                // changes.
                if (camera.SerialNumber == null)
                {
                    return;
                }

                // The loop does not stop at the first match: each account whose CameraSerialNumber
                // contains the camera's serial becomes current in turn and DeviceAttached runs for
                // each, so the last match in the list stays current.
                for (int i = 0; accountManager.Accounts.Count > i; i++)
                {
                    if (accountManager.Accounts[i].CameraSerialNumber != null && accountManager.Accounts[i].CameraSerialNumber.Contains(camera.SerialNumber))
                    {
                        accountManager.CurrentAccount = accountManager.Accounts[i];
                        this.DeviceAttached();
                    }
                }

            }
        
        }

        public void ShowGeneralSettings()
        {
            ControlType = ContentControlType.GeneralSettings;
            this.SetActiveController(this.generalSettingsController);
            this.leftSideControl.SetHeaderSectionType(LeftSideControl.SectionHeaderType.AccountList);
        }

        public void DeviceDetached()
        {
            // Both settings variants are told, not just the active one, so whichever is shown
            // later reflects the camera state.
            this.settingsController.DeviceDetached();
            this.settingsControllerClip2.DeviceDetached();
        }

        public void DeviceAttached()
        {
            this.settingsController.DeviceAttached();
            this.settingsControllerClip2.DeviceAttached();
            // The left panel is refreshed last, after both settings controls have seen the attach.
            this.leftSideControl.CurrentAccountChanged();
        }
    }
}
