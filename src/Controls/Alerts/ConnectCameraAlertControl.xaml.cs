using System.Windows;
using System.Windows.Controls;

namespace SeldeRo.Controls.Alerts
{
    /// <summary>
    /// Interaction logic for ConnectCameraAlertControl.xaml
    /// </summary>
    public partial class ConnectCameraAlertControl : AlertControlBase
    {
        /// <summary>
        /// This panel has no handlers of its own. Its XAML holds only the prompt text.
        /// </summary>
        public ConnectCameraAlertControl()
        {
            InitializeComponent();
        }
    }
}
