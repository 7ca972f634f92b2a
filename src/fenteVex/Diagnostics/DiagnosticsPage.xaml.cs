/*
 * Runs a Xamarin.Forms page that shows a connected briveDor device's joystick or chair state as
 * lit chevrons, along with its system voltage, serial number and firmware version. Appearing
 * starts one of two background flows. Diagnostics puts the device in RUN, shows its details, then
 * starts a long-running reader that either polls mapped values or relies on chair vector events,
 * and refreshes the voltage about every four seconds. Calibration switches to REMOTE and, once the
 * user confirms, drives the chair through eight directions over two circles, then zeroes it. Both
 * flows stop through the shared shouldReadDiagnostics flag and cancellation token.
 * HandleDisconnect stops them, disposes the device and returns to the root page.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Acr.UserDialogs;
using briveDor;
using briveDor.Parameters;

namespace fenteVex.Diagnostics
{
    using System.Threading;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DiagnosticsPage
    {
        #region Graphics

        private const double CHEVRON_IMG_WIDTH = 97;
        private const double CHEVRON_IMG_HEIGHT = 27;
        private const double CENTER_IMG_SIZE = 202;
        /// <summary>
        /// Number of chevrons in each arrow stack, and so the highest level SetLevel accepts; the
        /// calibration loop also uses it to set how many directions make one circle.
        /// </summary>
        public const int NUM_CHEVRONS = 5;

        #endregion

        #region private members

        /// <summary>
        /// Set to null by HandleDisconnect once the failure alert is closed; GetDiagnostics and
        /// HandleDisconnect check for null to stop.
        /// </summary>
        private briveDor.briveDor device;
        /// <summary>
        /// Non-null once a reader or calibration task has been started; OnDisappearing cancels the
        /// token only in that case.
        /// </summary>
        private Task diagnosticsTask;
        /// <summary>
        /// Checked inside the reader loops; it is replaced in OnAppearing once it has been
        /// cancelled.
        /// </summary>
        private CancellationTokenSource diagnosticsCancel;
        /// <summary>
        /// Loop flag for both GetDiagnostics and BeginChairCalibration; it is cleared by
        /// OnDisappearing and by every error path that ends a loop.
        /// </summary>
        private bool shouldReadDiagnostics = false;
        /// <summary>
        /// When true, GetDiagnostics sends an extra GetMode each pass; it is only queried on
        /// firmware at or above VER4_5.
        /// </summary>
        private bool isTethered = false;
        /// <summary>
        /// Tracks whether the device accepted RUN mode; the voltage check in GetDiagnostics retries
        /// RUN while this is false and the voltage is positive.
        /// </summary>
        private bool isChairInRun = false;
        /// <summary>
        /// Fixed at construction; chooses calibration or diagnostics setup each time the page
        /// appears.
        /// </summary>
        private readonly bool isChairCalibration = false;

        #endregion

        #region public members

        public event EventHandler<DeviceChangedEventArgs> OnDeviceChanged;

        #endregion

        #region ctor

        public DiagnosticsPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Creates the first token source, which OnAppearing reuses until it has been cancelled.
        /// </summary>
        public DiagnosticsPage(briveDor.briveDor device, bool isChairCalibration = false)
        {
            this.InitializeComponent();
            this.isChairCalibration = isChairCalibration;
            this.device = device;
            this.diagnosticsCancel = new CancellationTokenSource();
        }

        #endregion
        
        #region Setup/Cleanup

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A token cancelled when the page last disappeared is replaced, so the reader starts
            // again when the page appears again.
            if (this.diagnosticsCancel.IsCancellationRequested)
                this.diagnosticsCancel = new CancellationTokenSource();
            // Setup runs through Task.Run, so device calls stay off the UI thread; every label
            // change inside it is posted back with BeginInvokeOnMainThread.
            if (this.isChairCalibration)
                Task.Run(this.SetupCalibration);
            else
                Task.Run(this.SetupDiagnostics);
        }

        /// <summary>
        /// Stops the reader loops by clearing the flag; the token is cancelled only if a task was
        /// started. HandleDisconnect also calls this method directly.
        /// </summary>
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            this.shouldReadDiagnostics = false;
            if (this.diagnosticsTask != null)
            {
                this.diagnosticsCancel.Cancel();
            }
        }

        /// <summary>
        /// Reads the device details once, then starts GetDiagnostics. Timeouts and
        /// InvalidOperationException anywhere here go to HandleDisconnect; other exceptions end
        /// setup silently, and no reader is started.
        /// </summary>
        private async Task SetupDiagnostics()
        {
            try
            {
                try
                {
                    // A Nack only records that the chair is not in RUN; setup continues, and
                    // GetDiagnostics retries RUN later when the voltage reads positive.
                    await this.device.SetMode(Mode.RUN);
                    this.isChairInRun = true;
                }
                catch (briveDor.Connectivity.NackException)
                {
                    this.isChairInRun = false;
                }

                // The tether query is made only on firmware at VER4_5 or newer; any failure leaves
                // isTethered false, so the GetMode padding stays off.
                if ((await device.GetFirmwareVersion()).Version >= briveDor.briveDor.VER4_5)
                {
                    try
                    {
                        this.isTethered = await device.GetTether();
                    }
                    catch (Exception e)
                    {
                        this.isTethered = false;
                    }
                }

                briveDor.Parameters.SystemVoltage voltage = await device.GetSystemVoltage();
                // The voltage arrives as an integer in thousandths of a volt; for example, 24500
                // becomes 24.5 for the format string.
                double systemVoltage = ((int)voltage) / 1000.0;
                briveDor.Parameters.StealthSerial serial = await device.GetSTSerial();
                string serialString = serial.ToString();
                briveDor.Parameters.FirmwareVersion fwVer = await device.GetFirmwareVersion();
                string fwString = fwVer.ToString();

                // Labels may only be changed on the UI thread, so the formatted values are posted
                // there as one batch.
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.SystemVoltage.Text = string.Format((string)Application.Current.Resources["system_voltage"], systemVoltage);   
                    this.SerialNumber.Text = string.Format((string)Application.Current.Resources["system_serial"], serialString);
                    this.FirmwareVersion.Text = string.Format((string)Application.Current.Resources["system_fwver"], fwString);
                });

                // When the device pushes chair vectors, HandleChairVector drives the images and
                // GetDiagnostics skips polling GetMapped.
                if (this.device.BTChairVectorSupported)
                    await this.device.AddChairVectorEventHandler(this.HandleChairVector);
                
                this.shouldReadDiagnostics = true;
                // The flag must be set before the reader starts, because GetDiagnostics exits at
                // once while it is false.
                this.diagnosticsTask = Task.Factory.StartNew(this.GetDiagnostics, this.diagnosticsCancel.Token,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (Exception e)
            {
                // Only these two exception types count as a lost connection here.
                if (e is TimeoutException || e is InvalidOperationException)
                    this.HandleDisconnect();
            }
        }

        /// <summary>
        /// Prepares the page for calibration, switches the device to REMOTE, and asks the user to
        /// confirm before starting BeginChairCalibration. A Nack from REMOTE shows the low-voltage
        /// alert and leaves the page.
        /// </summary>
        private async Task SetupCalibration()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.SystemVoltage.Text = " "; // no system voltage (0V)
                    this.SerialNumber.IsVisible = false;
                    this.FirmwareVersion.IsVisible = false;
                });
                try
                {
                    // The confirm dialog appears only after REMOTE succeeds; a Nack skips straight
                    // to the low-voltage branch below.
                    await this.device.SetMode(Mode.REMOTE);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The dialog has to run on the UI thread, so the decision and the start of
                        // calibration happen inside this posted callback.
                        bool proceed = await UserDialogs.Instance.ConfirmAsync(
                            (string) Application.Current.Resources["chaircal_warning_message"],
                            (string) Application.Current.Resources["chaircal_warning_title"]);
                        if (proceed)
                        {
                            this.SystemVoltage.Text = (string) Application.Current.Resources["chaircal_circles"];
                            this.SystemVoltage.IsVisible = true;
                            this.shouldReadDiagnostics = true;
                            // If the token is already cancelled when this runs, Task.Run does not
                            // start the calibration.
                            this.diagnosticsTask = Task.Run(this.BeginChairCalibration, this.diagnosticsCancel.Token);
                        }
                        else
                            await Navigation.PopAsync();
                    });
                }
                catch (briveDor.Connectivity.NackException)
                {
                    // The alert is awaited before popping, so the page leaves only after the user
                    // closes it.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await UserDialogs.Instance.AlertAsync(
                            (string) Application.Current.Resources["chaircal_low_voltage_message"],
                            (string) Application.Current.Resources["chaircal_low_voltage_title"]);

                        await Navigation.PopAsync();
                    });
                }
            }
            catch (Exception e)
            {
                if (e is TimeoutException || e is InvalidOperationException)
                    this.HandleDisconnect();
            }
        }

        /// <summary>
        /// Sends each of eight directions repeatedly for about three seconds over two circles,
        /// updating the images with each command. After the loops it always sends a zero command,
        /// and it pops the page only if both circles finished.
        /// </summary>
        private async Task BeginChairCalibration()
        {
            int failCount = 0;
            int numCircles = 0;
            briveDor.Parameters.Percentage Zero = 0, Max = briveDor.Parameters.Percentage.Max, Min = briveDor.Parameters.Percentage.Min;
            Mapped m = new Mapped(Zero, Zero);
            Stopwatch w = new Stopwatch();
            // Each error branch clears the flag, which ends this loop and the direction loop as
            // well as the inner while.
            while (numCircles < 2 && this.shouldReadDiagnostics)
            {
                // With NUM_CHEVRONS at 5, the first circle runs directions 0 to 7 and the second
                // runs 0 to 8. Direction 8 wraps to 0, so the run ends on the starting direction.
                for (int direction = 0; direction < NUM_CHEVRONS + 3 + numCircles && this.shouldReadDiagnostics; direction++)
                {
                    // The eight cases step around the corners and edge midpoints of the square
                    // formed by Min, Zero and Max on the two axes. Each step changes one axis at a
                    // time.
                    if (direction%8 == 0)
                        m = new Mapped(Max, Zero);
                    else if (direction%8 == 1)
                        m = new Mapped(Max, Min);
                    else if (direction%8 == 2)
                        m = new Mapped(Zero, Min);
                    else if (direction%8 == 3)
                        m = new Mapped(Min, Min);
                    else if (direction%8 == 4)
                        m = new Mapped(Min, Zero);
                    else if (direction%8 == 5)
                        m = new Mapped(Min, Max);
                    else if (direction%8 == 6)
                        m = new Mapped(Zero, Max);
                    else
                        m = new Mapped(Max, Max);
                    
                    // The stopwatch is started here and reset after each direction, so every
                    // direction is timed from zero.
                    w.Start();
                    while (w.ElapsedMilliseconds < 3000 && this.shouldReadDiagnostics)
                    {
                        try
                        {
                            this.diagnosticsCancel.Token.ThrowIfCancellationRequested();
                            await this.device.SetMapped(m);

                            Device.BeginInvokeOnMainThread(() => this.UpdateImages(m));
                        }
                        catch (Exception e)
                        {
                            if (e is TimeoutException)
                            {
                                // failCount is never reset in this method, so the fifth timeout
                                // over the whole run is treated as a disconnect.
                                failCount++;
                                if (failCount > 4)
                                {
                                    this.HandleDisconnect();
                                    this.shouldReadDiagnostics = false;
                                    break;
                                }
                            }
                            else if (e is briveDor.Connectivity.NackException || e is InvalidOperationException)
                            {
                                // A Nack or InvalidOperationException is shown as low voltage and
                                // closes the page, not as a lost connection.
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await UserDialogs.Instance.AlertAsync(
                                        (string) Application.Current.Resources["chaircal_low_voltage_message"],
                                        (string) Application.Current.Resources["chaircal_low_voltage_title"]);

                                    await Navigation.PopAsync();
                                });
                                this.shouldReadDiagnostics = false;
                                break;
                            }
                            else if (e is briveDor.Connectivity.ConnectionException || e is NullReferenceException)
                            {
                                this.HandleDisconnect();
                                this.shouldReadDiagnostics = false;
                                break;
                            }
                            else if (e is OperationCanceledException)
                            {
                                this.shouldReadDiagnostics = false;
                                break;
                            }
                        }
                    }
                    // Reset stops the stopwatch and clears it, ready for the next Start.
                    w.Reset();
                }
                numCircles++;
            }

            // The zero command is sent on every exit, so the chair also stops when the page is left
            // early. The automatic pop happens only when both circles finished. Any early exit has
            // already cleared the flag and been handled elsewhere.
            bool finished = this.shouldReadDiagnostics;
            m = new Mapped(Zero, Zero);
            //Send zero command to make sure power goes to 0
            await this.device.SetMapped(m);

            if (finished)
                Device.BeginInvokeOnMainThread(() => this.Navigation.PopAsync()); // move back to the setting menu screen
        }

        /// <summary>
        /// Event handler for pushed chair vectors: the Y and X components are each multiplied by
        /// 100 and passed to Mapped together with the mode and safety-stop values. UpdateImages
        /// posts its own UI work, so this can run on any thread.
        /// </summary>
        private void HandleChairVector(object sender, briveDor.Connectivity.ChairEventArgs e)
        {
            Mapped mapped = new Mapped(
                e.ChairVector.Y * 100,
                e.ChairVector.X * 100,
                e.ChairVector.Mode,
                e.ChairVector.SafetyStop
                );
            this.UpdateImages(mapped);
        }

        #endregion

        /// <summary>
        /// Builds a three-column grid with the chevron tiles around a center tile, plus labels for
        /// voltage, serial and firmware in the rows below.
        /// </summary>
        private void SetupJoystickImages(string fwVerString, StealthSerial serial)
        {
            for (int i = 0; i < 3; i++)
            {
                this.grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                this.grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            this.grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            this.grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // The order of these adds sets the child indices UpdateImages reads: forward 0, right
            // 1, down 2, left 3, center 4.
            this.grid.Children.Add(new ChevronTile(Direction.Forward)
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Center
            }, 1, 0);
            this.grid.Children.Add(new ChevronTile(Direction.Right)
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand
            }, 2, 1);
            this.grid.Children.Add(new ChevronTile(Direction.Down)
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Center
            }, 1, 2);
            this.grid.Children.Add(new ChevronTile(Direction.Left)
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand
            }, 0, 1);
            this.grid.Children.Add(new CenterTile
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            }, 1, 1);


            this.grid.Children.Add(
                new Label {
                    Text = (string) Application.Current.Resources["system_voltage_placeholder"],
                    HorizontalOptions = LayoutOptions.Center
                }, 1, 3);
            this.grid.Children.Add(
                new Label {
                    Text = string.Format((string) Application.Current.Resources["system_serial"], serial.ToString()),
                    HorizontalOptions = LayoutOptions.Center
                }, 1, 4);
            this.grid.Children.Add(
                new Label
                {
                    Text = string.Format((string) Application.Current.Resources["system_fwver"], fwVerString),
                    HorizontalOptions = LayoutOptions.Center
                }, 1, 5);
        }

        #region Readers

        /// <summary>
        /// Reader loop for diagnostics mode. Each pass checks for cancellation, polls GetMapped
        /// unless chair vectors are pushed, refreshes the voltage every 4000 ms and optionally pads
        /// with GetMode. On exit it removes the chair vector handler if the device is still alive.
        /// </summary>
        private async Task GetDiagnostics()
        {
            int failCount = 0;
            Stopwatch w = Stopwatch.StartNew();
            // Both conditions are checked on every pass, so either HandleDisconnect or
            // OnDisappearing ends the loop.
            while (this.device != null && this.shouldReadDiagnostics)
            {
                try
                {
                    this.diagnosticsCancel.Token.ThrowIfCancellationRequested();

                    // A successful poll resets failCount, so only timeouts with no successful read
                    // between them lead to a disconnect.
                    if (!this.device.BTChairVectorSupported)
                    {
                        Mapped mapped = await this.device.GetMapped();
                        failCount = 0;
                        this.UpdateImages(mapped);
                    }

                    this.diagnosticsCancel.Token.ThrowIfCancellationRequested();

                    // The voltage request is not awaited. Its continuation updates state and the
                    // label later, while the loop goes on without blocking on it.
                    if (w.ElapsedMilliseconds >= 4000)
                    {
                        Task<SystemVoltage> getVoltageTask = this.device.GetSystemVoltage();
                        // The continuation resets failCount, tries RUN again if needed and posts
                        // the voltage label; a faulted request is ignored here.
                        getVoltageTask.ContinueWith(async t =>
                        {
                            if (t.Status != TaskStatus.Faulted)
                            {
                                this.diagnosticsCancel.Token.ThrowIfCancellationRequested();
                                failCount = 0;
                                // A positive voltage while not in RUN triggers a new SetMode(RUN);
                                // a Nack leaves the flag false, so the next check tries again.
                                if (((int)t.Result) > 0)
                                {
                                    if (!isChairInRun)
                                    {
                                        try
                                        {
                                            await this.device.SetMode(Mode.RUN);
                                            this.diagnosticsCancel.Token.ThrowIfCancellationRequested();
                                            isChairInRun = true;
                                        }
                                        catch (briveDor.Connectivity.NackException)
                                        {
                                            isChairInRun = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // Zero or lower voltage marks the chair as out of RUN, so RUN
                                    // is requested again once voltage returns.
                                    isChairInRun = false;
                                }

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    SystemVoltage systemVoltage = t.Result;
                                    // Same scaling as at setup: for example, 12000 is shown as 12.
                                    this.SystemVoltage.Text = string.Format(
                                        (string) Application.Current.Resources["system_voltage"], (int) systemVoltage/1000.0);
                                });
                            }
                        });
                        w.Restart();
                    }

                    this.diagnosticsCancel.Token.ThrowIfCancellationRequested();
                    // pad with GetMode to combat Snap terminating long commands
                    if (this.isTethered)
                        await this.device.GetMode();
                    this.diagnosticsCancel.Token.ThrowIfCancellationRequested();
                }
                catch (Exception e)
                {
                    // Cancellation comes from the token checks above, after OnDisappearing or
                    // HandleDisconnect cancels it.
                    if (e is OperationCanceledException)
                    {
                        this.shouldReadDiagnostics = false;
                        break;
                    }
                    else if (e is TimeoutException)
                    {
                        // Five timeouts are counted before disconnecting, but any successful poll
                        // or voltage read in between starts the count again from zero.
                        failCount++;
                        if (failCount > 4)
                        {
                            this.shouldReadDiagnostics = false;
                            this.HandleDisconnect();
                            break;
                        }
                    }
                    else if (e is briveDor.Connectivity.NackException || e is InvalidOperationException ||
                             e is briveDor.Connectivity.ConnectionException || e is NullReferenceException)
                    {
                        // These errors end the reader at once and go to HandleDisconnect;
                        // exception types not listed are ignored, and the loop continues.
                        this.shouldReadDiagnostics = false;
                        this.HandleDisconnect();
                        break;
                    }
                }
            }

            w.Stop();

            // The handler is removed only while the device is still open; after HandleDisconnect
            // disposes it, this step is skipped.
            if (this.device != null && !this.device.IsDisposed)
            {
                if (this.device.BTChairVectorSupported)
                    Device.BeginInvokeOnMainThread(async () => await this.device.RemoveChairVectorEventHandler(this.HandleChairVector));
            }
        }

        /// <summary>
        /// Cancels the token and stops the loops through OnDisappearing, then on the UI thread
        /// shows the failure alert, disposes the device and returns to the root page. The device is
        /// cleared last, after the alert is closed.
        /// </summary>
        private async void HandleDisconnect()
        {
            if (this.device != null)
            {
                this.diagnosticsCancel.Cancel();

                // Calling OnDisappearing here clears the loop flag right away, without waiting for
                // the page to actually disappear.
                this.OnDisappearing();

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await UserDialogs.Instance.AlertAsync(
                        (string) Application.Current.Resources["comm_failure_message"],
                        (string) Application.Current.Resources["comm_failure_title"]);

                    // The device is disposed only after the user closes the alert, and only if
                    // nothing else has already disposed it.
                    if (!this.device.IsDisposed)
                        this.device.Dispose();

                    if (this.Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();
                    this.device = null;
                });
            }
        }

        /// <summary>
        /// Turns the forward/reverse and left/right values into chevron levels for the four arrow
        /// stacks and passes mode and safety state to the center tile. The UI work is posted to the
        /// main thread.
        /// </summary>
        private void UpdateImages(Mapped mapped)
        {
            // Each 2000 units lights one more chevron, rounding up and capped at NUM_CHEVRONS:
            // 4500 gives 3, 8001 or more gives 5, and 0 gives 0.
            int yStrength = Math.Min(NUM_CHEVRONS, (int) Math.Ceiling(Math.Abs((int) mapped.ForwardReverse / 2000.0)));
            int xStrength = Math.Min(NUM_CHEVRONS, (int) Math.Ceiling(Math.Abs((int) mapped.LeftRight / 2000.0)));

            Device.BeginInvokeOnMainThread(() =>
            {
                // Only the stack on the side matching the sign lights up; the opposite stack is
                // set to 0, so stale chevrons from an earlier reading are cleared.
                this.SetLevel((StackLayout) this.grid.Children[0], (int) mapped.ForwardReverse > 0 ? yStrength : 0);
                this.SetLevel((StackLayout) this.grid.Children[2], (int) mapped.ForwardReverse < 0 ? yStrength : 0);
                this.SetLevel((StackLayout) this.grid.Children[1], (int) mapped.LeftRight > 0 ? xStrength : 0);
                this.SetLevel((StackLayout) this.grid.Children[3], (int) mapped.LeftRight < 0 ? xStrength : 0);
                ((CenterTile)this.grid.Children[4]).SetModeActive(mapped.ModeActive);
                ((CenterTile)this.grid.Children[4]).SetSafetyActive(mapped.SafetyActive);
            });
        }

        /// <summary>
        /// Lights the first level chevrons of a stack by toggling the second child of each
        /// chevron's AbsoluteLayout.
        /// </summary>
        private void SetLevel(StackLayout arrows, int level)
        {
            // Levels outside 0 to NUM_CHEVRONS throw, and UpdateImages caps its values so they
            // stay in range.
            if (level < 0 || level > NUM_CHEVRONS)
                throw new ArgumentOutOfRangeException(String.Format("Level must be [0,{0}]", NUM_CHEVRONS));
            // ForwardArrows and LeftArrows fill from the end of their child list. For example,
            // level 2 lights children 4 and 3 and hides 2, 1 and 0; other stacks light children 0
            // and 1.
            if (arrows == ForwardArrows || arrows == LeftArrows)
            {
                // reverse loop if forward/left
                for (int i = NUM_CHEVRONS - 1; i >= 0; i--)
                {
                    ((AbsoluteLayout) arrows.Children[i]).Children[1].IsVisible =
                        NUM_CHEVRONS - 1 - i < level;
                }
            }
            else
            {
                // loop normally if not forward/left
                for (int i = 0; i < NUM_CHEVRONS; i++)
                {
                    ((AbsoluteLayout) arrows.Children[i]).Children[1].IsVisible = i < level;
                }
            }
        }

        #endregion
    }
}
