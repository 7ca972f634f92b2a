using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex
{
    /// <summary>
    /// Row for a SwitchCellModel: its caption and a switch bound two-way to IsToggled.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SwitchViewCell : ViewCell
    {
        public SwitchViewCell()
        {
            InitializeComponent();
        }
    }
}
