using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Acr.UserDialogs;
using Android.Bluetooth;
using Rg.Plugins.Popup.Services;
using Stubs;
using Stubs.Server;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fenteVex.Tests
{
    /// <summary>
    /// Runs the app as the host stand-in does: MainActivity on the UI thread, driven by the host's own
    /// commands, against a fresh simulated controller per test and the dealer-server stand-in (started
    /// once, with one dealer account and one without access).
    /// </summary>
    public static class TestApp
    {
        public const string Dealer = "dealer@example.com";
        public const string NoAccess = "nodealer@example.com";
        public const string Password = "secret";

        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "fenteVex-tests");
        public static readonly string Datasets = Path.Combine(Dir, "datasets.txt");
        public static readonly string DataFile = FindDataFile();

        public static DealerServer Server { get; private set; }

        /// <summary>
        /// The server writes its certificate where test.runsettings points SSL_CERT_FILE.
        /// </summary>
        public static void StartServer()
        {
            if (Server != null)
                return;
            Directory.CreateDirectory(Dir);
            File.Delete(Datasets);
            Server = new DealerServer(new[] { $"{Dealer}:{Password}:3", $"{NoAccess}:{Password}:0" }, Datasets);
            Server.Start(Path.Combine(Dir, "server.pem"));
        }

        /// <summary>
        /// A fresh controller (the data file's state, Bluetooth on) and the app at its main menu, with
        /// no settings kept.
        /// </summary>
        public static SimulatedController Start()
        {
            StartServer();
            Environment.SetEnvironmentVariable("FENTEVEX_SETTINGS", Path.Combine(Dir, Guid.NewGuid() + ".json"));
            UiThread.Start();
            // The last test's controller goes first, so what its pages show about that comes before the
            // dialogs are cleared.
            SimulatedController.Current?.Stop();
            Host.Program.Settle();
            UiThread.Invoke(() =>
            {
                while (Dialogs.Top != null)
                    Dialogs.Answer(false);
                while (PopupNavigation.Instance.PopupStack.Count > 0)
                    PopupNavigation.Instance.PopAsync();
            });
            SimulatedController controller = SimulatedController.Start(DataFile);
            BluetoothAdapter.DefaultAdapter.Enable();
            UiThread.Invoke(() => new fenteVex.Droid.MainActivity().PerformCreate(null));
            Host.Program.Settle();
            return controller;
        }

        /// <summary>
        /// Runs host commands as typed; a command the host refuses fails the test. Returns the screen.
        /// </summary>
        public static string Do(params string[] commands)
        {
            foreach (string command in commands)
            {
                string refusal = Host.Program.Run(command);
                Assert.True(refusal == null, $"{command}: {refusal}\n{Screen()}");
                Host.Program.Settle();
            }
            return Screen();
        }

        public static string Screen()
        {
            return string.Join("\n", UiThread.Invoke(Host.Screen.Capture).Lines);
        }

        /// <summary>
        /// Waits until the screen shows the text, failing if <paramref name="notBefore"/> shows first;
        /// returns the screen.
        /// </summary>
        public static string WaitFor(string text, int seconds = 15, string notBefore = null)
        {
            var watch = Stopwatch.StartNew();
            string screen;
            while (!(screen = Screen()).Contains(text))
            {
                Assert.False(notBefore != null && screen.Contains(notBefore), $"'{notBefore}' showed before '{text}':\n{screen}");
                Assert.True(watch.Elapsed.TotalSeconds < seconds, $"'{text}' did not show:\n{screen}");
                Thread.Sleep(100);
            }
            return screen;
        }

        /// <summary>
        /// Waits until the controller holds these fields for the set.
        /// </summary>
        public static void Expect(SimulatedController controller, string name, string fields, int seconds = 5)
        {
            var watch = Stopwatch.StartNew();
            while (controller.Get(name) != fields && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(20);
            Assert.Equal(fields, controller.Get(name));
        }

        /// <summary>
        /// Connects the simulated controller from the main menu; the app then asks for the dealer log-in.
        /// </summary>
        public static void Connect()
        {
            Do("tap 1");
            WaitFor("i-Drive");
            Do("tap 1");
            WaitFor("Dealer Log In");
        }

        /// <summary>
        /// Fills in and sends the open log-in popup.
        /// </summary>
        public static void LogIn(string email, string password)
        {
            Do($"type 1 {email}", $"type 2 {password}", "press OK");
        }

        /// <summary>
        /// Connected, logged in as the dealer and on the configuration menu.
        /// </summary>
        public static SimulatedController StartConfiguration()
        {
            SimulatedController controller = Start();
            Connect();
            LogIn(Dealer, Password);
            WaitFor("Logged In");
            Do("ok");
            WaitFor("Log Out");
            Do("tap 4");
            WaitFor("Factory Reset");
            return controller;
        }

        private static string FindDataFile()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "stubs", "controller.txt");
                if (File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException("stubs/controller.txt");
        }
    }
}
