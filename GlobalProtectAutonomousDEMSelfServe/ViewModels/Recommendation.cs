/*
 * Recommendation entries, each pairing advice text with an SVG resource key. Shared fixed arrays
 * cover CPU, memory and WiFi cases, and factory methods build advice for a lost internet
 * connection and for a previously good WiFi network. Record equality compares Text and Image.
 */
using System.Collections.Generic;
using System.Security;
using GlobalProtectAutonomousDEMSelfServe.Resources;

using BelneVan.Adem.Agents.SelfServe.Models;

namespace GlobalProtectAutonomousDEMSelfServe.ViewModels;

public sealed record Recommendation
{
    public string Text { get; }

    public SvgStore.ResourceKey Image { get; }

    public Recommendation(string text, SvgStore.ResourceKey image)
    {
        Text = text;
        Image = image;
    }

    public static readonly Recommendation[] HighCpu = [
        new("Try closing applications and browser tabs you don’t need.", SvgStore.ResourceKey.WebBrowsing),
    ];

    public static readonly Recommendation[] HighMemory = [
        new("Try closing applications and browser tabs you don’t need. If you still see application performance issues, try restarting your device.", SvgStore.ResourceKey.WebBrowsing),
    ];

    /// <summary>
    /// Same array instance as HighMemory, so the combined case shows the memory advice. Changing an
    /// element of either array changes both.
    /// </summary>
    public static readonly Recommendation[] HighCpuAndMemory = HighMemory;

    public static readonly Recommendation[] PoorWifi = [
        new("Try moving closer to your WiFi router", SvgStore.ResourceKey.Router),
        new("Avoid activities that use the internet heavily", SvgStore.ResourceKey.VideoGame),
    ];

    /// <summary>
    /// Same array instance as PoorWifi, so Fair and Poor quality give identical tips.
    /// </summary>
    public static readonly Recommendation[] FairWifi = PoorWifi;

    public static readonly Recommendation[] DisconnectedWifi = [
        new("Check your WiFi connection", SvgStore.ResourceKey.Router),
        new("Check your local router status and restart if necessary", SvgStore.ResourceKey.Router),
    ];

    /// <summary>
    /// Always returns two entries. A disconnected WiFi state yields the WiFi check, and any other
    /// state yields the router check. The provider tip always comes second.
    /// </summary>
    public static Recommendation[] GetDisconnectedInternet(ConnectionStateType wifiConnectionState)
    {
        var recommendations = new List<Recommendation>();

        if (wifiConnectionState == ConnectionStateType.Disconnected)
        {
            recommendations.Add(new Recommendation("Check your WiFi connection", SvgStore.ResourceKey.Router));
        }
        else
        {
            recommendations.Add(new Recommendation("Check your local router status and restart if necessary", SvgStore.ResourceKey.Router));
        }

        recommendations.Add(new Recommendation("Contact your Internet Service Provider", SvgStore.ResourceKey.Isp));

        return [.. recommendations];
    }

    /// <summary>
    /// The SSID is escaped, so characters such as &lt; or &amp; in a network name are kept as text
    /// and do not break the Styled and Bold markup around it.
    /// </summary>
    public static Recommendation[] GetPreviousGoodWifi(string previousSsid) =>
        [
            new($"<Styled>Try reconnecting to the WiFi network named <Bold>{SecurityElement.Escape(previousSsid)}</Bold> or moving closer to your WiFi router</Styled>", SvgStore.ResourceKey.Router),
        ];
}
