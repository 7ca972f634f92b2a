/*
 * Lists a device's mouse assignments, one row per assignment, and opens an editor page for the
 * tapped row. The device constructor starts SetupPage, which switches the device to config mode
 * and reads the assignments off the UI thread, then builds the rows on the UI thread. OnAppearing
 * re-reads the assignments and refreshes each row's detail text, so edits show up after returning
 * from the editor. A timeout or invalid-operation error from the device goes to HandleDisconnect,
 * which alerts, disposes the device and pops to the root page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Acr.UserDialogs;
using briveDor;
using briveDor.Parameters;

namespace fenteVex.Configuration.Mouse
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MousePage : ContentPage
    {
        /// <summary>
        /// Row i stands for the MouseAssignment whose value is i + 1; OnAppearing and
        /// Handle_ItemTapped both rely on this mapping.
        /// </summary>
        public ObservableCollection<BaseViewCellModel> Items { get; set; }

        /// <summary>
        /// Stays null with the parameterless constructor, and HandleDisconnect resets it to null
        /// once the link is lost.
        /// </summary>
        private briveDor.briveDor device;
        private int[] channelIndices;
        /// <summary>
        /// Filled by SetupPage and re-read by OnAppearing; while it is null, SetupPage's
        /// continuation builds no rows.
        /// </summary>
        private MouseAssignments mouseAssignments;

        public MousePage()
        {
            InitializeComponent();
            
            Items = new ObservableCollection<BaseViewCellModel>();
            BindingContext = this;
        }

        public MousePage(briveDor.briveDor device)
        {
            InitializeComponent();

            Items = new ObservableCollection<BaseViewCellModel>();
            BindingContext = this;

            this.device = device;
            SetupPage();
        }


        /// <summary>
        /// Can be called from SetupPage's worker thread; the null check skips the alert once the
        /// device has already been dropped.
        /// </summary>
        private async void HandleDisconnect()
        {
            // Device was disconnected - Either by communication error or BT service turned off
            if (device != null)
            {
                // The alert, the disposal and the navigation run on the main thread because the
                // caller may be a background task.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["comm_failure_message"], (string)Application.Current.Resources["comm_failure_title"]);

                    // Guards against disposing a device that is already disposed.
                    if (!device.IsDisposed)
                        device.Dispose();

                    if (Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();

                    device = null;
                });
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Reloads only when rows exist, since an empty list has no detail text to update.
            if (Items != null && Items.Count > 0)
            {
                // Re-load mouse assignments; a lost link goes to the disconnect path, as in SetupPage.
                try
                {
                    mouseAssignments = await device.GetMouseAssignments();
                }
                catch (Exception e)
                {
                    if (e is TimeoutException || e is InvalidOperationException)
                    {
                        HandleDisconnect();
                        return;
                    }
                    throw;
                }

                // Writes to Items[i - 1], the inverse of the tap handler's 1 + index; for example,
                // the assignment with value 3 updates the third row.
                for (int i = (int)MouseAssignment.MUPDOWN; i < Enum.GetValues(typeof(MouseAssignment)).Length; i++)
                {
                    Channel? ch = mouseAssignments.IndexOfAssignment((MouseAssignment)i);
                    // The channel is shown one-based: channel 2 is formatted as 3 through the
                    // "channel" resource.
                    if (ch != null)
                        Items[i - 1].Detail = string.Format((string)Application.Current.Resources["channel"], 1 + (int)ch, string.Empty);
                    else
                        Items[i - 1].Detail = (string)Application.Current.Resources["assignment_none"];
                }
            }
        }

        private async void SetupPage()
        {
            // Device I/O runs on the thread pool, and the continuation runs on the constructor's
            // UI context so that Items is only changed there.
            Task.Run(async () =>
            {
                // Command device to enter Config mode
                try
                {
                    await device.SetMode(Mode.CONFIG);
                    mouseAssignments = await device.GetMouseAssignments();
                }
                catch (Exception e)
                {
                    if (e is TimeoutException || e is InvalidOperationException)
                        HandleDisconnect();
                    else
                        throw;
                }

            })
            .ContinueWith(t =>
            {
                // A failed read has gone to the disconnect path or faulted the task; no rows are built.
                if (mouseAssignments == null)
                    return;

                // Row labels are the resource values whose keys start with "mouse_". They are
                // paired by position with assignmentChannels, so their order must follow the enum
                // order.
                string[] keys = Application.Current.Resources.Where(kvp => kvp.Key.StartsWith("mouse_")).Select(kvp => (string)kvp.Value).ToArray();

                //  Get strings for channel-dependent assignments
                List<string> assignmentChannels = new List<string>();

                channelIndices = new int[mouseAssignments.Length];

                for (int i = (int)MouseAssignment.MUPDOWN; i < Enum.GetValues(typeof(MouseAssignment)).Length; i++)
                {
                    Channel? idx;

                    idx = mouseAssignments.IndexOfAssignment((MouseAssignment)i);
                    if (idx != null)
                        assignmentChannels.Add(string.Format((string)Application.Current.Resources["channel"], 1 + (int)idx, string.Empty));
                    else
                        assignmentChannels.Add((string)Application.Current.Resources["assignment_none"]);
                }

                // There must not be more labels than assignments, or assignmentChannels[i] is out
                // of range.
                for (int i = 0; i < keys.Length; i++)
                {
                    Items.Add(new BaseViewCellModel()
                    {
                        Label = keys[i],
                        Detail = assignmentChannels[i],
                    });
                    Items[i].IconFont = "Roboto";
                    Items[i].Icon = "❭";
                }

            },
            TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;

            // Turns the row position back into the enum value, for example the first row into 1.
            MouseAssignment assignment = (MouseAssignment)(1 + Items.IndexOf((BaseViewCellModel)e.Item));
            
            MouseAssignmentPage page = new MouseAssignmentPage(device, assignment);
            page.Title = ((BaseViewCellModel)e.Item).Label;
            
            // When this editor is popped, OnAppearing runs again and refreshes the details.
            await Navigation.PushAsync(page);

            ((ListView)sender).SelectedItem = null; // de-select the row
        }
    }
}
