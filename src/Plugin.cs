/*
 * Registers the plugin with the server, exposes its configuration type and an embedded settings
 * page, and publishes the constructed instance through a static property that the controller and
 * timer manager read for settings.
 */
using Jellyfin.Plugin.LightsOffTimer.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Jellyfin.Plugin.LightsOffTimer;

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public static readonly Guid PluginId = Guid.Parse("6b1c3f0e-6f2a-4c55-9d1e-4a7e2c9b5d31");

    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        // Instance stays null until the server constructs the plugin, which is why its readers
        // null-check it.
        Instance = this;
    }

    public static Plugin? Instance { get; private set; }

    public override string Name => "Lights Off Timer";

    public override Guid Id => PluginId;

    public override string Description =>
        "Sleep timer in the player (default: end of this episode/movie) that tells Home Assistant to turn the lights off after playback stops.";

    public IEnumerable<PluginPageInfo> GetPages() =>
    [
        new PluginPageInfo
        {
            // The resource name is the type's namespace plus the page path.
            Name = "LightsOffTimer",
            EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.html"
        }
    ];
}
