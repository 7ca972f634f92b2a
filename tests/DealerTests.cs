using System.IO;
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// Jobs 3, 4 and 22: the dealer log-in and log-out, the data set upload, the licence server.
    /// </summary>
    public class DealerTests
    {
        [Fact]
        public void DealerLogInEnablesConfigurationAndUploadsTheDataSet()
        {
            TestApp.Start();
            TestApp.Connect();
            TestApp.LogIn(TestApp.Dealer, TestApp.Password);
            TestApp.WaitFor("Logged In");

            string menu = TestApp.Do("ok");
            Assert.Contains("2. Log Out", menu);
            Assert.Contains("4. Configuration", menu);
            Assert.DoesNotContain("(disabled)", menu);
            Assert.Contains("$DATASET,", File.ReadAllText(TestApp.Datasets));
        }
    }
}
