using System;
using System.Threading;
using System.Threading.Tasks;

namespace com.cydalix.authprovider
{
    /// <summary>
    /// Monitors the availability of the two servers.
    /// </summary>
    /// <remarks>
    /// To use this class:
    ///  * call GetMonitor(). This increments the reference counter - ensuring that only one instance
    ///    of SwivelMonitor exists.
    ///  * call Start(). This starts the monitoring process - but only if it is not already
    ///    monitoring - which may be the case if there are two users touching this monitor.
    ///  * call Stop() followed by Release(). This stops the monitoring process, unless another
    ///    user still holds this monitor, and decrements the reference count. When the count
    ///    reaches zero, the instance is disposed, and can then be collected by the garbage collector.
    ///    
    /// It is recommended that this parent object implement IDisposable - so that if GC
    /// doesn't do it quick enough, Dispose() can be called directly.
    /// </remarks>
    public class SwivelMonitor : IDisposable
    {
        /// <summary>
        /// A class that considers the availability of a single server.
        /// </summary>
        private class ServerMonitor : IDisposable
        {
            private readonly SwivelSettings settings;
            private readonly bool useStandby;

            private readonly SwivelAuthClient client;

            private bool? active;

            public TimeSpan Interval { get; set; }
            public CancellationToken Stopping { get; private set; }

            /// <summary>
            /// Initializes a new instance of the ServerMonitor class.
            /// </summary>
            /// <param name="settings">An object holding the current settings.</param>
            /// <param name="standby">If true, monitors the standby server. If false, monitors the primary server.</param>
            public ServerMonitor(SwivelSettings settings, bool standby)
            {
                this.settings = settings;
                this.useStandby = standby;
                this.active = null;

                this.Interval = TimeSpan.FromSeconds(30);
                this.client = new SwivelAuthClient(settings, false, useStandby);
            }

            /// <summary>
            /// Releases all resources used by this class instance.
            /// </summary>
            public void Dispose()
            {
                client.Dispose();
            }

            /// <summary>
            /// Gets a value indicating whether the server is currently active.
            /// </summary>
            /// <returns>True if the server is currently active.</returns>
            public bool IsActive()
            {
                // Throws InvalidOperationException if neither CheckActive nor Start has assigned a
                // value yet, so callers must run a check first.
                return active.Value;
            }

            /// <summary>
            /// Checks once whether the server is currently active.
            /// </summary>
            /// <returns>True if the server is currently active.</returns>
            public async Task<bool> CheckActive()
            {
                // if there is no server2, then active is assigned on that basis.
                if (String.IsNullOrWhiteSpace(settings.Server2))
                {
                    // With no Server2 configured the primary always counts as up and the standby
                    // as down, so UseStandby stays false without any ping.
                    active = !useStandby;	// server 1 is active, server 2 is inactive (useStandby is false)
                    return active.Value;
                }

                // if server2 exists, ping as indicated.
                active = await client.Ping(useStandby);

                return active.Value;
            }

            /// <summary>
            /// Starts the monitoring process.
            /// </summary>
            /// <param name="token">A cancellation token that can be used to end the process.</param>
            /// <returns>Task</returns>
            public async Task Start(CancellationToken token)
            {
                // if there is no server2, then active is assigned on that basis - and ping results ignored.
                if (String.IsNullOrWhiteSpace(settings.Server2))
                {
                    // Returns without storing the token, so no loop runs and the value never
                    // changes.
                    active = !useStandby;	// server 1 is active, server 2 is inactive (useStandby is false)
                    return;
                }

                // Kept so the delay below observes the same token that SwivelMonitor.Stop cancels.
                Stopping = token;

                try
                {
                    // Loops until the token is cancelled; each pass pings once, then waits
                    // Interval (30 seconds by default) before the next ping.
                    while (true) {
                        // if server2 exists, ping as indicated.
                        active = await client.Ping(useStandby);

                        Logger.DefaultLogger.LogDebug("{0} monitor {1}", useStandby ? "Standby" : "Primary", active.Value ? "Active" : "Not Active");

                        // wait the time indicated before pinging again.
                        await Task.Delay(Interval, Stopping);
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancelling the token ends the loop through the delay's
                    // TaskCanceledException, which counts as a normal stop; any other exception
                    // from Ping ends the loop and is held in the returned task.
                    Logger.DefaultLogger.LogDebug("Monitor stopped");
                }
            }
        }

        private readonly SwivelSettings settings;
        private readonly ServerMonitor primaryMonitor;
        private readonly ServerMonitor secondaryMonitor;
        private readonly CancellationTokenSource source = new CancellationTokenSource();

