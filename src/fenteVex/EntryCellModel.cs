/*
 * Declares a string Text bindable property for this cell model, defaulting to empty and binding
 * one way unless a binding overrides it.
 */
using Xamarin.Forms;

namespace fenteVex
{
    public class EntryCellModel : CellModel
    {
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly BindableProperty TextProperty =
            BindableProperty.Create("Text", typeof(string), typeof(EntryCellModel), string.Empty, BindingMode.OneWay);
    }
}
