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

        [Fact]
        public void MonitorUsesTheStandbyOnlyWhenThePrimaryIsDown()
        {
            SwivelMonitor monitor = SwivelMonitor.GetMonitor(this.Settings(true));
            try
            {
                Assert.True(monitor.PrimaryActive);
                Assert.True(monitor.StandbyActive);
                Assert.False(monitor.UseStandby);
            }
            finally
            {
                monitor.Stop();
                monitor.Release();
            }

            monitor = SwivelMonitor.GetMonitor(this.Settings(false));
            try
            {
                Assert.False(monitor.PrimaryActive);
                Assert.True(monitor.UseStandby);
            }
            finally
            {
                monitor.Stop();
                monitor.Release();
            }
        }

        [Fact]
        public void MonitorWithNoServer2CountsThePrimaryActiveWithNoPing()
        {
            SwivelSettings settings = this.Settings(false);
            settings.Server2 = "";
            SwivelMonitor monitor = SwivelMonitor.GetMonitor(settings);
            try
            {
                Assert.True(monitor.PrimaryActive);
                Assert.False(monitor.StandbyActive);
                Assert.False(monitor.UseStandby);
            }
            finally
            {
                monitor.Stop();
                monitor.Release();
            }
        }

        [Fact]
        public void ClientFailsOverToTheStandbyThroughTheMonitorPipe()
        {
            SwivelSettings settings = this.Settings(false);
            using (MonitorStub service = new MonitorStub(settings))
            {
                service.Start();
                using (SwivelAuthClient client = new SwivelAuthClient(settings))
                {
                    for (int i = 0; i < 50 && !client.UseStandby; i++)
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
