// Stand-in for Xceed.Wpf.Toolkit (not served here): a TextBox that shows its Watermark while empty.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
            "Watermark", typeof(object), typeof(WatermarkTextBox),
            new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateWatermark()));

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateWatermark();
        }

        private void UpdateWatermark()
        {
            // Xceed's control hides the watermark on focus unless KeepWatermarkOnGotFocus is set.
            // This stub shows it regardless of focus and paints it into Background, replacing or
            // clearing any Background that was set.
            if (string.IsNullOrEmpty(Text) && Watermark != null)
            {
                var label = new TextBlock { Text = Watermark.ToString(), Foreground = Brushes.Gray, Margin = new Thickness(3, 1, 0, 0) };
                Background = new VisualBrush(label) { AlignmentX = AlignmentX.Left, Stretch = Stretch.None };
            }
            else
            {
                ClearValue(BackgroundProperty);
            }
        }
    }
}
