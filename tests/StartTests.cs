/*
 * Checks the main menu right after start, where Diagnostics and Configuration are disabled until a
 * controller is connected and a dealer logs in, and the legal page with its return to the menu.
 */
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// The start and the legal page, through MainActivity.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartShowsTheMainMenuWithDiagnosticsAndConfigurationDisabled()
        {
            TestApp.Start();

            string screen = TestApp.Screen();
            Assert.Contains("== i-Drive Config ==", screen);
            Assert.Contains("1. Connect", screen);
            Assert.Contains("2. Log In", screen);
            Assert.Contains("3. (disabled) Diagnostics", screen);
            Assert.Contains("4. (disabled) Configuration", screen);
            Assert.Contains("5. Legal", screen);
            // Tapping a disabled item is refused: Run returns a refusal message instead of null.
            Assert.NotNull(Host.Program.Run("tap 3"));
        }

        [Fact]
        public void LegalShowsTheLicenceWithTheAppVersionAndBackReturns()
        {
            TestApp.Start();

            string legal = TestApp.Do("tap 5");
            // The legal page shows the app version, the same one that is sent in data sets.
            Assert.Contains("i-Drive® Config 1.0.5.10", legal);
            Assert.Contains("End User License Agreement", legal);
            Assert.Contains("== i-Drive Config ==", TestApp.Do("back"));
        }
    }
}
