/*
 * Serves the player-side script and a per-device sleep-timer API. Each request is matched to a
 * live session by the caller's user and device claims. Set turns the request into a TimerMode and
 * hands it to the shared TimerManager. State and Set both answer with the same snapshot, built
 * from the timer, the session's playing item and the plugin configuration.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Session;

namespace Jellyfin.Plugin.LightsOffTimer;

[ApiController]
[Route("LightsOffTimer")]
public class LightsOffTimerController : ControllerBase
{
    private readonly TimerManager _timers;
    private readonly ISessionManager _sessions;

    public LightsOffTimerController(TimerManager timers, ISessionManager sessions)
    {
        _timers = timers;
        _sessions = sessions;
    }

    // The injected <script> can't carry auth headers, so this one endpoint is anonymous.
    [HttpGet("client.js")]
    [AllowAnonymous]
    public ActionResult ClientScript()
    {
        // A client.js in the plugin's data folder takes precedence over the copy embedded in the
        // assembly; when Plugin.Instance is null the path stays empty and the embedded copy is
        // used.
        string physical = Plugin.Instance is { } p ? Path.Combine(p.DataFolderPath, "client.js") : string.Empty;
        if (!string.IsNullOrEmpty(physical) && System.IO.File.Exists(physical))
        {
            return PhysicalFile(physical, "application/javascript; charset=utf-8");
        }

        // A missing manifest resource yields 404 rather than an exception.
        var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jellyfin.Plugin.LightsOffTimer.Web.client.js");
        return embedded is null ? NotFound() : File(embedded, "application/javascript; charset=utf-8");
    }

    [HttpGet("State")]
    [Authorize]
    public ActionResult<object> GetState()
    {
        var session = CurrentSession();
        return session is null ? NotFound("No active session for this device.") : Ok(Describe(session));
    }

    public record SetRequest(string? Mode, int? Minutes);

    [HttpPost("Set")]
    [Authorize]
    public ActionResult<object> Set([FromBody] SetRequest req)
    {
        var session = CurrentSession();
        if (session is null)
        {
            return NotFound("No active session for this device.");
        }

        // Mode matching is case-insensitive, and "minutes" is accepted only with Minutes from 1 to
        // 600, so {"mode":"minutes","minutes":0} or a null mode becomes null and then a 400.
        var mode = req.Mode?.ToLowerInvariant() switch
        {
            "end" => TimerMode.EndOfItem,
            "off" => TimerMode.Off,
            "minutes" when req.Minutes is > 0 and <= 600 => TimerMode.Minutes,
            _ => (TimerMode?)null
        };
        if (mode is null)
        {
            return BadRequest("mode must be 'end', 'off' or 'minutes' (1-600).");
        }

        _timers.Set(session.Id, mode.Value, req.Minutes);
        return Ok(Describe(session));
    }

    private SessionInfo? CurrentSession()
    {
        // A missing or unparsable user claim becomes Guid.Empty, and the first session whose user
        // and device both match is returned.
        var userId = Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var uid) ? uid : Guid.Empty;
        var deviceId = User.FindFirst("Jellyfin-DeviceId")?.Value;
        return _sessions.Sessions.FirstOrDefault(x => x.UserId == userId && x.DeviceId == deviceId);
    }

    private object Describe(SessionInfo s)
    {
        var t = _timers.Get(s.Id);
        var cfg = Plugin.Instance?.Configuration;
        // Blank entries and entries that are not positive integers are dropped, so "15, x,0,30"
        // gives [15, 30]; a null configuration falls back to the default list.
        var presets = (cfg?.MinutePresets ?? "15,30,45,60,90")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => int.TryParse(x, out var m) ? m : 0)
            .Where(m => m > 0)
            .ToArray();
        // remainingSeconds is null unless a deadline is set and is clamped at 0 once the deadline
        // has passed; the mode names mirror the ones Set accepts.
        return new
        {
            mode = t.Mode switch { TimerMode.EndOfItem => "end", TimerMode.Minutes => "minutes", _ => "off" },
            minutes = t.Minutes,
            remainingSeconds = t.Deadline is { } d ? Math.Max(0, (int)(d - DateTime.UtcNow).TotalSeconds) : (int?)null,
            itemType = s.NowPlayingItem?.Type.ToString(),
            presets,
            cooldownMinutes = cfg?.CooldownMinutes ?? 15
        };
    }
}
