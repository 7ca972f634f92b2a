/*
 * Exercises the dealer account flow end to end against the dealer server started by TestApp:
 * log-in by popup or by credentials kept in the settings file, log-out, the 30-day grace period
 * when the server is unreachable, and the data set the app uploads on connecting. The data set
 * checks read the server's datasets file directly and count only lines added after a snapshot
 * taken before the action. Settings checks read the JSON file named by FENTEVEX_SETTINGS, which
 * TestApp.Start points at a new file for each test. The last two tests talk to the server through
 * DADConnection and TOKENConnection without the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ralvotor.Connectivity.DAD;
using Ralvotor.Connectivity.TOKEN;
using Stubs;
using Xunit;

namespace fenteVex.Tests
{
    /// <summary>
    /// The dealer log-in and log-out, the data set upload, the licence server.
    /// </summary>
    public class DealerTests
    {
        [Fact]
        public void DealerLogInEnablesConfigurationAndUploadsTheDataSet()
        {
            SimulatedController controller = TestApp.Start();
            // Set before connecting so the uploaded data set must carry 4321 in its JSON minutes
            // value.
            controller.Apply("MINUTES,4321");
            // Snapshot of stored lines; WaitForDataSets skips these so data sets from earlier
            // tests are not counted.
            int seen = DataSetCount();
            TestApp.Connect();
            TestApp.LogIn(TestApp.Dealer, TestApp.Password);
            TestApp.WaitFor("Logged In");

            string menu = TestApp.Do("ok");
            Assert.Contains("2. Log Out", menu);
            Assert.Contains("4. Configuration", menu);
            Assert.DoesNotContain("(disabled)", menu);

            // Comma fields read here: 0 is the record tag, 2 and 3 the controller's two serial
            // numbers, 4 the logged-in user, 10 the firmware version; the JSON part starts at the
            // first brace.
            string line = WaitForDataSets(seen, TestApp.Dealer, 1)[0];
            string[] fields = line.Split(',');
            Assert.Equal(new[] { "$DATASET", "100234", "204518", TestApp.Dealer }, new[] { fields[0], fields[2], fields[3], fields[4] });
            Assert.Equal("4.6", fields[10]);
            JObject values = JObject.Parse(line.Substring(line.IndexOf('{')));
            Assert.Equal(4321, (int)values["minutes"]);
            Assert.Equal("i-Drive", (string)values["name"]);
            Assert.Equal("SWITCH", (string)values["protocol"]);

            // Leaving Configuration sends another one.
            TestApp.Do("tap 4");
            TestApp.WaitFor("Factory Reset");
            TestApp.Do("back");
            // The count of 2 is cumulative from the same snapshot, so it needs both the connect's
            // and the configuration's data set.
            WaitForDataSets(seen, TestApp.Dealer, 2);
        }

        [Fact]
        public void WrongPasswordAsksAgainAndAnAccountWithoutAccessKeepsConfigurationDisabled()
        {
            TestApp.Start();
            TestApp.Connect();
            TestApp.LogIn(TestApp.Dealer, "wrong");
            // The popup is shown again after the error is dismissed, so a second log-in can be
            // typed without reconnecting.
            TestApp.WaitFor("Wrong e-mail address or password.");
            TestApp.Do("ok");
            TestApp.WaitFor("Dealer Log In");

            TestApp.LogIn(TestApp.NoAccess, TestApp.Password);
            TestApp.WaitFor("This account has no access");
            string menu = TestApp.Do("ok");
            Assert.Contains("2. Log In", menu);
            Assert.Contains("4. (disabled) Configuration", menu);
            // A refused account leaves no user name in the settings file; Settings returns null
            // for a missing key.
            Assert.Null(Settings()["UserName"]);
        }

        [Fact]
        public void CachedCredentialsLogInOnTheNextStartAndLogOutClearsThem()
        {
            TestApp.Start();
            TestApp.Connect();
            TestApp.LogIn(TestApp.Dealer, TestApp.Password);
            TestApp.WaitFor("Logged In");
            TestApp.Do("ok");
            string file = Environment.GetEnvironmentVariable("FENTEVEX_SETTINGS");
            Assert.Equal(TestApp.Dealer, (string)Settings()["UserName"]);
            // The kept password is 88 characters long, so it is not the six-character password
            // that was typed.
            Assert.Equal(88, ((string)Settings()["Password"]).Length);

            // The app starts again with the same settings: connecting logs in with the cached hash.
            TestApp.Start();
            // Start chose a new settings file; pointing the variable back at the first one lets
            // the reconnect find the kept credentials, and no log-in popup appears.
            Environment.SetEnvironmentVariable("FENTEVEX_SETTINGS", file);
            TestApp.Do("tap 1");
            TestApp.WaitFor("1. i-Drive");
            TestApp.Do("tap 1");
            TestApp.WaitFor("Logged In");
            Assert.Contains("4. Configuration", TestApp.Do("ok"));
            Assert.DoesNotContain("Dealer Log In", TestApp.Screen());

            // Item 2 is Log Out while logged in; logging out must remove all three kept values.
            string menu = TestApp.Do("tap 2");
            Assert.Contains("2. Log In", menu);
            Assert.Contains("4. (disabled) Configuration", menu);
            JObject left = Settings();
            Assert.Null(left["UserName"]);
            Assert.Null(left["Password"]);
            Assert.Null(left["Date"]);
        }

        [Fact]
        public void WithTheServerUnreachableTheCachedLogInCountsFor30Days()
        {
            TestApp.Start();
            // A cached log-in 29 days old, inside the 30-day limit, with no server to check it
            // against.
            CacheLogIn(DateTime.Now.AddDays(-29));
            TestApp.Server.Stop();
            try
            {
                TestApp.Do("tap 1");
                TestApp.WaitFor("1. i-Drive");
                TestApp.Do("tap 1");
                TestApp.WaitFor("Logged In");
                string menu = TestApp.Do("ok");
                Assert.Contains("2. Log Out", menu);
                Assert.DoesNotContain("(disabled)", menu);

                // Logs out first, which clears the settings, so the 31-day entry written next is
                // the only cached log-in.
                TestApp.Do("tap 2");
                CacheLogIn(DateTime.Now.AddDays(-31));
                TestApp.Do("tap 2");
                TestApp.WaitFor("The dealer server cannot be reached.");
                menu = TestApp.Do("ok");
                Assert.Contains("2. Log In", menu);
                Assert.Contains("4. (disabled) Configuration", menu);
                // The expired cache is dropped as well as refused.
                Assert.Null(Settings()["Date"]);
            }
            finally
            {
                // The server is shared by the whole run, so it is restarted even when an assertion
                // above fails.
                TestApp.Server.Start(Path.Combine(TestApp.Dir, "server.pem"));
            }
        }

        [Fact]
        public void AnAcknowledgedDataSetIsNotKeptForAnotherTry()
        {
            TestApp.Start();
            int seen = DataSetCount();
            TestApp.Connect();
            TestApp.Do("press Cancel");
            // Cancelling the log-in uploads the data set under the user "Diag Only".
            WaitForDataSets(seen, "Diag Only", 1);
            // Gives the app time to handle the server's acknowledgement before the kept copy is
            // checked.
            Thread.Sleep(1000);
            Assert.Null(Settings()["LastDataStr"]);
        }

        [Fact]
        public async Task AfterTheServerDroppedTheLinkSetupConnectsAfresh()
        {
            TestApp.StartServer();
            using (var dad = new DADConnection())
            {
                dad.Setup();
                TestApp.Server.Stop();
                TestApp.Server.Start(Path.Combine(TestApp.Dir, "server.pem"));
                // A request on the dropped link fails
                await Assert.ThrowsAnyAsync<Exception>(async () =>
                {
                    // The assertion passes as soon as any of the three requests throws; it fails
                    // only if all three succeed on the dropped link.
                    for (int i = 0; i < 3; i++)
                        await dad.ValidateCredentials(TestApp.Dealer, TestApp.Password, false);
                });

                // Closing and running Setup again opens a new link, on which the same credentials
                // validate.
                dad.CloseConnection();
                dad.Setup();
                Assert.NotEmpty(await dad.ValidateCredentials(TestApp.Dealer, TestApp.Password, false));
            }
        }

        [Fact]
        public async Task TheLicenceServerRefusesTheKeyData()
        {
            TestApp.StartServer();
            using (var token = new TOKENConnection())
            {
                token.Setup();
                // The server answers the key request for this serial with nothing, which the
                // connection returns as null.
                Assert.Null(await token.GetRijndaelKeyData("204518", 1));
            }
        }

        private static JObject Settings()
        {
            string file = Environment.GetEnvironmentVariable("FENTEVEX_SETTINGS");
            // A missing file gives an empty object, so every key read from it is null.
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        /// <summary>
        /// Writes the settings a log-in on that date leaves, as the settings stand-in keeps them.
        /// </summary>
        private static void CacheLogIn(DateTime date)
        {
            // Date is kept as DateTime ticks, so the age test can backdate it; the hash value is
            // not checked by the offline path.
            var values = new JObject { ["UserName"] = TestApp.Dealer, ["Password"] = "hash", ["Date"] = date.Ticks };
            File.WriteAllText(Environment.GetEnvironmentVariable("FENTEVEX_SETTINGS"), values.ToString());
        }

        /// <summary>
        /// The whole data set lines the server has stored.
        /// </summary>
        internal static string[] DataSets()
        {
            if (!File.Exists(TestApp.Datasets))
                return new string[0];
            string[] parts = File.ReadAllText(TestApp.Datasets).Split('\n');
            // Split leaves an element after the last newline; dropping it removes the empty tail,
            // or a line still being written. Example: "a\nb\n" gives a, b and an empty string,
            // kept as a, b.
            return parts.Take(parts.Length - 1).ToArray();
        }

        internal static int DataSetCount()
        {
            return DataSets().Length;
        }

        /// <summary>
        /// Waits until the server has stored count data sets from user after the first seen ones.
        /// </summary>
        internal static string[] WaitForDataSets(int seen, string user, int count)
        {
            var watch = Stopwatch.StartNew();
            string[] found;
            // Field 4 is the user; ElementAtOrDefault gives null for lines with fewer than five
            // fields, so they never match. The file is re-read on each pass every 100 ms.
            while ((found = DataSets().Skip(seen).Where(l => l.Split(',').ElementAtOrDefault(4) == user).ToArray()).Length < count)
            {
                // Fails the test with the expected count once 15 seconds have passed.
                Assert.True(watch.Elapsed.TotalSeconds < 15, $"{count} data sets from {user} did not arrive.");
                Thread.Sleep(100);
            }
            return found;
        }
    }
}
