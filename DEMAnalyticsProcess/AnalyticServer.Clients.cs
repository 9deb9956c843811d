using BelneVan.Adem.Agents.IO.NamedPipeTools;
using BelneVan.Adem.Agents.SelfServe.Contracts;

namespace DEMAnalyticsProcess
{
    public sealed partial class AnalyticServer
    {
        /// <summary>
        ///     Accepts every client that connects to the pipe and adds it to the outbounds, until cancelled.
        /// </summary>
        private async Task AcceptClients(MulticastOutbound<IAnalyticProviderClient> outbounds, CancellationToken stoppingToken)
        {
            while (true)
            {
                var outbound = await Basic.AcceptClient<IAnalyticProvider, IAnalyticProviderClient>(
                    Logger, Name, options.PipeName, () => this, stoppingToken);
                outbounds.Add(outbound);
            }
        }
    }
}
