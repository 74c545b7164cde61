/*
 * Base class for alert user controls that show a title, a description and two buttons. Their texts
 * are WPF dependency properties, so XAML can bind to them. The protected raise methods fire the
 * two click events with the control as sender. Each event wraps UserObject, a value that whoever
 * shows the alert can attach, in AlertEventArgs, so listeners can tell which item the alert was
 * about.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SeldeRo.Controls.Alerts
{
    public class AlertControlBase : UserControl
    {
        /// <summary>
        /// Holds the UserObject value as it was at the moment the click event was raised.
        /// </summary>
        public class AlertEventArgs : EventArgs
        {
            public object UserObject { get; set; }

            public AlertEventArgs(object userObject)
            {
                UserObject = userObject;
            }
        }

        public event EventHandler<AlertEventArgs> Button1ClickEvent;
        public event EventHandler<AlertEventArgs> Button2ClickEvent;

        public string Button1Title
        {
            get { return (string)GetValue(Button1TitleProperty); }
            set { SetValue(Button1TitleProperty, value); }
        }

        /// <summary>
        /// Registered with a null default, so a caption stays null until it is set, and the
        /// getter's cast to string still succeeds.
        /// </summary>
        public static readonly DependencyProperty Button1TitleProperty =
            DependencyProperty.Register("Button1Title", typeof(string), typeof(AlertControlBase), new PropertyMetadata(null));

        public string Button2Title
        {
            get { return (string)GetValue(Button2TitleProperty); }
            set { SetValue(Button2TitleProperty, value); }
        }

        public static readonly DependencyProperty Button2TitleProperty =
            DependencyProperty.Register("Button2Title", typeof(string), typeof(AlertControlBase), new PropertyMetadata(null));

        public string AlertTitleText
        {
            get { return (string)GetValue(AlertTitleTextProperty); }
            set { SetValue(AlertTitleTextProperty, value); }
        }

        public static readonly DependencyProperty AlertTitleTextProperty =
            DependencyProperty.Register("AlertTitleText", typeof(string), typeof(AlertControlBase), new PropertyMetadata(null));

        public string AlertDescriptionText
        {
            get { return (string)GetValue(AlertDescriptionTextProperty); }
            set { SetValue(AlertDescriptionTextProperty, value); }
        }

        public static readonly DependencyProperty AlertDescriptionTextProperty =
            DependencyProperty.Register("AlertDescriptionText", typeof(string), typeof(AlertControlBase), new PropertyMetadata(null));

        /// <summary>
        /// This is a plain property rather than a dependency property, so it can't be bound. It is
        /// read again each time a click event is raised.
        /// </summary>
        public object UserObject { get; set; }
        public Window Window { get; set; }


        protected void RaiseButton1ClickEvent(AlertControlBase alertControl)
        {
            // The event field is null when nothing has subscribed, so this check avoids a
            // NullReferenceException.
            if (Button1ClickEvent != null)
            {
                Button1ClickEvent(this, new AlertEventArgs(UserObject));
            }
        }

        protected void RaiseButton2ClickEvent(AlertControlBase alertControl)
        {
            // Same null check as the first button, so the second click event only fires when a
            // handler is attached.
            if (Button2ClickEvent != null)
            {
                Button2ClickEvent(this, new AlertEventArgs(UserObject));
            }
        }
    }
}
