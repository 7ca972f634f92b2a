/*
 * Reads a device's sip-and-puff settings, shows them as a list of editable cells, and writes each
 * change back. When the page appears with no rows, SetupPage puts the device in config mode and
 * reads the settings, beep flag, channel assignments and the sip-and-puff port configuration on a
 * worker thread, then builds eight rows on the UI context. Edits to those rows start
 * SaveSNPSettings on a worker thread, which writes the settings, the beep flag and the port
 * configuration in turn. A new edit that arrives while a save is still running cancels that save
 * through the shared cancellation source, and isSavingSettings records whether a save is running.
 * Communication failures go to HandleDisconnect, which alerts the user, disposes the device and
 * returns to the root page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.RangeSlider.Forms;

namespace fenteVex.Configuration.Misc
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SipNPuffPage : ContentPage
    {
        /// <summary>
        /// Only the device constructor sets this. HandleDisconnect sets it to null, and that null
        /// marks the disconnect as already handled.
        /// </summary>
        private briveDor.briveDor device;
        private briveDor.Parameters.PortConfiguration snpPortConf;
        private NumericEntryCellModel driveTime;
        private BaseViewCellModel chairView;
        private SwitchCellModel latchEnable;
        private SwitchCellModel propEnable;
        private SwitchCellModel beepEnable;
        private StackedSliderViewCellModel hardDetectView;
        private StackedSliderViewCellModel longDetectView;
        private StackedSliderViewCellModel sipView;
        private RangeSlider sipSlider;
        private RangeSlider puffSlider;
        private Task snpSettingsTask;
        private briveDor.Channel snpCh;
        private briveDor.Parameters.ChannelAssignments assignments;
        /// <summary>
        /// Holds the last drive-time text, in seconds, that parsed as a number. Unparseable input
        /// is reset to this value.
        /// </summary>
        private string lastGoodDriveTime;

        public ObservableCollection<CellModel> Items { get; set; }

        public briveDor.Parameters.SipNPuff SNP { get; set; }

        private Regex letterRegEx = new Regex("[^\\d\\.]");
        /// <summary>
        /// Each save reads the token from this source. When a running save is cancelled, the source
        /// is disposed and replaced, so later saves get a fresh token.
        /// </summary>
        private CancellationTokenSource saveSettingsCancel = new CancellationTokenSource();
        private bool isSavingSettings = false;
        private bool enableBeeping = false;

        public SipNPuffPage()
        {
            InitializeComponent();
            this.BindingContext = this;
        }

        public SipNPuffPage(briveDor.briveDor device)
        {
            InitializeComponent();
            this.device = device;
            Items = new ObservableCollection<CellModel>();
            this.BindingContext = this;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Rows are built only once. Coming back from ChairSpeedPage does not read the device
            // again. If loading failed, no rows were added, so the next appearance tries again.
            if (Items.Count == 0)
                await SetupPage();
        }

        private void HandleDisconnect()
        {
            if (device != null)
            {
                // Saves and loading run on worker threads, so the dialog and the navigation are
                // moved to the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Clearing the device first makes a second disconnect report, even one
                    // already queued, do nothing.
                    briveDor.briveDor lostDevice = device;
                    device = null;
                    if (lostDevice == null)
                        return;
                    await UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["comm_failure_message"], (string)Application.Current.Resources["comm_failure_title"], null, null);
                    if (!lostDevice.IsDisposed)
                        lostDevice.Dispose();
                    if (Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();
                });
            }
        }

        private async Task SetupPage()
        {
            // The device is read on a worker thread and the rows are built back on the UI context,
            // only when reading succeeded.
            bool loaded = false;
            // The worker task and its continuation are started but not awaited, so SetupPage
            // returns before the device has been read.
            Task.Run(async () =>
            {
                try
                {
                    await device.SetMode(briveDor.Mode.CONFIG);
                    SNP = await device.GetSipNPuff();
                    assignments = await device.GetChannelAssignments();
                    enableBeeping = await device.GetBeep();
                    snpCh = assignments.IndexOfAssignment(briveDor.ChannelAssignment.SIPNPUFF).Value;
                    snpPortConf = await device.GetPortConfiguration(snpCh);
                    loaded = true;
                }
                catch (Exception e)
                {
                    // Any other exception leaves loaded false, so no rows are built and no
                    // disconnect is reported.
                    if (e is TimeoutException || e is InvalidOperationException || e is NullReferenceException)
                        HandleDisconnect();
                }
            }).ContinueWith(t =>
            {
                // The continuation runs on the synchronization context captured when SetupPage was
                // called from OnAppearing. That is why it can add rows directly.
                if (!loaded)
                    return;
                // The device stores milliseconds, and the entry shows seconds; for example,
                // 2500 ms is shown as "2.5".
                lastGoodDriveTime = string.Format("{0}", SNP.LatchTimeout_ms / 1000d);
                latchEnable = new SwitchCellModel { Label = (string)Application.Current.Resources["snp_latch_enable"], IsToggled = SNP.LatchEnabled };
                driveTime = new NumericEntryCellModel { Label = (string)Application.Current.Resources["snp_latch_time"], Text = lastGoodDriveTime };
                propEnable = new SwitchCellModel { Label = (string)Application.Current.Resources["snp_propfr"], IsToggled = SNP.PropForwardReverseEnabled };
                beepEnable = new SwitchCellModel { Label = (string)Application.Current.Resources["snp_beep"], IsToggled = enableBeeping };
                chairView = new BaseViewCellModel { Label = (string)Application.Current.Resources["snp_chair_speed"] };
                // The detection times are shown in seconds on a 0 to 2 range. For example, 750 ms
                // puts the thumb at 0.75 and shows "0.75sec".
                hardDetectView = new StackedSliderViewCellModel
                {
                    Label = (string)Application.Current.Resources["snp_hard_time"],
                    HideLowerThumb = true,
                    MinimumValue = 0f,
                    MaximumValue = 2f,
                    LowerValue = 0f,
                    UpperValue = SNP.HardDetect_ms / 1000f,
                    ShowThumbText = true,
                    TextFormat = "0.00sec"
                };
                longDetectView = new StackedSliderViewCellModel
                {
                    Label = (string)Application.Current.Resources["snp_long_time"],
                    HideLowerThumb = true,
                    MinimumValue = 0f,
                    MaximumValue = 2f,
                    LowerValue = 0f,
                    UpperValue = SNP.LongDetect_ms / 1000f,
                    ShowThumbText = true,
                    TextFormat = "0.00sec"
                };
                // Voltages are shown as fractions of SNP_Max, so SNP_Max maps to 1. A port Min
                // equal to half of SNP_Max puts the lower thumb at 0.5.
                sipView = new StackedSliderViewCellModel
                {
                    Label = (string)Application.Current.Resources["snp_sip_puff"],
                    MinimumValue = (float)briveDor.Parameters.SensorVoltage.Min / (float)briveDor.Parameters.SensorVoltage.SNP_Max,
                    MaximumValue = (float)briveDor.Parameters.SensorVoltage.SNP_Max / (float)briveDor.Parameters.SensorVoltage.SNP_Max,
                    UpperValue = (float)(int)snpPortConf.Max / (float)briveDor.Parameters.SensorVoltage.SNP_Max,
                    LowerValue = (float)(int)snpPortConf.Min / (float)briveDor.Parameters.SensorVoltage.SNP_Max,
                    HideLowerThumb = false,
                    HideUpperThumb = false,
                    ShowThumbText = false
                };
                chairView.IconFont = "Roboto";
                chairView.Icon = "❭";

                // Handlers are attached only after every cell holds its device value, so filling
                // the cells does not trigger a save.
                latchEnable.PropertyChanged += ViewCell_PropertyChanged;
                propEnable.PropertyChanged += ViewCell_PropertyChanged;
                driveTime.PropertyChanged += ViewCell_PropertyChanged;
                beepEnable.PropertyChanged += ViewCell_PropertyChanged;
                hardDetectView.PropertyChanged += ViewCell_PropertyChanged;
                longDetectView.PropertyChanged += ViewCell_PropertyChanged;
                sipView.PropertyChanged += ViewCell_PropertyChanged;

                // Rows appear in the order they are added here.
                Items.Add(latchEnable);
                Items.Add(propEnable);
                Items.Add(driveTime);
                Items.Add(beepEnable);
                Items.Add(chairView);
                Items.Add(hardDetectView);
                Items.Add(longDetectView);
                Items.Add(sipView);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async void ViewCell_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A save starts on a toggle change, a text change, a stacked slider reporting
            // DragCompleted with the flag set, or any property change from a SliderViewCellModel
            // whose DragCompleted is true.
            if (e.PropertyName == "IsToggled" || e.PropertyName == "Text"
                || (e.PropertyName == "DragCompleted" && sender is StackedSliderViewCellModel && ((StackedSliderViewCellModel)sender).DragCompleted)
                || (sender is SliderViewCellModel && ((SliderViewCellModel)sender).DragCompleted))
            {
                // Only a save that is still running is cancelled. Writes that save has already
                // sent stay on the device.
                if (isSavingSettings && snpSettingsTask != null && !snpSettingsTask.IsCompleted)
                {
                    saveSettingsCancel.Cancel();
                    saveSettingsCancel.Dispose();
                    saveSettingsCancel = new CancellationTokenSource();
                }

                // The lower thumb can sit no higher than the dead-band low point, and the upper
                // thumb no lower than the dead-band high point. For example, with DeadBandLow at
                // 0.4 of SNP_Max, a drag to 0.45 snaps back to 0.4.
                sipView.LowerValue = Math.Min(sipView.LowerValue, (float)(int)snpPortConf.DeadBandLow / (float)briveDor.Parameters.SensorVoltage.SNP_Max);
                sipView.UpperValue = Math.Max(sipView.UpperValue, (float)(int)snpPortConf.DeadBandHigh / (float)briveDor.Parameters.SensorVoltage.SNP_Max);

                try
                {
                    snpSettingsTask = Task.Run(() => SaveSNPSettings(sender, saveSettingsCancel.Token));
                    await snpSettingsTask;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// This repeats the cancel-and-save sequence for the separate sip and puff sliders. Here
        /// the thumbs are compared with the raw dead-band values, not with fractions.
        /// </summary>
        private async void InputSlider_DragCompleted(object sender, EventArgs e)
        {
            if (isSavingSettings && snpSettingsTask != null && !snpSettingsTask.IsCompleted)
            {
                saveSettingsCancel.Cancel();
                saveSettingsCancel.Dispose();
                saveSettingsCancel = new CancellationTokenSource();
            }

            if (sipSlider.LowerValue > (int)snpPortConf.DeadBandLow)
                sipSlider.LowerValue = (float)(int)snpPortConf.DeadBandLow;
            if (puffSlider.UpperValue < (int)snpPortConf.DeadBandHigh)
                puffSlider.UpperValue = (float)(int)snpPortConf.DeadBandHigh;

            try
            {
                snpSettingsTask = Task.Run(() => SaveSNPSettings(sender, saveSettingsCancel.Token));
                await snpSettingsTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Runs on a worker thread. It reads the cells and writes into the SNP and snpPortConf
        /// objects the page shares.
        /// </summary>
        private async Task SaveSNPSettings(object sender, CancellationToken token)
        {
            try
            {
                isSavingSettings = true;
                double timeout_d = 1d;
                uint timeout;
                // Text that does not parse reverts, on the main thread, to the last value that
                // did, so the timeout always comes from a parseable number; that change of the
                // text raises its own save.
                if (double.TryParse(driveTime.Text, out timeout_d))
                {
                    lastGoodDriveTime = driveTime.Text;
                    // Seconds become rounded milliseconds. For example, "2.5" gives 2500.
                    timeout = (uint)Math.Round(timeout_d * 1000d);
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() => driveTime.Text = lastGoodDriveTime);
                    // Parses the last good text so the timeout still comes from a number. The
                    // reset of the text on the main thread raises its own save.
                    double.TryParse(lastGoodDriveTime, out timeout_d);
                    timeout = (uint)Math.Round(timeout_d * 1000d);
                }

                // At least one of latch or proportional forward/reverse must stay on. The switch
                // the user just turned off is turned back on, or the proportional switch for any
                // other sender, and that change raises another save.
                if (!latchEnable.IsToggled && !propEnable.IsToggled)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["error_snp_off"], (string)Application.Current.Resources["dad_error"], null, null);
                        if (sender == latchEnable)
                            latchEnable.IsToggled = true;
                        else
                            propEnable.IsToggled = true;
                    });
                }

                SNP.LatchEnabled = latchEnable.IsToggled;
                SNP.PropForwardReverseEnabled = propEnable.IsToggled;
                // The timeout is clamped to 1 through 65535 ms. For example, "70" seconds gives
                // 70000, which is stored as 65535, and "0" is stored as 1.
                SNP.LatchTimeout_ms = Math.Min(65535u, Math.Max(1u, timeout));
                // A thumb at 0.75 gives 750 ms. A thumb at 0 is raised to 1 ms.
                SNP.HardDetect_ms = Math.Max(1u, (uint)(hardDetectView.UpperValue * 1000f));
                SNP.LongDetect_ms = Math.Max(1u, (uint)(longDetectView.UpperValue * 1000f));
                // Fractions are turned back into voltage units and truncated by the int cast. Min
                // is kept at or below the dead-band low point, and Max at or above the dead-band
                // high point.
                snpPortConf.Min = (briveDor.Parameters.SensorVoltage)Math.Min((int)snpPortConf.DeadBandLow, (int)(sipView.LowerValue * briveDor.Parameters.SensorVoltage.SNP_Max));
                snpPortConf.Max = (briveDor.Parameters.SensorVoltage)Math.Max((int)snpPortConf.DeadBandHigh, (int)(sipView.UpperValue * briveDor.Parameters.SensorVoltage.SNP_Max));

                try
                {
                    // Cancellation is checked before and between the three writes. A superseded
                    // save stops at the next gap, but a write already in progress finishes.
                    token.ThrowIfCancellationRequested();
                    await device.SetSipNPuff(SNP);
                    token.ThrowIfCancellationRequested();
                    await device.SetBeep(beepEnable.IsToggled);
                    token.ThrowIfCancellationRequested();
                    await device.SetPortConfiguration(snpPortConf);
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    // The OperationCanceledException from ThrowIfCancellationRequested is also
                    // caught here and ignored. A cancelled save therefore ends normally instead of
                    // faulting.
                    if (ex is TimeoutException || ex is InvalidOperationException)
                        HandleDisconnect();
                }
                // A superseded save leaves the flag to the newer save still running.
                if (!token.IsCancellationRequested)
                    isSavingSettings = false;
            }
            catch (TaskCanceledException)
            {
                // Clears the flag if a TaskCanceledException escapes the steps before the device
                // writes.
                isSavingSettings = false;
            }
        }

        private async void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The selection is cleared at the end so the same row can be tapped again. Clearing it
            // raises this handler once more with null, which returns here.
            if (e.SelectedItem == null)
                return;

            // Only the chair speed row opens another page. It is given the device and this page.
            if (e.SelectedItem == chairView)
            {
                ChairSpeedPage page = new ChairSpeedPage(device, this);
                page.Title = chairView.Label;
                await Navigation.PushAsync(page);
            }

            ((ListView)sender).SelectedItem = null;
        }
    }
}
