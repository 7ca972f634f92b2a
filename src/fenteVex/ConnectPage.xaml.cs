/*
 * Lists the port names reported by a port watcher that runs only while this page is on screen. A
 * tap connects to the chosen port, disposes the previous device and pops the page. OnAppearing
 * creates the watcher asynchronously and OnDisappearing disposes it. Its events add or remove rows
 * on the main thread, matching rows by label. Listeners get the new device through
 * OnDeviceChanged, raised after the pop. A failed connection only shows an alert and keeps the old
 * device.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using Acr.UserDialogs;
using briveDor.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex
{
    /// <summary>
    /// Lists the controllers the port watcher finds and connects the one tapped.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectPage : ContentPage
    {
        /// <summary>
        /// Not readonly: replaced on each successful connection.
        /// </summary>
        private briveDor.briveDor device;
        /// <summary>
        /// Null until Create completes and again after OnDisappearing; taps are ignored while it is
        /// null.
        /// </summary>
        private briveDorPortWatcher watcher;

        public ObservableCollection<BaseViewCellModel> Items { get; set; }

        public event EventHandler<DeviceChangedEventArgs> OnDeviceChanged;

        public ConnectPage(briveDor.briveDor device)
        {
            InitializeComponent();

            this.device = device;
            Items = new ObservableCollection<BaseViewCellModel>();
            BindingContext = this;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // A new watcher is created on each appearance, because OnDisappearing disposes the
            // previous one.
            watcher = await briveDorPortWatcher.Create();
            watcher.PortAddedOrRemoved += Watcher_PortAddedOrRemoved;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Scanning stops once the page is left; a connected device no longer needs the watcher.
            watcher?.Dispose();
            watcher = null;
        }

        /// <summary>
        /// Raised on the watcher's task, so the rows are changed on the main thread.
        /// </summary>
        private void Watcher_PortAddedOrRemoved(object sender, PortAddedOrRemovedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Each row's label is the port name, which is later passed to Connect.
                foreach (string name in e.AddedPorts)
                    Items.Add(new BaseViewCellModel { Label = name, IconFont = "Roboto", Icon = "❭" });
                // Removal is by label and takes the first match only; an unknown name gives null,
                // and Remove(null) leaves the list unchanged.
                foreach (string name in e.RemovedPorts)
                    Items.Remove(Items.FirstOrDefault(x => x.Label == name));
            });
        }

        private async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null || watcher == null)
                return;

            ((ListView)sender).SelectedItem = null;
            try
            {
                // Connecting comes before disposing the old device, so a failed attempt leaves the
                // current connection in place.
                briveDor.briveDor connected = await watcher.Connect(((BaseViewCellModel)e.Item).Label);

                // Only one controller is connected at a time.
                if (device != null && !device.IsDisposed)
                    device.Dispose();
                device = connected;

                // Handlers of OnDeviceChanged run only after the pop has completed.
                await Navigation.PopAsync();
                OnDeviceChanged?.Invoke(this, new DeviceChangedEventArgs(device));
            }
            catch (Exception)
            {
                // Every exception ends here, not only communication ones; the rows stay, so
                // another port can be tapped.
                await UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["comm_failure_message"],
                                                      (string)Application.Current.Resources["comm_failure_title"]);
            }
        }
    }
}
