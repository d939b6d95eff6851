/*
 * Keeps a background thread connected to a local named-pipe service and exposes its latest status
 * reply as two availability flags, plus a derived choice of standby. The constructor builds the
 * pipe and starts the thread. The thread waits for the service, then loops until Stop sets the
 * stop flag, asking for status and reading replies without blocking. Sends from callers and from
 * the polling thread share one writer under a lock. Both flags start false, so UseStandby stays
 * false until the first reply arrives.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;


namespace com.cydalix.authprovider
{
    public class MonitorClient : IDisposable
    {
        private NamedPipeClientStream pipeClient;
        private StreamReader reader;
        private StreamWriter writer;
        private Thread clientThread;
        private bool connectedToService;
        private volatile bool stopThread;

        /// <summary>
        /// Set only by ProcessMessage on the polling thread, and read by callers without a lock.
        /// </summary>
        public bool PrimaryAvailable { get; private set; }
        public bool StandbyAvailable { get; private set; }

        public bool UseStandby
        {
            get
            {
                // True only when standby is up and primary is down. If both are up, primary is
                // preferred.
                return this.StandbyAvailable && !this.PrimaryAvailable;
            }
        }

        public MonitorClient()
        {
            this.OpenPipe();
        }

        private void OpenPipe()
        {
            try
            {
                // Creating the stream does not connect. The polling thread does that, so the
                // constructor returns without waiting for the service.
                this.pipeClient = new NamedPipeClientStream(".", "SentryApplianceMonitor", PipeDirection.InOut, PipeOptions.Asynchronous);
                this.reader = new StreamReader(this.pipeClient);
                this.writer = new StreamWriter(this.pipeClient);
                this.clientThread = new Thread(new ThreadStart(this.CheckMessages));
                this.clientThread.IsBackground = true;
                this.clientThread.Start();
            }
            catch
            {
                Logger.DefaultLogger.LogError("Failed to connect to monitor service");
            }
        }

        public void Dispose()
        {
            this.Stop();
            try
            {
                this.pipeClient.Dispose();
            }
            catch
            {
            }
        }

        public void RequestStatus()
        {
            this.SendMessageToService("Status");
        }

        public void Stop()
        {
            this.SendMessageToService("Disconnect");
            // The flag is set after Disconnect is sent. The polling loop sees it after one 100 ms
            // sleep, or after one connect attempt of up to a second while still waiting.
            this.stopThread = true;
        }

        private void SendMessageToService(string message)
        {
            try
            {
                // The lock is needed because RequestStatus runs on the polling thread while Stop
                // may run on another. A write before the pipe connects throws and is only logged.
                lock (this.writer)
                {
                    writer.WriteLine(message);
                    writer.Flush();
                }
            }
            catch
            {
                Logger.DefaultLogger.LogError("Failed to send message to monitor service");
            }
        }

        private void CheckMessages()
        {
            if (!this.connectedToService)
            {
                // Waits for the service a second at a time, so that Stop ends the wait
                while (!this.pipeClient.IsConnected)
                {
                    if (this.stopThread)
                    {
                        return;
                    }
                    try
                    {
                        // Each Connect waits at most 1000 ms and a timeout just loops, so the stop
                        // flag is checked about once a second.
                        this.pipeClient.Connect(1000);
                    }
                    catch (TimeoutException)
                    {
                    }
                }
                this.connectedToService = true;

                // Check status when starting thread and every 10 seconds after that
                int count = 0;
                Task<string> reading = null;
                do
                {
                    if (count == 0)
                    {
                        this.RequestStatus();
                        // With a 100 ms sleep per pass, ten passes put roughly one second between
                        // status requests.
                        count = 10;
                    }

                    Thread.Sleep(100);

                    try
                    {
                        // A line that has not come yet is not waited for, so status is still asked
                        // for and the stop flag still checked
                        reading = reading ?? this.reader.ReadLineAsync();
                        // At most one read is pending at a time. A finished read whose result is
                        // null (end of stream) or empty is dropped, and a new read starts on the
                        // next pass.
                        if (reading.IsCompleted)
                        {
                            string response = reading.Result;
                            reading = null;
                            if (!string.IsNullOrEmpty(response))
                            {
                                ProcessMessage(response);
                            }
                        }
                    }
                    catch
                    {
                        // A faulted read surfaces as an exception from Result. Clearing the task
                        // lets the next pass start a fresh read.
                        reading = null;
                        Logger.DefaultLogger.LogError("Error reading response from monitor service");
                    }

                    count--;
                }
                while (!this.stopThread);
            }
        }

        private void ProcessMessage(string message)
        {
            switch (message)
            {
                case "Active":
                    this.PrimaryAvailable = true;
                    this.StandbyAvailable = true;
                    break;
                case "Primary":
                    this.PrimaryAvailable = true;
                    this.StandbyAvailable = false;
                    break;
                case "Standby":
                    this.PrimaryAvailable = false;
                    this.StandbyAvailable = true;
                    break;
                // Any reply other than the three known words marks both appliances unavailable,
                // which makes UseStandby false.
                default:
                    this.PrimaryAvailable = false;
                    this.StandbyAvailable = false;
                    break;
            }
        }
    }
}
