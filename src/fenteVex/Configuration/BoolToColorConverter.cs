using System;
using System.Globalization;
using Xamarin.Forms;

namespace fenteVex.Configuration
{
    class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-null parameter inverts the mapping, so true shows light gray instead of the
            // default color.
            if (parameter != null)
                return (!((bool)value)) ? Color.Default : Color.LightGray;
            else
                return ((bool)value) ? Color.Default : Color.LightGray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Light gray maps back to false, or to true when a parameter inverts the mapping, as
            // Convert maps them.
            if (parameter != null)
                return (Color)value == Color.LightGray;
            else
                return (Color)value != Color.LightGray;
        }
    }
}
