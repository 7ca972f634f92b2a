/*
 * Turns a boolean into the firmware-status text held in the application resources: true gives the
 * up-to-date string and false gives the update-available string.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace fenteVex.Configuration
{
    class BoolToFWUpdateStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value
                ? (string)Application.Current.Resources["fwu_uptodate"]
                : (string)Application.Current.Resources["fwu_available"];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
