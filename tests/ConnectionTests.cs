/*
 * Tests briveDorConnection directly, without the app's pages. The internal Controller helper
 * starts a SimulatedController, finds it with a Bluetooth LE scan, wraps the found device in a
 * briveDorBluetooth_Android port and connects with briveDorAPI_v2. Each test then reads and writes
 * parameter sets, changes the controller with Apply or Stop, and checks the replies, the
 * exceptions thrown, the status and vector events and the loading line in Dialogs. Waits on state
 * that arrives on other threads go through Controller.WaitUntil, which polls.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using briveDor;
using briveDor.Connectivity;
using briveDor.Parameters;
using Stubs;
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// Library tests' helper: a fresh simulated controller, and new ports over the device a scan finds.
    /// </summary>
    internal static class Controller
    {
        // The connection's loading line shows the app's "reconnecting" caption: without the app, an
        // application holds it
        static Controller()
        {
            // UserDialogs.Instance throws until Init has run, and a connection showing its loading
            // line would otherwise fail.
            UserDialogs.Init(new Android.App.Activity());
            if (Xamarin.Forms.Application.Current == null)
            {
                Xamarin.Forms.Forms.Init(new Android.App.Activity(), null);
                new Xamarin.Forms.Application().Resources["comm_reconnecting_message"] = "Reconnecting...";
            }
        }

        public static SimulatedController Start()
        {
            // Stops any simulated controller a previous test left running, so that only one
            // answers the scan.
            SimulatedController.Current?.Stop();
            BluetoothAdapter.DefaultAdapter.Enable();
            return SimulatedController.Start(TestApp.DataFile);
        }

        public static briveDorBluetooth_Android Port()
        {
            Finder finder = new Finder();
            // The first scan result completes Found, and later results are ignored by
            // TrySetResult. The test fails if nothing is found within 5 seconds.
            BluetoothAdapter.DefaultAdapter.BluetoothLeScanner.StartScan(finder);
            Assert.True(finder.Found.Task.Wait(5000), "no controller found");
            BluetoothAdapter.DefaultAdapter.BluetoothLeScanner.StopScan(finder);
            return new briveDorBluetooth_Android(finder.Found.Task.Result);
        }

        public static Task<briveDorConnection> Connect(IiDrivePort port = null)
        {
            return briveDorConnection.Connect(port ?? Port(), new briveDorAPI_v2());
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 20 ms and fails the test, with the given text, once 5 seconds pass
                // without the condition holding.
                Assert.True(watch.Elapsed.TotalSeconds < 5, what);
                Thread.Sleep(20);
            }
        }

        private class Finder : ScanCallback
        {
            public readonly TaskCompletionSource<BluetoothDevice> Found = new TaskCompletionSource<BluetoothDevice>();

            public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
            {
                Found.TrySetResult(result.Device);
            }
        }
    }

    /// <summary>
    /// briveDorConnection over the Bluetooth port and the simulated controller.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public async Task GetAndSetRoundTripThroughTheController()
        {
            SimulatedController controller = Controller.Start();
            using (briveDorConnection connection = await Controller.Connect())
            {
                Assert.Equal("i-Drive", (await connection.GetParamSet<NameParamSet>()).DeviceName);
                // Port configurations are read per channel through GetPortConf. The generic read
                // below throws InvalidOperationException for them.
                Assert.Equal("PORTCONF,4,500,1750,2000,2250,3500", (await connection.GetPortConf(Channel.CH4)).ToString());
                await Assert.ThrowsAsync<InvalidOperationException>(() => connection.GetParamSet<PortConfigurationParamSet>());

                await connection.SetParamSet(new MultiTapParamSet(new MultiTap(MultiTapState.DISABLED, 450, 200)));
                // The controller stores the fields as value, value, state, while the set's
                // ToString prefixes its name.
                Assert.Equal("450,200,DISABLED", controller.Get("MULTITAP"));
                Assert.Equal("MULTITAP,450,200,DISABLED", (await connection.GetParamSet<MultiTapParamSet>()).ToString());
            }
            controller.Stop();
        }

        [Fact]
        public async Task RefusalsRetriesAndTimeOuts()
        {
            SimulatedController controller = Controller.Start();
            using (briveDorConnection connection = await Controller.Connect())
            {
                // The controller NACKs a GET and a SET of a set it does not keep
                await Assert.ThrowsAsync<NackException>(() => connection.GetParamSet<FirmwareBlockRequestParamSet>());
                await Assert.ThrowsAsync<NackException>(() => connection.SetParamSet(new FirmwareBlockRequestParamSet(0)));

                // A reply out of range does not parse: the GET is resent, under the loading line, until one does
                controller.Apply("VOLTAGE,99999");
                // The read runs on another task because it keeps resending until the voltage is
                // valid again, or its tries run out.
                Task<SystemVoltageParamSet> voltage = Task.Run(connection.GetParamSet<SystemVoltageParamSet>);
                Controller.WaitUntil(() => Dialogs.Loading == "Reconnecting...", "no reconnecting line");
                controller.Apply("VOLTAGE,11800");
                Assert.Equal("VOLTAGE,11800", (await voltage).ToString());
                // The loading line goes once a reply parses.
                Assert.Null(Dialogs.Loading);

                // ... and gives up after its tries
                controller.Apply("VOLTAGE,99999");
                await Assert.ThrowsAsync<TimeoutException>(() => Task.Run(connection.GetParamSet<SystemVoltageParamSet>));
                Assert.Null(Dialogs.Loading);

                // A controller gone under the loading line: the next write fails, and the line goes
                controller.Apply("VOLTAGE,99999");
                Task<SystemVoltageParamSet> lost = Task.Run(connection.GetParamSet<SystemVoltageParamSet>);
                Controller.WaitUntil(() => Dialogs.Loading == "Reconnecting...", "no reconnecting line");
                controller.Stop();
                // The pending read times out rather than hanging, and a later read also times out,
                // since the controller is gone.
                await Assert.ThrowsAsync<TimeoutException>(() => lost);
                Assert.Null(Dialogs.Loading);
                await Assert.ThrowsAsync<TimeoutException>(() => connection.GetParamSet<NameParamSet>());

                // ... and so does an update's header, at once
                Task<bool> update = Task.Run(() => connection.UpdateFirmware(new byte[512]));
                // WhenAny with a 5 s delay fails the test if the update hangs instead of failing
                // straight away.
                Assert.Same(update, await Task.WhenAny(update, Task.Delay(5000)));
                await Assert.ThrowsAsync<TimeoutException>(() => update);
            }
        }

        [Fact]
        public async Task AControllerThatEndsTheLinkIsReportedGone()
        {
            SimulatedController controller = Controller.Start();
            using (briveDorConnection connection = await Controller.Connect())
            {
                var reported = new TaskCompletionSource<bool>();
                connection.OnConnectionStatusChanged += (s, e) => reported.TrySetResult(e.IsConnected);
                // The controller ends the link itself. The connection must report IsConnected
                // false within 5 seconds.
                controller.Stop(19);
                Assert.Same(reported.Task, await Task.WhenAny(reported.Task, Task.Delay(5000)));
                Assert.False(await reported.Task);
            }
        }

        [Fact]
        public async Task ChairVectorAndMouseHandlersHearTheControllerUntilRemoved()
        {
            SimulatedController controller = Controller.Start();
            using (briveDorConnection connection = await Controller.Connect())
            {
                var chair = new ConcurrentQueue<ChairVector>();
                var mouse = new ConcurrentQueue<MouseVector>();
                EventHandler<ChairEventArgs> onChair = (s, e) => chair.Enqueue(e.ChairVector);
                EventHandler<MouseEventArgs> onMouse = (s, e) => mouse.Enqueue(e.MouseVector);
                await connection.AddChairVectorEventHandler(onChair);
                await connection.AddMouseEventHandler(onMouse);

                controller.Apply("MAPPED,5000,-3000,ENABLED,DISABLED");
                controller.Apply("MOUSE,10,-20,Single");
                Controller.WaitUntil(() => chair.Count > 0 && mouse.Count > 0, "no chair or mouse vector");
                ChairVector c = chair.Single();
                MouseVector m = mouse.Single();
                // The assertion expects MAPPED 5000 and -3000 to arrive as Y 50 and X -30. The
                // fields are swapped and divided by 100, with ENABLED as Mode and DISABLED as
                // SafetyStop.
                Assert.Equal(new object[] { -30, 50, true, false }, new object[] { (int)c.X, (int)c.Y, c.Mode, c.SafetyStop });
                // Mouse values and the click type pass through unchanged.
                Assert.Equal(new object[] { 10, -20, ClickType.Single }, new object[] { (int)m.X, (int)m.Y, m.ClickType });

                await connection.RemoveChairVectorEventHandler(onChair);
                await connection.RemoveMouseEventHandler(onMouse);
                controller.Apply("MAPPED,0,0,DISABLED,DISABLED");
                controller.Apply("MOUSE,0,0,None");
                // Notifications come in order on the link: any would be in before this reply
                await connection.GetParamSet<NameParamSet>();
                // Each queue still holds only the first vector, so removed handlers heard nothing
                // more.
                Assert.Single(chair);
                Assert.Single(mouse);
            }
            controller.Stop();
        }

        [Fact]
        public async Task UpdateFirmwareSendsTheImageAndResendsABadBlock()
        {
            Stream stream = typeof(App).Assembly.GetManifestResourceStream("fenteVex.briveDor_v4.6.bin");
            byte[] image = new BinaryReader(stream).ReadBytes((int)stream.Length);
            SimulatedController controller = Controller.Start();
            briveDorBluetooth_Android port = Controller.Port();
            using (briveDorConnection connection = await Controller.Connect(port))
            {
                // The block the controller asks for in reply to the header goes at once, not after it asks again (1 s)
                Stopwatch watch = Stopwatch.StartNew();
                Assert.True(await Task.Run(() => connection.UpdateFirmware(image)));
                Assert.True(watch.ElapsedMilliseconds < 1000, $"took {watch.ElapsedMilliseconds} ms");

                // The controller corrupts block 2 on this run. The update must still succeed by
                // resending that block, and the port's resend flag is clear afterwards.
                controller.CorruptBlock = 2;
                Assert.True(await Task.Run(() => connection.UpdateFirmware(image)));
                Assert.False(port.ShouldResendMessage);
            }
            controller.Stop();
        }
    }
}
