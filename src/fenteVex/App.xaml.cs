using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex
{
    /// <summary>
    /// The Forms application: its resources hold every caption the pages read, and it starts on
    /// the main menu inside a navigation page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            // XAML trims an element's text, so the space that parts this note from "Channel N" is
            // added here.
            Resources["disconnected"] = " " + (string)Resources["disconnected"];
            MainPage = new NavigationPage(new MainPage());
        }
    }
}
