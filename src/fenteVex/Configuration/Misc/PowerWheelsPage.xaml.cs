/*
 * Lets the user view and change a briveDor device's tether flag, speed and output protocol. Each
 * time the page appears, SetupPage puts the device in CONFIG mode and reads its settings on a
 * background thread. Back on the UI thread it fills Items with a protocol group (unless the device
 * reports PW) and a misc group holding a tether switch and a speed slider. Edits to those cells
 * reach SetPWSettings, which writes the matching setting on a background thread. Timeouts and
 * invalid operations during device calls go to HandleDisconnect, which alerts once, disposes the
 * device and returns to the navigation root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using briveDor;
using briveDor.Parameters;
using Acr.UserDialogs;
using Xamarin.RangeSlider.Forms;

namespace fenteVex.Configuration.Misc
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PowerWheelsPage : ContentPage
    {
        /// <summary>
        /// Display labels for the protocols. List_ItemSelected maps a tapped label back to its key,
        /// so labels must stay unique. Every protocol name left in the selectable list needs an
        /// entry here, or the lookup while building the list throws.
        /// </summary>
        private static readonly Dictionary<Protocol, String> PROTOCOL_NAMES = new Dictionary<Protocol, String> {
            { Protocol.CHAIR, "Wheel Chair" },
            { Protocol.PROP, "Proportional" },
            { Protocol.PW, "Power Wheels" },
            { Protocol.SWITCH, "Switch" }
        };

        briveDor.briveDor device;
        List<String> availableProtocols;
        /// <summary>
        /// The protocol shown as checked and the one SetPWSettings writes; a tap in the protocol
        /// group replaces it.
        /// </summary>
        Protocol selectedProtocol;
        /// <summary>
        /// Protocol read at load; unlike selectedProtocol it is not changed by a tap, and it alone
        /// decides whether the protocol group is shown.
        /// </summary>
        Protocol currentiDriveProtocol;
        FirmwareVersion fwVer;
        bool isTethered;
        SwitchCellModel tetherView;
        StackedSliderViewCellModel speedView;

        /// <summary>
        /// Groups rebuilt by SetupPage each time the page appears; BindingContext is the page
        /// itself, so bindings resolve against these properties.
        /// </summary>
        public ObservableCollection<OptionGroup> Items { get; set; }
        /// <summary>
        /// Speed in whole percent; the auto-property raises no change notification, so the slider
        /// takes the value when its binding is set up.
        /// </summary>
        public float Speed { get; set; }

        /// <summary>
        /// Null until a device not set to PW has been loaded; List_ItemSelected ignores taps while
        /// it is null.
        /// </summary>
        OptionGroup protocolHeader = null;

        /// <summary>
        /// Leaves device null, so the first read in SetupPage throws a NullReferenceException.
        /// HandleDisconnect then finds no device, and no groups are built.
        /// </summary>
        public PowerWheelsPage()
        {
            InitializeComponent();

            Items = new ObservableCollection<OptionGroup>();

            BindingContext = this;
        }

        /// <summary>
        /// Keeps the device that every later read and write goes through.
        /// </summary>
        public PowerWheelsPage(briveDor.briveDor device) : base()
        {
            InitializeComponent();
            this.device = device;
            Items = new ObservableCollection<OptionGroup>();

            BindingContext = this;
        }

        /// <summary>
        /// Runs on every appearance, so returning to the page rereads the device and rebuilds the
        /// list.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            SetupPage();
        }

        private void HandleDisconnect()
        {
            // With no device there is nothing to dispose or report, so nothing is queued.
            if (device != null)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    // The first queued handler takes the device, so the device is disposed and
                    // the alert shown only once, even if several failures queue this handler.
                    briveDor.briveDor lostDevice = device;
                    device = null;
                    if (lostDevice == null)
                        return;
                    await UserDialogs.Instance.AlertAsync((String)Xamarin.Forms.Application.Current.Resources["comm_failure_message"], (String)Xamarin.Forms.Application.Current.Resources["comm_failure_title"]);
                    if (!lostDevice.IsDisposed)
                        lostDevice.Dispose();
                    // Leaves for the root only when the stack has pages to pop.
                    if (Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();
                });
            }
        }

        /// <summary>
        /// The cells take their starting values from the fields set by the reads. For that reason
        /// the reads run first, and the continuation runs on the captured UI context and checks
        /// loaded before building anything.
        /// </summary>
        async Task SetupPage()
        {
            // get briveDor data on a background thread
            bool loaded = false;
            Task.Run(async () =>
            {
                try
                {
                    await device.SetMode(Mode.CONFIG);
                    fwVer = await device.GetFirmwareVersion();
                    isTethered = await device.GetTether();
                    selectedProtocol = await device.GetProtocol();
                    var speed = await device.GetSpeed();
                    // The device keeps speed in hundredths of a percent and the slider shows whole
                    // percent, so a reading of 7500 becomes 75; SetPWSettings multiplies the slider
                    // value by 100 on the way back.
                    Speed = ((int)speed) / 100f;
                    currentiDriveProtocol = await device.GetProtocol();
                    loaded = true;
                }
                catch (Exception e)
                {
                    // These three exceptions count as a lost connection. Any other is rethrown and
                    // faults the task; the continuation still runs but finds loaded false.
                    if (e is TimeoutException || e is InvalidOperationException || e is NullReferenceException)
                        HandleDisconnect();
                    else
                        throw;
                }
            }).ContinueWith(t =>
            {   //Back on the UI thread
                // Nothing is built from a read that failed; HandleDisconnect leaves the page.
                if (!loaded)
                    return;
                // The groups of an earlier appearance are replaced, not repeated.
                Items.Clear();
                tetherView = new SwitchCellModel
                {
                    Label = (String)Xamarin.Forms.Application.Current.Resources["pw_tether"],
                    IsToggled = isTethered
                };

                //build list of selectable protocols based on what firmware version the briveDor is running
                availableProtocols = Enum.GetNames(typeof(Protocol)).ToList<String>();
                // On PW, only PW stays of the four named protocols. On firmware at or above
                // VER4_6, SWITCH and PROP stay; on older firmware, CHAIR stays. For example, older
                // firmware reporting SWITCH yields a list holding CHAIR, so no cell gets the check
                // mark.
                if (selectedProtocol == Protocol.PW)
                {
                    // if the briveDor is set to PW protocol, don't show any other options
                    availableProtocols.Remove("SWITCH");
                    availableProtocols.Remove("PROP");
                    availableProtocols.Remove("CHAIR");
                }
                else if (fwVer.Version >= briveDor.briveDor.VER4_6)
                {
                    availableProtocols.Remove("CHAIR");
                    availableProtocols.Remove("PW");
                }
                else
                {
                    availableProtocols.Remove("SWITCH");
                    availableProtocols.Remove("PROP");
                    availableProtocols.Remove("PW");
                }

                // misc options section
                var miscOptions = new OptionGroup((String)Xamarin.Forms.Application.Current.Resources["pw_misc"]);
                // A single-thumb slider from 0 to 100. The lower thumb is hidden and fixed at 0,
                // and the upper thumb carries the speed, shown as a whole number.
                speedView = new StackedSliderViewCellModel
                {
                    Label = (String)Xamarin.Forms.Application.Current.Resources["pw_speed"],
                    MaximumValue = 100,
                    MinimumValue = 0,
                    UpperLimit = 100,
                    LowerLimit = 0,
                    ShowThumbText = true,
                    TextFormat = "0",
                    UpperValue = Speed,
                    LowerValue = 0,
                    HideLowerThumb = true
                };
                miscOptions.Add(tetherView);
                miscOptions.Add(speedView);

                // briveDor output protocol section
                if (currentiDriveProtocol != Protocol.PW)  // BriveDor is not set to PW protocol
                {
                    protocolHeader = new OptionGroup((String)Xamarin.Forms.Application.Current.Resources["pw_output"]);
                    foreach (String protocol in availableProtocols)
                    {
                        // Parses the name back to the enum to look up its label; a name with no
                        // dictionary entry throws KeyNotFoundException here.
                        String protocolName = PROTOCOL_NAMES[(Protocol)Enum.Parse(typeof(Protocol), protocol)];
                        var cellIcon = "";
                        if ((Protocol)Enum.Parse(typeof(Protocol), protocol) == selectedProtocol)
                        {
                            cellIcon = "✔";
                        }

                        var cell = new BaseViewCellModel
                        {
                            Label = protocolName,
                            Icon = cellIcon
                        };
                        protocolHeader.Add(cell);
                    }
                    // The handler is added once, however often the page appears and the list is built.
                    List.ItemSelected -= List_ItemSelected;
                    List.ItemSelected += List_ItemSelected;
                    // Added before the misc group, so protocols are listed first.
                    Items.Add(protocolHeader);
                }

                Items.Add(miscOptions);

                // OneWay from the page's Speed, so slider moves never write Speed back.
                speedView.SetBinding(StackedSliderViewCellModel.UpperValueProperty, new Binding("Speed", BindingMode.OneWay, source: this));

                // Subscribed only after the cells have their starting values and binding, so
                // building the list sends nothing to the device. The cells are new on each
                // appearance, so earlier subscriptions stay on the discarded cells.
                speedView.PropertyChanged += SetPWSettings;
                tetherView.PropertyChanged += SetPWSettings;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Taps outside the protocol group only clear the selection. For a protocol tap, every
        /// other cell is unchecked and the tapped one checked. Each SetCellChecked call also starts
        /// a protocol write through SetPWSettings.
        /// </summary>
        async void List_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (protocolHeader != null && protocolHeader.Contains<object>(e.SelectedItem))
            {
                for (int i = 0; i < protocolHeader.Count; i++)
                {
                    if (e.SelectedItem != protocolHeader[i])
                        SetCellChecked((BaseViewCellModel)protocolHeader[i], false);
                    else
                    {
                        // Finds the protocol by matching the cell's label against PROTOCOL_NAMES,
                        // which is where the label came from.
                        selectedProtocol = PROTOCOL_NAMES.FirstOrDefault(x => x.Value == ((BaseViewCellModel)protocolHeader[i]).Label).Key;
                        SetCellChecked((BaseViewCellModel)protocolHeader[i], true);
                        // Awaited inside the loop, so cells after the chosen one are unchecked
                        // only once the alert is dismissed.
                        await UserDialogs.Instance.AlertAsync((String)Xamarin.Forms.Application.Current.Resources["pw_power_cycle_message"], (String)Xamarin.Forms.Application.Current.Resources["pw_power_cycle_title"]);
                    }
                }
            }
            // Clearing the selection lets the same row raise ItemSelected again when it is tapped
            // next.
            List.SelectedItem = null;
        }

        private void SetCellChecked(BaseViewCellModel cell, bool isChecked)
        {
            if (cell != null)
            {
                if (!isChecked)
                    cell.Icon = string.Empty;
                else
                    cell.Icon = "✔";
                // A protocol cell is neither tetherView nor speedView, so this call reaches the
                // SetProtocol branch. The non-null args pass SetPWSettings' null check.
                SetPWSettings(cell, new PropertyChangedEventArgs(string.Empty));
            }
        }

        /// <summary>
        /// Returns at once, because the write runs on a background thread and is not awaited;
        /// callers such as the loop in List_ItemSelected never wait for the device.
        /// </summary>
        async void SetPWSettings(object sender, PropertyChangedEventArgs e)
        {
            if (e != null)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        // A tether change of any property writes the tether; speed is written only
                        // once a drag completes, and speed changes mid-drag write nothing; every
                        // other sender falls through to SetProtocol.
                        if (sender == tetherView)
                            await device.SetTether(tetherView.IsToggled);
                        else if (sender == speedView && e.PropertyName == "DragCompleted" && speedView.DragCompleted)
                            await device.SetSpeed((PositivePercentage)(int)(speedView.UpperValue * 100));
                        else if (sender != speedView)
                            await device.SetProtocol(selectedProtocol);
                    }
                    catch (Exception ex)
                    {
                        // Timeouts and invalid operations end the session through
                        // HandleDisconnect; other exceptions are caught here and dropped.
                        if (ex is TimeoutException || ex is InvalidOperationException)
                            HandleDisconnect();
                    }
                });
            }
        }

        /// <summary>
        /// Sends the upper thumb's value straight to the device on a background thread, outside
        /// SetPWSettings and its DragCompleted check.
        /// </summary>
        private void RangeSliderControl_DragCompleted(object sender, System.EventArgs e)
        {
            RangeSlider rangeSlider = sender as RangeSlider;
            Task.Run(async () =>
            {
                // Uses the same scale as SetPWSettings: a slider value of 75 is sent as 7500.
                await device.SetSpeed((PositivePercentage)(int)(rangeSlider.UpperValue * 100));
            });
        }
    }
}
