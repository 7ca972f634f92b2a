/*
 * Pairs a label and an entry with the cell's own Label and Text bindable properties, and copies
 * those values into them whenever the binding context changes. Each edit is cut down to its
 * leading run of at most ten ASCII characters. Writing the shortened text back fires the handler
 * again, which then finds nothing to change.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EntryCellThatWorks : ViewCell
	{
        /// <summary>
        /// Because zero characters is allowed, a match is always found at index 0: "abcdefghijkl"
        /// gives "abcdefghij", and "éa" gives the empty string.
        /// </summary>
        readonly Regex asciiRegEx = new Regex(@"[\x00-\x7F]{0,10}");
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly BindableProperty LabelProperty =
            BindableProperty.Create("Label", typeof(string), typeof(EntryCellThatWorks), "", BindingMode.OneWay);

        public static readonly BindableProperty TextProperty =
            BindableProperty.Create("Text", typeof(string), typeof(EntryCellThatWorks), "", BindingMode.TwoWay);

        public EntryCellThatWorks()
		{
			InitializeComponent();
            // The child controls resolve their bindings against this cell's properties rather than
            // the context the cell inherits.
            LabelText.BindingContext = this;
            EntryText.BindingContext = this;
            EntryText.TextChanged += Entry_TextChanged;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext != null)
            {
                LabelText.Text = this.Label;
                EntryText.Text = this.Text;
            }
        }


        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            Match match;

            if (e.NewTextValue != null)
            {
                match = asciiRegEx.Match(e.NewTextValue);
                if (match != null && match.Success)
                {
                    // Skipping equal text stops the write from raising TextChanged again without
                    // end.
                    if (match.Value != EntryText.Text)
                        EntryText.Text = match.Value;
                }
                else
                {
                    EntryText.Text = EntryText.Text.Substring(0, Math.Min(10, EntryText.Text.Length));
                }
            }
        }
    }
}
