using System;
using System.Windows;
using System.Windows.Controls;
using NLog;
using SeldeRo.Framework;
using SeldeRo.Managers;
using SeldeRo.Models;
using SeldeRo.Objects;

namespace SeldeRo.Controls
{
    /// <summary>
    /// What the Clip 1 and Clip 2 settings views share: the current account, its attached camera
    /// and the Log out button. Each view reads its model's settings when a camera is attached.
    /// </summary>
    public class CameraSettingsControl : BaseUserControl
    {
        protected static Logger log = LogManager.GetCurrentClassLogger();
        protected readonly AccountManager accountManager;
        protected readonly SettingsWindow settingsWindow;

        /// <summary>True while the view is filled from the camera, so no setting is written back.</summary>
        protected bool isReading;

        public CameraSettingsControl(AccountManager accountManager, SettingsWindow settingsWindow)
            : base("Settings")
        {
            this.accountManager = accountManager;
            this.settingsWindow = settingsWindow;
        }

        protected SydetraCamera Camera => accountManager.CurrentAccount?.Camera;

        protected virtual FrameworkElement AccountPanel => null;
        protected virtual FrameworkElement CameraPanel => null;

        public void AccountChanged()
        {
            AccountPanel.DataContext = accountManager.CurrentAccount;
            DeviceAttached();
        }

        public void DeviceAttached()
        {
            SydetraCamera camera = Camera;
            CameraPanel.DataContext = camera;
            CameraPanel.Visibility = camera != null ? Visibility.Visible : Visibility.Collapsed;
            if (camera != null && camera.IsConnected)
            {
                ReadCameraSettings(camera);
            }
        }

        public void DeviceDetached()
        {
            CameraPanel.DataContext = null;
            CameraPanel.Visibility = Visibility.Collapsed;
        }

        protected virtual void ReadCameraSettings(SydetraCamera camera)
        {
        }

        /// <summary>Shows a value read from the camera on the UI thread.</summary>
        protected void ShowRead(Action show)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                isReading = true;
                show();
                isReading = false;
            }));
        }

        protected static void Logged(bool ok, Exception e)
        {
            if (!ok) log.Warn("Camera setting not changed: " + e?.Message);
        }

        protected static int Flag(CheckBox checkBox) => checkBox.IsChecked == true ? 1 : 0;

        protected void LogoutButton_OnClick(object sender, RoutedEventArgs e)
        {
            settingsWindow.trayWindow.LogoutHandler();
        }
    }
}
