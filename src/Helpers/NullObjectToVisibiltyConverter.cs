/*
 * WPF binding converter that collapses an element when the bound value is null and shows it for
 * any other value, including an empty string or false; ConvertBack returns null, so it suits
 * one-way bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SeldeRo.Helpers
{
    public class NullObjectToVisibiltyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return (Visibility.Collapsed);
            }
            else
            {
                return (Visibility.Visible);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
