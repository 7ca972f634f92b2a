/*
 * Builds the device configuration menu from app resource strings and sends each selected row
 * either to a sub-page or to an action run in place on the connected device. The constructor loads
 * the bundled firmware image once into a static array and reads its version. It then fills Items
 * with three OptionGroups whose positions and row indices must follow Groups and the matching
 * index enums, because Menu_ItemSelected and SetupPage look rows up by those numbers. Row
 * enablement, labels and colours are bound one way to a briveDorViewModel that SetupPage fills
 * from device queries each time the page appears. Factory reset and firmware update run inline
 * with dialogs, and lost-connection errors go to HandleDisconnect, which alerts, disposes the
 * device and returns to the root page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Acr.UserDialogs;
using Plugin.Settings;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using briveDor;

using fenteVex.Configuration.Calibration;
using fenteVex.Configuration.Mouse;
using fenteVex.Configuration.Misc;
using fenteVex.Diagnostics;

namespace fenteVex.Configuration {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigPage : ContentPage {
        /// <summary>
        /// Positions of the option groups in Items. The constructor adds the groups in this order,
        /// and Menu_ItemSelected casts a group's position back to this enum.
        /// </summary>
        private enum Groups {
            Assignment,
            Calibration,
            Misc
        }
        /// <summary>
        /// Row order expected inside the Assignment group. CreateAssignmentsPage maps a selected
        /// row index through it.
        /// </summary>
        private enum AssignmentIndices {
            ChannelAssignments,
            MouseAssignments
        }
        /// <summary>
        /// Row order of the calibration_ resource strings. The constructor picks each row's enable
        /// binding, and CreateCalibrationPage picks the page, by casting the row index to this
        /// enum.
        /// </summary>
        private enum CalibrationIndices {
            JoystickCalibration,
            SipNPuffCalibration,
            MultiTapCalibration,
            ChairCalibration
        }
        /// <summary>
        /// Row order of the misc_ resource strings. Rows keep these positions in the Misc group
        /// while every row before them is added, which lets SetupPage reach the name entry at index
        /// Name.
        /// </summary>
        private enum MiscIndices {
            Name,
            MultiTap,
            SipNPuff,
            PW,
            FactoryReset,
            FWU,
        }

        /// <summary>
        /// Position in the firmware image of the major version byte; the minor byte sits at the
        /// next offset.
        /// </summary>
        private const uint FWVER_BYTE_OFFSET = 0x500;
        private briveDor.briveDor device;
        /// <summary>
        /// Loaded once per process from the embedded resource and shared by every instance. The
        /// same bytes are sent to the device on a firmware update.
        /// </summary>
        private static byte[] firmwareBytes;
        /// <summary>
        /// Holds the device state that the row bindings read. SetupPage writes it after querying
        /// the device.
        /// </summary>
        private briveDorViewModel model;

        public ObservableCollection<OptionGroup> Items { get; set; }

        public ConfigPage() {
            InitializeComponent();
        }
        /// <summary>
        /// Requires a connected device. The menu is built synchronously here, while the device
        /// queries wait until OnAppearing runs SetupPage.
        /// </summary>
        public ConfigPage(briveDor.briveDor device) {
            InitializeComponent();

            this.device = device;

            // connect the selection handler
            Menu.ItemSelected += Menu_ItemSelected;
            // Starts with no row highlighted; Menu_ItemSelected ignores the null selection this
            // produces.
            Menu.SelectedItem = null;

            // set up the model
            model = new briveDorViewModel { DeviceName = "" };

            // set up the items to display
            string[] labels;
            BaseViewCellModel[] cells;
            string[] miscLabels;

            // get the latest firmware version available
            if(ConfigPage.firmwareBytes == null) {
                // The image is read in full only on the first construction; later pages reuse the
                // static copy.
                Assembly assembly = typeof(ConfigPage).GetTypeInfo().Assembly;
                Stream resourceStream = assembly.GetManifestResourceStream("fenteVex.briveDor_v4.6.bin");
                using(BinaryReader reader = new BinaryReader(resourceStream)) {
                    ConfigPage.firmwareBytes = reader.ReadBytes((int)resourceStream.Length);
                }
            }
            // Two bytes at the offset give major and minor. For example, values 3 and 2 yield
            // version 3.2, which the update dialog shows through ToString(2). An image shorter
            // than 0x502 bytes makes this indexing throw.
            model.LatestFWVersion = new Version(firmwareBytes[FWVER_BYTE_OFFSET], firmwareBytes[FWVER_BYTE_OFFSET + 1]);

            // assignments
            labels = App.Current.Resources.Where(g => g.Key.StartsWith("config_")).Select(g => (string)g.Value).ToArray();

            // Each assignments_ string becomes one row. These rows get no enable binding, unlike
            // the calibration and misc rows.
            cells = App.Current.Resources.Where(kvp => kvp.Key.StartsWith("assignments_")).Select(kvp => new BaseViewCellModel() { Label = (string)kvp.Value }).ToArray();
            // apply icon changes
            foreach(BaseViewCellModel vcm in cells) {
                // Assignment rows get the same Roboto chevron glyph as the navigating calibration
                // and misc rows. The factory reset and firmware update rows are left without it.
                vcm.IconFont = "Roboto";
                vcm.Icon = "❭";
            }

            this.Items = new ObservableCollection<OptionGroup>();
            // Added first, so its position equals Groups.Assignment. labels[0] is the first
            // config_ string in enumeration order, and the next two head Calibration and Misc, so
            // fewer than three config_ strings would make the indexing throw.
            Items.Add(new OptionGroup(labels[0], cells));

            // calibration
            cells = App.Current.Resources.Where(kvp => kvp.Key.StartsWith("calibration_")).Select(kvp => new BaseViewCellModel { Label = (string)kvp.Value }).ToArray();
            // apply icon changes and bindings
            for(int i = 0; i < cells.Length; i++) {
                BaseViewCellModel vcm = cells[i];

                vcm.IconFont = "Roboto";
                vcm.Icon = "❭";

                // The row position selects which model flag gates the row: row 0 follows
                // JoyCalibrationEnabled, row 1 SNPCalibrationEnabled, and so on. The same flag
                // drives TextColor through BoolToColorConverter, so the colour tracks enablement.
                // A fifth calibration_ string would match no case and get no bindings.
                switch((CalibrationIndices)i) {
                    case CalibrationIndices.JoystickCalibration:
                        vcm.SetBinding(CellModel.IsEnabledProperty, new Binding("JoyCalibrationEnabled", BindingMode.OneWay, source: model));
                        vcm.SetBinding(BaseViewCellModel.TextColorProperty, new Binding("JoyCalibrationEnabled", BindingMode.OneWay, converter: new BoolToColorConverter(), source: model));
                        break;
                    case CalibrationIndices.SipNPuffCalibration:
                        vcm.SetBinding(CellModel.IsEnabledProperty, new Binding("SNPCalibrationEnabled", BindingMode.OneWay, source: model));
                        vcm.SetBinding(BaseViewCellModel.TextColorProperty, new Binding("SNPCalibrationEnabled", BindingMode.OneWay, converter: new BoolToColorConverter(), source: model));
                        break;
                    case CalibrationIndices.MultiTapCalibration:
                        vcm.SetBinding(CellModel.IsEnabledProperty, new Binding("MultiTapCalibrationEnabled", BindingMode.OneWay, source: model));
                        vcm.SetBinding(BaseViewCellModel.TextColorProperty, new Binding("MultiTapCalibrationEnabled", BindingMode.OneWay, converter: new BoolToColorConverter(), source: model));
                        break;
                    case CalibrationIndices.ChairCalibration:
                        // The chair row is gated by the general CalibrationEnabled flag rather
                        // than a per-input one, and it opens the diagnostics page.
                        vcm.SetBinding(CellModel.IsEnabledProperty, new Binding("CalibrationEnabled", BindingMode.OneWay, source: model));
                        vcm.SetBinding(BaseViewCellModel.TextColorProperty, new Binding("CalibrationEnabled", BindingMode.OneWay, converter: new BoolToColorConverter(), source: model));
                        break;
                }
            }

            // Added second, matching Groups.Calibration.
            Items.Add(new OptionGroup(labels[1], cells));

            // misc
            Items.Add(new OptionGroup(labels[2], null));

            // The Misc group starts empty and is filled row by row below. The name row becomes an
            // EntryCellModel, and other rows are added only while add stays true.
            miscLabels = App.Current.Resources.Where(kvp => kvp.Key.StartsWith("misc_")).Select(kvp => (string)kvp.Value).ToArray();
            for(int i = 0; i < miscLabels.Length; i++) {
                string label = miscLabels[i];

                BaseViewCellModel vcm = new BaseViewCellModel();
                bool add = true;
                // The name row is an editable entry bound one way from DeviceName. Edits reach the
                // device through EntryCell_PropertyChanged, which SetupPage attaches later.
                if(i == (int)MiscIndices.Name) {
                    EntryCellModel ecm = new EntryCellModel { Label = label };
                    ecm.SetBinding(EntryCellModel.TextProperty, new Binding("DeviceName", BindingMode.OneWay, source: model));

                    Items[(int)Groups.Misc].Add(ecm);
                } else {
                    vcm.Label = label;
                    vcm.BindingContext = model;

                    // The MultiTap, SipNPuff and PW rows open pages and are enabled only while
                    // their model flag is true. FactoryReset and FWU act in place and get no
                    // chevron.
                    if(i != (int)MiscIndices.FactoryReset && i != (int)MiscIndices.FWU) {
                        vcm.IconFont = "Roboto";
                        vcm.Icon = "❭";

                        switch(i) {
                            case (int)MiscIndices.MultiTap:
                                vcm.SetBinding(CellModel.IsEnabledProperty, new Binding("ModePresent", BindingMode.OneWay, source: model));
                                vcm.SetBinding(BaseViewCellModel.TextColorProperty, new Binding("ModePresent", BindingMode.OneWay, converter: new BoolToColorConverter(), source: model));
                                break;
                            case (int)MiscIndices.SipNPuff:
                                vcm.SetBinding(CellModel.IsEnabledProperty, new Binding("SNPPresent", BindingMode.OneWay, source: model));
                                vcm.SetBinding(BaseViewCellModel.TextColorProperty, new Binding("SNPPresent", BindingMode.OneWay, converter: new BoolToColorConverter(), source: model));
                                break;
                            case (int)MiscIndices.PW:
                                vcm.SetBinding(CellModel.IsEnabledProperty, new Binding("FWIsPWCapable", BindingMode.OneWay, source: model));
                                vcm.SetBinding(BaseViewCellModel.TextColorProperty, new Binding("FWIsPWCapable", BindingMode.OneWay, converter: new BoolToColorConverter(), source: model));
                                break;
                        }
                    } else {
                        // The firmware update row is enabled while FWUpToDate is false, through
                        // NotConverter. Its label and colour come from the same flag, with false
                        // passed as the colour converter parameter. add is set false here, so this
                        // row is not placed in the group.
                        if(i == (int)MiscIndices.FWU) {
                            add = false;
                            vcm.SetBinding(CellModel.IsEnabledProperty, new Binding("FWUpToDate", BindingMode.OneWay, converter: new NotConverter(), source: model));
                            vcm.SetBinding(CellModel.LabelProperty, new Binding("FWUpToDate", BindingMode.OneWay, converter: new BoolToFWUpdateStatusConverter(), source: model));
                            vcm.SetBinding(BaseViewCellModel.TextColorProperty, new Binding("FWUpToDate", BindingMode.OneWay, converter: new BoolToColorConverter(), converterParameter: false, source: model));

                            if(device.PortType == briveDor.Connectivity.PortType.BLUETOOTH)
                                add = false;
                        }
                    }

                    if(add)
                        Items[(int)Groups.Misc].Add(vcm);
                }
            }

            // set up data bindings
            BindingContext = this;
            // Assigned only after every group is complete, with the page itself as BindingContext.
            Menu.ItemsSource = Items;
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if(e != null && !string.IsNullOrEmpty(e.PropertyName)) {
                switch(e.PropertyName) {
                    case "JoyPresent":
                        break;
                }
            }
        }

        /// <summary>
        /// Finds the selected cell's group and row by searching each group in turn, then acts only
        /// if that cell is enabled. Assignment and calibration rows open a page; misc rows open a
        /// page or run factory reset or firmware update. It ends by clearing the selection, which
        /// raises this handler again with null.
        /// </summary>
        private async void Menu_ItemSelected(object sender, SelectedItemChangedEventArgs e) {
            if(e.SelectedItem == null)
                return; // don't do anything if we just de-selected the row

            int group = 0;
            int idx = -1;
            // If the cell is in no group, the loop leaves group equal to Items.Count and idx at
            // -1, so cellEnabled stays false and nothing runs.
            for(; group < Items.Count; group++) {
                idx = Items[group].IndexOf((CellModel)e.SelectedItem);
                if(idx > -1) {
                    break;
                }
            }

            ContentPage page = null;
            bool cellEnabled = false;
            if(idx > -1) {
                // Both cell kinds are checked because the Misc group mixes them; any other kind
                // leaves cellEnabled false.
                if(Items[group][idx] is BaseViewCellModel vcm) {
                    cellEnabled = vcm.IsEnabled;
                } else if(Items[group][idx] is EntryCellModel ecm) {
                    cellEnabled = ecm.IsEnabled;
                }
            }
            if(cellEnabled) {
                switch((Groups)group) {
                    case Groups.Assignment:
                        page = CreateAssignmentsPage((AssignmentIndices)idx);
                        break;
                    case Groups.Calibration:
                        page = CreateCalibrationPage((CalibrationIndices)idx);
                        break;
                    case Groups.Misc:
                        // Misc row indices equal MiscIndices values, because every row before
                        // FactoryReset is added in enum order.
                        if(idx == (int)MiscIndices.FactoryReset) {
                            ConfirmConfig config = new ConfirmConfig {
                                Title = (string)Application.Current.Resources["reset_title"],
                                Message = (string)Application.Current.Resources["reset_message"],
                            };
                            // The reset runs only after the user confirms this yes/no dialog.
                            config.UseYesNo();

                            bool shouldReset = await UserDialogs.Instance.ConfirmAsync(config);
                            if(shouldReset) {
                                IProgressDialog resetDialog = UserDialogs.Instance.Loading((string)Application.Current.Resources["reset_in_progress"]);
                                resetDialog.Show();

                                try {
                                    // reset the device
                                    await device.SetDefaults();
                                } catch(Exception x) {
                                    // These three exception types are treated as a lost
                                    // connection. shouldReset is cleared so the UI refresh below
                                    // is skipped, and HandleDisconnect leaves the page. Any other
                                    // exception is rethrown after the finally hides the dialog.
                                    if(x is System.TimeoutException || x is System.InvalidOperationException || x is NullReferenceException) {
                                        shouldReset = false;
                                        HandleDisconnect();
                                    } else {
                                        throw;
                                    }
                                } finally {
                                    resetDialog.Hide();
                                }

                                // update the UI elements
                                if(shouldReset)
                                    await SetupPage();
                            }
                        } else if(idx == (int)MiscIndices.FWU) {
                            if(((BaseViewCellModel)Items[group][idx]).IsEnabled) {
                                ConfirmConfig config = new ConfirmConfig {
                                    Title = (string)Application.Current.Resources["misc_fwu"],
                                };
                                // The fwu_message format receives the bundled version as
                                // major.minor for {0}, then the config's current OK and Cancel
                                // captions for {1} and {2}.
                                config.Message = string.Format((string)Application.Current.Resources["fwu_message"], model.LatestFWVersion.ToString(2), config.OkText, config.CancelText);

                                bool shouldUpdate = await UserDialogs.Instance.ConfirmAsync(config);
                                if(shouldUpdate) {
                                    UserDialogs.Instance.ShowLoading((string)Application.Current.Resources["fwu_in_progress"]);

                                    bool didUpdateFW = false;
                                    try {
                                        // backup important device settings to local storage
                                        await device.GetBeep();
                                        // These reads run one after another before ToJSON builds
                                        // the backup. A failure in any read not wrapped in its own
                                        // try jumps to the outer catch, and the update is never
                                        // sent.
                                        await device.GetChannelAssignments();
                                        await device.GetDAC();
                                        await device.GetFirmwareVersion();
                                        await device.GetHardwareVersion();
                                        await device.GetLinkedLR();
                                        await device.GetMinutes();
                                        // Mouse assignments are optional: a failure here is
                                        // swallowed and the backup continues.
                                        try {
                                            await device.GetMouseAssignments();
                                        } catch(Exception) {
                                            // ignored
                                        }
                                        await device.GetMultiTap();
                                        await device.GetName();
                                        // Queries every port by casting 0 through count-1 to
                                        // Channel, which relies on Channel values running
                                        // contiguously from zero.
                                        for(int i = 0; i < Enum.GetValues(typeof(Channel)).Length; i++) {
                                            await device.GetPortConfiguration((Channel)i);
                                        }
                                        await device.GetSipNPuff();
                                        await device.GetSTSerial();
                                        await device.GetTRSerial();

                                        // These three reads share one try, so if GetProtocol
                                        // fails, speed and tether are not read either, and the
                                        // backup still proceeds.
                                        try {
                                            await device.GetProtocol();
                                            await device.GetSpeed();
                                            await device.GetTether();
                                        } catch(Exception) {
                                            // ignored
                                        }

                                        // The serialized device is stored under SettingsBackup
                                        // before flashing, so the backup is already in settings
                                        // before the device is disposed below.
                                        CrossSettings.Current.AddOrUpdateValue("SettingsBackup", device.ToJSON());

                                        var fwUpdate = device.UpdateFirmware(ConfigPage.firmwareBytes);
                                        // The continuation runs whether the update succeeded or
                                        // faulted. Reading Result on a faulted task throws, and
                                        // that is mapped to false. The device is disposed and
                                        // cleared in every case, so this page cannot use it again,
                                        // and both outcomes below return to the root page.
                                        await fwUpdate.ContinueWith(t => {
                                            try {
                                                didUpdateFW = t.Result;
                                            } catch(Exception) {
                                                didUpdateFW = false;
                                            } finally {
                                                device.Dispose();
                                                device = null;
                                            }
                                        });
                                    } catch(Exception) {
                                        // A failed backup read ends up here with the device not
                                        // yet disposed.
                                        didUpdateFW = false;
                                    } finally {
                                        Device.BeginInvokeOnMainThread(() => {
                                            UserDialogs.Instance.HideLoading();
                                        });

                                        // DidUpdateFW records the outcome in settings. The alert
                                        // is not awaited; once the user dismisses it, the pop to
                                        // root runs on the main thread.
                                        if(didUpdateFW) {
                                            // remember that the firmware was updated
                                            CrossSettings.Current.AddOrUpdateValue("DidUpdateFW", true);
                                            UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["fwu_success"], (string)Application.Current.Resources["misc_fwu"]).ContinueWith(t2 => {
                                                Device.BeginInvokeOnMainThread(() => {
                                                    Navigation.PopToRootAsync();
                                                });
                                            });
                                        } else {
                                            CrossSettings.Current.AddOrUpdateValue("DidUpdateFW", false);
                                            UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["fwu_failure"], (string)Application.Current.Resources["misc_fwu"]).ContinueWith(t2 => {
                                                Device.BeginInvokeOnMainThread(() => {
                                                    Navigation.PopToRootAsync();
                                                });
                                            });
                                        }
                                    }
                                }
                            }
                        } else if(idx != (int)MiscIndices.Name) {
                            // Name, index 0, is edited in place and never opens a page.
                            page = CreateMiscPage((MiscIndices)idx);
                        }
                        break;
                }

                // Only page-opening rows set page. The pushed page takes the tapped row's label as
                // its title.
                if(page != null) {
                    page.Title = ((CellModel)e.SelectedItem).Label;
                    await Navigation.PushAsync(page);
                }
            }

            // Clearing the selection lets the same row be tapped again; the null event this raises
            // returns early at the top.
            Menu.SelectedItem = null;
        }

        /// <summary>
        /// Runs on every appearance, including the return from a sub-page, so the device state
        /// shown here is refreshed each time.
        /// </summary>
        protected override async void OnAppearing() {
            base.OnAppearing();

            await this.SetupPage();
        }

        /// <summary>
        /// Queries the device on a thread-pool task that is not awaited, so callers resume before
        /// the values arrive. Assignments and voltage are read before the device is put in config
        /// mode. Presence flags, firmware version and name are then written to the model, whose
        /// bindings update the rows. Lost-connection exceptions go to HandleDisconnect; others are
        /// rethrown inside the task.
        /// </summary>
        private async Task SetupPage() {
            Task.Run(async () => {
                try {
                    var assignments = await device.GetChannelAssignments();
                    // The decimal-to-uint cast truncates toward zero, so 12.8 becomes 12, and a
                    // negative value throws an OverflowException.
                    model.Voltage = (uint)(decimal)await device.GetSystemVoltage();
                    await device.SetMode(Mode.CONFIG);

                    // JoyPresent is true when either PROP_FR or PROP_LR is among the channel
                    // assignments.
                    model.JoyPresent = assignments.Contains(ChannelAssignment.PROP_FR) || assignments.Contains(ChannelAssignment.PROP_LR);
                    model.SNPPresent = assignments.Contains(ChannelAssignment.SIPNPUFF);
                    model.ModePresent = assignments.Contains(ChannelAssignment.MODE);
                    model.FWVer = (await device.GetFirmwareVersion()).Version;
                    // The entry handler is removed and re-added just below, so repeated SetupPage
                    // calls leave exactly one subscription. On the first call it is attached only
                    // after this name is set, so loading the name does not write it back to the
                    // device.
                    model.DeviceName = await device.GetName();

                    ((EntryCellModel)Items[(int)Groups.Misc][(int)MiscIndices.Name]).PropertyChanged -= EntryCell_PropertyChanged;
                    ((EntryCellModel)Items[(int)Groups.Misc][(int)MiscIndices.Name]).PropertyChanged += EntryCell_PropertyChanged;
                } catch(Exception e) {
                    if(e is System.TimeoutException || e is System.InvalidOperationException || e is NullReferenceException) {
                        HandleDisconnect();
                    } else {
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Sends the entry's text to the device on any property change of the entry, not only Text.
        /// It treats the same three exception types as a lost connection.
        /// </summary>
        private async void EntryCell_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            try {
                await device.SetName(((EntryCellModel)sender).Text);
            } catch(Exception x) {
                if(x is System.TimeoutException || x is System.InvalidOperationException || x is NullReferenceException) {
                    HandleDisconnect();
                } else {
                    throw;
                }
            }
        }

        public delegate void DisconnectDelegate();

        public event EventHandler<DeviceChangedEventArgs> OnDeviceChanged;

        /// <summary>
        /// Maps an assignment row to its page. An index outside the enum returns null, and the
        /// caller then pushes nothing.
        /// </summary>
        private ContentPage CreateAssignmentsPage(AssignmentIndices item) {
            ContentPage page = null;

            switch(item) {
                case AssignmentIndices.ChannelAssignments:
                    page = new Channels.ChannelsPage(device);
                    break;
                case AssignmentIndices.MouseAssignments:
                    page = new MousePage(device);
                    break;
            }

            return page;
        }

        /// <summary>
        /// Joystick, sip-and-puff and multi-tap rows share CalibrationPage with a different
        /// CalibrationType. The chair row opens DiagnosticsPage with true instead.
        /// </summary>
        private ContentPage CreateCalibrationPage(CalibrationIndices item) {
            ContentPage page = null;

            switch(item) {
                case CalibrationIndices.JoystickCalibration:
                    page = new CalibrationPage(device, CalibrationType.Joystick);
                    break;
                case CalibrationIndices.SipNPuffCalibration:
                    page = new CalibrationPage(device, CalibrationType.SipNPuff);
                    break;
                case CalibrationIndices.MultiTapCalibration:
                    page = new CalibrationPage(device, CalibrationType.MultiTap);
                    break;
                case CalibrationIndices.ChairCalibration:
                    page = new DiagnosticsPage(device, true);
                    break;
            }

            return page;
        }

        /// <summary>
        /// FactoryReset and FWU return null because Menu_ItemSelected handles them inline before
        /// ever calling this.
        /// </summary>
        private ContentPage CreateMiscPage(MiscIndices item) {
            ContentPage page = null;

            switch(item) {
                case MiscIndices.MultiTap:
                    page = new MultiTapPage(device);
                    break;
                case MiscIndices.SipNPuff:
                    page = new SipNPuffPage(device);
                    break;
                case MiscIndices.PW:
                    page = new PowerWheelsPage(device);
                    break;
                case MiscIndices.FactoryReset:
                    break;
                case MiscIndices.FWU:
                    break;
            }

            return page;
        }

        /// <summary>
        /// Does nothing once device is null, for example after a firmware update has disposed and
        /// cleared it. Otherwise it shows the failure alert on the main thread, then disposes the
        /// device, pops to the root page when the stack is not empty, and clears device.
        /// </summary>
        private async void HandleDisconnect() {
            if(device != null) {
                Device.BeginInvokeOnMainThread(async () => {
                    await UserDialogs.Instance.AlertAsync(
                        (string)Application.Current.Resources["comm_failure_message"],
                        (string)Application.Current.Resources["comm_failure_title"]);

                    // The device may already have been disposed by another path, or cleared by an
                    // earlier disconnect alert, so it is disposed only if it is still there and live.
                    if(device != null && !device.IsDisposed)
                        device.Dispose();

                    if(Navigation.NavigationStack.Count > 0)
                        await Navigation.PopToRootAsync();

                    device = null;
                });
            }
        }
    }
}
