/*
 * Hosted background service that runs the argument server, the analytics client and the
 * significant-event monitor together, and restarts all three after a failure. All three loops in
 * an attempt share one linked token, so cancelling either the host or the attempt reaches every
 * loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using BelneVan.Adem.Agents.Core;
using System;
using BelneVan.Adem.Agents.SelfServe;

namespace GlobalProtectAutonomousDEMSelfServe.Services;

internal sealed class SelfServeService : BackgroundService
{
	private const string Name = "Self-Serve-Service";
	private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

	private ILogger Logger { get; }

	private ArgumentServer ArgumentServer { get; }

	private AnalyticsProcessClient Analytics { get; }

	private SignificantEventMonitor SignificantEventMonitor { get; }

	public SelfServeService(ILogger<SelfServeService> logger, ArgumentServer argumentServer, AnalyticsProcessClient analytics, SignificantEventMonitor significantEventMonitor)
	{
		Logger = logger;
		ArgumentServer = argumentServer;
		Analytics = analytics;
		SignificantEventMonitor = significantEventMonitor;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		var counter = RetryCounter.Constant(RetryDelay);

		while (true)
		{
			stoppingToken.ThrowIfCancellationRequested();

			await counter.CheckDelay(stoppingToken);

			try
			{
				// A fresh linked source for each attempt lets that attempt be cancelled without
				// touching stoppingToken, which must stay live for the next retry.
				using var attempt = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
				var argTask = ArgumentServer.Run(attempt.Token);
				var analyticsTask = Analytics.Run(attempt.Token);
				var significantEventsTask = SignificantEventMonitor.Run(attempt.Token);

				// The first loop to end stops the other two; WhenAll then rethrows the failure, so a
				// fault in one triggers a restart of all.
				await Task.WhenAny(argTask, analyticsTask, significantEventsTask);
				attempt.Cancel();
				await Task.WhenAll(argTask, analyticsTask, significantEventsTask);
			}
			catch (Exception ex)
			{
				counter.Increment();

				// Cancellation is logged as a graceful exit and rethrown, which ends the retry
				// loop; other errors are logged, and the loop tries again after
				// counter.CheckDelay.
				if (ex is OperationCanceledException)
				{
					Logger.LogInformation("{name} has exited gracefully.", Name);
					throw;
				}

				Logger.LogError(ex, "{name} caught error while running - restart in {delay}.", Name, RetryDelay);
			}
		}
	}
}
