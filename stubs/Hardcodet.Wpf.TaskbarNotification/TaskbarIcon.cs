// Stand-in for Hardcodet.Wpf.TaskbarNotification (not served here): the tray icon, handed on to
// the WinForms NotifyIcon. Right click opens the WPF ContextMenu; left click raises TrayLeftMouseUp.
// The icon is removed when the application exits.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public class TaskbarIcon : FrameworkElement
    {
        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            "ToolTipText", typeof(string), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).UpdateText()));

        public static readonly RoutedEvent TrayLeftMouseUpEvent = EventManager.RegisterRoutedEvent(
            "TrayLeftMouseUp", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        private Forms.NotifyIcon notifyIcon;

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            // The icon leaves the notification area when the application exits.
            if (Application.Current != null)
                Application.Current.Exit += (sender, e) => RemoveTaskbarIcon();
        }

        public string ToolTipText
        {
            get { return (string)GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        public event RoutedEventHandler TrayLeftMouseUp
        {
            add { AddHandler(TrayLeftMouseUpEvent, value); }
            remove { RemoveHandler(TrayLeftMouseUpEvent, value); }
        }

        public void CreateTaskbarIcon()
        {
            if (notifyIcon != null) return;
            // The icon is always the generic application icon here, whereas Hardcodet's
            // TaskbarIcon shows the image set through its IconSource property.
            notifyIcon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };
            notifyIcon.MouseUp += OnMouseUp;
            UpdateText();
        }

        public void RemoveTaskbarIcon()
        {
            if (notifyIcon == null) return;
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            notifyIcon = null;
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            if (notifyIcon != null)
                notifyIcon.ShowBalloonTip(5000, title, message, (Forms.ToolTipIcon)symbol);
        }

        private void UpdateText()
        {
            // NotifyIcon.Text is limited to 63 characters.
            if (notifyIcon != null && ToolTipText != null)
                notifyIcon.Text = ToolTipText.Length > 63 ? ToolTipText.Substring(0, 63) : ToolTipText;
        }

        private void OnMouseUp(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                RaiseEvent(new RoutedEventArgs(TrayLeftMouseUpEvent, this));
            }
            else if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
            {
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            }
        }
    }
}
