/*
 * Shows a diagnostic message that can be copied to the clipboard, opens the log file, and can
 * factory reset the attached camera. Enter copies the text and closes, Escape closes, and pressing
 * the left button on the text field drags the window. The factory reset chains three asynchronous
 * camera and server calls, then logs out and shows an alert. Its OK button closes the alert, this
 * window and the settings window passed to the constructor, then reports the camera removed to the
 * camera manager.
 */
using MahApps.Metro.Controls;
using SeldeRo.API;
using SeldeRo.API.Objects;
using SeldeRo.Common;
using SeldeRo.Controls.Alerts;
using SeldeRo.Managers;
using SeldeRo.Models;
using SeldeRo.Objects;
using RestSharp;
using System;
using System.Net;
using System.Windows;
using System.Windows.Input;

namespace SeldeRo.Windows
{
    /// <summary>
    /// Interaction logic for DiagnosticWindow.xaml
    /// </summary>
    public partial class DiagnosticWindow : MetroWindow
    {
        /// <summary>
        /// Closed together with this window once the factory reset alert is dismissed.
        /// </summary>
        internal SettingsWindow settingsWindow;
        /// <summary>
        /// Kept so the alert's OK handler can close the alert it belongs to.
        /// </summary>
        UserAlertWindow cameraFactoryResetDoneWindow;

        public DiagnosticWindow(SettingsWindow settingsWindow, String message)
        {
            this.settingsWindow = settingsWindow;
            InitializeComponent();

            // textfield setup
            TextField.Text = message;

            RegisterKeyListeners();

            // Enable Window Dragging
            this.TextField.MouseDown += Window_MouseDown;
            // The AccountManager singleton is the binding source for the window's XAML.
            this.DataContext = AccountManager.InstanceAccountManager;
        }

        internal void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only for the left button, the button it needs held down.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void ButtonCopy_Click(object sender, RoutedEventArgs e)
        {
            this.CopyAndClose();
        }


        private void RegisterKeyListeners()
        {
            this.PreviewKeyDown += new KeyEventHandler(this.OnKeyPressed);
        }

        internal void OnKeyPressed(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    this.OnEnterKeyPressed();
                    e.Handled = true;
                    break;

                case Key.Escape:
                    this.OnEscapeKeyPressed();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Escape is routed through OnClosing so an override of OnClosing also changes what Escape
        /// does.
        /// </summary>
        internal virtual void OnEscapeKeyPressed()
        {
            this.OnClosing();
        }

        internal virtual void OnEnterKeyPressed()
        {
            this.CopyAndClose();
        }

        internal virtual void OnClosing()
        {
            this.Close();
        }

        internal void CopyAndClose() {
            // The message goes to the clipboard before the window closes, so Enter and the copy
            // button both leave it there.
            Clipboard.SetDataObject(this.TextField.Text);
            this.Close();
        }

        private void ButtonLogfile_Click(object sender, RoutedEventArgs e)
        {
            Log.OpenLogFile();
        }

        /// <summary>
        /// Reset steps run in strict order: delete files, set factory mode, then unlink on the
        /// server. Each callback fires regardless of the previous step's result, so the unlink
        /// happens even if deletion or factory mode failed; the alert then says so.
        /// </summary>
        private void FactoryResetClipButton_Click(object sender, RoutedEventArgs e)
        {
            // The account is read at click time; its access token is used for the unlink after the
            // two camera steps, and it is read before the Logout that follows a successful unlink.
            Account account = AccountManager.InstanceAccountManager.CurrentAccount;
            SydetraCamera camera = CameraManager.InstanceCameraManager.CameraAttached;
            // With no camera attached the click does nothing.
            if (camera != null)
            {
                camera.deleteAllFilesOnCameraAsync((bool deleteSucceeded, Exception ex) =>
                {
                    camera.setFactoryModeStateAsync(1, (bool factoryModeSuccess, Exception fEx) =>
                    {
                        SydetraAPI.UnlinkCamera(account.AccessToken, camera.Uuid, (IRestResponse<APIError> res) =>
                        {
                            // Only a 204 No Content response counts as success; a null response or
                            // any other status shows no alert and leaves the user logged in.
                            if (res != null && res.StatusCode == HttpStatusCode.NoContent)
                            {
                                // The alert window is created through the dispatcher so it is
                                // built on the UI thread whatever thread the server callback runs
                                // on.
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    AccountManager.InstanceAccountManager.Logout();
                                    UserAlertWindow.UserAlertWindowSettings settings = new UserAlertWindow.UserAlertWindowSettings
                                    {
                                        Owner = this,
                                        AlertType = UserAlertWindow.UserAlertType.Information,
                                        Button1Title = "OK",
                                        Button1ClickEventHandler = (clickSender, clickEventArgs) =>
                                        {
                                            CloseFactoryResetDoneWindow(camera);
                                        },
                                        IsModal = false,
                                        TitleText = "Camera reset",
                                        DescriptionText = deleteSucceeded && factoryModeSuccess
                                            ? "All files on the camera has been deleted and its settings has been factory reset. The camera was also removed from its account."
                                            : "The camera was removed from its account, but deleting its files or resetting its settings failed, so data may remain on the camera."
                                    };
                                    
                                    // Show returns at once because IsModal is false, so the window
                                    // is stored for the OK handler to close later.
                                    cameraFactoryResetDoneWindow = UserAlertWindow.Show(settings);
                                }));
                            }
                        });
                    });
                });
            }
        }

        /// <summary>
        /// Closes in order: the alert if it was stored, then this window, then the settings window,
        /// and only afterwards calls FakeCameraRemoved on the camera manager with the reset camera.
        /// </summary>
        private void CloseFactoryResetDoneWindow(SydetraCamera camera)
        {
            if (cameraFactoryResetDoneWindow != null)
            {
                cameraFactoryResetDoneWindow.Close();
            }
            this.Close();
            settingsWindow.Close();
            CameraManager.InstanceCameraManager.FakeCameraRemoved(camera);
        }

    }
}
