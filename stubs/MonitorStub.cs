// Stand-in for the monitor service, not the real Windows service: it runs SwivelMonitor and
// tells each MonitorClient on the named pipe which appliance to use.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace com.cydalix.authprovider.stubs
{
    /// <summary>
    /// Serves SwivelMonitor's status on the pipe that MonitorClient reads.
    /// </summary>
    public class MonitorStub : IDisposable
    {
        private readonly SwivelMonitor monitor;
        private NamedPipeServerStream waiting;
        private volatile bool stopped;

        /// <summary>
        /// Initializes a new instance of the MonitorStub class.
        /// </summary>
        /// <param name="settings">The settings of the two appliances to watch.</param>
        public MonitorStub(SwivelSettings settings)
        {
            this.monitor = SwivelMonitor.GetMonitor(settings);
        }

        /// <summary>
        /// Gets the line that tells which appliances are up: Active, Primary, Standby or None.
        /// </summary>
        public string Status
        {
            get
            {
                bool primary = this.monitor.PrimaryActive;
                bool standby = this.monitor.StandbyActive;
                return primary && standby ? "Active" : primary ? "Primary" : standby ? "Standby" : "None";
            }
        }

        public void Start()
        {
            this.monitor.Start();
            Thread thread = new Thread(this.Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            this.stopped = true;
            this.waiting?.Dispose();
            this.monitor.Stop();
            this.monitor.Release();
        }

        private void Listen()
        {
            while (!this.stopped)
            {
                NamedPipeServerStream pipe = new NamedPipeServerStream("SentryApplianceMonitor", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                this.waiting = pipe;
                try
                {
                    pipe.WaitForConnection();
                }
                catch (Exception)
                {
                    pipe.Dispose();
                    return;
                }
                Thread client = new Thread(() => this.Serve(pipe));
                client.IsBackground = true;
                client.Start();
            }
        }

        // Answers each Status request with the status, until Disconnect.
        private void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    StreamWriter writer = new StreamWriter(pipe);
                    StreamReader reader = new StreamReader(pipe);
                    string line;
                    while (!this.stopped && (line = reader.ReadLine()) != null && line != "Disconnect")
                    {
                        if (line == "Status")
                        {
                            writer.WriteLine(this.Status);
                            writer.Flush();
                        }
                    }
                }
                catch (IOException)
                {
                    // The client has gone.
                }
            }
        }
    }
}
