using MediaBrowser.Model.Plugins;

namespace Jellyfin.Plugin.LightsOffTimer.Configuration;

/// <summary>
/// CooldownMinutes is only forwarded, as cooldown_minutes in the webhook and to the client. Presets
/// that don't parse as positive numbers are dropped by the controller.
/// </summary>
public class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>Home Assistant webhook URL.</summary>
    public string WebhookUrl { get; set; } = string.Empty;

    /// <summary>Off-grace period in minutes sent to Home Assistant.</summary>
    public int CooldownMinutes { get; set; } = 15;

    /// <summary>Also tell Home Assistant when playback stops with the timer off.</summary>
    public bool CountdownOnEveryStop { get; set; }

    /// <summary>Comma-separated countdown presets returned to the client.</summary>
    public string MinutePresets { get; set; } = "15,30,45,60,90";
}
