/*
 * Drives the controller library directly, without the app: the self-test runner, a device
 * connected through briveDorPortWatcher, its JSON, factory defaults, the sensor calibrator and a
 * data set whose read fails. Each test starts its own SimulatedController and checks what reached
 * it with controller.Get, or changes its state with controller.Apply while a call is running.
 * Watchers and devices are disposed by using blocks before the controller stops, except where a
 * test stops it on purpose to see the device time out.
 */
using System.Linq;
using Android.Bluetooth;
using System.Threading;
using System.Threading.Tasks;
using briveDor;
using briveDor.Connectivity;
using briveDor.Parameters;
using briveDor.Testing;
using fenteVex.Configuration.Calibration;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;
using iDrive = briveDor.briveDor;

namespace fenteVex.Tests
{
    /// <summary>
    /// briveDor.Testing.Test, and the briveDor device from briveDorPortWatcher: its JSON, its
    /// factory defaults and the sensor calibrator the calibration pages use.
    /// </summary>
    public class DeviceTests
    {
        private static async Task<iDrive> Connect(briveDorPortWatcher watcher)
        {
            // Waits for the watcher to list a port named "i-Drive" before connecting, since a
            // watcher can be created before the port appears.
            Controller.WaitUntil(() => watcher.CurrentPorts.Contains("i-Drive"), "the watcher did not list the controller");
            return await watcher.Connect("i-Drive");
        }

        [Fact]
        public async Task SelfTestsRunToTheEndAndWriteTheController()
        {
            SimulatedController controller = Controller.Start();
            Test test = new Test();

            await test.RunPortTests(Controller.Port());
            briveDorBluetooth_Android second = Controller.Port();
            // The port that the connection tests used is passed to the device tests next, which
            // must throw InvalidOperationException; a fresh port from Controller.Port then runs
            // them through.
            await test.RunConnectionTests(second);
            await Assert.ThrowsAsync<System.InvalidOperationException>(() => test.RuniDriveTests(second));
            await test.RuniDriveTests(Controller.Port());

            string[] sets = { "NAME", "MULTITAP", "MODE", "BEEP", "TETHER", "ASSIGNMENT", "MASSIGNMENT" };
            // Values the self-tests leave on the controller, read back set by set in the order of
            // sets.
            Assert.Equal(new[] { "DSFARGEG", "500,1700,ENABLED", "CONFIG", "DISABLED", "ENABLED", "FWD,REV,LEFT,RIGHT,MODE,SAFETYSW",
                "MUPDOWN,NONE,NONE,MLEFTRIGHT,MCLICK,NONE" }, sets.Select(controller.Get));
            // Passes only if exactly one of channels 1 to 6 holds its channel number followed by
            // these five values.
            Assert.Single(Enumerable.Range(1, 6), ch => controller.Get("PORTCONF" + ch) == ch + ",100,2800,3000,3200,9750");
            controller.Stop();
        }

        [Fact]
        public async Task ToJsonHoldsTheReadValuesAndSetDefaultsRestoresTheController()
        {
            SimulatedController controller = Controller.Start();
            using (briveDorPortWatcher watcher = await briveDorPortWatcher.Create())
            using (iDrive device = await Connect(watcher))
            {
                await device.GetName();
                await device.GetSystemVoltage();
                await device.GetFirmwareVersion();
                await device.GetPortConfiguration(Channel.CH2);
                await device.GetSensorVoltages();
                string json = device.ToJSON();
                // ToJSON puts the whole device on one line, as the data set upload embeds it.
                Assert.DoesNotContain("\n", json);
                JObject values = JObject.Parse(json);
                Assert.Equal("i-Drive", (string)values["name"]);
                Assert.Equal(12000, (int)values["systemVoltage"]["value"]);
                Assert.Equal("4.6", (string)values["firmwareVersion"]["Version"]);
                // Index 1 of portConfigurations is CH2, the only port configuration that was read.
                Assert.Equal(1800, (int)values["portConfigurations"][1]["DeadBandLow"]["value"]);
                Assert.Equal("DISCONNECTED", (string)values["sensorVoltages"][4]["State"]);
                // Values that were never read are left out of the JSON.
                Assert.Null(values["multiTap"]);

                await device.SetName("Chair7");
                Assert.Equal("Chair7", controller.Get("NAME"));
                await device.SetDefaults();
                // SetDefaults restores the controller's name, and a later GetName reads the
                // restored value back.
                Assert.Equal("i-Drive", controller.Get("NAME"));
                Assert.Equal("i-Drive", await device.GetName());
            }
            controller.Stop();
        }

