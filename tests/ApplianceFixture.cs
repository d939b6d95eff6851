using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using com.cydalix.authprovider.stubs;

namespace com.cydalix.authprovider.tests
{
    /// <summary>
    /// A primary and a standby appliance stand-in on free loopback ports.
    /// </summary>
    public class ApplianceFixture : IDisposable
    {
        private readonly ApplianceStub primary;
        private readonly ApplianceStub standby;

        public ApplianceFixture()
        {
            this.Primary = FreeAddress();
            this.Standby = FreeAddress();
            string users = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt");
            this.primary = new ApplianceStub(this.Primary + "/", "primary-secret", users);
            this.standby = new ApplianceStub(this.Standby + "/", "standby-secret", users);
            this.primary.Start();
            this.standby.Start();
        }

        public string Primary { get; private set; }

        public string Standby { get; private set; }

        /// <summary>
        /// Gets settings for the primary stand-in alone, with no Server2.
        /// </summary>
        public SwivelSettings Settings()
        {
            return new SwivelSettings { Server = this.Primary, Secret = "primary-secret", Secret2 = "standby-secret" };
        }

        public void Dispose()
        {
            this.primary.Dispose();
            this.standby.Dispose();
        }

        /// <summary>
        /// Gets an agent address on a loopback port that nothing listens on now.
        /// </summary>
        public static string FreeAddress()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/agent";
        }
    }
}
