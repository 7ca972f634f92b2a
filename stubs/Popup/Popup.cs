// Stands in for Rg.Plugins.Popup: PopupPage and the popup stack. Nothing is drawn; the host shows
// the top popup as the screen. Pushing a popup sends its Appearing, popping it its Disappearing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        /// <summary>
        /// Nothing to bind: the popup stack lives in PopupNavigation.
        /// </summary>
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
        }
    }
}

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        private readonly List<PopupPage> stack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        /// <summary>
        /// The open popups, bottom first.
        /// </summary>
        public IReadOnlyList<PopupPage> PopupStack => stack.AsReadOnly();

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                stack.Add(page);
                page.SendAppearing();
            });
        }

        public Task PopAsync(bool animate = true)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                if (stack.Count == 0)
                    throw new InvalidOperationException("No popup page to pop.");
                PopupPage page = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                page.SendDisappearing();
            });
        }
    }
}
