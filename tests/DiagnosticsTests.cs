/*
 * Checks the diagnostics page: its system values and the chevrons that show the chair's direction,
 * both from the chair vector characteristic and, when the controller lacks it, from polled MAPPED
 * values. OpenDiagnostics brings every test to the page the same way, and Arrows builds the line
 * the screen shows for one side's five chevrons.
 */
using Stubs;
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// The diagnostics page's system values and its chevrons, by chair vector and by polling.
    /// </summary>
    public class DiagnosticsTests
    {
        /// <summary>
        /// A lit chevron shows the off image with the lit image layered on it, so On contains Off.
        /// </summary>
        private const string Off = "ChevronOff.png", On = "ChevronOff.png+Chevron.png";

        [Fact]
        public void DiagnosticsShowsTheControllerInRunModeAndFollowsTheChairVector()
        {
            SimulatedController controller = TestApp.Start();
            string screen = OpenDiagnostics(controller);
            Assert.Contains("Serial number: 204518", screen);
            Assert.Contains("Firmware version: 4.6", screen);
            Assert.Equal("RUN", controller.Get("MODE"));

            controller.Apply("MAPPED,5000,-3000,ENABLED,DISABLED");
            screen = TestApp.WaitFor("images: Center.png Mode.png");
            // 5000 forward lights the last three of five forward chevrons and -3000 the last two
            // left; enabled third field shows Mode.png at the centre.
            Assert.Contains(Arrows("ForwardArrows", Off, Off, On, On, On), screen);
            Assert.Contains(Arrows("LeftArrows", Off, Off, Off, On, On), screen);
            Assert.Contains(Arrows("RightArrows", Off, Off, Off, Off, Off), screen);
            Assert.Contains(Arrows("DownArrows", Off, Off, Off, Off, Off), screen);
            Assert.Contains("== i-Drive Config ==", TestApp.Do("back"));
        }

        [Fact]
        public void WithoutTheVectorCharacteristicTheChevronsFollowThePolledMappedValues()
        {
            SimulatedController controller = TestApp.Start();
            // Without the characteristic the page must poll MAPPED to follow the chair.
            controller.OffersChairVector = false;
            OpenDiagnostics(controller);

            controller.Apply("MAPPED,-10000,2000,DISABLED,ENABLED");
            string screen = TestApp.WaitFor("images: Center.png Safety.png");
            // -10000 in the first field lights all five down chevrons and 2000 one right chevron;
            // enabled fourth field shows Safety.png.
            Assert.Contains(Arrows("DownArrows", On, On, On, On, On), screen);
            Assert.Contains(Arrows("RightArrows", On, Off, Off, Off, Off), screen);
            Assert.Contains(Arrows("ForwardArrows", Off, Off, Off, Off, Off), screen);
            Assert.Contains(Arrows("LeftArrows", Off, Off, Off, Off, Off), screen);
            Assert.Contains("== i-Drive Config ==", TestApp.Do("back"));
        }

        /// <summary>
        /// Connects without logging in, lets the connect's data set finish, leaves the controller
        /// out of RUN at 11.5 V and opens Diagnostics.
        /// </summary>
        private static string OpenDiagnostics(SimulatedController controller)
        {
            int seen = DealerTests.DataSetCount();
            TestApp.Connect();
            // Cancels the log-in, so the data set goes up as "Diag Only" and only Diagnostics is
            // enabled.
            TestApp.Do("press Cancel");
            TestApp.WaitFor("Diagnostics Only");
            TestApp.Do("ok");
            DealerTests.WaitForDataSets(seen, "Diag Only", 1);
            // CONFIG mode and 11.5 V are set after the data set finishes so the page's own effect
            // shows: it puts the controller in RUN and reads the voltage.
            controller.Apply("MODE,CONFIG");
            controller.Apply("VOLTAGE,11500");
            TestApp.Do("tap 3");
            return TestApp.WaitFor("System voltage: 11.5 V");
        }

        private static string Arrows(string side, params string[] images)
        {
            return $"images {side}: " + string.Join(" ", images);
        }
    }
}
