using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Acr.UserDialogs;
using briveDor;
using briveDor.Connectivity;
using briveDor.Parameters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex.Configuration.Channels
{
    /// <summary>
    /// Lists the functions a channel can take, checks the channel's current one, and writes the one tapped.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelAssignmentPage : ContentPage
    {
        briveDor.briveDor device;
        readonly int channelIndex;
        ChannelAssignments channelAssignments;
        BaseViewCellModel currentSelection;

        public ObservableCollection<BaseViewCellModel> Items { get; set; }

        public ChannelAssignmentPage(briveDor.briveDor device, int channelIndex)
        {
            InitializeComponent();

            this.device = device;
            this.channelIndex = channelIndex;
            Items = new ObservableCollection<BaseViewCellModel>();
            BindingContext = this;
            SetupPage();
        }

        void HandleDisconnect()
        {
            if (device != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["comm_failure_message"],
                                                          (string)Application.Current.Resources["comm_failure_title"]);

                    if (!device.IsDisposed)
                        device.Dispose();

                    if (Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();

                    device = null;
                });
            }
        }

        void SetupPage()
        {
            Task.Run(async () =>
            {
                try
                {
                    channelAssignments = await device.GetChannelAssignments();
                }
                catch (Exception e)
                {
                    if (e is TimeoutException || e is InvalidOperationException)
                        HandleDisconnect();
                    else throw;
                }
            }).ContinueWith(t =>
            {
                // The "assignment_" resources follow ChannelAssignment's order, so a row's index is its
                // function.
                foreach (string text in Application.Current.Resources.Where(kvp => kvp.Key.StartsWith("assignment_")).Select(kvp => (string)kvp.Value))
                    Items.Add(new BaseViewCellModel { Label = text });

                if (channelAssignments != null)
                    SetCellChecked(Items[(int)channelAssignments[channelIndex]]);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void SetCellChecked(BaseViewCellModel cell)
        {
            if (currentSelection != null)
                currentSelection.Icon = string.Empty;

            cell.Icon = "✔";
            currentSelection = cell;
        }

        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null || channelAssignments == null)
                return;

            ((ListView)sender).SelectedItem = null;
            var cell = (BaseViewCellModel)e.Item;

            try
            {
                // The indexer validates the whole set and leaves it unchanged when the mix is illegal.
                channelAssignments[channelIndex] = (ChannelAssignment)Items.IndexOf(cell);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, (string)Application.Current.Resources["warning"]);
                return;
            }

            try
            {
                await device.SetChannelAssignments(channelAssignments);
                SetCellChecked(cell);
            }
            catch (Exception ex)
            {
                if (ex is TimeoutException || ex is InvalidOperationException || ex is NackException)
                    HandleDisconnect();
                else throw;
            }
        }
    }
}
