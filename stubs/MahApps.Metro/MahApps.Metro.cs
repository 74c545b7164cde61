// Stand-in for the MahApps.Metro library (not served here): only the members this program uses.
// MetroWindow is a plain WPF Window; ProgressRing is an indeterminate bar shown while IsActive.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(false, (d, e) => ((ProgressRing)d).Update()));

        public ProgressRing()
        {
            Update();
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private void Update()
        {
            IsIndeterminate = IsActive;
            Visibility = IsActive ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
