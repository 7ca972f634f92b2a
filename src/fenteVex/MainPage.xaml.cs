/*
 * Runs the app's main menu page. It builds the menu from application resources, enables or greys
 * out entries based on whether a device is connected and whether dealer access has been granted,
 * and sends each selection to a page or action. Connecting happens on a pushed connect page that
 * reports back through OnDeviceChanged; the page then either asks for a dealer login or uploads a
 * diagnostic-only data set. A login checks internet reachability, then reuses cached credentials
 * or shows a popup, validates them remotely and caches the user name, hashed password and login
 * time in settings. Offline, a cached login is honoured for up to TOKEN_DAYS days.
 */
using Acr.UserDialogs;
using briveDor;
using briveDor.Connectivity;
using fenteVex.Configuration;
using fenteVex.Diagnostics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Ralvotor.Connectivity.DAD;
using Xamarin.Forms;
using Plugin.Settings;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;
using System.Net.Sockets;
using static Android.Bluetooth.BluetoothManager;
using static Android.App.Application;
using Android.Bluetooth;
using System.Resources;
using System.Threading;

namespace fenteVex
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Values are positions in Items, so this order must match the order of the entries loaded
        /// in SetupPage; the selection switch and ToggleMenuItem both index Items by these values.
        /// </summary>
        private enum MenuIndices { Connect = 0, LogIn, Diagnostics, Configuration, Legal }

        public ObservableCollection<BaseViewCellModel> Items { get; set; }

        public bool DeviceConnected { get { return device != null; } }

        /// <summary>
        /// Current device, replaced through OnDeviceChanged; null means none connected, and
        /// OnAppearing also drops it to null once it has been disposed.
        /// </summary>
        private briveDor.briveDor device = null;
        private ConfigPage currConfigPage = null;
        private DADConnection connection;
        /// <summary>
        /// Set by a successful online login or by an offline login inside the TOKEN_DAYS window,
        /// cleared by RemoveCachedCredentials; it gates the Configuration entry.
        /// </summary>
        public bool DealerAccessEnabled { get; private set; } = false;
        private ConnectPage currConnectPage;
        /// <summary>
        /// Compared against the fractional days since the cached login ticks: 29.5 days still
        /// grants access, 30.0 does not.
        /// </summary>
        private const int TOKEN_DAYS = 30;
        /// <summary>
        /// Full assembly version text from AppBuildVersion, sent with every uploaded data set.
        /// </summary>
        private string versionDAD;

        public briveDorDataSet DataSet { get; private set; }
        public string VersionString { get; set; }

        public string DeviceName = "Disconnected";

        /// <summary>
        /// Set by every LoginButton_Click, so OnDeviceChanged offers the automatic login prompt at
        /// most once.
        /// </summary>
        public bool DidAskToLogIn = false;
        /// <summary>
        /// Set when the config page disappears and consumed by the next OnAppearing to upload a
        /// data set after configuration.
        /// </summary>
        private bool isReturningFromConfig = false;

        /// <summary>
        /// Guards against opening a second child page or flow while one is already being handled
        /// from the menu.
        /// </summary>
        private bool childPageActive = false;

        public MainPage()
        {
            InitializeComponent();
            // SetupPage needs the Menu control, so it must run after InitializeComponent.
            SetupPage();
        }

        private void SetupPage()
        {
            AppBuildVersion();
            BindingContext = this;
            // Every resource whose key starts with "main_" becomes a menu cell, except the logout
            // text, which is only swapped in as the LogIn label after a login. The entries are
            // taken in dictionary enumeration order, which must line up with MenuIndices.
            var menuEntries = Application.Current.Resources.Where(kvp => kvp.Key.StartsWith("main_") &&
                                                                          !kvp.Key.EndsWith("logout"))
                                                           .Select(kvp => new BaseViewCellModel() { Label = (string)kvp.Value })
                                                           .ToArray();
            Items = new ObservableCollection<BaseViewCellModel>();
            Menu.ItemSelected += Menu_ItemSelected;
            Title = (string)Application.Current.Resources["app_name"];

            // Copies one entry per MenuIndices value (five), so at least five matching resources
            // are required or the indexing throws.
            for (int i = 0; i < Enum.GetValues(typeof(MenuIndices)).Length; i++)
            {
                // LogIn logs in or out in place instead of pushing a page, and it is the only
                // entry left without the arrow glyph.
                if (i != (int) MenuIndices.LogIn)
                {
                    menuEntries[i].IconFont = "Roboto";
                    menuEntries[i].Icon = "❭";
                }
                Items.Add(menuEntries[i]);
            }
            Menu.ItemsSource = Items;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs again each time a child page is popped, re-syncing the Diagnostics and
            // Configuration entries with the device state.
            if (device == null || device.IsDisposed)
            {
                ToggleMenuItem(MenuIndices.Diagnostics, false);
                ToggleMenuItem(MenuIndices.Configuration, false);
                device = null;
            }
            else
            {
                ToggleMenuItem(MenuIndices.Diagnostics, true);
                ToggleMenuItem(MenuIndices.Configuration, DealerAccessEnabled);
                // After leaving configuration with dealer access, the handler is detached so later
                // pages cannot set the flag twice, and the data set is uploaded under the cached
                // user name or the diagnostic-only name.
                if (isReturningFromConfig && DealerAccessEnabled)
                {
                    currConfigPage.Disappearing -= ConfigPage_Disappearing;
                    isReturningFromConfig = false;
                    currConfigPage = null;
                    SendDataSetToDB(CrossSettings.Current.GetValueOrDefault("UserName", defaultValue: "Diag Only"));
                }
            }

            // Back on the main page, so the menu may open a new child page.
            childPageActive = false;
        }

        private async void Menu_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing Menu.SelectedItem at the end raises ItemSelected again with null; this
            // return ignores that second call.
            if (e.SelectedItem == null) return;

            try
            {
                BaseViewCellModel cell = (e.SelectedItem as BaseViewCellModel);

                // Taps on greyed-out cells, or taps while another flow is running, only clear the
                // selection.
                if (cell.IsEnabled && !childPageActive)
                {
                    childPageActive = true;
                    // The index is found by matching labels, so labels must be unique. After login
                    // the LogIn cell carries the logout text but stays at index 1.
                    switch (Items.ToList().FindIndex(x => x.Label == cell.Label))
                    {
                        case (int)MenuIndices.Connect: await ConnectButton_Click(cell, e); break;
                        case (int)MenuIndices.LogIn: await LoginButton_Click(cell, e); break;
                        case (int)MenuIndices.Diagnostics: await DiagnosticsButton_Click(cell, e); break;
                        case (int)MenuIndices.Configuration: await ConfigurationButton_Click(cell, e); break;
                        case (int)MenuIndices.Legal: await LegalButton_Click(cell, e); break;
                    }
                    // Reset after the awaited handler; pushes complete when the page is shown, so
                    // the menu is usable again on return.
                    childPageActive = false;
                }
                else
                {
                    ((ListView)sender).SelectedItem = null;
                }
            }
            catch (Exception)
            {
                // Any exception escaping a handler is treated as a communication failure: the
                // alert is not awaited, and the device is disposed and dropped.
                UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["comm_failure_message"],
                                                (string)Application.Current.Resources["comm_failure_title"]);
                device?.Dispose();
                device = null;
                childPageActive = false;
            }
            // Deselects so the same entry can be tapped again.
            Menu.SelectedItem = null;
        }

        public void AppBuildVersion()
        {
            Assembly assembly = typeof(MainPage).GetTypeInfo().Assembly;
            var fullName = assembly.FullName;
            string[] versionParts = fullName.Split(',');
            string version = versionParts[1];
            string[] build = version.Split('=');
            versionDAD = build[1];
            string finalVersionString = versionDAD.Substring(0, versionDAD.LastIndexOf('.'));
            VersionString = "Software Version: " + finalVersionString;
        }

        private async Task DiagnosticsButton_Click(object sender, SelectedItemChangedEventArgs e)
        {
            // Changes to the device made on the diagnostics page come back through
            // OnDeviceChanged.
            var page = new DiagnosticsPage(device, false);
            page.Title = ((BaseViewCellModel)e.SelectedItem).Label;
            page.OnDeviceChanged += OnDeviceChanged;
            await Navigation.PushAsync(page);
        }

        private async Task ConfigurationButton_Click(object sender, SelectedItemChangedEventArgs e)
        {
            // The Disappearing subscription lets OnAppearing upload the data set once the user
            // returns from configuration.
            currConfigPage = new ConfigPage(device);
            currConfigPage.Title = ((BaseViewCellModel)e.SelectedItem).Label;
            currConfigPage.Disappearing += ConfigPage_Disappearing;
            currConfigPage.OnDeviceChanged += OnDeviceChanged;
            await Navigation.PushAsync(currConfigPage);
        }

        private void ConfigPage_Disappearing(object sender, EventArgs e)
        {
            isReturningFromConfig = true;
        }

        private async Task ConnectButton_Click(object sender, SelectedItemChangedEventArgs e)
        {
            // Bluetooth must be on before connecting; if it is off, the user is asked to turn it
            // on.
            BluetoothManager manager = (BluetoothManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService);
            if (!manager.Adapter.IsEnabled)
            {
                bool proceed = await UserDialogs.Instance.ConfirmAsync((string)Application.Current.Resources["bluetooth_disabled_warning_message"],
                                                                        (string)Application.Current.Resources["bluetooth_disabled_warning_title"], 
                                                                        (string)Application.Current.Resources["bluetooth_disabled_ok_button"]);
                if (proceed)
                {
                    // Enabling is only requested here; the thread then blocks for 1000 ms before
                    // the connect page is pushed.
                    manager.Adapter.Enable();
                    Thread.Sleep(1000);
                }
                else
                {
                    // Declining aborts the connect flow and frees the menu.
                    childPageActive = false;
                    return;
                }
            }

            // Detaches the previous connect page so only the newest one drives OnDeviceChanged.
            if(currConnectPage != null)
                currConnectPage.OnDeviceChanged -= OnDeviceChanged;

            currConnectPage = new ConnectPage(device);

            currConnectPage.Title = ((BaseViewCellModel)e.SelectedItem).Label;
            currConnectPage.OnDeviceChanged += OnDeviceChanged;
            await Navigation.PushAsync(currConnectPage);
        }

        private void OnDeviceChanged(object sender, DeviceChangedEventArgs e)
        {
            // Detaches the old device's status events before replacing it, so they no longer
            // update the menu.
            if (device != null && !device.IsDisposed)
                device.OnConnectionStatusChanged -= Device_OnConnectionStatusChanged;

            device = e.Device;
            // The event may arrive off the main thread, so menu changes and dialogs are marshalled
            // to it.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (device == null || device.IsDisposed)
                {
                    ToggleMenuItem(MenuIndices.Diagnostics, false);
                    ToggleMenuItem(MenuIndices.Configuration, false);
                }
                else
                {
                    device.OnConnectionStatusChanged += Device_OnConnectionStatusChanged;
                    ToggleMenuItem(MenuIndices.Diagnostics, true);
                    ToggleMenuItem(MenuIndices.Configuration, DealerAccessEnabled);

                    // Prompts for login only when the main page is on top (stack count below 2),
                    // dealer access is off and no login was asked yet. Otherwise a diagnostic-only
                    // data set is uploaded without being awaited.
                    if (Navigation.NavigationStack.Count < 2 && !DealerAccessEnabled && !DidAskToLogIn)
                        await LoginButton_Click(null, null);
                    else
                        SendDataSetToDB("Diag Only");
                }
            });
        }

        private void Device_OnConnectionStatusChanged(object sender, ConnectionEventArgs e)
        {
            // Null arguments come from the login code and force a refresh; disconnect events leave
            // the menu as it is.
            if ((e == null || e.IsConnected) && device != null && !device.IsDisposed)
            {
                ToggleMenuItem(MenuIndices.Diagnostics, true);
                ToggleMenuItem(MenuIndices.Configuration, DealerAccessEnabled);
            }
            
        }

        /// <summary>
        /// A null sender means an automatic or retry login rather than a menu tap.
        /// </summary>
        private async Task LoginButton_Click(object sender, EventArgs e)
        {
            DidAskToLogIn = true;
            // The LogIn cell is a toggle: with the login text it starts a login, and with the
            // logout text it takes the else branch, which clears credentials and restores the
            // label.
            if (sender == null || ((BaseViewCellModel)sender).Label == (string)Application.Current.Resources["main_login"])
            {
                UserDialogs.Instance.ShowLoading($"{(string)Application.Current.Resources["dad_reachability"]}\n\n{(string)Application.Current.Resources["please_wait"]}");
                    
                    connection = new DADConnection();
                    // The reachability result picks between an online login and the offline token
                    // check.
                    if (connection.DoesHaveInternetAccess())
                    {
                        UserDialogs.Instance.HideLoading();
                        
                        LoginConfig config = new LoginConfig
                        {
                            LoginPlaceholder = "E-mail Address",
                            PasswordPlaceholder = "Password",
                            Title = (string)Application.Current.Resources["dad_login_title"],
                            Message = (string)Application.Current.Resources["dad_login_message"]           
                        };

                        LoginResult result = null;
                        bool isHashed = false;

                        // Cached credentials hold the hash returned by an earlier validation,
                        // hence isHashed is true.
                        if (CrossSettings.Current.Contains("UserName"))
                        {
                            result = new LoginResult(true, CrossSettings.Current.GetValueOrDefault("UserName", null), CrossSettings.Current.GetValueOrDefault("Password", null));
                            isHashed = true;
                            UserDialogs.Instance.ShowLoading($"{(string)Application.Current.Resources["dad_login_progress"]}\n\n{(string)Application.Current.Resources["please_wait"]}");
                            // Validation runs on a pool thread and is awaited so the menu stays
                            // busy until it finishes.
                            await Task.Run(async () =>
                            {
                                await LoginToDAD(result, isHashed);
                            });
                            childPageActive = false;
                        }
                        else
                        {
                            try
                            {
                                // With nothing cached, the popup is shown; the login itself
                                // continues in LoginPopupPage_Disappearing when the popup closes.
                                LoginPopupPage loginPopupPage = new LoginPopupPage(string.Empty);
                                loginPopupPage.Disappearing += LoginPopupPage_Disappearing;
                                await PopupNavigation.Instance.PushAsync(loginPopupPage);
                            }
                            catch (Exception ex)
                            {
                                // Timeout-like failures clear the cache and alert. Other
                                // exceptions are rethrown to Menu_ItemSelected's catch when this
                                // came from the menu.
                                if (ex is TimeoutException || ex is TaskCanceledException || ex is AggregateException)
                                {
                                    RemoveCachedCredentials();
                                    UserDialogs.Instance.HideLoading();
                                    UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_server_timeout"],
                                        (string)Application.Current.Resources["dad_error"], null);
                                }
                                else
                                {
                                    childPageActive = false;
                                    throw;
                                }
                            }
                        }
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();

                        // -1 marks "no cached date"; the cached value holds DateTime ticks. For a
                        // login stored 10 days ago, totalDays is about 10.0, so access is granted
                        // without the server.
                        double totalDays = -1;
                        if (CrossSettings.Current.Contains("Date"))
                            totalDays = (DateTime.Now - new DateTime(CrossSettings.Current.GetValueOrDefault("Date", -1L))).TotalDays;
                        if (totalDays >= 0 && totalDays < TOKEN_DAYS)
                        {
                            DealerAccessEnabled = true;
                            Items[(int)MenuIndices.LogIn].Label = (string)Application.Current.Resources["main_logout"];
                            UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_login_success_message"],
                                (string)Application.Current.Resources["dad_login_success_title"], null);
                            // Null arguments make the status handler refresh Diagnostics and
                            // Configuration for the current device.
                            Device_OnConnectionStatusChanged(null, null);
                        }
                        else
                        {
                            RemoveCachedCredentials();
                            UserDialogs.Instance.HideLoading();
                            UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_server_unreachable"],
                                (string)Application.Current.Resources["dad_error"], null);
                        }                         
                    }
            }
            else
            {
                // Logout: clears cached credentials and dealer access, then shows the login text
                // again.
                RemoveCachedCredentials();
                Items[(int)MenuIndices.LogIn].Label = (string)Application.Current.Resources["main_login"];
                childPageActive = false;
            }
        }

        private async void LoginPopupPage_Disappearing(object sender, EventArgs e)
        {
            // Ok is false when the popup was dismissed; with a device present, a diagnostic-only
            // upload runs instead and a success alert is shown.
            var result = ((LoginPopupPage) sender).LoginResult;           
            if (result.Ok)
            {
                UserDialogs.Instance.ShowLoading($"{(string)Application.Current.Resources["dad_login_progress"]}\n\n{(string)Application.Current.Resources["please_wait"]}");
                // The login runs in the background without being awaited, so childPageActive is
                // reset before it finishes.
                Task.Run(() =>
                {
                    LoginToDAD(result, false);
                });
            }
            else if(device != null)
            {
                Task.Run(() =>
                {
                    SendDataSetToDB("Diag Only");
                });
                UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_diag_success_message"],
                    (string)Application.Current.Resources["dad_diag_success_title"]);
            }

            // Frees the menu once the popup has closed, whatever its outcome.
            childPageActive = false;
        }

        private async Task LoginToDAD(LoginResult obj, bool isHashed)
        {
            if (obj.Ok)
            {
                // Disposes the connection created in LoginButton_Click when done; a later
                // SendDataSetToDB builds a new one.
                using (connection)
                {
                    try
                    {
                        connection.Setup();
                        // An empty hash means the credentials were rejected. It is mapped to
                        // InvalidCredentialException, which HandleLoginException turns into a
                        // retry prompt.
                        var hashedPassword = await connection.ValidateCredentials(obj.LoginText, obj.Password, isHashed);
                        if (String.IsNullOrEmpty(hashedPassword))
                            throw new InvalidCredentialException();

                        var accessLevelTask = connection.GetProductAccessLevel("i-Drive 4", hashedPassword);
                        // Waits at most 3000 ms. If the access query has not finished by then, the
                        // timeout alert below is shown while the query keeps running.
                        await Task.WhenAny(accessLevelTask, Task.Delay(3000));

                        UserDialogs.Instance.HideLoading();

                        // Faulted, cancelled and unfinished states are checked before Result,
                        // because reading Result on a faulted task throws.
                        if (accessLevelTask.IsFaulted)
                            HandleLoginException(accessLevelTask.Exception.InnerException);
                        else if (accessLevelTask.IsCanceled)
                            UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_unknown"], (string)Application.Current.Resources["dad_error"]);
                        else if (!accessLevelTask.IsCompleted)
                            UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_server_timeout"], (string)Application.Current.Resources["dad_error"]);
                        else if (accessLevelTask.Result > 0)
                        {
                            // A positive access level grants access. The hash, not the typed
                            // password, is cached together with the login ticks that start the
                            // offline window; 0 means no access, -1 means the limit was exceeded,
                            // and anything else is unknown.
                            CrossSettings.Current.AddOrUpdateValue("UserName", obj.Value.UserName);
                            CrossSettings.Current.AddOrUpdateValue("Password", hashedPassword);
                            CrossSettings.Current.AddOrUpdateValue("Date", DateTime.Now.Ticks);

                            CompleteLoginToDAD();
                        }
                        else if (accessLevelTask.Result == 0)
                            UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_no_access"], (string)Application.Current.Resources["dad_error"]);
                        else if (accessLevelTask.Result == -1)
                            UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_exceeded"], (string)Application.Current.Resources["dad_error"]);
                        else
                            UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_unknown"], (string)Application.Current.Resources["dad_error"]);
                    }
                    catch (Exception e)
                    {
                        // Failures from setup or validation are mapped to alerts on the main
                        // thread.
                        HandleLoginException(e);
                    }                  
                } 
            }
            // Runs whether or not the login succeeded, so Configuration reflects both device
            // presence and access.
            Device.BeginInvokeOnMainThread(() =>
            {
                ToggleMenuItem(MenuIndices.Configuration, device != null && DealerAccessEnabled);
            });
        }

        /// <summary>
        /// Called from a pool thread; the label change and status refresh are marshalled to the
        /// main thread.
        /// </summary>
        private async void CompleteLoginToDAD()
        {
            DealerAccessEnabled = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                Items[(int)MenuIndices.LogIn].Label = (string)Application.Current.Resources["main_logout"];
                Device_OnConnectionStatusChanged(null, null);
            });

            UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_login_success_message"],
                (string)Application.Current.Resources["dad_login_success_title"]);

            if (device != null)
            {
                // DealerAccessEnabled has just been set, so the upload carries the cached user
                // name.
                await SendDataSetToDB(DealerAccessEnabled ? CrossSettings.Current.GetValueOrDefault("UserName", "Diag Only") : "Diag Only");
            }
        }

        /// <summary>
        /// Every branch hides the loading dialog on the main thread; only the credential branches
        /// clear the cache.
        /// </summary>
        private void HandleLoginException(Exception e)
        {
            if (e is InvalidCredentialException)
            {
                // A rejected password clears the cache, so the retry login with a null sender
                // opens the popup rather than reusing stale credentials.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    RemoveCachedCredentials();
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["dad_invalid"], (string)Application.Current.Resources["dad_error"]);
                    await LoginButton_Click(null, null);
                });
            }
            else if (e is System.Security.Authentication.AuthenticationException)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    RemoveCachedCredentials();
                    UserDialogs.Instance.HideLoading();
                    UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_not_authenticated"],
                        (string)Application.Current.Resources["dad_error"]);
                });
            }
            else if (e is SocketException)
            {
                // An unreachable server keeps the cached credentials, so a later offline check can
                // still grant access.
                Device.BeginInvokeOnMainThread(() =>
                {
                    UserDialogs.Instance.HideLoading();
                    UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_server_unreachable"],
                        (string)Application.Current.Resources["dad_error"]);
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    UserDialogs.Instance.HideLoading();
                    UserDialogs.Instance.Alert((string)Application.Current.Resources["dad_unknown_error"],
                        (string)Application.Current.Resources["dad_error"]);
                });
            }
        }

        /// <summary>
        /// Does nothing without a device. It builds a data set with the UTC time, app version, user
        /// name, OS name and device id, uploads it through a fresh connection, and on failure
        /// stores the command string under "LastDataStr", overwriting any earlier one.
        /// </summary>
        public async Task SendDataSetToDB(string userName)
        {
            if (device != null)
            {
                // An existing connection is used only for the OS name and device id; the field is
                // then replaced by a fresh connection that is disposed after the upload.
                connection = connection ?? new DADConnection();
                var dataSet = new briveDorDataSet(DateTime.UtcNow, device, versionDAD, userName, "i-Drive Config", connection.GetOSFriendlyName(), connection.GetUDID());
                string dsStr = await dataSet.ToDBCommandString();
                using (connection = new DADConnection())
                {
                    connection.Setup();
                    await connection.SendDataSetToDB(dsStr).ContinueWith(didSend =>
                    {
                        // A status other than RanToCompletion covers faults and cancellation and
                        // is checked before Result, which is read only once the send has
                        // completed.
                        if (didSend.Status != TaskStatus.RanToCompletion || !didSend.Result)
                        {
                            CrossSettings.Current.AddOrUpdateValue("LastDataStr", dsStr);
                        }
                    });
                }             
            }              
        }

        /// <summary>
        /// Also revokes dealer access and greys Configuration. The LogIn label is left as it is;
        /// callers reset it where needed.
        /// </summary>
        private void RemoveCachedCredentials()
        {
            CrossSettings.Current.Remove("UserName");
            CrossSettings.Current.Remove("Password");
            CrossSettings.Current.Remove("Date");
            DealerAccessEnabled = false;
            ToggleMenuItem(MenuIndices.Configuration, false);
        }


        private async Task LegalButton_Click(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new LegalPage());
        }

        private void OnConnected(object sender, briveDor.briveDor e)
        {
            // Disposes the previous device before holding the new one.
            if(device != null) device.Dispose();
            device = e;
        }

        /// <summary>
        /// Greyed entries are also disabled, so Menu_ItemSelected ignores taps on them.
        /// </summary>
        private void ToggleMenuItem(MenuIndices menuIndex, bool toggle)
        {
            Items[(int)menuIndex].IsEnabled = toggle;
            Items[(int)menuIndex].TextColor = toggle ? Color.Default : Color.LightGray;
        }
    }
}
