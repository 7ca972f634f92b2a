using System;

using Acr.UserDialogs;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;

namespace fenteVex
{
    /// <summary>
    /// Asks for the dealer's e-mail and password. LoginResult is read when the popup disappears; closing
    /// it any other way than OK leaves a result that is not Ok.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPopupPage : PopupPage
    {
        public LoginResult LoginResult { get; private set; } = new LoginResult(false, string.Empty, string.Empty);

        public LoginPopupPage(string email)
        {
            InitializeComponent();
            EmailEntry.Text = email;
        }

        private async void OkButton_Clicked(object sender, EventArgs e)
        {
            LoginResult = new LoginResult(true, EmailEntry.Text, PasswordEntry.Text);
            await PopupNavigation.Instance.PopAsync();
        }

        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
