/*
 * Fills the Clip 1 view from the camera and writes each change the user makes back to it, using
 * the read guard and the helpers of CameraSettingsControl.
 */
using System.Windows;
using System.Windows.Controls;
using SeldeRo.Managers;
using SeldeRo.Models;

namespace SeldeRo.Controls
{
    /// <summary>
    /// The account and Clip 1 settings: photo interval and double tap.
    /// </summary>
    public partial class SettingsControl : CameraSettingsControl
    {
        /// <summary>
        /// The choices offered in the combo box, in seconds as the camera shows them. A value read
        /// from the camera is selected by matching one of these.
        /// </summary>
        private static readonly int[] PhotoIntervals = { 10, 30, 60, 120 };

        public SettingsControl(AccountManager accountManager, SettingsWindow settingsWindow)
            : base(accountManager, settingsWindow)
        {
            InitializeComponent();
            PhotoIntervalComboBox.ItemsSource = PhotoIntervals;
        }

        protected override FrameworkElement AccountPanel => AccountInfo;
        protected override FrameworkElement CameraPanel => CameraInfo;

        protected override void ReadCameraSettings(SydetraCamera camera)
        {
            camera.getPhotoIntervalAsync(interval => ShowRead(() => PhotoIntervalComboBox.SelectedItem = interval));
            camera.getDoubleTapEnabledAsync(enabled => ShowRead(() => DoubleTapCheckBox.IsChecked = enabled == 1));
        }

        private void PhotoIntervalComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isReading && Camera != null && PhotoIntervalComboBox.SelectedItem != null)
            {
                // The isReading check stops a selection made by ShowRead from being written
                // straight back to the camera. The items are boxed ints, so the cast is direct.
                Camera.setPhotoIntervalAsync((int)PhotoIntervalComboBox.SelectedItem, Logged);
            }
        }

        private void DoubleTapCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // Click fires only when the user clicks, not when ShowRead sets IsChecked, so no
            // isReading check is needed here. Flag sends 1 for checked and 0 otherwise.
            Camera?.setDoubleTapEnabledAsync(Flag(DoubleTapCheckBox), Logged);
        }
    }
}
