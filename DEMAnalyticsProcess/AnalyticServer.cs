/*
 * Runs a restartable server loop that accepts client connections and fans calls out to every
 * connected client, and answers data-store queries from those clients. Run builds a fresh
 * MulticastOutbound for each attempt and stores it in the multicastOutbound field.
 * RaiseNotification, Publish and ShutDown read that field and do nothing while it is null or has
 * no clients. Every data-store method opens its own DataStore under a time-limited token and makes
 * sure the table exists before reading or updating it. The load methods block the caller and turn
 * cancellation into a TimeoutException, while the async void methods log their own errors.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.IO.NamedPipeTools;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace DEMAnalyticsProcess
{
    public sealed partial class AnalyticServer : IAnalyticServer, IAnalyticProvider
    {
        private const string Name = "Analytic-Server";
        private const string PipeName = "Analytic-Process";

        private readonly Options options;
        /// <summary>
        /// RetryDelay is the constant pause between restart attempts. Each Timeout value is one
        /// token's lifetime, so a single 3-second budget covers open, table check and read
        /// together: an open that takes 2 s leaves 1 s for the read.
        /// </summary>
        private readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);
        private readonly TimeSpan TimeoutDataStore = TimeSpan.FromSeconds(3);
        private readonly TimeSpan TimeoutInvocation = TimeSpan.FromSeconds(3);

        private ILogger<AnalyticServer> Logger { get; }
        private RuntimeSettings Settings { get; }

        /// <summary>
        /// This field is shared between Run, which sets and clears it, and the broadcast methods,
        /// which read it from other threads; it is null before the first attempt and after a failed
        /// one.
        /// </summary>
        private MulticastOutbound<IAnalyticProviderClient>? multicastOutbound;


        public AnalyticServer(ILogger<AnalyticServer> logger,
                              RuntimeSettings settings,
                              Options options)
        {
            Logger = logger;
            Settings = settings;
            this.options = options;
        }

        public sealed class Options
        {
            public string PipeName { get; set; }

            public Options(string pipeName) => PipeName = pipeName;
        }

        public async Task Run(CancellationToken stoppingToken)
        {
            Logger.LogInformation("{name} has started.", Name);

            // The counter's delay is awaited before every attempt and is incremented after each
            // non-cancellation failure.
            var retryCounter = RetryCounter.Constant(RetryDelay);
            while (!stoppingToken.IsCancellationRequested)
            {
                await retryCounter.CheckDelay(stoppingToken).ConfigureAwait(false);

                // A new outbound is created per attempt, so clients accepted in a failed attempt
                // are not reused by the next one.
                using var outbounds = new MulticastOutbound<IAnalyticProviderClient>(Logger, Name);
                multicastOutbound = outbounds;

                try
                {
                    // Both loops are started before anything is awaited, so they run concurrently
                    // against the same outbound.
                    var acceptClientsTask = AcceptClients(outbounds, stoppingToken);
                    var outboundsTask = outbounds.Run(stoppingToken);

                    // The first loop to end ends the attempt: a fault in either is rethrown here and
                    // the outbound is disposed through the using declaration.
                    await await Task.WhenAny(acceptClientsTask, outboundsTask);
                }
                catch (Exception error)
                {
                    // Clearing the field first makes the broadcast methods skip their calls while
                    // no outbound is running.
                    multicastOutbound = null;

                    // Cancellation, TaskCanceledException included, leaves the retry loop and
                    // reaches the caller; every other error is logged and retried.
                    if (error is OperationCanceledException) throw;

                    Logger.LogError(error,
                                    "{name} caught error while running - restarts in {retryDelay}.",
                                    Name,
                                    RetryDelay);

                    retryCounter.Increment();
                }
            }
        }

        public async Task RaiseNotification(AnalyticNotification notification, CancellationToken token)
        {
            Logger.LogDebug("{name} broadcasts notification: {notification}", Name, notification);
            // Broadcasts are dropped, not queued, while there is no outbound or no connected
            // client.
            if (multicastOutbound is not null)
            {
                if (!multicastOutbound.IsEmpty)
                {
                    await multicastOutbound.Invoke(client => client.RaiseNotification(notification), token);
                }
            }
        }

        public async Task Publish(AnalyticMeasurementSnapshot measurement, CancellationToken token)
        {
            Logger.LogDebug("{name} publishes measurement: {measurement}", Name, measurement);
            if (multicastOutbound is not null)
            {
                if (!multicastOutbound.IsEmpty)
                {
                    await multicastOutbound.Invoke(client => client.ForwardMeasurement(measurement), token);
                }
            }
        }

        public async Task ShutDown(CancellationToken token)
        {
            Logger.LogDebug("{name} broadcasts shut-down request.", Name);
            if (multicastOutbound is not null)
            {
                if (!multicastOutbound.IsEmpty)
                {
                    await multicastOutbound.Invoke(client => client.Exit(), token);
                }
            }
        }

        /// <summary>
        /// Being async void, no exception after the first await would be seen by the caller, so
        /// every failure, a timeout included, is logged here.
        /// </summary>
        public async void RequestLatestMeasurement()
        {
            Logger.LogDebug("{name} handles latest measurement request.", Name);

            // This token bounds only the data-store steps, because publishing gets its own token
            // below, so time spent reading does not shorten the broadcast.
            using var cts = new CancellationTokenSource(TimeoutDataStore);
            try
            {
                using var dataStore = new DataStore(Settings.DataStoreOptions);

                await dataStore.Open(cts.Token);
                await dataStore.Measurements.EnsureTableExists(cts.Token);

                var measurement = await dataStore.Measurements.ReadLast(DateTime.UtcNow, cts.Token);
                // A null result publishes nothing, and no error is logged.
                if (measurement is not null)
                {
                    using (var ctsInvoke = new CancellationTokenSource(TimeoutInvocation))
                        await Publish(measurement, ctsInvoke.Token);
                }
            }
            catch (Exception error)
            {
                Logger.LogError(error, "{name} caught error while handling latest measurement request.", Name);
            }
        }

        public AnalyticMeasurementSnapshot[] LoadMeasurements(DateTime from, DateTime to)
        {
            // Blocks the calling thread until the read finishes; GetResult rethrows the original
            // exception, such as the TimeoutException below, instead of an AggregateException.
            var result = LoadMeasurementsAsync(from, to).GetAwaiter().GetResult();
            Logger.LogInformation("{name} loads {count} measurement(s).", Name, result.Length);
            return result;
        }
        public AnalyticNotification[] LoadNotifications(DateTime from, DateTime to)
        {
            var result = LoadNotificationsAsync(from, to).GetAwaiter().GetResult();
            Logger.LogInformation("{name} loads {count} notification(s).", Name, result.Length);
            return result;
        }

        private async Task<AnalyticMeasurementSnapshot[]> LoadMeasurementsAsync(DateTime from, DateTime to)
        {
            using var cts = new CancellationTokenSource(TimeoutDataStore);
            try
            {
                using var dataStore = new DataStore(Settings.DataStoreOptions);

                await dataStore.Open(cts.Token);
                await dataStore.Measurements.EnsureTableExists(cts.Token);

                // ToArrayAsync drains the async stream while the data store is still open, before
                // the using declaration disposes it.
                return await dataStore.Measurements.Read(DateTimeRange.Create(from, to), cts.Token).ToArrayAsync();
            }
            catch (TaskCanceledException error)
            {
                // Only TaskCanceledException is turned into a timeout; any other exception passes
                // to the caller unchanged.
                throw new TimeoutException("Timeout occurred while handling measurement loading request.", error);
            }
        }
        private async Task<AnalyticNotification[]> LoadNotificationsAsync(DateTime from, DateTime to)
        {
            using var cts = new CancellationTokenSource(TimeoutDataStore);
            try
            {
                using var dataStore = new DataStore(Settings.DataStoreOptions);

                await dataStore.Open(cts.Token);
                await dataStore.Notifications.EnsureTableExists(cts.Token);

                return await dataStore.Notifications.Read(DateTimeRange.Create(from, to), cts.Token).ToArrayAsync();
            }
            catch (TaskCanceledException error)
            {
                throw new TimeoutException("Timeout occurred while handling notification loading request.", error);
            }
        }

        /// <summary>
        /// Acknowledging sets the stored notification's disposition to Cancel. Like
        /// RequestLatestMeasurement it is async void, so every failure is logged here and never
        /// reaches the caller.
        /// </summary>
        public async void AcknowledgeNotification(string uuid)
        {
            Logger.LogInformation("{name} receives acknowledgement of analytic-notification[{uuid}].", Name, uuid);

            using var cts = new CancellationTokenSource(TimeoutDataStore);
            try
            {
                using var dataStore = new DataStore(Settings.DataStoreOptions);

                await dataStore.Open(cts.Token);
                await dataStore.Notifications.EnsureTableExists(cts.Token);

                var result = await dataStore.Notifications.UpdateDisposition(
                    uuid,
                    AnalyticNotificationDisposition.Cancel,
                    cts.Token
                    );
                // When the update returns null, only the receipt message above is logged.
                if (result is not null)
                {
                    Logger.LogInformation("{name} successfully updated analytic-notification[{uuid}] - {notification}.", Name, uuid, result);
                }
            }
            catch (Exception error)
            {
                Logger.LogError(error, "{name} caught error while handling acknowlegement of analytic-notification[{uuid}].", Name, uuid);
            }
        }
    }
}
