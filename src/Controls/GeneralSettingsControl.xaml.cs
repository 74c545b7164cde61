/*
 * Settings panel offering upload throttle choices and a firmware-update toggle, both persisted as
 * strings in the shared KeyValueStore. The constructor builds the throttle options and syncs the
 * checkbox from the store, and the combo box's saved selection is restored once it loads. The
 * selection handler saves the chosen key and applies it to the uploader's throttled stream. The
 * checkbox click inverts the stored flag, then re-reads it into the checkbox.
 */
namespace SeldeRo.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Resources;
    using System.Windows;
    using System.Windows.Controls;

    using Framework;

    using Managers;

    using Uploader;

    using NLog;
    using LogManager = NLog.LogManager;

    /// <summary>
    /// Interaction logic for GeneralSettingsControl.xaml
    /// </summary>
    public partial class GeneralSettingsControl : BaseUserControl
    {
        public static readonly DependencyProperty ThrottleOptionListProperty =
            DependencyProperty.Register(
                "ThrottleOptionList",
                typeof(Dictionary<int, string>),
                typeof(GeneralSettingsControl));

        /// <summary>
        /// Throttle key that stands for no limit; also the key a missing stored value falls back
        /// to.
        /// </summary>
        private const int NO_LIMIT = 0;
        
        private SettingsWindow settingsWindow;

        /**
         * Uploader activity logger
         */
        private static Logger log = LogManager.GetCurrentClassLogger();

        public Dictionary<int, string> ThrottleOptionList
        {
            get { return (Dictionary<int, string>)GetValue(ThrottleOptionListProperty); }
            set { SetValue(ThrottleOptionListProperty, value); }
        }

        public GeneralSettingsControl(SettingsWindow settingsWindow)
            : base("Settings")
        {
            log.Debug("GeneralSettingsControl constructor");

            // Keys are speeds in kB/s. The selection handler maps the combo's SelectedIndex to the
            // entry at that position here, so the displayed items must follow this order.
            this.ThrottleOptionList = new Dictionary<int, string>
                                          {
                                              { NO_LIMIT, "No limit" },
                                              { 25, "25 kB/s" },
                                              { 50, "50 kB/s" },
                                              { 100, "100 kB/s" },
                                              { 250, "250 kB/s" },
                                              { 500, "500 kB/s" }
                                          };

            this.InitializeComponent();

            this.settingsWindow = settingsWindow;

            this.ThrottleOptionComboBox.Loaded += this.ThrottleOptionComboBox_Loaded;

            this.UpdateCheckboxStates();
        }

        private void ThrottleOptionComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            //looks up the selected value from the db and sets it
            string throttleVal = KeyValueStore.InstanceKeyValueStore.GetVariable("THROTTLE_SPEED");
            // A missing value means no limit, while a stored non-numeric string makes
            // Convert.ToInt32 throw.
            int throttleSpeed = throttleVal == null ? NO_LIMIT : Convert.ToInt32(throttleVal);

            // If the stored speed matches no key, for example "75", FirstOrDefault returns a
            // default pair whose Key is 0, so "No limit" is selected.
            var selectedKeyValuePair = this.ThrottleOptionList.FirstOrDefault(d => d.Key == throttleSpeed);
            this.ThrottleOptionComboBox.SelectedValue = selectedKeyValuePair.Key;

        }
        private void ThrottleOptionComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var cmb = sender as ComboBox;

                //sets the db with the selected key
                int selectedIndex = cmb.SelectedIndex;
                // When nothing is selected, SelectedIndex is -1 and ElementAt throws, so nothing
                // is stored.
                int value = this.ThrottleOptionList.ElementAt(selectedIndex).Key;
                
                KeyValueStore.InstanceKeyValueStore.SetVariable("THROTTLE_SPEED", value.ToString());

                //update the throttle speed
                Uploader.Cloud.ThrottledStream.MaximumBytesPerSecond = 1000*value;

                cmb.IsDropDownOpen = false; //work around to not see a highlighted row after a selection is made.
            }
            catch (Exception)
            {
                
            }
        }

        private void UpdateCheckboxStates()
        {
            string isFWUpdateEnabled = KeyValueStore.InstanceKeyValueStore.GetVariable("FW_UPDATE_ENABLED");
            // An absent flag counts as enabled.
            var updateEnabled = isFWUpdateEnabled == null || Convert.ToBoolean(isFWUpdateEnabled);
            this.FWUpdateEnabled.IsChecked = updateEnabled;
            this.FWUpdateEnabled.IsEnabled = true;
        }

        private void ToggleFWUpdateEnabled_Click(object sender, RoutedEventArgs e)
        {
            string isFWUpdateEnabled = KeyValueStore.InstanceKeyValueStore.GetVariable("FW_UPDATE_ENABLED");
            var fwUpdateEnabled = isFWUpdateEnabled == null || Convert.ToBoolean(isFWUpdateEnabled);
            // The stored flag is inverted, not the checkbox state; bool.ToString writes "True" or
            // "False", which Convert.ToBoolean reads back.
            KeyValueStore.InstanceKeyValueStore.SetVariable("FW_UPDATE_ENABLED", (!fwUpdateEnabled).ToString());
            this.UpdateCheckboxStates();
        }
    }
}