        // Track how many instances we have, so we can safely dispose...
        // ...and so that only one instance actually exists
        private int references;
        private bool started;

        private static SwivelMonitor monitor;

        public static SwivelMonitor GetMonitor(SwivelSettings settings)
        {
            // The first caller's settings fix the single shared instance; settings passed by later
            // callers are ignored until the count drops to zero.
            if (monitor == null)
            {
                monitor = new SwivelMonitor(settings);
            }
            // Every GetMonitor call must be matched by one Release, or the instance is never
            // disposed.
            return monitor.AddRef();
        }

        /// <summary>
        /// Initializes a new instance of the SwivelMonitor class.
        /// </summary>
        /// <param name="settings">An object holding the current settings.</param>
        private SwivelMonitor(SwivelSettings settings)
        {
            this.settings = settings;
            primaryMonitor = new ServerMonitor(settings, false);
            secondaryMonitor = new ServerMonitor(settings, true);
            references = 0;
            started = false;
            Logger.DefaultLogger.LogDebug("SwivelMonitor initialized");
        }

        private SwivelMonitor AddRef()
        {
            references++;
            return this;
        }

        public void Release()
        {
            // At zero the shared instance is disposed and cleared, so the next GetMonitor builds a
            // fresh one; an extra Release takes the count below zero and the instance is never
            // disposed.
            references--;
            if (references == 0)
            {
                Dispose();
                if (monitor == this)
                {
                    monitor = null;
                }
           }
        }

        public void Start()
        {
            if (!started)
            {
                // Do an initial full ping, so we don't have to wait...
                // - on starting apps
                // - for a new failover system to come alive
                Task<bool[]> check = Task.WhenAll(
                    primaryMonitor.CheckActive(),
                    secondaryMonitor.CheckActive());

                // Blocks the calling thread until both first checks finish, so IsActive has a
                // value before any property reads it; an exception from either ping surfaces here
                // wrapped in an AggregateException.
                Logger.DefaultLogger.LogDebug("Primary is {0} on first attempt", check.Result[0] ? "active" : "not active");
                Logger.DefaultLogger.LogDebug("Standby is {0} on first attempt", check.Result[1] ? "active" : "not active");

                // Note we should not await here, since we want it to be a self-running task.
                primaryMonitor.Start(source.Token);
                // Neither task is awaited, so both loops keep running in the background and their
                // faults are not observed here.
                secondaryMonitor.Start(source.Token);
                // Set only after the first checks succeed, so a failed first check leaves started
                // false and the next property read retries Start.
                started = true;
                Logger.DefaultLogger.LogDebug("SwivelMonitor started");
            }
        }

        public void Stop()
        {
            // The loops are shared, so only the last user's Stop cancels them. Cancellation cannot
            // be undone, and started stays true, so Start after that Stop does not restart the
            // loops on this instance.
            if (this.references <= 1)
            {
                source.Cancel();
            }
            Logger.DefaultLogger.LogDebug("SwivelMonitor stopped");
        }

        /// <summary>
        /// Gets a value indicating whether the standby server is to be used.
        /// </summary>
        /// <remarks>
        /// This considers both primary and standby servers, and decides which
        /// one to use, given a rule that standby should only be used when primary
        /// is not available AND standby is available.
        /// </remarks>
        public bool UseStandby
        {
            get
            {
                // if not already running background monitoring, start it
                if (!started)
                {
                    Start();
                }

                Logger.DefaultLogger.LogDebug("Monitor.UseStandby: Primary {0} active", primaryMonitor.IsActive() ? "is" : "is not");
                Logger.DefaultLogger.LogDebug("Monitor.UseStandby: Standby {0} active", secondaryMonitor.IsActive() ? "is" : "is not");


                // Rule: Standby only if primary is not available AND standby is available
                return !primaryMonitor.IsActive() && secondaryMonitor.IsActive();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the primary server is active.
        /// </summary>
        public bool PrimaryActive
        {
            get
            {
                // if not already running background monitoring, start it
                if (!started)
                {
                    Start();
                }

                return primaryMonitor.IsActive();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the standby server is active.
        /// </summary>
        public bool StandbyActive
        {
            get
            {
                // if not already running background monitoring, start it
                if (!started)
                {
                    Start();
                }

                return secondaryMonitor.IsActive();
            }
        }

        public void Dispose()
        {
            // Cancels the background loops before disposing the clients they ping through.
            Stop();
            primaryMonitor.Dispose();
            secondaryMonitor.Dispose();
        }
    }
}
