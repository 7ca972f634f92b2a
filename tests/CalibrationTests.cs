/*
 * Exercises the calibration pages end to end against a SimulatedController. Each test opens a page
 * through Open, drives the screen with TestApp commands such as tap, press, yes, no and back, and
 * feeds stick or breath readings with controller.Apply. It then checks what the controller holds
 * with Expect and Get. WaitFor blocks until its text is on the screen, within an optional limit,
 * so the order of WaitFor, Apply and Do calls follows the prompts the page shows in turn. Readings
 * use the Raw row.
 */
using System.Diagnostics;
using System.Threading;
using Stubs;
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// The joystick, sip-and-puff and multi-tap calibrations and the chair
    /// calibration, on the page's own timing.
    /// </summary>
    public class CalibrationTests
    {
        /// <summary>
        /// The three slots fill channels 1, 2 and 4; channel 3 reads 0 and channels 5 and 6 stay
        /// disconnected. So the joystick's forward/back reading lands in the first slot, left/right
        /// in the second, and the sip-and-puff reading in the third.
        /// </summary>
        private const string Raw = "RAW,{0},{1},0,{2},DISCONNECTED,DISCONNECTED";

        /// <summary>
        /// Waiting for the Power Wheels row makes sure the menu is drawn before a row is tapped.
        /// Going by the menu the configuration tests check, row 3 is joystick, 4 sip-and-puff, 5
        /// multi-tap and 6 chair calibration.
        /// </summary>
        private static SimulatedController Open(string row)
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor("10. Power Wheels");
            TestApp.Do(row);
            return controller;
        }

        [Fact]
        public void JoystickCalibrationWritesTheSampledPortConfigurations()
        {
            SimulatedController controller = Open("tap 3");
            TestApp.WaitFor("[Begin]");
            TestApp.Do("press Begin");
            TestApp.WaitFor("Leave the joystick at rest in the center.");

            // The centre step runs on the page's own timer, so each prompt gets up to 15 seconds.
            // Each Apply then holds the stick in the asked-for position until the next prompt
            // replaces it.
            TestApp.WaitFor("fully forward", 15);
            controller.Apply(string.Format(Raw, 3500, 1995, 2000));
            TestApp.WaitFor("fully back", 15);
            controller.Apply(string.Format(Raw, 500, 1995, 2000));
            TestApp.WaitFor("fully left", 15);
            controller.Apply(string.Format(Raw, 2010, 600, 2000));
            TestApp.WaitFor("fully right", 15);
            controller.Apply(string.Format(Raw, 2010, 3400, 2000));
            TestApp.WaitFor("Calibration complete.", 15);

            TestApp.Do("press Finish");
            // Port 1 takes its extremes from the first slot (500 back, 3500 forward) and port 2
            // from the second (600 left, 3400 right). The middle three numbers are what the page
            // computes around each channel's centre.
            TestApp.Expect(controller, "PORTCONF1", "1,500,1821,2010,2196,3500");
            TestApp.Expect(controller, "PORTCONF2", "2,600,1820,1995,2170,3400");
            TestApp.WaitFor("11. Factory Reset");
        }

        [Fact]
        public void JoystickCalibrationWithADisconnectedChannelShowsTheFailure()
        {
            SimulatedController controller = Open("tap 3");
            // Channel 1 is disconnected before Begin, so the centre step already samples it as
            // missing while channel 2 reads normally.
            controller.Apply("RAW,DISCONNECTED,1995,0,2000,DISCONNECTED,DISCONNECTED");
            TestApp.WaitFor("[Begin]");
            TestApp.Do("press Begin");

            // The failure shows straight after the centre step, before the joystick is asked forward.
            string screen = TestApp.WaitFor("Calibration failed for:", 10, notBefore: "fully forward");
            Assert.Contains("Proportional Forward/Reverse", screen);
            Assert.DoesNotContain("Proportional Left/Right", screen);
            Assert.Contains("[Begin]", screen);
            // A failed calibration writes nothing. Both ports keep the controller's starting
            // values, the same ones the sip-and-puff test finds untouched on port 1.
            Assert.Equal("1,400,1800,2000,2200,3600", controller.Get("PORTCONF1"));
            Assert.Equal("2,400,1800,2000,2200,3600", controller.Get("PORTCONF2"));
        }

        [Fact]
        public void LosingTheLinkDuringTheCentreStepAlertsOnceAndReturnsToTheMenu()
        {
            SimulatedController controller = Open("tap 3");
            TestApp.WaitFor("[Begin]");
            TestApp.Do("press Begin");
            TestApp.WaitFor("Leave the joystick at rest in the center.");
            // Stopping the controller mid-step makes both joystick channels' reads fail.
            controller.Stop();

            // Both channels report the failure before the first alert is answered.
            TestApp.WaitFor("Connection Lost");
            // The pause gives the second channel's failure time to raise a second alert, if the
            // page were to show one, before the first is answered.
            Thread.Sleep(2000);
            TestApp.Do("ok");
            // notBefore fails the wait if another Connection Lost shows before the main menu's
            // Legal row, so exactly one alert is allowed.
            TestApp.WaitFor("5. Legal", 10, notBefore: "Connection Lost");
        }

        [Fact]
        public void SipNPuffCalibrationWritesThePortConfigurationOfItsChannel()
        {
            SimulatedController controller = Open("tap 4");
            TestApp.WaitFor("[Begin]");
            TestApp.Do("press Begin");
            TestApp.WaitFor("Do not sip or puff.");

            TestApp.WaitFor("Sip as hard", 10);
            controller.Apply(string.Format(Raw, 2010, 1995, 1000));
            // The pause keeps the sip reading in place long enough for the page to sample it
            // before Next moves on.
            Thread.Sleep(1000);
            TestApp.Do("press Next");
            TestApp.WaitFor("Puff as hard");
            controller.Apply(string.Format(Raw, 2010, 1995, 3000));
            Thread.Sleep(1000);
            TestApp.Do("press Finish");

            // Port 4 takes 1000 from the sip and 3000 from the puff. The centre 2000 is the third
            // Raw slot as it stood during the rest step.
            TestApp.Expect(controller, "PORTCONF4", "4,1000,1875,2000,2125,3000");
            TestApp.WaitFor("11. Factory Reset");
            // Calibrating the sip-and-puff channel leaves the joystick's port 1 at its starting
            // value.
            Assert.Equal("1,400,1800,2000,2200,3600", controller.Get("PORTCONF1"));
        }

        [Fact]
        public void MultiTapCalibrationReportsTheControllersOutcome()
        {
            SimulatedController controller = Open("tap 5");
            TestApp.WaitFor("[Begin]");
            TestApp.Do("press Begin");
            // Begin asks the controller to calibrate by writing CALIBRATE into the multi-tap
            // state. The simulated controller answers by itself with ENABLED, which the page
            // reports as success.
            TestApp.Expect(controller, "MULTITAP", "300,150,CALIBRATE");
            TestApp.WaitFor("Multi-tap calibration succeeded.");
            Assert.Equal("300,150,ENABLED", controller.Get("MULTITAP"));
            TestApp.WaitFor("11. Factory Reset");

            TestApp.Do("tap 5");
            TestApp.WaitFor("[Begin]");
            TestApp.Do("press Begin");
            TestApp.Expect(controller, "MULTITAP", "300,150,CALIBRATE");
            // This time the test answers in the controller's place with DISABLED, which the page
            // shows as a failure and leaves Begin offered again.
            controller.Apply("MULTITAP,300,150,DISABLED");
            Assert.Contains("[Begin]", TestApp.WaitFor("Multi-tap calibration failed."));
        }

        [Fact]
        public void ChairCalibrationDrivesTwoCirclesThenStopsAndDecliningDoesNotDrive()
        {
            SimulatedController controller = Open("tap 6");
            TestApp.WaitFor("The chair will drive itself in two circles.");
            TestApp.Do("no");
            TestApp.WaitFor("11. Factory Reset");
            // Declining leaves the chair vector at zero, so nothing was driven.
            Assert.Equal("0,0,DISABLED,DISABLED", controller.Get("MAPPED"));

            TestApp.Do("tap 6");
            TestApp.WaitFor("The chair will drive itself in two circles.");
            TestApp.Do("yes");
            TestApp.WaitFor("Calibrating: the chair is driving two circles...");
            // The two MAPPED values follow each other while the chair drives. The limits of 9 and
            // 4 seconds allow for the page's own timing, and MODE is REMOTE while it runs.
            TestApp.Expect(controller, "MAPPED", "0,-10000,DISABLED,DISABLED", 9);
            TestApp.Expect(controller, "MAPPED", "-10000,-10000,DISABLED,DISABLED", 4);
            Assert.Equal("REMOTE", controller.Get("MODE"));

            // Both circles take up to a minute. Once the page returns to the menu, the vector is
            // back at zero, so the chair was stopped.
            TestApp.WaitFor("11. Factory Reset", 60);
            Assert.Equal("0,0,DISABLED,DISABLED", controller.Get("MAPPED"));
        }

        [Fact]
        public void LeavingChairCalibrationEarlyStopsTheChair()
        {
            SimulatedController controller = Open("tap 6");
            TestApp.WaitFor("The chair will drive itself in two circles.");
            TestApp.Do("yes");
            TestApp.Expect(controller, "MAPPED", "0,-10000,DISABLED,DISABLED", 9);
            // Leaving the page mid-drive has to write a zero vector so the chair does not keep
            // moving.
            TestApp.Do("back");
            TestApp.Expect(controller, "MAPPED", "0,0,DISABLED,DISABLED");
        }
    }
}
