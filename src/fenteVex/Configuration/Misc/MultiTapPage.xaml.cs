/*
 * Lets the user read and change a device's multi-tap settings: an on/off state plus input and
 * output times kept in milliseconds. Each time the page appears, SetupPage switches the device to
 * config mode and reads the settings on a worker task. It then builds a switch cell and two slider
 * cells on the UI thread. The sliders show seconds through PercentageToFloatConverter and bind
 * two-way to InputValue and OutputValue, which write into the shared mt object. A toggle or a
 * finished drag copies all three values into mt and sends it back with SetMultiTap, with
 * isSettingValues blocking overlapping writes; a TimeoutException, NackException or
 * InvalidOperationException during a write unhooks the handlers, empties the list and goes through
 * HandleDisconnect.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using briveDor;
using briveDor.Parameters;
using briveDor.Connectivity;
using Acr.UserDialogs;
using Xamarin.RangeSlider.Forms;


namespace fenteVex.Configuration.Misc
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultiTapPage : ContentPage
    {
        briveDor.briveDor device;
        MultiTap mt;
        /// <summary>
        /// Set while a write to the device is under way, so that other edits arriving meanwhile
        /// start no second write.
        /// </summary>
        bool isSettingValues = false;

        SwitchCellModel switchView;
        StackedSliderViewCellModel inputView;
        StackedSliderViewCellModel outputView;

        RangeSlider inputSlider;
        RangeSlider outputSlider;

        /// <summary>
        /// Bound from the XAML through BindingContext; it holds the switch cell first, then the
        /// input and output slider cells.
        /// </summary>
        public ObservableCollection<CellModel> Items { get; set; }

        /// <summary>
        /// Input time in milliseconds as a float, the unit the input slider binding works in before
        /// the converter turns it into seconds.
        /// </summary>
        public float InputValue
        {
            get
            {
                return (float)mt.InputTime_ms;
            }
            set
            {
                // NaN is ignored. Other values are rounded to a whole millisecond by
                // Convert.ToUInt32, so 1234.6 becomes 1235, and a negative value would make it
                // throw OverflowException.
                if (!Single.IsNaN(value))
                    mt.InputTime_ms = Convert.ToUInt32(value);
            }
        }

        /// <summary>
        /// Same conversion as InputValue, for the output time.
        /// </summary>
        public float OutputValue
        {
            get
            {
                return (float)mt.OutputTime_ms;
            }
            set
            {
                if (!Single.IsNaN(value))
                    mt.OutputTime_ms = Convert.ToUInt32(value);
            }
        }

        /// <summary>
        /// Leaves device null, so the read in SetupPage fails inside its task and the page builds
        /// no cells.
        /// </summary>
        public MultiTapPage()
        {
            InitializeComponent();

            Items = new ObservableCollection<CellModel>();

            BindingContext = this;
        }
        /// <summary>
        /// Keeps the connected device for reading and writing; the page lets go of it only through
        /// HandleDisconnect.
        /// </summary>
        public MultiTapPage(briveDor.briveDor device)
        {
            InitializeComponent();

            this.device = device;

            Items = new ObservableCollection<CellModel>();

            BindingContext = this;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // Not awaited, so the appearance finishes at once and the cells arrive when the device
            // read completes. Each appearance reads the settings from the device again.
            SetupPage();
        }


        /// <summary>
        /// Only acts while a device is held; device is cleared at the end of the main-thread
        /// callback, so calls made after that, and callbacks queued before it that run later, do
        /// nothing beyond the alert.
        /// </summary>
        void HandleDisconnect()
        {
            if (device != null)
            {
                // notify an unknown error, disconnect, and return to the root page
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Closes any loading indicator left open so that it does not cover the alert
                    // below.
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["comm_failure_message"],
                                                    (string)Application.Current.Resources["comm_failure_title"]);

                    // A callback queued by an earlier failure may already have released the device.
                    if (device == null)
                        return;

                    // Guarded because another path may already have disposed the device.
                    if (!device.IsDisposed)
                        device.Dispose();

                    // Returns to the root page, and skips the pop when the navigation stack is
                    // empty.
                    if (Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();

                    device = null;
                });
            }
        }

        /// <summary>
        /// The device read runs off the UI thread. The continuation runs on the caller's
        /// synchronization context, which is the UI thread when called from OnAppearing, because it
        /// changes the bound Items list. Only a TimeoutException is caught; any other failure
        /// faults the task, and the continuation still runs and finds mt null.
        /// </summary>
        async Task SetupPage()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Config mode is entered before the settings are read.
                    await device.SetMode(Mode.CONFIG);

                    mt = await device.GetMultiTap();
                }
                catch (TimeoutException)
                {
                    HandleDisconnect();
                }
            }).ContinueWith(t =>
            {
                // A failed read leaves mt null (the timeout went to the disconnect path); no cells
                // are built. The cells of an earlier appearance are replaced, not repeated.
                if (mt == null)
                    return;
                Items.Clear();

                switchView = new SwitchCellModel
                {
                    Label = (string)Application.Current.Resources["mt_toggle"],
                    IsToggled = mt.State == MultiTapState.ENABLED
                };

                // One handler serves all three cells and filters the events by property name.
                switchView.PropertyChanged += SetDoubleTapSettings;
                Items.Add(switchView);

                // Input range is 0 to 5 seconds; only the upper thumb is shown, and it acts as the
                // single value.
                inputView = new StackedSliderViewCellModel() //slider for input
                {
                    Label = (string)Application.Current.Resources["mt_input"],
                    MaximumValue = 5,
                    MinimumValue = 0,
                    UpperLimit = 5,
                    LowerLimit = 0,
                    ShowThumbText = true,
                    TextFormat = "0.00sec",
                    UpperValue = 5
                };

                inputView.HideLowerThumb = true;
                inputView.HideUpperThumb = false;
                // On attach, the two-way binding brings in the device's input time, so 1500 ms
                // shows as 1.50 sec in place of the default UpperValue of 5. Moving the slider
                // multiplies its value back to milliseconds and stores it in mt.
                inputView.SetBinding(StackedSliderViewCellModel.UpperValueProperty, new Binding(nameof(InputValue), BindingMode.TwoWay, new PercentageToFloatConverter(), source: this));

                inputView.PropertyChanged += SetDoubleTapSettings;

                // Output range is 0 to 2 seconds, handled like the input slider.
                outputView = new StackedSliderViewCellModel() //sliders for output
                {
                    Label = (string)Application.Current.Resources["mt_output"],
                    MaximumValue = 2,
                    MinimumValue = 0,
                    UpperLimit = 2,
                    LowerLimit = 0,
                    ShowThumbText = true,
                    TextFormat = "0.00sec",
                    UpperValue = 2
                };

                outputView.HideLowerThumb = true;
                outputView.HideUpperThumb = false;

                outputView.SetBinding(StackedSliderViewCellModel.UpperValueProperty, new Binding(nameof(OutputValue), BindingMode.TwoWay, new PercentageToFloatConverter(), source: this));

                outputView.PropertyChanged += SetDoubleTapSettings;

                Items.Add(inputView);
                Items.Add(outputView);

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Reacts only to an IsToggled change, or to a DragCompleted change whose sender reports
        /// DragCompleted as true, so the positions passed through during a drag send nothing. The
        /// work runs on a worker thread: isSettingValues is checked before the task starts and set
        /// inside it.
        /// </summary>
        public async void SetDoubleTapSettings(object sender, EventArgs e)
        {
            if (e != null && !isSettingValues)
            {
                Task.Run(async () =>
                {
                    var c = e as PropertyChangedEventArgs;

                    if ((c.PropertyName == "DragCompleted" && sender as StackedSliderViewCellModel != null && ((StackedSliderViewCellModel)sender).DragCompleted == true) ||
                    (c.PropertyName == "DragCompleted" && sender as SliderViewCellModel != null && ((SliderViewCellModel)sender).DragCompleted == true) ||
                    (c.PropertyName == "IsToggled"))
                    {
                        isSettingValues = true;

                        // All three values are written together because SetMultiTap sends the
                        // whole mt object; an upper value of 0.75 sec becomes 750 ms.
                        mt.State = switchView.IsToggled ? MultiTapState.ENABLED : MultiTapState.DISABLED;
                        InputValue = inputView.UpperValue * 1000;
                        OutputValue = outputView.UpperValue * 1000;

                        try
                        {
                            await device.SetMultiTap(mt);

                            // Reset only after a successful write or a failure that does not
                            // disconnect. After a disconnecting failure it stays set, so later
                            // events are ignored.
                            isSettingValues = false;
                        }
                        catch (Exception ex)
                        {
                            var disconnectingException = ex is TimeoutException || ex is NackException || ex is System.InvalidOperationException;

                            if (disconnectingException)
                            {
                                // Disables the switch and detaches the handler from every cell, so
                                // no further writes are tried on the lost connection.
                                switchView.IsEnabled = false;
                                inputView.PropertyChanged -= SetDoubleTapSettings;
                                outputView.PropertyChanged -= SetDoubleTapSettings;
                                switchView.PropertyChanged -= SetDoubleTapSettings;

                                // This runs on a worker thread; the bound list is changed on the UI thread.
                                Device.BeginInvokeOnMainThread(() => Items.Clear());
                                HandleDisconnect();
                            }
                            else
                            {
                                isSettingValues = false;
                            }

                        }
                    }
                });
            }
        }

        /// <summary>
        /// Clearing the selection raises this event again with a null item, and the check above
        /// returns on it.
        /// </summary>
        async void Handle_ItemTapped(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;

            ((ListView)sender).SelectedItem = null; // de-select the row
        }

        /// <summary>
        /// Sends the input time from a RangeSlider drag together with the switch state.
        /// isSettingValues is held across the write, so SetDoubleTapSettings ignores events raised
        /// in the meantime.
        /// </summary>
        async void InputRangeSlider_DragCompleted(System.Object sender, System.EventArgs e)
        {
            RangeSlider rangeSlider = sender as RangeSlider;

            isSettingValues = true;

            mt.State = switchView.IsToggled ? MultiTapState.ENABLED : MultiTapState.DISABLED;

            InputValue = rangeSlider.UpperValue * 1000;

            try
            {
                await device.SetMultiTap(mt);

                isSettingValues = false;
            }
            catch (Exception ex)
            {
                // Catches the same failures as SetDoubleTapSettings, but removes only the switch
                // handler, clears the list directly and resets isSettingValues.
                if (ex is TimeoutException || ex is NackException || ex is System.InvalidOperationException)
                {
                    switchView.PropertyChanged -= SetDoubleTapSettings;

                    Items.Clear();
                    HandleDisconnect();
                    isSettingValues = false;
                }
                else
                {
                        isSettingValues = false;
                }
            }
        }

        /// <summary>
        /// Same as InputRangeSlider_DragCompleted, for the output time.
        /// </summary>
        async void OutputRangeSlider_DragCompleted(System.Object sender, System.EventArgs e)
        {
            RangeSlider rangeSlider = sender as RangeSlider;

            isSettingValues = true;

            mt.State = switchView.IsToggled ? MultiTapState.ENABLED : MultiTapState.DISABLED;
            OutputValue = rangeSlider.UpperValue * 1000;

            try
            {
                await device.SetMultiTap(mt);

                isSettingValues = false;
            }
            catch (Exception ex)
            {
                if (ex is TimeoutException || ex is NackException || ex is System.InvalidOperationException)
                {
                    switchView.PropertyChanged -= SetDoubleTapSettings;

                    Items.Clear();
                    HandleDisconnect();
                    isSettingValues = false;
                }
                else
                {
                    isSettingValues = false;
                }
            }
        }
      
    }

    /// <summary>
    /// Converts between the milliseconds held by the page and the seconds shown on the sliders:
    /// Convert divides by 1000 (2000 becomes 2.0) and ConvertBack multiplies by 1000. Both unbox
    /// the value as float, so it must arrive as a boxed float.
    /// </summary>
    public class PercentageToFloatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (float)value / 1000f;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (float)value * 1000f;
        }
    }

}
