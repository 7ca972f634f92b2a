/*
 * Lets the user choose which device channel carries one mouse function. The list has a leading
 * descriptor row followed by one row per channel. The device constructor starts a background read
 * of sensor voltages, channel assignments and mouse assignments. When the read finishes, the rows
 * are built on the UI context, and the row of the channel that holds the function is checked. A
 * tap runs DidAssignSelection, which edits a local copy of the mouse assignments and may ask for
 * confirmation; the tapped row is then checked and the whole copy is written back to the device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using briveDor;
using briveDor.Parameters;
using System.Threading.Tasks;

namespace fenteVex.Configuration.Mouse
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MouseAssignmentPage : ContentPage
    {
        /// <summary>
        /// Set only by the device constructor; HandleDisconnect disposes it and sets it to null.
        /// </summary>
        briveDor.briveDor device;

        BaseViewCellModel currentSelection;
        /// <summary>
        /// Local copy of the per-channel mouse assignments, indexed by channel number minus one.
        /// DidAssignSelection edits it, and the whole copy goes to the device after each accepted
        /// tap.
        /// </summary>
        MouseAssignments tempAssignments;

        public ObservableCollection<BaseViewCellModel> Items { get; set; }

        /// <summary>
        /// Resource strings whose keys start with "assignment_", in the order the resource
        /// dictionary enumerates them. Entry 0 labels the descriptor row, and a channel
        /// assignment's numeric value picks its detail text.
        /// </summary>
        List<String> channelAssignmentsText;


        readonly MouseAssignment assignment;
        /// <summary>
        /// Channel that holds the function, or null when none does; its list row is this value plus
        /// one.
        /// </summary>
        Channel? assignedChannel;
        SensorVoltage[] sensorVoltages;
        ChannelAssignments channelAssignments;

        /// <summary>
        /// Builds a page with no device; SetupPage is not run, so the list stays empty.
        /// </summary>
        public MouseAssignmentPage()
        {
            InitializeComponent();
            Items = new ObservableCollection<BaseViewCellModel>();
            BindingContext = this;
        }

        /// <summary>
        /// SetupPage is not awaited, so the constructor returns before the device reads finish.
        /// </summary>
        public MouseAssignmentPage(briveDor.briveDor device, MouseAssignment assignment)
        {
            InitializeComponent();

            this.device = device;
            this.assignment = assignment;

            SetupPage();
        }

        /// <summary>
        /// Shows the failure alert on the main thread, disposes the device and returns to the root
        /// page. The null checks keep a second call, or a second queued callback, from running after
        /// the device has been cleared.
        /// </summary>
        void HandleDisconnect()
        {
            if (device != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await UserDialogs.Instance.AlertAsync(
                        (string)Application.Current.Resources["comm_failure_message"],
                        (string)Application.Current.Resources["comm_failure_title"]);

                    // A callback queued by an earlier failure may already have released the device.
                    if (device == null) return;

                    if (!device.IsDisposed) device.Dispose();

                    if (Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();

                    device = null;
                });
            }
        }

        private async void SetupPage()
        {
            // The device reads run off the UI thread. The continuation is scheduled on the
            // synchronization context captured here, so the list is built on the page's thread.
            Task.Run(async () =>
            {
                try
                {
                    // The reads run in order, and a timeout skips the ones after it.
                    sensorVoltages = (await device.GetSensorVoltages()).ToArray();
                    channelAssignments = await device.GetChannelAssignments();
                    tempAssignments = await device.GetMouseAssignments();
                }
                catch (TimeoutException)
                {
                    HandleDisconnect();
                }

            }).ContinueWith(t =>
            {
                // A failed read leaves tempAssignments, read last, null; no rows are built.
                if (tempAssignments == null)
                    return;

                Items = new ObservableCollection<BaseViewCellModel>();
                channelAssignmentsText = Application.Current.Resources
                    .Where(kvp => kvp.Key.StartsWith("assignment_"))
                    .Select(kvp => (string)kvp.Value)
                    .ToList();

                var descriptorCell = new BaseViewCellModel()
                {
                    Label = channelAssignmentsText[0]
                };
                Items.Add(descriptorCell);

                for (int i = 1; i <= Enum.GetValues(typeof(Channel)).Length; i++)
                {
                    var cell = new BaseViewCellModel();
                    cell.Label = string.Format((string)Application.Current.Resources["channel"], i, string.Empty);

                    // The channel's assignment value is used directly as an index, so value 0
                    // shows the same text as the descriptor row.
                    cell.Detail = channelAssignmentsText[(int)channelAssignments[i - 1]];
                    Items.Add(cell);
                }
                
                // A mouse function on no channel puts the check mark on the descriptor row.
                assignedChannel = tempAssignments.IndexOfAssignment(assignment);
                if (assignedChannel.HasValue)
                    SetCellChecked(Items[(int)assignedChannel.Value+1]); // +1 for descriptor cell

                else SetCellChecked(Items[0]);

                // BindingContext is set only after Items is filled, so bindings read the finished
                // collection.
                BindingContext = this;

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Clears the icon of the previously checked row, marks the given row and records it as
        /// currentSelection. Setting SelectedItem and then null leaves no row highlighted.
        /// </summary>
        void SetCellChecked(BaseViewCellModel cell)
        {
            if (currentSelection != null)
                currentSelection.Icon = string.Empty;

            cell.Icon = "✔";

            Menu.SelectedItem = currentSelection = cell;
            Menu.SelectedItem = null;
        }

        /// <summary>
        /// Row 0 means no channel and row n means channel n - 1. If DidAssignSelection declines,
        /// the previously checked row is checked again. The device write comes after the local
        /// edit, so after a timeout tempAssignments already holds the change.
        /// </summary>
        async void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            if (e.Item == null) return;

            var cell = e.Item as BaseViewCellModel;

            try
            {
                if (await DidAssignSelection(Items.IndexOf(cell)))
                {
                    SetCellChecked(cell);

                    await device.SetMouseAssignments(tempAssignments);
                }
                else SetCellChecked(currentSelection);
            }
            catch (Exception ex)
            {
                if (ex is TimeoutException || ex is InvalidOperationException)
                    HandleDisconnect();
                else throw;
            }
        }

        /// <summary>
        /// Edits tempAssignments for a tap on row selectedIndex and returns whether the choice
        /// stands. Only a declined confirmation returns false, and it leaves the assignments
        /// unchanged.
        /// </summary>
        async Task<bool> DidAssignSelection(int selectedIndex)
        {
            // test none
            if (selectedIndex == 0)
            { 
                // could be NONE already (field not assigned)
                if (assignedChannel.HasValue)
                    tempAssignments[(int)assignedChannel.Value] = MouseAssignment.NONE;

                assignedChannel = null;
                return true;
            }
            else if (tempAssignments[selectedIndex - 1] != MouseAssignment.NONE)
            {
                var config = new ConfirmConfig()
                {
                    Title = (string)Application.Current.Resources["warning"],
                };

                // The message gets the row number, which equals the channel number, and the
                // dialog's OK and Cancel labels.
                string message = string.Format((string)Application.Current.Resources["warning_mouse"],
                    selectedIndex,
                    config.OkText,
                    config.CancelText);

                config.SetMessage(message);

                if (await UserDialogs.Instance.ConfirmAsync(config))
                {
                    // de-assign whatever channel had this assignment
                    for (int i = 0; i < tempAssignments.Length; i++)
                    {
                        // Only the first channel holding this function is cleared before the
                        // function moves to the tapped channel.
                        if (tempAssignments[i] == assignment)
                        {
                            tempAssignments[i] = MouseAssignment.NONE;
                            break;
                        }
                    }

                    // The cast binds before the subtraction: tapping row 2 gives (Channel)2 - 1,
                    // channel value 1, so tempAssignments[1] is set.
                    assignedChannel = (Channel)selectedIndex-1;
                    tempAssignments[(int)assignedChannel.Value] = assignment;

                    return true;
                }
                else return false;
            }
            else
            {
                // de-assign whatever channel had this assignment
                for (int i = 0; i < tempAssignments.Length; i++)
                {
                    if (tempAssignments[i] == assignment)
                    {
                        tempAssignments[i] = MouseAssignment.NONE;
                        break;
                    }
                }

                // The target channel was free, so the function moves there without a prompt.
                assignedChannel = (Channel)selectedIndex - 1;
                tempAssignments[(int)assignedChannel.Value] = assignment;

                return true;
            }
        }
    }
}
