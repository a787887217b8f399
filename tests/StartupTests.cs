/*
 * Starts the built service in its two hosting modes against a fresh database and a loopback Webtap
 * server. Each test checks the console output, the registered integration rows, the tick rows from
 * a poll and the exit codes. The tests also cover a missing config file, a database at the wrong
 * tap integration version and a database that can't be reached.
 */
using LorraVex.TapIntegration.Config;
using System.IO;
using System.Linq;
using Xunit;

namespace LorraVex.Tests
{
    /// <summary>
    /// The start modes, each in a child process, since BootStrapper starts only once per process.
    /// </summary>
    public class StartupTests
    {
        /// <summary>
        /// A Webtap answer with one tap record, so a poll that reaches the server leaves a row in
        /// TapTickHists.
        /// </summary>
        private const string Webtap = "OK\r\n" + WebtapTests.Header + "3;1765792800;1;10;1;bar;2;1;250\r\n";

        private static ServiceConfig Config(string database, string webtapUrl)
        {
            // Webtap is enabled and SmartTap disabled, so only webtap should get a row; both point
            // at the same URL.
            return new ServiceConfig
            {
                Database = database,
                TapIntegrations = new TapIntegrationConfig[]
                {
                    new TapIntegration.Config.Webtap { Id = "webtap", Enabled = true, Url = webtapUrl },
                    new TapIntegration.Config.SmartTap { Id = "smarttap", Enabled = false, Url = webtapUrl },
                }
            };
        }

        [Fact]
        public void StandaloneRegistersEnabledIntegrationsPollsAndStopsOnEnter()
        {
            TestDatabase.Reset();
            using (var webtap = new TestHttpServer(request => (200, Webtap)))
            {
                ChildProcess.WriteConfig(Config(TestDatabase.ConnectionString, webtap.Url));
                using (var service = ChildProcess.Standalone())
                {
                    service.WaitForOutput("Integration smarttap is disabled");
                    Assert.Contains("Press ENTER key to exit...", service.Output);
                    Assert.Contains("Job registered for integration webtap", service.Output);
                    var row = TestDatabase.Query(db => db.TapIntegration.Find("webtap"));
                    Assert.Equal("BeCoNet B.V.", row.Vendor);
                    // A disabled integration gets no row.
                    Assert.Null(TestDatabase.Query(db => db.TapIntegration.Find("smarttap")));

                    // Waits for the first poll to store a tick; the empty line then stands for the
                    // ENTER key the service asked for.
                    TestDatabase.WaitUntil(() => TestDatabase.Query(db => db.TapTickHists.Any()));
                    service.Process.StandardInput.WriteLine();
                    service.WaitForExit();
                    Assert.Equal(0, service.Process.ExitCode);
                }
            }

            // With the config gone, startup must fail and the process must exit by itself.
            File.Delete(ChildProcess.AppData + "/service.config");
            using (var service = ChildProcess.Standalone())
            {
                service.WaitForExit();
                Assert.Contains("Startup failed, exiting...", service.Output);
            }
        }

        [Fact]
        public void WrongVersionRegistersNothingAndUnreachableDatabaseIsRetried()
        {
            // Sets the stored version to 2, which the service must refuse without retrying.
            TestDatabase.Reset("2");
            ChildProcess.WriteConfig(Config(TestDatabase.ConnectionString, "http://127.0.0.1:9"));
            using (var service = ChildProcess.Standalone())
            {
                service.WaitForOutput("Need tap integration version 1");
                Assert.Null(TestDatabase.Query(db => db.TapIntegration.Find("webtap")));
                Assert.DoesNotContain("Retry in", service.Output);
            }

            // Port 9 on loopback is expected to refuse connections, so the service keeps retrying
            // the database instead of registering jobs.
            ChildProcess.WriteConfig(Config("Host=127.0.0.1;Port=9;Database=none;Username=none", "http://127.0.0.1:9"));
            using (var service = ChildProcess.Standalone())
            {
                service.WaitForOutput("Retry in 30 seconds");
                Assert.DoesNotContain("Job registered", service.Output);
            }
        }

        [Fact]
        public void ServiceHostStartsTheServiceAndSigtermStopsIt()
        {
            TestDatabase.Reset();
            ChildProcess.WriteConfig(Config(TestDatabase.ConnectionString, "http://127.0.0.1:9"));
            string log = ChildProcess.AppData + "/TapService.log";
            // Deleted first so the version line found at the end comes from this run.
            File.Delete(log);
            string lockFile = Path.GetTempFileName();
            // The temp file is deleted right after it is made, so mono-service gets a lock file
            // path that is free.
            File.Delete(lockFile);

            using (var service = new ChildProcess("mono-service", $"--no-daemon -l:{lockFile} \"{ChildProcess.Exe}\""))
            {
                // The webtap row shows the service has started before SIGTERM is sent.
                TestDatabase.WaitUntil(() => TestDatabase.Query(db => db.TapIntegration.Find("webtap")) != null);
                System.Diagnostics.Process.Start("kill", "-TERM " + service.Process.Id).WaitForExit();
                service.WaitForExit();
                Assert.Equal(0, service.Process.ExitCode);
            }
            Assert.Contains("TapService version", File.ReadAllText(log));
        }
    }
}
