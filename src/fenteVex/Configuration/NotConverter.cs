/*
 * Value converter that logically inverts a boolean binding in both directions, so a view can bind
 * to the opposite of a flag.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace fenteVex.Configuration {
    class NotConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
    }
}
