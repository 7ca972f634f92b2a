/*
 * Runs a calibration wizard for a connected device: two joystick axes (centre, forward, back,
 * left, right), a sip-and-puff sensor (centre, sip, puff), or a multi-tap mode the device
 * calibrates itself. NextButton_Clicked is a state machine keyed on calStep. User clicks arrive
 * with a sender, and each finished step re-enters it with a null sender to dispatch the next step
 * on a new background task. Sampling routines build and edit the shared portConfFR and portConfLR
 * while marshalling progress updates to the UI thread, and the Complete step writes both to the
 * device. Clearing shouldCalibrate when the page disappears ends every polling loop, and timeouts
 * route to HandleDisconnect.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using briveDor;
using briveDor.Parameters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex.Configuration.Calibration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalibrationPage : ContentPage
    {
        /// <summary>
        /// Device being calibrated; set to null by HandleDisconnect, after which any call through
        /// it fails.
        /// </summary>
        private briveDor.briveDor device;
        /// <summary>
        /// Multi-tap settings last read back from the device; its State decides success or failure
        /// once CalibrateMultiTap returns.
        /// </summary>
        private MultiTap mt;

        private CalibrationType calType;
        /// <summary>
        /// Where the state machine resumes on the next dispatch; OnAppearing moves it to
        /// MultiTapBegin for multi-tap calibration.
        /// </summary>
        private CalibrationStep calStep = CalibrationStep.Center;
        
        /// <summary>
        /// Settling time at the start of each joystick direction before sampling begins, so the
        /// user has time to move the stick.
        /// </summary>
        private const uint DEAD_TIME_ms = 2000;
        /// <summary>
        /// Total length of one joystick direction (dead time plus sampling); during centring it is
        /// split evenly between the two axes.
        /// </summary>
        private const uint STEP_TIME_ms = 10000;
        /// <summary>
        /// Length of each sip-and-puff sampling window; CalibrateSNP samples in these windows
        /// repeatedly until the step changes.
        /// </summary>
        private const uint SNP_TIME_ms = 250;
        /// <summary>
        /// Drives the progress bar; CalibrateCenter starts it without resetting, Calibrate restarts
        /// it per direction, and the Error step resets it.
        /// </summary>
        private Stopwatch calibrationStepWatch;
        /// <summary>
        /// Task for the step in progress; NextButton_Clicked blocks on it or awaits it before
        /// moving on.
        /// </summary>
        private Task calibrationTask;
        
        /// <summary>
        /// Channel of the left/right axis, or no value when none is assigned, which makes the Left
        /// and Right steps finish the wizard at once.
        /// </summary>
        private Channel? calChannelLR;
        /// <summary>
        /// Channel of the forward/reverse axis, or of the sip-and-puff sensor; with no value the
        /// Forward and Reverse steps skip straight to Left.
        /// </summary>
        private Channel? calChannelFR;

        /// <summary>
        /// Built by CalibrateCenter and edited by later steps; sent to the device only in the
        /// Complete step.
        /// </summary>
        private PortConfiguration portConfLR;
        private PortConfiguration portConfFR;

        /// <summary>
        /// Set when sampling a channel fails; the next step that checks it diverts to Error, and
        /// the Error message names the failed axis.
        /// </summary>
        private bool frFailed = false;
        private bool lrFailed = false;

        /// <summary>
        /// Fetched in the background by OnAppearing and read by the Center step to find which
        /// channels to calibrate.
        /// </summary>
        private ChannelAssignments assignments;
        private SensorVoltage[] voltages;
        /// <summary>
        /// Intro text shown first; the Error step replaces it with only the begin prompt so a retry
        /// message stays short.
        /// </summary>
        private string startText = string.Empty;
        
        /// <summary>
        /// Cleared by OnDisappearing; every sampling and polling loop checks it, and results are
        /// not stored once it is false.
        /// </summary>
        private bool shouldCalibrate = true;

        /// <summary>
        /// The order matters: a sip-and-puff click advances by incrementing, so Sip, Puff and
        /// Complete must stay adjacent, and the check against zero relies on Center being first.
        /// </summary>
        private enum CalibrationStep
        {
            Center,
            Forward,
            Reverse,
            Left,
            Right,
            Sip,
            Puff,
            Complete,
            MultiTapBegin,
            MultiTapComplete,
            Error
        }

        /// <summary>
        /// Leaves device and the stopwatch unset, so only the second constructor supports
        /// calibration.
        /// </summary>
        public CalibrationPage()
        {
            InitializeComponent();
        }

        public CalibrationPage(briveDor.briveDor device, CalibrationType calType)
        {
            InitializeComponent();

            this.device = device;
            this.calType = calType;
            calibrationStepWatch = new Stopwatch();
        }

        /// <summary>
        /// Resets the UI to the intro state each time the page appears and starts fetching channel
        /// data without waiting for it.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            text.IsVisible = false;
            nextButton.IsVisible = false;
            calibrationProgress.IsVisible = false;
            zoneBar.IsVisible = false;
            
            nextButton.Text = (string) Application.Current.Resources["bt_begin"];
            // Removing before adding keeps exactly one handler attached when the page appears more
            // than once.
            nextButton.Clicked -= NextButton_Clicked;
            nextButton.Clicked += NextButton_Clicked;

            string introText = null;
            string beginText = null;
            switch (calType)
            {
                case CalibrationType.Joystick:
                    introText = (string) Application.Current.Resources["joycal_intro"];
                    beginText = string.Format((string) Application.Current.Resources["cal_begin"],
                        (string) Application.Current.Resources["cal_type_joy"]);
                    break;
                case CalibrationType.SipNPuff:
                    introText = (string) Application.Current.Resources["snpcal_intro"];
                    beginText = string.Format((string) Application.Current.Resources["cal_begin"],
                        (string) Application.Current.Resources["cal_type_snp"]);
                    break;
                case CalibrationType.MultiTap:
                    introText = (string) Application.Current.Resources["mtcal_intro"];
                    beginText = string.Format((string) Application.Current.Resources["cal_begin"],
                        (string) Application.Current.Resources["cal_type_mt"]);
                    calStep = CalibrationStep.MultiTapBegin;
                    break;
            }

            // Keeps the intro text in startText as well as on screen.
            text.Text = startText = $"{introText}\n\n{beginText}";
            
            // Not awaited, so the intro shows immediately; the Center step needs assignments, so
            // the user must not press Begin before this finishes.
            Task.Run(async () =>
            {
                try
                {
                    assignments = await device.GetChannelAssignments();
                    voltages = (await device.GetSensorVoltages()).ToArray();
                }
                catch (Exception e)
                {
                    // Timeouts and invalid-operation errors count as a lost connection; anything
                    // else is rethrown inside this unobserved task.
                    if (e is TimeoutException || e is InvalidOperationException) HandleDisconnect();
                    else throw;
                }
            });

            text.IsVisible = true;
            nextButton.IsVisible = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops CalibrateCenter, Calibrate, CalibrateSNP and CalibrateMultiTap loops at their
            // next check.
            shouldCalibrate = false;
        }

        /// <summary>
        /// A non-null sender means the user pressed the button; the internal re-dispatch passes
        /// null so steps advance without a click.
        /// </summary>
        private void NextButton_Clicked(object sender, EventArgs e)
        {
            Task.Factory.StartNew(async () =>
            {
                // For sip and puff the user ends each sampling step: a click during Sip moves to
                // Puff, during Puff moves to Complete, and the CalibrateSNP loop stops because
                // calStep no longer equals its starting step.
                if (sender != null && calType == CalibrationType.SipNPuff && calStep > 0 && calStep < CalibrationStep.Complete)
                    calStep++;
                switch (calStep)
                {
                    // Starts the device's own calibration, hides the button, then waits for the
                    // device to leave the calibrating state.
                    case CalibrationStep.MultiTapBegin:
                        calibrationTask = Task.Run(CalibrateMultiTap);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            text.Text = (string) Application.Current.Resources["mtcal_instruction"];
                            nextButton.IsVisible = false;
                        });

                        await calibrationTask;
                        // The device reports ENABLED only after it has finished its own multi-tap
                        // calibration. Any other state, or no reading at all, is treated as a failure.
                        calStep = mt?.State == MultiTapState.ENABLED ? CalibrationStep.MultiTapComplete : CalibrationStep.Error;
                        // Re-enters the state machine to show success or failure.
                        NextButton_Clicked(null, null);
                        break;
                    case CalibrationStep.MultiTapComplete:
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            text.Text = (string) Application.Current.Resources["mtcal_success"];
                            nextButton.IsVisible = false;

                            // Leaves the success message visible for two seconds before closing
                            // the page.
                            await Task.Delay(2000);

                            if (Navigation.NavigationStack.Count > 0)
                                await Navigation.PopAsync();
                        });
                        break;
                    // Resolves which channels take part, then blocks this background task until
                    // both centres are sampled.
                    case CalibrationStep.Center:
                        if (calType == CalibrationType.Joystick)
                        {
                            // For a joystick the forward/reverse and left/right axes are looked up
                            // separately; a missing assignment leaves that axis without a value.
                            calChannelFR = assignments.IndexOfAssignment(ChannelAssignment.PROP_FR);
                            calChannelLR = assignments.IndexOfAssignment(ChannelAssignment.PROP_LR);

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                text.Text = (string) Application.Current.Resources["joycal_center"];
                            });
                        }
                        else
                        {
                            // The sip-and-puff sensor reuses the FR channel and portConfFR;
                            // calChannelLR keeps its current value, which OnAppearing and the
                            // constructor never set.
                            calChannelFR = assignments.IndexOfAssignment(ChannelAssignment.SIPNPUFF);

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                text.Text = (string) Application.Current.Resources["snpcal_center"];
                            });
                        }

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            calibrationProgress.Progress = 0;
                            nextButton.IsEnabled = false;
                            nextButton.IsVisible = false;
                            zoneBar.IsVisible = false;
                            calibrationProgress.IsVisible = true;
                        });

                        // CalibrateCenter records channel failures in frFailed and lrFailed rather
                        // than throwing, so an exception here means something else failed.
                        calibrationTask = Task.Run(CalibrateCenter);
                        try
                        {
                            calibrationTask.Wait();
                            // A successful centre leads to Forward for a joystick or Sip for sip
                            // and puff; a failed axis is caught when that next step checks its
                            // flag.
                            calStep = calType == CalibrationType.Joystick ? CalibrationStep.Forward : CalibrationStep.Sip;
                            NextButton_Clicked(null, null);
                        }
                        catch (Exception)
                        {
                            calStep = CalibrationStep.Error;
                            NextButton_Clicked(null, null);
                        }


                        break;
                    // Without an FR channel it skips to Left; if centring already failed it goes
                    // to Error; otherwise it samples the forward extreme.
                    case CalibrationStep.Forward:
                        if (!calChannelFR.HasValue)
                        {
                            calStep = CalibrationStep.Left;
                            NextButton_Clicked(null, null);
                        }
                        else if (frFailed)
                        {
                            calStep = CalibrationStep.Error;
                            NextButton_Clicked(null, null);
                        }
                        else
                        {
                            calibrationTask = Task.Run(Calibrate);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                text.Text = string.Format((string) Application.Current.Resources["joycal_dir"],
                                    (string) Application.Current.Resources["dir_forward"]);
                                calibrationProgress.Progress = 0;
                                nextButton.IsEnabled = false;
                                nextButton.IsVisible = false;
                                calibrationProgress.IsVisible = true;
                            });
                            try
                            {
                                // Calibrate throws if the sampler faulted when reading its result,
                                // so a faulted sample surfaces here and marks the FR axis failed.
                                calibrationTask.Wait();
                            }
                            catch (Exception)
                            {
                                frFailed = true;
                            }

                            if (frFailed)
                                calStep = CalibrationStep.Error;
                            else
                                calStep = CalibrationStep.Reverse;

                            NextButton_Clicked(null, null);
                        }

                        break;
                    // Same as Forward but samples the reverse extreme; success moves on to Left.
                    case CalibrationStep.Reverse:
                        if (!calChannelFR.HasValue)
                        {
                            calStep = CalibrationStep.Left;
                            NextButton_Clicked(null, null);
                        }
                        else if (frFailed)
                        {
                            calStep = CalibrationStep.Error;
                            NextButton_Clicked(null, null);
                        }
                        else
                        {
                            calibrationTask = Task.Run(Calibrate);

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                text.Text = string.Format((string) Application.Current.Resources["joycal_dir"],
                                    (string) Application.Current.Resources["dir_back"]);
                                calibrationProgress.Progress = 0;
                                nextButton.IsEnabled = false;
                                nextButton.IsVisible = false;
                                calibrationProgress.IsVisible = true;
                            });

                            try
                            {
                                calibrationTask.Wait();
                            }
                            catch (Exception)
                            {
                                frFailed = true;
                            }

                            if (frFailed)
                                calStep = CalibrationStep.Error;
                            else
                                calStep = CalibrationStep.Left;

                            NextButton_Clicked(null, null);
                        }

                        break;
                    // With no LR axis the wizard ends here: it shows the finish prompt and waits
                    // for the user's click to run Complete.
                    case CalibrationStep.Left:
                        if (!calChannelLR.HasValue)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                calibrationProgress.IsVisible = false;
                                text.Text = (string) Application.Current.Resources["cal_complete"];
                                nextButton.Text = (string) Application.Current.Resources["bt_finish"];
                                nextButton.IsEnabled = true;
                                nextButton.IsVisible = true;
                            });
                            // No re-dispatch here; the next state change comes from the user
                            // pressing Finish.
                            calStep = CalibrationStep.Complete; // Done
                        }
                        else if (lrFailed)
                        {
                            calStep = CalibrationStep.Error;
                            NextButton_Clicked(null, null);
                        }
                        else
                        {
                            calibrationTask = Task.Run(Calibrate);

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                text.Text = string.Format((string) Application.Current.Resources["joycal_dir"],
                                    (string) Application.Current.Resources["dir_left"]);
                                calibrationProgress.Progress = 0;
                                nextButton.IsEnabled = false;
                                nextButton.IsVisible = false;
                                calibrationProgress.IsVisible = true;
                            });

                            try
                            {
                                calibrationTask.Wait();
                            }
                            catch (Exception)
                            {
                                lrFailed = true;
                            }

                            if (lrFailed)
                                calStep = CalibrationStep.Error;
                            else
                                calStep = CalibrationStep.Right;

                            NextButton_Clicked(null, null);
                        }

                        break;
                    // Last joystick step; on success it shows the finish prompt and, as in Left,
                    // waits for the user to press Finish.
                    case CalibrationStep.Right:
                        if (!calChannelLR.HasValue)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                calibrationProgress.IsVisible = false;
                                text.Text = (string) Application.Current.Resources["cal_complete"];
                                nextButton.Text = (string) Application.Current.Resources["bt_finish"];
                                nextButton.IsEnabled = true;
                                nextButton.IsVisible = true;
                            });
                            calStep = CalibrationStep.Complete; // Done
                        }
                        else if (lrFailed)
                        {
                            calStep = CalibrationStep.Error;
                            NextButton_Clicked(null, null);
                        }
                        else
                        {
                            calibrationTask = Task.Run(Calibrate);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                text.Text = string.Format((string) Application.Current.Resources["joycal_dir"],
                                    (string) Application.Current.Resources["dir_right"]);
                                calibrationProgress.Progress = 0;
                                nextButton.IsEnabled = false;
                                nextButton.IsVisible = false;
                                calibrationProgress.IsVisible = true;
                            });

                            try
                            {
                                calibrationTask.Wait();
                            }
                            catch (Exception)
                            {
                                lrFailed = true;
                            }

                            if (lrFailed)
                            {
                                calStep = CalibrationStep.Error;
                                NextButton_Clicked(null, null);
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    calibrationProgress.IsVisible = false;
                                    text.Text = (string) Application.Current.Resources["cal_complete"];
                                    nextButton.Text = (string) Application.Current.Resources["bt_finish"];
                                    nextButton.IsEnabled = true;
                                    nextButton.IsVisible = true;
                                });

                                calStep = CalibrationStep.Complete; // Done
                            }
                        }

                        break;
                    // Starts open-ended sip sampling and enables Next; the step lasts until the
                    // user clicks, which moves it to Puff.
                    case CalibrationStep.Sip:
                        if (frFailed)
                            calStep = CalibrationStep.Error;

                        // Runs without waiting, so this dispatch returns while CalibrateSNP keeps
                        // sampling in the background.
                        calibrationTask = Task.Run(CalibrateSNP);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            calibrationProgress.IsVisible = false;
                            zoneBar.IsVisible = true;
                            text.Text = string.Format((string) Application.Current.Resources["snpcal_instruction"],
                                (string) Application.Current.Resources["snpcal_action_sip"]);
                            nextButton.Text = (string) Application.Current.Resources["bt_next"];
                            nextButton.IsEnabled = true;
                            nextButton.IsVisible = true;
                        });
                        break;
                    // Same as Sip for the puff direction; the button now reads Finish, and a click
                    // advances to Complete.
                    case CalibrationStep.Puff:
                        if (frFailed)
                            calStep = CalibrationStep.Error;

                        calibrationTask = Task.Run(CalibrateSNP);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            calibrationProgress.IsVisible = false;
                            zoneBar.IsVisible = true;
                            text.Text = string.Format((string) Application.Current.Resources["snpcal_instruction"],
                                (string) Application.Current.Resources["snpcal_action_puff"]);
                            nextButton.Text = (string) Application.Current.Resources["bt_finish"];
                            nextButton.IsEnabled = true;
                            nextButton.IsVisible = true;
                        });
                        break;
                    // Disables the button against double clicks, writes each calibrated axis's
                    // configuration, then closes the page.
                    case CalibrationStep.Complete:
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            nextButton.IsEnabled = false;
                        });

                        // Only axes with a channel and a configuration built by CalibrateCenter
                        // are written; a multi-tap run never reaches this step.
                        if (calChannelFR.HasValue && portConfFR != null)
                            await device.SetPortConfiguration(portConfFR);
                        if (calChannelLR.HasValue && portConfLR != null)
                            await device.SetPortConfiguration(portConfLR);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                        });
                        break;
                    // Shows a failure message and rewinds calStep so the Begin button restarts the
                    // whole calibration.
                    case CalibrationStep.Error:
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            zoneBar.IsVisible = false;
                            calibrationProgress.IsVisible = false;
                            calibrationProgress.Progress = 0;
                            calibrationStepWatch.Reset();

                            string toSet = string.Empty;

                            if (calType == CalibrationType.MultiTap)
                            {
                                toSet = (string) Application.Current.Resources["mtcal_failure"];
                                // A multi-tap retry begins again from the device-side calibration.
                                calStep = CalibrationStep.MultiTapBegin; // restart mt cal
                            }
                            else
                            {
                                toSet = (string) Application.Current.Resources["joycal_error"] + "\n";
                                startText = string.Format((string) Application.Current.Resources["cal_begin"],
                                    calType == CalibrationType.Joystick
                                        ? (string) Application.Current.Resources["cal_type_joy"]
                                        : (string) Application.Current.Resources["cal_type_snp"]);

                                // Lists each failed axis by name, one per line, followed by the
                                // resolution hint and the begin prompt.
                                if (frFailed)
                                    toSet += (calType == CalibrationType.Joystick
                                                 ? (string) Application.Current.Resources["assignment_propfr"]
                                                 : (string) Application.Current.Resources["assignment_snp"]) + "\n";
                                if (lrFailed)
                                    toSet += (string) Application.Current.Resources["assignment_proplr"] + "\n";

                                toSet += $"\n{(string) Application.Current.Resources["joycal_error_resolution"]}\n\n{startText}";

                                // A retry starts at centring, which clears frFailed and lrFailed
                                // before sampling again.
                                calStep = CalibrationStep.Center;
                            }

                            text.Text = toSet;
                            nextButton.Text = (string) Application.Current.Resources["bt_begin"];

                            nextButton.IsVisible = true;
                            nextButton.IsEnabled = true;
                        });
                        break;
                }
            });
        }

        /// <summary>
        /// Samples the resting value of each assigned channel in turn, FR then LR, for half of
        /// STEP_TIME_ms each, and stores it as that axis's centre.
        /// </summary>
        private async Task CalibrateCenter()
        {
            // Starts each axis from a default configuration built from SensorVoltage.Min,
            // SensorVoltage.Max and half of SensorVoltage.Max, so an axis keeps defaults for any
            // value that is never sampled.
            if (calChannelFR.HasValue)
                portConfFR = new PortConfiguration(calChannelFR.Value, SensorVoltage.Min, SensorVoltage.Min,
                    SensorVoltage.Max / 2,
                    SensorVoltage.Max / 2, SensorVoltage.Max);
            if (calChannelLR.HasValue)
                portConfLR = new PortConfiguration(calChannelLR.Value, SensorVoltage.Min, SensorVoltage.Min,
                    SensorVoltage.Max / 2,
                    SensorVoltage.Max / 2, SensorVoltage.Max);

            // Cleared here so a retry after Error starts with no failures recorded.
            frFailed = lrFailed = false;
            
            calibrationStepWatch.Start();
            
            Task<SensorVoltage> currentCal = null;

            // Progress is elapsed time over the expected total: 10000 ms when both axes are
            // sampled, 5000 ms when only one is; for example, 2500 ms into a two-axis run shows
            // 0.25.
            uint duration_ms = calChannelFR.HasValue && calChannelLR.HasValue ? STEP_TIME_ms : STEP_TIME_ms / 2;

            // Not awaited; the loop below watches currentCal, which this worker sets once it
            // starts the sampler.
            Task.Run(async () =>
            {
                if (calChannelFR.HasValue)
                {
                    try
                    {
                        // The worker keeps its own task: the loop below clears currentCal once it
                        // sees this one finished. The centre is not stored once the page has gone.
                        Task<SensorVoltage> cal = currentCal = SensorVoltageCalibrator.Calibrate(device, calChannelFR.Value,
                            STEP_TIME_ms / 2);
                        // Awaited only inside the worker; a CalibrationFailedException is caught
                        // here, so failures reach the caller only through frFailed.
                        SensorVoltage result = await cal;
                        if (result != null && shouldCalibrate)
                            portConfFR.Center = result;
                    }
                    catch (CalibrationFailedException e)
                    {
                        frFailed = true;
                        // Only a timeout is treated as a lost connection; any other calibration
                        // failure only marks the axis failed.
                        if (e.Message == "Device timed out")
                            HandleDisconnect();
                    }
                }
            });

            if (calChannelFR.HasValue)
            {
                // Waits until the worker has set currentCal and the task has reached a final
                // state; TaskStatus values from RanToCompletion on are completed, cancelled or
                // faulted, so a failed sample also ends the wait.
                while ((currentCal == null || currentCal.Status < TaskStatus.RanToCompletion) && shouldCalibrate)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        calibrationProgress.ProgressTo(
                            calibrationStepWatch.ElapsedMilliseconds / (double) duration_ms, 100, Easing.Linear);
                    });

                    await Task.Delay(100);
                }
            }

            // Cleared so the next loop waits for the LR worker's own task instead of exiting on
            // the finished FR task.
            currentCal = null;

            // Same sequence for the left/right axis, started only after the FR wait has finished
            // so the two samples never overlap.
            Task.Run(async () =>
            {
                if (calChannelLR.HasValue)
                {
                    try
                    {
                        Task<SensorVoltage> cal = currentCal = SensorVoltageCalibrator.Calibrate(device, calChannelLR.Value, STEP_TIME_ms / 2);
                        SensorVoltage result = await cal;
                        if (result != null && shouldCalibrate)
                            portConfLR.Center = result;
                    }
                    catch (CalibrationFailedException e)
                    {
                        lrFailed = true;
                        if (e.Message == "Device timed out")
                            HandleDisconnect();
                    }
                }
            });

            if (calChannelLR.HasValue)
            {
                while ((currentCal == null || currentCal.Status < TaskStatus.RanToCompletion) && shouldCalibrate)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        calibrationProgress.ProgressTo(
                            calibrationStepWatch.ElapsedMilliseconds / (double) duration_ms, 100, Easing.Linear);
                    });

                    await Task.Delay(100);
                }
            }
            
            // Stopped rather than reset; the Error step resets it before any retry.
            calibrationStepWatch.Stop();

            // The bar is filled only if the page is still showing.
            if (shouldCalibrate)
                Device.BeginInvokeOnMainThread(() =>
                {
                    calibrationProgress.ProgressTo(1, 100, Easing.Linear);
                });
        }

        /// <summary>
        /// Samples one joystick extreme: the channel and the limit are chosen from calStep, and a
        /// new dead band is derived from the centre and the sampled value.
        /// </summary>
        private async Task Calibrate()
        {   
            // Restarted so each direction's progress runs from 0 to 1 over STEP_TIME_ms.
            calibrationStepWatch.Restart();
            
            // The dead time fills the bar up to 0.2 (2000 of 10000 ms) before any sample is taken.
            while (calibrationStepWatch.ElapsedMilliseconds < DEAD_TIME_ms && shouldCalibrate)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    calibrationProgress.ProgressTo(calibrationStepWatch.ElapsedMilliseconds * 1.0 / STEP_TIME_ms, 100,
                        Easing.Linear);
                });

                await Task.Delay(100);
            }

            Channel calChannel;
            // Left and Right use the LR channel and all other steps the FR channel; the steps that
            // call this have already checked that the channel has a value.
            if (calStep == CalibrationStep.Left || calStep == CalibrationStep.Right)
                calChannel = calChannelLR.Value;
            else
                calChannel = calChannelFR.Value;
            
            Task<SensorVoltage> currentCal = null;
            // The sampler runs for the remaining 8000 ms, so dead time plus sampling ends with the
            // bar near 1.0.
            Task.Run(() =>
            {
                currentCal = SensorVoltageCalibrator.Calibrate(device, calChannel, STEP_TIME_ms - DEAD_TIME_ms);
            });
            // Ends once the sampler reaches any final state; a faulted sample is only noticed when
            // Result is read below.
            while ((currentCal == null || currentCal.Status < TaskStatus.RanToCompletion) && shouldCalibrate)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    calibrationProgress.ProgressTo(calibrationStepWatch.ElapsedMilliseconds * 1.0 / STEP_TIME_ms, 100,
                        Easing.Linear);
                });

                await Task.Delay(100);
            }

            // If the page has gone, nothing is written to the configurations.
            if (!shouldCalibrate) return;
            
            // Forward and Puff set the FR upper limit. The dead-band edge sits 12.5% of the way
            // from centre to the extreme; for example, centre 2000 and max 3600 give 2000 + 0.125
            // × 1600 = 2200.
            if (calStep == CalibrationStep.Forward || calStep == CalibrationStep.Puff)
            {
                int max = currentCal.Result;
                // Uses the centre stored by CalibrateCenter, so centring must run before any
                // direction step.
                portConfFR.DeadBandHigh = (int) ((portConfFR.Center + 0.125 * (max - portConfFR.Center)));
                portConfFR.Max = max;
            }
            else if (calStep == CalibrationStep.Right)
            {
                int max = currentCal.Result;
                portConfLR.DeadBandHigh = (int) ((portConfLR.Center + 0.125 * (max - portConfLR.Center)));
                portConfLR.Max = max;
            }
            else if (calStep == CalibrationStep.Reverse || calStep == CalibrationStep.Sip)
            {
                // Reverse and Sip set the FR lower limit the same way; for example, centre 2000
                // and min 400 give 2000 − 0.125 × 1600 = 1800.
                int min = currentCal.Result;
                portConfFR.DeadBandLow = (int) ((portConfFR.Center - 0.125 * (portConfFR.Center - min)));
                portConfFR.Min = min;
            }
            else
            {
                // The remaining case is Left, which sets the LR lower limit.
                int min = currentCal.Result;
                portConfLR.DeadBandLow = (int) ((portConfLR.Center - 0.125 * (portConfLR.Center - min)));
                portConfLR.Min = min;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                calibrationProgress.ProgressTo(1, 100, Easing.Linear);
            });
        }

        /// <summary>
        /// Samples the sip-and-puff sensor repeatedly in short windows until the user's click
        /// changes calStep, updating the limit and the zone bar while a reading is past the
        /// threshold.
        /// </summary>
        private async Task CalibrateSNP()
        {
            // Captured so the loop stops as soon as NextButton_Clicked advances the step.
            CalibrationStep startStep = calStep;

            Device.BeginInvokeOnMainThread(() =>
            {
                // For sip the bar spans −centre to 0 and shows the negated reading, so a reading
                // further below centre pushes the bar further toward −centre; it starts full at 0.
                if (startStep == CalibrationStep.Sip)
                {
                    zoneBar.MinValue = -portConfFR.Center;
                    zoneBar.MaxValue = 0;
                    zoneBar.Value = zoneBar.MaxValue;
                }
                else
                {
                    // For puff the bar spans centre to twice the centre and shows the reading
                    // directly; it starts full at the top.
                    zoneBar.MaxValue = portConfFR.Center * 2;
                    zoneBar.MinValue = portConfFR.Center;
                    zoneBar.Value = zoneBar.MaxValue;
                }
            });

            int currentCal = 0;
            while (calStep == startStep && shouldCalibrate)
            {
                // Begin calibration
                
                try
                {
                    // Each call samples for SNP_TIME_ms, so the limit and the bar can change about
                    // four times a second.
                    currentCal = await SensorVoltageCalibrator.Calibrate(device, calChannelFR.Value, SNP_TIME_ms);
                }
                catch (CalibrationFailedException e)
                {
                    // A timeout ends sampling and reports a lost connection; other failures mark
                    // the sensor failed and re-dispatch the current step, whose frFailed check
                    // moves it to Error.
                    if (e.Message == "Device timed out")
                    {
                        HandleDisconnect();
                        break;
                    }
                    else
                    {
                        frFailed = true;
                        NextButton_Clicked(null, null);
                        break;
                    }
                }

                // A reading counts only past 12.5% from centre; with centre 2000, a sip must read
                // below 1750 and a puff above 2250. Each reading that counts replaces the previous
                // one, so the limit kept is the last one taken before the click, not the most
                // extreme.
                if (startStep == CalibrationStep.Sip && currentCal < portConfFR.Center * 0.875 ||
                    startStep == CalibrationStep.Puff && currentCal > portConfFR.Center * 1.125)
                {
                    if (startStep == CalibrationStep.Sip)
                    {
                        // Same 12.5% dead-band rule as Calibrate, applied to the latest accepted
                        // reading.
                        portConfFR.DeadBandLow =
                            (int) ((portConfFR.Center - 0.125 * (portConfFR.Center - currentCal)));
                        portConfFR.Min = currentCal;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            zoneBar.Value = -currentCal;
                        });
                    }
                    else
                    {
                        portConfFR.DeadBandHigh = (int) ((portConfFR.Center + 0.125 *
                            (currentCal - portConfFR.Center)));
                        portConfFR.Max = currentCal;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            zoneBar.Value = currentCal;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Switches the device into multi-tap calibration and polls until it reports another state
        /// or the page goes away.
        /// </summary>
        private async Task CalibrateMultiTap()
        {   
            try
            {
                // Reads the current settings first so that only State changes when they are
                // written back.
                mt = await device.GetMultiTap();
                mt.State = MultiTapState.CALIBRATE;
                await device.SetMultiTap(mt);

                // Polls with no delay between reads; the device ends the loop by reporting a state
                // other than CALIBRATE.
                while (mt.State == MultiTapState.CALIBRATE && shouldCalibrate)
                {
                    mt = await device.GetMultiTap();
                }
            }
            catch (Exception e)
            {
                // A timeout means a lost connection; an invalid-operation error marks the result
                // DISABLED so the caller shows the failure message; other exceptions are swallowed
                // and mt keeps its last value.
                if (e is TimeoutException) HandleDisconnect();
                else if (e is InvalidOperationException && mt != null) mt.State = MultiTapState.DISABLED;
            }
        }

        /// <summary>
        /// Reports a lost connection once, releases the device and returns to the root page; it can
        /// be called from any thread because the work is queued to the UI thread.
        /// </summary>
        private void HandleDisconnect()
        {
            // The first queued report takes the device and clears it, so later reports, queued
            // or not, do nothing.
            if (device != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    briveDor.briveDor lostDevice = device;
                    device = null;
                    if (lostDevice == null) return;
                    await UserDialogs.Instance.AlertAsync((string) Application.Current.Resources["comm_failure_message"],
                        (string) Application.Current.Resources["comm_failure_title"]);
                    // Disposes the device only if nothing has disposed it yet, after the user
                    // dismisses the alert.
                    if (!lostDevice.IsDisposed) lostDevice.Dispose();
                    // Returns to the root page, leaving both this page and any page that opened
                    // it.
                    if (Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();
                });
            }
        }
    }
}
