/*
 * Shows one row per device channel with its number, a disconnected marker and its current
 * assignment text, and opens an assignment page for the tapped row. The device constructor calls
 * SetupPage, which fetches sensor voltages and channel assignments off the UI thread and then
 * builds the rows on it. OnAppearing re-reads the assignments to refresh row details once rows
 * exist. Timeout and invalid-operation errors go to HandleDisconnect, which alerts, disposes the
 * device and pops to the root page.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using briveDor.Parameters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex.Configuration.Channels
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelsPage : ContentPage
    {
        /// <summary>
        /// Null when the parameterless constructor is used, and cleared by HandleDisconnect after a
        /// lost link.
        /// </summary>
        briveDor.briveDor device;
        /// <summary>
        /// Maps an assignment value, cast to int, to its display text, in the enumeration order of
        /// the "assignment_" resource keys.
        /// </summary>
        List<string> channelAssignmentsText;
        SensorVoltage[] sensorVoltages;
        ChannelAssignments channelAssignments;
       
        public ObservableCollection<BaseViewCellModel> Items { get; set; }

        /// <summary>
        /// Leaves device null and never calls SetupPage, so no rows are built.
        /// </summary>
        public ChannelsPage()
        {
            InitializeComponent();

            Items = new ObservableCollection<BaseViewCellModel>();
            BindingContext = this;
        }

        public ChannelsPage(briveDor.briveDor iDevice) {
            InitializeComponent();

            Items = new ObservableCollection<BaseViewCellModel>();
            BindingContext = this;
            device = iDevice;
            SetupPage();
        }

        protected async override void OnAppearing() {
            // Items is empty until SetupPage's continuation adds rows, so nothing is refreshed
            // before the first load finishes.
            if (Items.Count > 0) {
                ChannelAssignments assignments;
                try {
                    assignments = await device.GetChannelAssignments();
                } catch (Exception e) {
                    // A lost link goes to the disconnect path, as in SetupPage.
                    if (e is TimeoutException || e is InvalidOperationException) {
                        HandleDisconnect();
                        return;
                    }
                    throw;
                }

                // Row i shows assignment i, so the order of Items must match the device's channel
                // order.
                for (var i = 0; i < Items.Count; i++) {
                    Items[i].Detail = channelAssignmentsText[(int)assignments[i]];
                }
            }
        }

        async void SetupPage()
        {
            // Not awaited: SetupPage returns at once and binds the still-empty Items, and the rows
            // show up as the ObservableCollection raises its add notifications.
            Task.Run(async () =>
                {
                    try
                    {
                        sensorVoltages = (await device.GetSensorVoltages()).ToArray();
                        channelAssignments = await device.GetChannelAssignments();
                    }
                    catch (Exception e)
                    {
                        // HandleDisconnect marshals its own work to the main thread, so calling it
                        // from this background task is allowed.
                        if (e is TimeoutException || e is InvalidOperationException)
                            HandleDisconnect();
                        else throw;
                    }
                }).ContinueWith((t) =>
                {
                    // The continuation runs on the UI thread even when the fetch failed; then
                    // channelAssignments, read last, is still null and no rows are built.
                    if (channelAssignments == null)
                        return;

                    channelAssignmentsText = Application.Current.Resources.Where(kvp => kvp.Key.StartsWith("assignment_"))
                                                 .Select(kvp => (string)kvp.Value)
                                                 .ToList();

                    // i runs from 1 to the number of Channel values, so labels are 1-based while
                    // both fetched arrays are read at i - 1.
                    for (var i = 1; i <= Enum.GetValues(typeof(briveDor.Channel)).Length; i++)
                    {
                        var cell = new BaseViewCellModel
                        {
                            Label = string.Format((string)Application.Current.Resources["channel"], i, sensorVoltages[i - 1].State == briveDor.SensorVoltageState.DISCONNECTED ? (string)Application.Current.Resources["disconnected"] : string.Empty),
                            Detail = channelAssignmentsText[(int)channelAssignments[i - 1]],
                            IconFont = "Roboto",
                            Icon = "❭",
                        };

                        Items.Add(cell);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());

            ChannelList.ItemsSource = Items;
        }

        async void HandleDisconnect() {
            // Once device is cleared at the end of the queued work, further calls do nothing.
            if (device != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Acr.UserDialogs.UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["comm_failure_message"], (string)Application.Current.Resources["comm_failure_title"]);

                    if (!device.IsDisposed)
                        device.Dispose();

                    // Returns to the root page so no page keeps working with the disposed device.
                    if (Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();

                    device = null;
                });
            }
        }

        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;

            // The row's position in Items is the channel index passed on to the assignment page.
            int channelIndex = Items.IndexOf(e.Item as BaseViewCellModel);

            var channelAssignmentsPage = new ChannelAssignmentPage(device, channelIndex);
            channelAssignmentsPage.Title = (e.Item as BaseViewCellModel).Label;

            // Clearing the selection after the push keeps the row from staying highlighted.
            await Navigation.PushAsync(channelAssignmentsPage);
            ((ListView)sender).SelectedItem = null;
        }
    }
}
