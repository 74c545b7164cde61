/*
 * Shows a modal or modeless alert described by a UserAlertWindowSettings object. Show rejects null
 * settings and passes them to ShowEx, which sets the owner, puts one alert control chosen by
 * AlertType into AlertControlHolder, copies the texts and user object onto it and subscribes the
 * two button handlers. The holder's first child is the control that AlertControl, Escape handling
 * and handler removal all work on. When the window unloads, the handlers are unsubscribed and the
 * holder is emptied.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using SeldeRo.Controls.Alerts;

namespace SeldeRo
{
    /// <summary> 
    /// Interaction logic for UserAlertWindow.xaml 
    /// </summary> 
    public partial class UserAlertWindow : MetroWindow
    {

        /// <summary>
        /// Registered with a default of false; because DataContext is the window itself, the XAML
        /// can bind to IsLoading directly.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register("IsLoading", typeof(Boolean), typeof(UserAlertWindow), new PropertyMetadata(false));
        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        public UserAlertWindowSettings Settings { get; set; }
        /// <summary>
        /// Returns None until settings have been given.
        /// </summary>
        public UserAlertType AlertType
        {
            get
            {
                if (Settings == null)
                {
                    return UserAlertType.None;
                }

                return Settings.AlertType;
            }
        }

        private AlertControlBase AlertControl
        {
            get
            {
                if (AlertControlHolder.Children.Count > 0)
                {
                    return (AlertControlBase)AlertControlHolder.Children[0];
                }

                return null;
            }
        }

        public UserAlertWindow()
        {
            InitializeComponent();
            DataContext = this;
            Unloaded += UserAlertWindow_Unloaded;
            // PreviewKeyDown lets the window see Escape before the alert control does.
            PreviewKeyDown += new KeyEventHandler(this.OnKeyPressed);
        }

        internal void OnKeyPressed(object sender, KeyEventArgs e)
        {
            
            switch (e.Key)
            {
                case Key.Escape:
                    this.OnEscapeKeyPressed();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Escape stands for button 1 only in a single-button alert, one with handler 1 set and
        /// handler 2 null; it then calls handler 1 with the alert control as sender and the
        /// settings' user object in the event args. With two handlers, or none, Escape does
        /// nothing.
        /// </summary>
        internal virtual void OnEscapeKeyPressed()
        {
            if (Settings != null)
            {
                if (Settings.Button1ClickEventHandler != null && Settings.Button2ClickEventHandler == null && AlertControlHolder.Children.Count > 0)
                {
                    Settings.Button1ClickEventHandler(AlertControlHolder.Children[0], new AlertControlBase.AlertEventArgs(Settings.UserObject));
                }
            }
        }

        private void UserAlertWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // The handler removes itself so cleanup runs once.
            Unloaded -= this.UserAlertWindow_Unloaded;
            RemoveButtonHandlers();
            AlertControlHolder.Children.Clear();
        }

        public static UserAlertWindow Show(UserAlertWindowSettings windowSettings)
        {
            if (windowSettings == null)
            {
                throw new ArgumentNullException("No Window Settings provided");
            }

            return new UserAlertWindow().ShowEx(windowSettings);
        }

        public UserAlertWindow ShowEx(UserAlertWindowSettings windowSettings)
        {
            Settings = windowSettings;

            // Assigning an owner can throw, for example when the owner window has never been
            // shown; the exception is swallowed and the alert is shown without an owner.
            try
            {
                Owner = windowSettings.Owner;
            }
            catch (Exception)
            {
            }

            // Settings already holds the new settings here, so this removes the new handlers from
            // any control still in the holder before SetupAlertControl replaces it.
            RemoveButtonHandlers();
            AlertControlBase alertControl = SetupAlertControl(windowSettings.AlertType);
            alertControl.AlertTitleText = windowSettings.TitleText;
            alertControl.AlertDescriptionText = windowSettings.DescriptionText;
            alertControl.UserObject = windowSettings.UserObject;

            alertControl.Button1Title = windowSettings.Button1Title;
            alertControl.Button2Title = windowSettings.Button2Title;

            alertControl.Button1ClickEvent += windowSettings.Button1ClickEventHandler;
            alertControl.Button2ClickEvent += windowSettings.Button2ClickEventHandler;

            if (windowSettings.IsModal)
            {
                // ShowDialog blocks until the alert closes, so a modal caller gets the window back
                // only after it has closed; Show returns at once.
                this.ShowDialog();
            }
            else
            {
                this.Show();
            }

            return this;
        }

        /// <summary>
        /// Nothing happens when the holder is empty; a control only exists after ShowEx has set
        /// Settings, so Settings is not null here.
        /// </summary>
        private void RemoveButtonHandlers()
        {
            AlertControlBase alertControl = AlertControl;
            if (alertControl != null)
            {
                if (Settings.Button1ClickEventHandler != null)
                {
                    alertControl.Button1ClickEvent -= Settings.Button1ClickEventHandler;
                }
                if (Settings.Button2ClickEventHandler != null)
                {
                    alertControl.Button2ClickEvent -= Settings.Button2ClickEventHandler;
                }
            }
        }

        protected AlertControlBase SetupAlertControl(UserAlertType alertType)
        {
            // Clearing first keeps exactly one alert control in the holder; the added control is
            // then read back through AlertControl.
            AlertControlHolder.Children.Clear();

            switch (alertType)
            {
                case UserAlertType.ConnectCamera:
                    AlertControlHolder.Children.Add(new ConnectCameraAlertControl { Window = this });
                    break;

                // Information and RetryOnError share one control; only the titles and handlers
                // passed in set them apart. Settings that name no type get the same control.
                case UserAlertType.None:
                case UserAlertType.Information:
                case UserAlertType.RetryOnError:
                    AlertControlHolder.Children.Add(new GenericRetryAlertControl { Window = this });
                    break;
            }

            return AlertControl;
        }

        public enum UserAlertType
        {
            None,
            Information,
            RetryOnError,
            ConnectCamera
        }

        public class UserAlertWindowSettings
        {
            public Window Owner { get; set; }

            public UserAlertType AlertType { get; set; }

            public String TitleText { get; set; }

            public String DescriptionText { get; set; }

            public String Button1Title { get; set; }

            public String Button2Title { get; set; }

            public Object UserObject { get; set; }

            public EventHandler<AlertControlBase.AlertEventArgs> Button1ClickEventHandler { get; set; }

            public EventHandler<AlertControlBase.AlertEventArgs> Button2ClickEventHandler { get; set; }

            public Boolean IsModal { get; set; }

            public UserAlertWindowSettings()
            {
            }

            /// <summary>
            /// Owner and alert type are the two values every alert needs; texts, handlers and
            /// IsModal are set through the properties.
            /// </summary>
            public UserAlertWindowSettings(Window owner, UserAlertType alertType) : this()
            {
                this.Owner = owner;
                this.AlertType = alertType;
            }
        }
    }
}
