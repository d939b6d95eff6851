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
            Console.Error.WriteLine("usage: stubs.exe appliance PREFIX SECRET [USERS]");
            return 2;
        }
    }
}
