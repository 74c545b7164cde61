/*
 * A retry alert panel whose two button handlers forward each click to the base class's matching
 * raise method, passing the control itself as the sender of the raised event.
 */
using System.Windows;
using System.Windows.Controls;

namespace SeldeRo.Controls.Alerts
{
    /// <summary>
    /// Interaction logic for GenericRetryAlertControl.xaml
    /// </summary>
    public partial class GenericRetryAlertControl : AlertControlBase
    {
        public GenericRetryAlertControl()
        {
            InitializeComponent();
        }

        private void Button1_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            RaiseButton1ClickEvent(this);
        }

        private void Button2_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            RaiseButton2ClickEvent(this);
        }
    }
}
