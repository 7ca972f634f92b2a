/*
 * Runs the connect flow from the main menu. With the adapter off, row 1 first asks to turn
 * Bluetooth on, then lists the found controller, and tapping that asks for the dealer log-in. The
 * test checks that declining leaves Bluetooth off, that a cancelled log-in leaves only
 * diagnostics, and that a second connection asks nothing. Each connection also uploads a
 * diagnostics-only data set.
 */
using Android.Bluetooth;
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// Connecting a controller, with Bluetooth off at first, and the one log-in prompt.
    /// </summary>
    public class ConnectTests
    {
        [Fact]
        public void ConnectTurnsBluetoothOnConnectsTheControllerAndAsksForTheLogInOnce()
        {
            TestApp.Start();
            BluetoothAdapter.DefaultAdapter.Disable();
            TestApp.Do("tap 1");
            TestApp.WaitFor("Bluetooth Off");
            Assert.Contains("== i-Drive Config ==", TestApp.Do("no"));
            Assert.False(BluetoothAdapter.DefaultAdapter.IsEnabled);

            TestApp.Do("tap 1");
            TestApp.WaitFor("Bluetooth Off");
            TestApp.Do("yes");
            Assert.True(BluetoothAdapter.DefaultAdapter.IsEnabled);
            TestApp.WaitFor("1. i-Drive");
            // The number of data sets before connecting is kept, so the waits below count only
            // uploads made from here on.
            int seen = DealerTests.DataSetCount();
            TestApp.Do("tap 1");
            TestApp.WaitFor("Dealer Log In");
            TestApp.Do("press Cancel");
            TestApp.WaitFor("Not logged in: only diagnostics are available.");
            string menu = TestApp.Do("ok");
            Assert.Contains("3. Diagnostics", menu);
            Assert.Contains("4. (disabled) Configuration", menu);
            DealerTests.WaitForDataSets(seen, "Diag Only", 1);

            // Connecting again does not ask again; it uploads another diagnostics-only data set.
            TestApp.Do("tap 1");
            TestApp.WaitFor("1. i-Drive");
            TestApp.Do("tap 1");
            DealerTests.WaitForDataSets(seen, "Diag Only", 2);
            menu = TestApp.Screen();
            Assert.Contains("3. Diagnostics", menu);
            Assert.DoesNotContain("Dealer Log In", menu);
        }
    }
}
