// Stands in for the Android host: starts the simulated controller and the UI thread, runs
// MainActivity there, then shows the current screen as text after each action typed on stdin.
// Commands: tap N, press TEXT, type N TEXT, toggle N, slide N VALUE|LOW,HIGH, back, yes/no/ok,
// device LINE, wait S, quit.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Services;
using Stubs;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.RangeSlider.Forms;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : FindDataFile();
            if (dataFile == null || !File.Exists(dataFile))
            {
                Console.Error.WriteLine("Controller data file not found (give its path, or run from the repository).");
                return 1;
            }
            SimulatedController controller = SimulatedController.Start(dataFile);
            UiThread.Start();
            UiThread.Invoke(() => new fenteVex.Droid.MainActivity().PerformCreate(null));
            Settle();
            Print();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                if (line == "quit")
                    break;
                try
                {
                    string message = Run(line);
                    if (message != null)
                        Console.WriteLine(message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
                Settle();
                Print();
            }
            controller.Stop();
            return 0;
        }

        /// <summary>
        /// Runs one command; returns a message for the user, or null.
        /// </summary>
        public static string Run(string line)
        {
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0];
            string rest = line.Substring(command.Length).Trim();
            switch (command)
            {
                case "device":
                    SimulatedController.Current.Apply(rest);
                    return null;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                    return null;
                case "yes":
                case "ok":
                case "no":
                    if (Dialogs.Top == null)
                        return "No dialog is open.";
                    UiThread.Invoke(() => Dialogs.Answer(command != "no"));
                    return null;
            }
            return UiThread.Invoke(() =>
            {
                Screen screen = Screen.Capture();
                if (screen.Dialog != null)
                    return "A dialog is open: answer it with yes, no or ok.";
                switch (command)
                {
                    case "tap":
                        Row row = Pick(screen.Rows, words, "row");
                        if (!row.Cell.IsEnabled)
                            return "That row cannot be tapped.";
                        if (row.List.IsGroupingEnabled)
                            row.List.NotifyRowTapped(row.Group, row.Index, row.Cell);
                        else
                            row.List.NotifyRowTapped(row.Index, row.Cell);
                        return null;
                    case "press":
                        Button button = screen.Buttons.FirstOrDefault(b => string.Equals(b.Text, rest, StringComparison.OrdinalIgnoreCase));
                        if (button == null)
                            return $"No button [{rest}] on this screen.";
                        if (!button.IsEnabled)
                            return $"[{rest}] is disabled.";
                        // Only Clicked and the button's command run. Pressed and Released, which a
                        // real tap on Android also raises, are not sent.
                        button.SendClicked();
                        return null;
                    case "type":
                        // The whole text is set in one assignment, so TextChanged fires once and
                        // Completed is never raised. On Android, typing changes the text per key
                        // and Enter raises Completed.
                        Pick(screen.Entries, words, "entry").Text = words.Length > 2 ? words[2] : string.Empty;
                        return null;
                    case "toggle":
                        Switch toggle = Pick(screen.Switches, words, "switch");
                        toggle.IsToggled = !toggle.IsToggled;
                        return null;
                    case "slide":
                        Slide(Pick(screen.Sliders, words, "slider"), words.Length > 2 ? words[2] : "");
                        return null;
                    case "back":
                        return Back(screen);
                    default:
                        return "Commands: tap N, press TEXT, type N TEXT, toggle N, slide N VALUE|LOW,HIGH, back, yes, no, ok, device LINE, wait S, quit.";
                }
            });
        }

        private static T Pick<T>(System.Collections.Generic.List<T> items, string[] words, string what)
        {
            if (words.Length < 2 || !int.TryParse(words[1], out int n) || n < 1 || n > items.Count)
                throw new ArgumentException($"No {what} {(words.Length > 1 ? words[1] : "")} on this screen.");
            return items[n - 1];
        }

        /// <summary>
        /// Sets the value(s) as one completed drag.
        /// </summary>
        private static void Slide(View view, string value)
        {
            float[] values = value.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (view is RangeSlider range)
            {
                if (values.Length == 1 && !range.LowerThumbHidden && !range.UpperThumbHidden)
                    throw new ArgumentException("This slider has two thumbs: give LOW,HIGH.");
                range.OnDragStarted();
                if (values.Length == 2)
                {
                    range.LowerValue = values[0];
                    range.UpperValue = values[1];
                }
                else if (range.LowerThumbHidden)
                    range.UpperValue = values[0];
                else
                    range.LowerValue = values[0];
                range.OnDragCompleted();
            }
        }

        /// <summary>
        /// A platform back press: the top popup closes, else the navigation page pops (each page
        /// may handle it first in OnBackButtonPressed).
        /// </summary>
        private static string Back(Screen screen)
        {
            var popups = PopupNavigation.Instance.PopupStack;
            if (popups.Count > 0)
            {
                if (!popups[popups.Count - 1].SendBackButtonPressed())
                    PopupNavigation.Instance.PopAsync();
                return null;
            }
            // On Android, a back press the main page leaves unhandled closes the activity. This
            // host stays on the page and only reports it.
            if (!Application.Current.MainPage.SendBackButtonPressed())
                return "Already at the first page.";
            return null;
        }

        public static void Settle()
        {
            UiThread.WaitIdle(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(3));
        }

        private static void Print()
        {
            Screen screen = UiThread.Invoke(Screen.Capture);
            Console.WriteLine();
            foreach (string line in screen.Lines)
                Console.WriteLine(line);
            Console.WriteLine();
        }

        /// <summary>
        /// stubs/controller.txt, looked for from the current directory and the executable's upwards.
        /// </summary>
        private static string FindDataFile()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string path = Path.Combine(dir.FullName, "stubs", "controller.txt");
                    if (File.Exists(path))
                        return path;
                }
            }
            return null;
        }
    }
}
