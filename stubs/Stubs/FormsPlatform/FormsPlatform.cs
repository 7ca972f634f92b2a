// Stands in for Xamarin.Forms.Platform.Android: FormsAppCompatActivity and Forms.Init. There is no
// renderer and nothing is drawn: pages run as Xamarin.Forms objects on one UI thread (UiThread),
// and LoadApplication makes them appear and disappear as the platform would.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        private Page shownPage;

        /// <summary>
        /// Plays the renderer's part: starts the application and shows its main page; a navigation
        /// page's top page appears on push and pop, and the page it covers or replaces disappears.
        /// </summary>
        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.Current = application;
            Page root = application.MainPage;
            if (root is NavigationPage navigation)
            {
                navigation.Pushed += (sender, e) => OnMainThread(() => ShowTop(navigation));
                navigation.Popped += (sender, e) => OnMainThread(() => ShowTop(navigation));
                navigation.PoppedToRoot += (sender, e) => OnMainThread(() => ShowTop(navigation));
                shownPage = navigation.CurrentPage;
            }
            application.SendStart();
            root.SendAppearing();
        }

        private void ShowTop(NavigationPage navigation)
        {
            Page top = navigation.CurrentPage;
            if (top == shownPage)
                return;
            shownPage?.SendDisappearing();
            shownPage = top;
            top?.SendAppearing();
        }

        private static void OnMainThread(Action action)
        {
            if (UiThread.IsCurrent)
                action();
            else
                UiThread.Post(action);
        }
    }

    /// <summary>
    /// The app's UI thread: one thread running a message loop with its own SynchronizationContext.
    /// </summary>
    public static class UiThread
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static readonly object startLock = new object();
        private static Thread thread;
        private static int pending;
        private static long lastActivity = Environment.TickCount64;

        public static bool IsCurrent => Thread.CurrentThread == thread;

        public static void Start()
        {
            lock (startLock)
            {
                if (thread != null)
                    return;
                thread = new Thread(Run) { IsBackground = true, Name = "UI" };
                thread.Start();
            }
        }

        /// <summary>
        /// Queues the action; an exception it throws is written to stderr and the loop goes on.
        /// </summary>
        public static void Post(Action action)
        {
            Start();
            Interlocked.Increment(ref pending);
            queue.Add(action);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it; its exception is rethrown here.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            error?.Throw();
        }

        public static T Invoke<T>(Func<T> func)
        {
            T result = default(T);
            Invoke(() => { result = func(); });
            return result;
        }

        /// <summary>
        /// Waits until the loop has had nothing to run for <paramref name="quiet"/>, at most
        /// <paramref name="max"/>.
        /// </summary>
        public static void WaitIdle(TimeSpan quiet, TimeSpan max)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < max)
            {
                if (Volatile.Read(ref pending) == 0 &&
                    Environment.TickCount64 - Interlocked.Read(ref lastActivity) >= quiet.TotalMilliseconds)
                    return;
                Thread.Sleep(20);
            }
        }

        private static void Run()
        {
            var context = new UiSynchronizationContext();
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("UI thread: " + e);
                }
                Interlocked.Exchange(ref lastActivity, Environment.TickCount64);
                Interlocked.Decrement(ref pending);
            }
        }

        private class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => UiThread.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>
        /// Installs the platform services (UI thread, timers, ticker) and the system resources.
        /// </summary>
        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle)
        {
            UiThread.Start();
            Device.PlatformServices = new HostPlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }

        private class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private class HostPlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !UiThread.IsCurrent;

            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => UiThread.Post(action);

            public Ticker CreateTicker() => new UiTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            /// <summary>
            /// Nothing is drawn, so one size serves every named size.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

            public Color GetNamedColor(string name) => Color.Default;

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

            /// <summary>
            /// Runs the callback on the UI thread after each interval until it returns false.
            /// </summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                UiThread.Post(async () =>
                {
                    do
                    {
                        await Task.Delay(interval);
                    }
                    while (callback());
                });
            }

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            public void OpenUriAction(Uri uri) => throw new NotSupportedException();

            public void QuitApplication() => throw new NotSupportedException();
        }

        /// <summary>
        /// Sends the animation signals on the UI thread about 60 times a second while enabled.
        /// </summary>
        private class UiTicker : Ticker
        {
            private Timer timer;

            protected override void EnableTimer()
            {
                timer = new Timer(_ => UiThread.Post(() => SendSignals(-1)), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
