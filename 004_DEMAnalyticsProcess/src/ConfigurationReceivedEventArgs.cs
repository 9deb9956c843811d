using DEMAnalyticsProcess;
using BelneVan.Adem.Agents.SelfServe;

namespace DEMAnalyticsProcess
{
    /// <summary>
    /// The Configuration property is get-only and is never assigned here, so it stays null.
    /// </summary>
    public sealed class ConfigurationReceivedEventArgs : EventArgs
    {
        public SelfServeConfiguration Configuration { get; }
    }

    /// <summary>
    /// The Sample property has no setter or constructor, so it is always null here.
    /// </summary>
    public sealed class AnalyticSampleReceivedEventArgs : EventArgs
    {
        public BelneVan.Adem.Agents.SelfServe.Models.AnalyticSample Sample { get; }
    }

    /// <summary>
    /// The Request property has no setter or constructor, so it stays null.
    /// </summary>
    public sealed class NotificationRequestReceivedEventArgs : EventArgs
    {
        public BelneVan.Adem.Agents.SelfServe.Models.NotificationRequest Request { get; }
    }

    /// <summary>
    /// The Request property has no setter or constructor, so it stays null.
    /// </summary>
    public sealed class ShutDownRequestReceivedEventArgs : EventArgs
    {
        public BelneVan.Adem.Agents.SelfServe.Models.ShutDownRequest Request { get; }
    }
}
