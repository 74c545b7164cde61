/*
 * Fills the Clip 2 view from the camera and writes each user change back to it. Every toggle reads
 * a 0 or 1 flag from the camera and, when clicked, sends Flag's 1 or 0. The name is sent only when
 * Rename is pressed.
 */
using System.Windows;
using SeldeRo.Managers;
using SeldeRo.Models;

namespace SeldeRo.Controls
{
    /// <summary>
    /// The account and Clip 2 settings: name, Wi-Fi uploader, Wi-Fi firmware update, Bluetooth
    /// and sounds.
    /// </summary>
    public partial class SettingsControlClip2 : CameraSettingsControl
    {
        public SettingsControlClip2(AccountManager accountManager, SettingsWindow settingsWindow)
            : base(accountManager, settingsWindow)
        {
            InitializeComponent();
        }

        protected override FrameworkElement AccountPanel => AccountInfo;
        protected override FrameworkElement CameraPanel => CameraInfo;

        protected override void ReadCameraSettings(SydetraCamera camera)
        {
            // The name comes at once from the cached DeviceName property, while the four flags
            // arrive later from the camera through ShowRead.
            DeviceNameTextBox.Text = camera.DeviceName;
            // A box shows as checked only for 1; any other value leaves it unchecked.
            camera.getWifiUploaderEnabledAsync(enabled => ShowRead(() => WifiUploaderCheckBox.IsChecked = enabled == 1));
            camera.getWifiFWUpdateEnabledAsync(enabled => ShowRead(() => WifiFWUpdateCheckBox.IsChecked = enabled == 1));
            camera.getBluetoothEnabledAsync(enabled => ShowRead(() => BluetoothCheckBox.IsChecked = enabled == 1));
            camera.getAudioFeedbackEnabledAsync(enabled => ShowRead(() => AudioFeedbackCheckBox.IsChecked = enabled == 1));
        }

        private void RenameButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The text is sent as typed, with no trimming or length check here, and a failure is
            // only logged.
            Camera?.setDeviceNameAsync(DeviceNameTextBox.Text, Logged);
        }

        private void WifiUploaderCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // These handlers use Click, which the programmatic IsChecked changes in ShowRead do
            // not raise, so reading a value never writes it back.
            Camera?.setWifiUploaderEnabledAsync(Flag(WifiUploaderCheckBox), Logged);
        }

        private void WifiFWUpdateCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            Camera?.setWifiFWUpdateEnabledAsync(Flag(WifiFWUpdateCheckBox), Logged);
        }

        private void BluetoothCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            Camera?.setBluetoothEnabledAsync(Flag(BluetoothCheckBox), Logged);
        }

        private void AudioFeedbackCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            Camera?.setAudioFeedbackEnabledAsync(Flag(AudioFeedbackCheckBox), Logged);
        }
    }
}
