/*
 * Walks the configuration menu and its sub-pages through TestApp. Each test starts with
 * TestApp.StartConfiguration against a fresh SimulatedController, then checks both what the screen
 * shows and what the controller holds afterwards. Screen text is matched literally: numbered rows,
 * "| ✔" for the chosen option, and bracketed widgets such as switches and sliders with their
 * ranges are how TestApp prints the page. Several tests change the controller with Apply, then go
 * back and reopen a page so that it reads the new values. Others stop the controller to check that
 * a lost link raises a Connection Lost alert.
 */
using System.Diagnostics;
using System.Threading;
using Stubs;
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// The configuration menu, the channel and mouse
    /// assignments, the device name, the multi-tap, sip-and-puff and Power Wheels settings and the
    /// factory reset.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// The device-name entry shows the controller's name only once the menu's values are read,
        /// so tests wait on it before acting.
        /// </summary>
        private const string Loaded = "<entry 1: \"i-Drive\">";

        [Fact]
        public void MenuRowsAreEnabledByVoltageAssignmentsAndFirmware()
        {
            SimulatedController controller = TestApp.StartConfiguration();

            string menu = TestApp.WaitFor(Loaded);
            // With the simulated controller's starting state, every row is enabled and no firmware
            // row is listed.
            Assert.Contains("-- Assignments --\n  1. Channel Assignments", menu);
            Assert.Contains("-- Calibration --\n  3. Joystick Calibration", menu);
            Assert.Contains("-- Misc --\n  7. Device Name", menu);
            Assert.Contains("6. Chair Calibration", menu);
            Assert.Contains("10. Power Wheels", menu);
            Assert.Contains("11. Factory Reset", menu);
            Assert.DoesNotContain("(disabled)", menu);
            Assert.DoesNotContain("Firmware", menu);

            TestApp.Do("back");
            // A low voltage, an assignment without mode and sip-and-puff channels, and older
            // firmware are applied together, then the menu is reopened from main-menu row 4 so it
            // reads them.
            controller.Apply("VOLTAGE,9000");
            controller.Apply("ASSIGNMENT,PROP_FR,PROP_LR,NONE,NONE,NONE,SAFETYSW");
            controller.Apply("FWVER,4,4");
            TestApp.Do("tap 4");
            menu = TestApp.WaitFor(Loaded);
            // The calibration and settings rows are disabled, while both assignment pages and
            // factory reset stay usable.
            foreach (string row in new[] { "3. (disabled) Joystick", "4. (disabled) Sip-and-Puff Calibration", "5. (disabled) Multi-Tap Calibration",
                                           "6. (disabled) Chair", "8. (disabled) Multi-Tap", "9. (disabled) Sip-and-Puff", "10. (disabled) Power Wheels",
                                           "1. Channel Assignments", "2. Mouse Assignments", "11. Factory Reset" })
                Assert.Contains(row, menu);
        }

        [Fact]
        public void ChannelAssignmentWritesTheFunctionAndRefusesAnIllegalMix()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.Do("tap 1");
            TestApp.WaitFor("6. Channel 6 (disconnected) | Safety Switch");
            // Channel 5 is tapped, and its function list ends with TTS at row 11.
            TestApp.Do("tap 5");
            TestApp.WaitFor("11. TTS");

            Assert.Contains("2. Forward", TestApp.Do("tap 2"));
            // Choosing Forward writes FWD into the fifth slot of ASSIGNMENT and leaves the other
            // channels as they were.
            TestApp.Expect(controller, "ASSIGNMENT", "PROP_FR,PROP_LR,MODE,SIPNPUFF,FWD,SAFETYSW");
            Assert.Contains("2. Forward | ✔", TestApp.Screen());

            // Function 6 would repeat what channel 3 holds, and TTS is refused while other
            // channels keep functions other than NONE and SAFETYSW. Each alert only closes, so the
            // stored assignment is unchanged.
            Assert.Contains("Illegal duplicate channel assignment ch3 and ch5", TestApp.Do("tap 6"));
            TestApp.Do("ok");
            Assert.Contains("Only NONE and SAFETYSW assignments are allowed with TTS", TestApp.Do("tap 11"));
            TestApp.Do("ok");
            Assert.Equal("PROP_FR,PROP_LR,MODE,SIPNPUFF,FWD,SAFETYSW", controller.Get("ASSIGNMENT"));

            // Going back, the channel list shows channel 5 with its new function.
            Assert.Contains("5. Channel 5 (disconnected) | Forward", TestApp.Do("back"));
        }

        [Fact]
        public void MouseAssignmentWritesAFreeChannelAndAsksBeforeTakingAUsedOne()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.Do("tap 2");
            TestApp.WaitFor("3. Click | Channel 6");
            TestApp.Do("tap 3");
            // The channel list puts its rows one ahead of the channel numbers. Row 7 is Channel 6,
            // so tap 6 below picks Channel 5 and tap 2 picks Channel 1.
            TestApp.WaitFor("7. Channel 6");

            TestApp.Do("tap 6");
            // Click moves from channel 6 to channel 5, the fifth slot of MASSIGNMENT.
            TestApp.Expect(controller, "MASSIGNMENT", "MUPDOWN,MLEFTRIGHT,NONE,NONE,MCLICK,NONE");

            // Channel 1 already holds Up/Down, so the page asks before taking it.
            Assert.Contains("Channel 1 already has a mouse function", TestApp.Do("tap 2"));
            // Answering no writes nothing, and the page still marks channel 5 as Click's channel.
            // That row shows None as its current function.
            TestApp.Do("no");
            Assert.Contains("6. Channel 5 | None | ✔", TestApp.Screen());
            Assert.Equal("MUPDOWN,MLEFTRIGHT,NONE,NONE,MCLICK,NONE", controller.Get("MASSIGNMENT"));

            // Answering yes gives channel 1 to Click and clears Up/Down. Click's old channel 5
            // goes back to NONE.
            TestApp.Do("tap 2", "yes");
            TestApp.Expect(controller, "MASSIGNMENT", "MCLICK,MLEFTRIGHT,NONE,NONE,NONE,NONE");
            string mouse = TestApp.Do("back");
            Assert.Contains("1. Up/Down | None", mouse);
            Assert.Contains("3. Click | Channel 1", mouse);
        }

        [Fact]
        public void ChannelsShowTheLostLinkOnReturningFromAnAssignment()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.Do("tap 1");
            TestApp.WaitFor("6. Channel 6");
            TestApp.Do("tap 5");
            TestApp.WaitFor("11. TTS");

            // Stopping the controller on a function list is only noticed when going back, as the
            // channel list reloads.
            controller.Stop();
            TestApp.Do("back");
            TestApp.WaitFor("Connection Lost");
        }

        [Fact]
        public void MouseAssignmentsShowTheLostLinkOnReturningFromAnAssignment()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.Do("tap 2");
            TestApp.WaitFor("3. Click | Channel 6");
            TestApp.Do("tap 3");
            TestApp.WaitFor("7. Channel 6");

            controller.Stop();
            TestApp.Do("back");
            TestApp.WaitFor("Connection Lost");
        }

        [Fact]
        public void EditingTheDeviceNameWritesName()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor(Loaded);

            // Typing into entry 1 writes the new name at once; no save step is needed.
            TestApp.Do("type 1 Wheelie");
            TestApp.Expect(controller, "NAME", "Wheelie");
        }

        [Fact]
        public void MultiTapSettingsWriteMultiTapAndShowOnReopening()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor(Loaded);
            TestApp.Do("tap 8");
            TestApp.WaitFor("Output Time");

            // Toggling switch 1 turns multi-tap off, shown as DISABLED in the third field.
            TestApp.Do("toggle 1");
            TestApp.Expect(controller, "MULTITAP", "300,150,DISABLED");
            // Slider values are in seconds and written in milliseconds: 1.5 becomes 1500 in the
            // first field and 0.5 becomes 500 in the second.
            TestApp.Do("slide 1 1.5");
            TestApp.Expect(controller, "MULTITAP", "1500,150,DISABLED");
            TestApp.Do("slide 2 0.5");
            TestApp.Expect(controller, "MULTITAP", "1500,500,DISABLED");

            TestApp.Do("back", "tap 8");
            string page = TestApp.WaitFor("Output Time");
            // Reopening reads the values back from the controller. The sliders' ranges are 0 to 5
            // and 0 to 2 seconds.
            Assert.Contains("<switch 1: off>", page);
            Assert.Contains("<slider 1: 1.5 (0..5)>", page);
            Assert.Contains("<slider 2: 0.5 (0..2)>", page);
        }

        [Fact]
        public void SipNPuffSettingsWriteSipNPuffBeepAndPortConfAndKeepOneDriveModeOn()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor(Loaded);
            TestApp.Do("tap 9");
            TestApp.WaitFor("Sip/Puff Range");

            // Switch 3 on this page is the beep, kept in its own BEEP parameter rather than in
            // SIPNPUFF.
            TestApp.Do("toggle 3");
            TestApp.Expect(controller, "BEEP", "DISABLED");
            // A typed 8 is written as 8000 in the third SIPNPUFF field, and a slider value of 0.5
            // as 500 in the fourth.
            TestApp.Do("type 1 8");
            TestApp.Expect(controller, "SIPNPUFF", "ENABLED,DISABLED,8000,300,1000,5000,3000,2500");
            TestApp.Do("slide 1 0.5");
            TestApp.Expect(controller, "SIPNPUFF", "ENABLED,DISABLED,8000,500,1000,5000,3000,2500");
            // The third slider takes two values, and it writes port 4's inner band (1750 and 2250
            // around 2000) rather than SIPNPUFF.
            TestApp.Do("slide 3 0.25,0.75");
            TestApp.Expect(controller, "PORTCONF4", "4,1000,1750,2000,2250,3000");

            // Turning off switch 1 would leave no drive mode on, so the page refuses. After the
            // alert it shows the switch on again, and SIPNPUFF keeps its earlier value.
            Assert.Contains("Latched or proportional drive must stay on.", TestApp.Do("toggle 1"));
            Assert.Contains("<switch 1: on>", TestApp.Do("ok"));
            TestApp.Expect(controller, "SIPNPUFF", "ENABLED,DISABLED,8000,500,1000,5000,3000,2500");

            TestApp.Do("tap 5");
            TestApp.WaitFor("Turn Speed");
            // The turn-speed slider's 60 is written as 6000 in the sixth SIPNPUFF field.
            TestApp.Do("slide 1 60");
            TestApp.Expect(controller, "SIPNPUFF", "ENABLED,DISABLED,8000,500,1000,6000,3000,2500");
        }

        [Fact]
        public void SipNPuffSettingsAlertOnceWhenTheLinkIsLost()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor(Loaded);
            TestApp.Do("tap 9");
            TestApp.WaitFor("Sip/Puff Range");
            controller.Stop();

            // Text that does not parse is put back, and that change saves once more.
            TestApp.Do("type 1 x");
            // Only one alert should come of the two failed saves. The pause gives a second one
            // time to appear before it is answered.
            TestApp.WaitFor("Connection Lost");
            Thread.Sleep(2000);
            TestApp.Do("ok");
            // notBefore fails the wait if another Connection Lost shows before the main menu's
            // Legal row.
            TestApp.WaitFor("5. Legal", 10, notBefore: "Connection Lost");
        }

        [Fact]
        public void PowerWheelsWritesTetherSpeedAndProtocolAndListsProtocolsByFirmware()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor(Loaded);
            TestApp.Do("tap 10");
            string page = TestApp.WaitFor("Tether");
            // With the starting firmware and output, the protocol list offers Proportional and
            // Switch, with Switch chosen, and no Wheel Chair row.
            Assert.Contains("1. Proportional\n  2. Switch | ✔", page);
            Assert.DoesNotContain("Wheel Chair", page);

            TestApp.Do("toggle 1");
            TestApp.Expect(controller, "TETHER", "ENABLED");
            // The speed slider's 40 is written as 4000.
            TestApp.Do("slide 1 40");
            TestApp.Expect(controller, "SPEED", "4000");
            // Changing the protocol raises a Restart Required alert. The choice is marked, and
            // OUTPUT written, once it is answered.
            Assert.Contains("Restart Required", TestApp.Do("tap 1"));
            Assert.Contains("1. Proportional | ✔", TestApp.Do("ok"));
            TestApp.Expect(controller, "OUTPUT", "PROP");

            TestApp.Do("back");
            controller.Apply("FWVER,4,5");
            controller.Apply("OUTPUT,SWITCH");
            TestApp.Do("tap 10");
            page = TestApp.WaitFor("Tether");
            // With the newer firmware reported, the protocol section lists only Wheel Chair.
            Assert.Contains("-- Output Protocol --\n  1. Wheel Chair\n-- Settings --", page);

            TestApp.Do("back");
            controller.Apply("OUTPUT,PW");
            TestApp.Do("tap 10");
            page = TestApp.WaitFor("Tether");
            // Once the output is PW, the protocol section is left out and the tether switch moves
            // to the first settings row, still on from before.
            Assert.DoesNotContain("Output Protocol", page);
            Assert.Contains("1. Tether | <switch 1: on>", page);
        }

        [Fact]
        public void PowerWheelsSpeedDragWritesOnlyTheSpeed()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor(Loaded);
            TestApp.Do("tap 10");
            TestApp.WaitFor("Tether");
            // The page read the output before this change. The test checks that dragging the speed
            // does not write that older protocol back along with SPEED.
            controller.Apply("OUTPUT,PROP");

            TestApp.Do("slide 1 40");
            TestApp.Expect(controller, "SPEED", "4000");
            // The pause gives any such write time to reach the controller before OUTPUT is read.
            Thread.Sleep(1000);
            Assert.Equal("PROP", controller.Get("OUTPUT"));
        }

        [Fact]
        public void FactoryResetRestoresTheDefaultsOnlyWhenConfirmed()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor(Loaded);
            controller.Apply("ASSIGNMENT,PROP_FR,PROP_LR,NONE,NONE,NONE,SAFETYSW");
            controller.Apply("SPEED,1000");
            // Opening and leaving the channel page brings the menu back with the new assignment
            // applied, which disables the sip-and-puff row.
            TestApp.Do("tap 1", "back");
            TestApp.WaitFor("9. (disabled) Sip-and-Puff");

            Assert.Contains("Restore the i-Drive's factory settings?", TestApp.Do("tap 11"));
            // Declining the confirm leaves both the assignment and the speed as set.
            TestApp.Do("no");
            Assert.Equal("PROP_FR,PROP_LR,NONE,NONE,NONE,SAFETYSW", controller.Get("ASSIGNMENT"));
            Assert.Equal("1000", controller.Get("SPEED"));

            TestApp.Do("tap 11", "yes");
            // After the reset the menu re-enables its rows. The assignment and SPEED return to the
            // controller's defaults, 7500 for the speed.
            string menu = TestApp.WaitFor("9. Sip-and-Puff");
            Assert.Contains("8. Multi-Tap |", menu);
            Assert.Equal("PROP_FR,PROP_LR,MODE,SIPNPUFF,NONE,SAFETYSW", controller.Get("ASSIGNMENT"));
            Assert.Equal("7500", controller.Get("SPEED"));
        }

        [Fact]
        public void FactoryResetOnALostLinkReportsTheLostConnection()
        {
            SimulatedController controller = TestApp.StartConfiguration();
            TestApp.WaitFor(Loaded);
            controller.Stop();
            TestApp.Do("tap 11", "yes");
            // A reset on a stopped controller ends in the lost-connection alert rather than a
            // loading line left on screen. Answering it returns to the main menu.
            Assert.DoesNotContain("(loading)", TestApp.WaitFor("Connection Lost"));
            Assert.Contains("== i-Drive Config ==", TestApp.Do("ok"));
        }
    }
}
