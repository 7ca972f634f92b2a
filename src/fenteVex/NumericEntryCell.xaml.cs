using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex
{
    /// <summary>
    /// Row for a NumericEntryCellModel: its caption and an entry with a numeric keyboard bound
    /// two-way to Text.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NumericEntryCell : ViewCell
    {
        public NumericEntryCell()
        {
            InitializeComponent();
        }
    }
}
