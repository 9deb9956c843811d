/*
 * Produces recoloured copies of embedded SVG icons as temporary files and exposes them as file
 * URIs. Load reads each embedded SVG, replaces one fixed blue hex value with a foreground or
 * accent colour, writes the result to a new temp file, caches its path by key and then bumps an
 * observable load counter. A cached file is deleted when its key is replaced, on Clear and on
 * dispose, with deletion errors logged. Because Load clears first, calling it again with new
 * colours backs every icon with a fresh file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GlobalProtectAutonomousDEMSelfServe.Core;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Windows.UI;

namespace GlobalProtectAutonomousDEMSelfServe.Resources;

[INotifyPropertyChanged]
public sealed partial class SvgStore : DisposableObject
{
    public enum ResourceKey
    {
        Device,
        Wifi,
        Internet,
        NothingToDisplay,
        Isp,
        Router,
        VideoGame,
        WebBrowsing,
    }

    private const string Name = "SVG-Store";

    private ILogger Logger { get; }

    [ObservableProperty]
    private int loadCount = 0;

    public Uri? SvgDeviceUri { get; private set; } = null;
    public Uri? SvgWifiUri { get; private set; } = null;
    public Uri? SvgInternetUri { get; private set; } = null;
    public Uri? SvgNothingToDisplayUri { get; private set; } = null;

    public Uri? Isp { get; private set; } = null;
    public Uri? Router { get; private set; } = null;
    public Uri? VideoGame { get; private set; } = null;
    public Uri? WebBrowsing { get; private set; } = null;

    public SvgStore(ILogger<SvgStore> logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// The blue that gets recoloured, as uppercase #RRGGBB; string.Replace is case-sensitive, so
    /// only exact matches in that form change.
    /// </summary>
    private static readonly string sourceColourHex = Color.FromArgb(0xff, 0x00, 0x6f, 0xcc).ToRgbHex();
    /// <summary>
    /// Maps each key to the temp-file path currently backing it; Clear(key) deletes that file and
    /// removes the entry.
    /// </summary>
    private readonly Dictionary<ResourceKey, string> resourceFileCache = new Dictionary<ResourceKey, string>();

    protected override void DoDisposeManagedResource()
    {
        Clear();
        base.DoDisposeManagedResource();
    }

    /// <summary>
    /// The foreground colour goes to the first four icons and the accent colour to the last four.
    /// </summary>
    public async Task Load(Color foregroundColor, Color accentColor)
    {
        Clear();
        Assembly assembly = Assembly.GetExecutingAssembly();
        string path;

        path = await PatchSvg(assembly, "GlobalProtectAutonomousDEMSelfServe.Resources.svg.ISP.svg", foregroundColor);
        Isp = CacheSvgResource(ResourceKey.Isp, path);

        path = await PatchSvg(assembly, "GlobalProtectAutonomousDEMSelfServe.Resources.svg.Router.svg", foregroundColor);
        Router = CacheSvgResource(ResourceKey.Router, path);

        path = await PatchSvg(assembly, "GlobalProtectAutonomousDEMSelfServe.Resources.svg.VideoGame.svg", foregroundColor);
        VideoGame = CacheSvgResource(ResourceKey.VideoGame, path);

        path = await PatchSvg(assembly, "GlobalProtectAutonomousDEMSelfServe.Resources.svg.WebBrowsing.svg", foregroundColor);
        WebBrowsing = CacheSvgResource(ResourceKey.WebBrowsing, path);

        path = await PatchSvg(assembly, "GlobalProtectAutonomousDEMSelfServe.Resources.svg.Device.svg", accentColor);
        SvgDeviceUri = CacheSvgResource(ResourceKey.Device, path);

        path = await PatchSvg(assembly, "GlobalProtectAutonomousDEMSelfServe.Resources.svg.WiFi.svg", accentColor);
        SvgWifiUri = CacheSvgResource(ResourceKey.Wifi, path);

        path = await PatchSvg(assembly, "GlobalProtectAutonomousDEMSelfServe.Resources.svg.Internet.svg", accentColor);
        SvgInternetUri = CacheSvgResource(ResourceKey.Internet, path);

        path = await PatchSvg(assembly, "GlobalProtectAutonomousDEMSelfServe.Resources.svg.NothingToDisplay.svg", accentColor);
        SvgNothingToDisplayUri = CacheSvgResource(ResourceKey.NothingToDisplay, path);

        // The URI properties raise no change notification, so bindings can watch this counter to
        // know when to re-read them.
        LoadCount += 1;
    }

    /// <summary>
    /// Reads the whole resource as text, swaps in targetColour and returns the path of a new temp
    /// file holding the result; a missing resource throws.
    /// </summary>
    private static async Task<string> PatchSvg(Assembly assembly, string resourceName, Color targetColour)
    {
        using Stream? stream = assembly.GetManifestResourceStream(resourceName) ?? throw new Exception($"Embedded resource '{resourceName}' is not found.");
        using StreamReader reader = new StreamReader(stream);

        string content = reader.ReadToEnd();
        string targetColourHex = targetColour.ToRgbHex();
        content = content.Replace(sourceColourHex, targetColourHex);

        // ASCII encoding turns any non-ASCII character in the SVG into '?'.
        byte[] data = System.Text.Encoding.ASCII.GetBytes(content);
        // GetTempFileName creates an empty, uniquely named file, which OpenWrite then fills from
        // the start.
        string path = System.IO.Path.GetTempFileName();
        using (FileStream file = File.OpenWrite(path))
        {
            await file.WriteAsync(data).ConfigureAwait(false);
            file.Flush();
            file.Close();
        }
        return path;
    }

    public void Clear()
    {
        // Keys are copied to an array first because Clear(key) removes entries during the loop.
        foreach (ResourceKey key in resourceFileCache.Keys.ToArray())
        {
            Clear(key);
        }
    }

    /// <summary>
    /// Returns a new Uri from the cached path, or null if the key has not been loaded or has been
    /// cleared.
    /// </summary>
    public Uri? ToUri(ResourceKey key)
    {
        if (resourceFileCache.TryGetValue(key, out string? path))
        {
            return new Uri(path);
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Delete errors are logged and swallowed; the finally still drops the entry, so the path is
    /// forgotten even if the file stays on disk.
    /// </summary>
    private void Clear(ResourceKey key)
    {
        if (resourceFileCache.TryGetValue(key, out string? path))
        {
            try
            {
                System.IO.File.Delete(path);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while trying to delete file '{path}' from SVG cache - ignored.", Name, path);
            }
            finally
            {
                resourceFileCache.Remove(key);
            }
        }
    }

    /// <summary>
    /// Removes any earlier file for this key first, so Add never meets a duplicate key.
    /// </summary>
    private Uri CacheSvgResource(ResourceKey key, string svgPath)
    {
        Clear(key);
        resourceFileCache.Add(key, svgPath);
        return new Uri(svgPath);
    }
}
