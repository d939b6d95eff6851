// Stand-ins for the appliance and the monitor service, not the real servers.
using System;
using System.IO;
using System.Threading;

namespace com.cydalix.authprovider.stubs
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "appliance")
            {
                string users = args.Length > 3 ? args[3] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt");
                using (ApplianceStub appliance = new ApplianceStub(args[1], args[2], users))
                {
                    appliance.Start();
                    Console.WriteLine("Appliance stand-in on {0}", args[1]);
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            if (args.Length == 1 && args[0] == "monitor")
            {
                // The appliances and their secrets come from stubs.exe.config.
                using (MonitorStub monitor = new MonitorStub(SwivelSettings.SettingsFromConfiguration))
                {
                    monitor.Start();
                    Console.WriteLine("Monitor stand-in: {0}; Ctrl+C stops it", monitor.Status);
                    ManualResetEvent leaving = new ManualResetEvent(false);
                    Console.CancelKeyPress += (sender, e) =>
                    {
                        e.Cancel = true;
                        leaving.Set();
                    };
                    leaving.WaitOne();
                }
                return 0;
            }
            Console.Error.WriteLine("usage: stubs.exe appliance PREFIX SECRET [USERS] | stubs.exe monitor");
            return 2;
        }
    }
}
