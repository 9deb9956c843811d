/*
 * Four event-argument types, each carrying one payload that is set in its constructor and exposed
 * through a get-only property: a self-serve configuration, an analytic sample, a notification
 * request and a shut-down request.
 */
using DEMAnalyticsProcess;
using BelneVan.Adem.Agents.SelfServe;

namespace DEMAnalyticsProcess
{
    /// <summary>
    /// The Configuration reference cannot be replaced after construction, though the object it
    /// points to is not copied.
    /// </summary>
    public sealed class ConfigurationReceivedEventArgs : EventArgs
    {
        public SelfServeConfiguration Configuration { get; }

        public ConfigurationReceivedEventArgs(SelfServeConfiguration configuration) => Configuration = configuration;
    }

    public sealed class AnalyticSampleReceivedEventArgs : EventArgs
    {
        public BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample Sample { get; }

        public AnalyticSampleReceivedEventArgs(BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample sample) => Sample = sample;
    }

    public sealed class NotificationRequestReceivedEventArgs : EventArgs
    {
        public BelneVan.Adem.Agents.SelfServe.Models.NotificationRequest Request { get; }

        public NotificationRequestReceivedEventArgs(BelneVan.Adem.Agents.SelfServe.Models.NotificationRequest request) => Request = request;
    }

    public sealed class ShutDownRequestReceivedEventArgs : EventArgs
    {
        public BelneVan.Adem.Agents.SelfServe.Models.ShutDownRequest Request { get; }

        public ShutDownRequestReceivedEventArgs(BelneVan.Adem.Agents.SelfServe.Models.ShutDownRequest request) => Request = request;
    }
}