        [Fact]
        public async Task CalibratorAveragesTheSamplesAndFailsOnAFaultySensorOrAGoneController()
        {
            SimulatedController controller = Controller.Start();
            using (briveDorPortWatcher watcher = await briveDorPortWatcher.Create())
            using (iDrive device = await Connect(watcher))
            {
                // The calibration runs on another thread for 1000 while the raw sensor values are
                // changed halfway through.
                Task<SensorVoltage> mean = Task.Run(() => SensorVoltageCalibrator.Calibrate(device, Channel.CH1, 1000));
                Thread.Sleep(500);
                controller.Apply("RAW,3010,1995,0,2000,DISCONNECTED,DISCONNECTED");
                // The mean must lie below the new 3010 reading, so readings from before the change
                // were averaged in as well.
                Assert.InRange((int)await mean, 2011, 3009);

                CalibrationFailedException faulty = await Assert.ThrowsAsync<CalibrationFailedException>(
                    () => SensorVoltageCalibrator.Calibrate(device, Channel.CH5, 100));
                // Channel 5 reports DISCONNECTED in the raw values applied above, so calibrating
                // it throws with the sensor's state in the message.
                Assert.Equal("Sensor on channel 5 is DISCONNECTED", faulty.Message);

                controller.Stop();
                CalibrationFailedException gone = await Assert.ThrowsAsync<CalibrationFailedException>(
                    () => SensorVoltageCalibrator.Calibrate(device, Channel.CH1, 100));
                // With the controller stopped, the timeout surfaces as a
                // CalibrationFailedException, not a timeout exception.
                Assert.Equal("Device timed out", gone.Message);
            }
        }

        [Fact]
        public async Task AWatcherMadeWithBluetoothOffListsTheControllerOnceItIsOn()
        {
            SimulatedController controller = Controller.Start();
            BluetoothAdapter.DefaultAdapter.Disable();
            using (briveDorPortWatcher watcher = await briveDorPortWatcher.Create())
            {
                // The watcher runs for a while with Bluetooth off before it is turned on, so it
                // must pick up the controller later.
                Thread.Sleep(1500);
                BluetoothAdapter.DefaultAdapter.Enable();
                using (iDrive device = await Connect(watcher))
                    Assert.Equal("i-Drive", await device.GetName());
            }
            controller.Stop();
        }

        [Fact]
        public async Task ADataSetWhoseReadFailsPutsTheControllerBackInItsMode()
        {
            SimulatedController controller = Controller.Start();
            using (briveDorPortWatcher watcher = await briveDorPortWatcher.Create())
            using (iDrive device = await Connect(watcher))
            {
                // A negative minutes value makes the data set's read fail.
                controller.Apply("MINUTES,-5");
                var dataSet = new briveDorDataSet(System.DateTime.UtcNow, device, "1.0.5.10", "Diag Only", "i-Drive Config", "Android 9", "0A1B2C3D4E5F");
                // The failed read yields an empty command string, and the controller is returned
                // to RUN.
                Assert.Equal("", await dataSet.ToDBCommandString());
                Assert.Equal("RUN", controller.Get("MODE"));
            }
            controller.Stop();
        }
    }
}
