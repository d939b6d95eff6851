using System;
using System.IO;
using System.Threading;
using com.cydalix.authprovider.stubs;
using Xunit;

namespace com.cydalix.authprovider.tests
{
    // One class: the pipe name and SwivelMonitor's single instance can't be shared between parallel tests.
    public class MonitorTests : IClassFixture<ApplianceFixture>
    {
        private readonly ApplianceFixture appliances;

        public MonitorTests(ApplianceFixture appliances)
        {
            this.appliances = appliances;
        }

        private SwivelSettings Settings(bool primaryUp)
        {
            SwivelSettings settings = this.appliances.Settings();
            settings.Server = primaryUp ? this.appliances.Primary : ApplianceFixture.FreeAddress();
            settings.Server2 = this.appliances.Standby;
            return settings;
        }

        // Each check stops and releases its monitor, so that the next GetMonitor builds a new one.
        private static void CheckMonitor(SwivelSettings settings, bool primaryActive, bool standbyActive, bool useStandby)
        {
            SwivelMonitor monitor = SwivelMonitor.GetMonitor(settings);
            try
            {
                Assert.Equal(primaryActive, monitor.PrimaryActive);
                Assert.Equal(standbyActive, monitor.StandbyActive);
                Assert.Equal(useStandby, monitor.UseStandby);
            }
            finally
            {
                monitor.Stop();
                monitor.Release();
            }
        }

        [Fact]
        public void MonitorUsesTheStandbyOnlyWhenThePrimaryIsDown()
        {
            CheckMonitor(this.Settings(true), true, true, false);
            CheckMonitor(this.Settings(false), false, true, true);
        }

        [Fact]
        public void MonitorWithNoServer2CountsThePrimaryActiveWithNoPing()
        {
            SwivelSettings settings = this.Settings(false);
            settings.Server2 = "";
            // With Server2 empty, the test expects the closed primary to be counted active and the
            // standby never.
            CheckMonitor(settings, true, false, false);
        }

        [Fact]
        public void ClientFailsOverToTheStandbyThroughTheMonitorPipeWhenThePrimaryGoesDown()
        {
            SwivelSettings settings = this.Settings(false);
            // This test runs its own primary on the address the settings call down, so that it can
            // stop it part way through.
            ApplianceStub primary = new ApplianceStub(settings.Server + "/", "primary-secret", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt"));
            primary.Start();
            using (MonitorStub service = new MonitorStub(settings))
            {
                service.Start();
                // Another user of the shared monitor stops and releases it; the service still uses it.
                SwivelMonitor other = SwivelMonitor.GetMonitor(settings);
                other.Stop();
                other.Release();
                using (SwivelAuthClient client = new SwivelAuthClient(settings))
                {
                    // The monitor's loop pings again 30 seconds after its first ping, which saw the primary up.
                    Thread.Sleep(1000);
                    // The client gets UseStandby from the service over the monitor pipe, so at
                    // this point it reflects the first ping, which found the primary up.
                    Assert.False(client.UseStandby);
                    primary.Dispose();
                    // Polls at most 400 times 100 ms, about 40 seconds, which covers the monitor's
                    // 30-second gap between pings.
                    for (int i = 0; i < 400 && !client.UseStandby; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.True(client.UseStandby);
                    string sessionId = client.StartSession("alice");
                    Assert.True(client.Login("alice", "alicepass", ClientTests.Otc(client, sessionId, "1234")));
                }
            }
        }
    }
}
