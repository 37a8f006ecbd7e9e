/*
 * Keeps one SessionTimer per session id and reacts to server playback events to carry out the
 * sleep timer. Set arms a mode, and a five-second tick stops playback once a minutes deadline
 * passes. In end-of-item mode, a stop at the end of an item opens a 45-second window in which the
 * next playback start is stopped too. Stops sent by this class are flagged, so the resulting stop
 * event disarms the timer and posts "stopped" to the webhook; ordinary starts post "started". Stop
 * commands and webhook posts are fire-and-forget, and their failures are only logged.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Session;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.LightsOffTimer;

public sealed class TimerManager : IHostedService, IDisposable
{
    /// <summary>
    /// Window after an end-of-item stop during which the next PlaybackStart is treated as autoplay.
    /// </summary>
    private static readonly TimeSpan AutoplayWindow = TimeSpan.FromSeconds(45);

    private readonly ISessionManager _sessions;
    private readonly ILogger<TimerManager> _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// A concurrent dictionary, because entries are reached from HTTP requests, session event
    /// handlers and the timer callback.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionTimer> _timers = new();
    private Timer? _tick;

    public TimerManager(ISessionManager sessions, ILogger<TimerManager> log)
    {
        _sessions = sessions;
        _log = log;
    }

    /// <summary>
    /// Creates an Off timer on first access, so reading state for an unknown session also adds an
    /// entry.
    /// </summary>
    public SessionTimer Get(string sessionId) => _timers.GetOrAdd(sessionId, _ => new SessionTimer());

    public void Set(string sessionId, TimerMode mode, int? minutes)
    {
        var t = Get(sessionId);
        t.Mode = mode;
        t.Minutes = mode == TimerMode.Minutes ? minutes : null;
        // Setting a mode restarts the countdown from now, e.g. 30 minutes set at 22:00 UTC gives a
        // 22:30 UTC deadline; clearing the two flags cancels any pending autoplay stop.
        t.Deadline = mode == TimerMode.Minutes && minutes is > 0 ? DateTime.UtcNow.AddMinutes(minutes.Value) : null;
        t.StopNextStartUntil = null;
        t.StoppingByTimer = false;
        _log.LogInformation("Sleep timer for session {Session}: {Mode} {Minutes}", sessionId, mode, minutes);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _sessions.PlaybackStart += OnPlaybackStart;
        _sessions.PlaybackStopped += OnPlaybackStopped;
        _sessions.SessionEnded += OnSessionEnded;
        // The first tick comes after five seconds and then every five, so a deadline is acted on
        // up to about five seconds late.
        _tick = new Timer(_ => CheckDeadlines(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _sessions.PlaybackStart -= OnPlaybackStart;
        _sessions.PlaybackStopped -= OnPlaybackStopped;
        _sessions.SessionEnded -= OnSessionEnded;
        // Stopping only pauses the timer; Dispose releases it.
        _tick?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _tick?.Dispose();
        _http.Dispose();
    }

    private void OnPlaybackStart(object? sender, PlaybackProgressEventArgs e)
    {
        if (e.Session?.Id is not { } id)
        {
            return;
        }

        var t = Get(id);
        // Stopped at the end of an episode, then autoplay started the next one:
        // stop that one too.
        if (t.StopNextStartUntil is { } until && DateTime.UtcNow <= until)
        {
            _log.LogInformation("Sleep timer: stopping autoplayed '{Item}' in session {Session}", e.Item?.Name, id);
            t.StopNextStartUntil = null;
            t.StoppingByTimer = true;
            _ = StopSessionAsync(id);
            return;
        }

        _ = NotifyAsync("started", e);
    }

    private void OnPlaybackStopped(object? sender, PlaybackStopEventArgs e)
    {
        if (e.Session?.Id is not { } id)
        {
            return;
        }

        var t = Get(id);
        var cfg = Plugin.Instance?.Configuration;

        // This flag is set when this class sends the stop, so this event is the result of its own
        // command.
        if (t.StoppingByTimer)
        {
            // Our own stop command finished.
            t.StoppingByTimer = false;
            Disarm(t);
            _ = NotifyAsync("stopped", e);
            return;
        }

        // In end-of-item mode only a finished item opens the autoplay window; a stop partway
        // through falls to the next branch and simply disarms.
        if (t.Mode == TimerMode.EndOfItem && FinishedItem(e))
        {
            Disarm(t);
            t.StopNextStartUntil = DateTime.UtcNow + AutoplayWindow;
            _ = NotifyAsync("stopped", e);
            return;
        }

        // Any other stop while armed, including a manual stop during a countdown, turns the timer
        // off.
        if (t.Mode != TimerMode.Off)
        {
            Disarm(t);
            _ = NotifyAsync("stopped", e);
            return;
        }

        // With the timer off, stops are reported only when CountdownOnEveryStop is enabled.
        if (cfg?.CountdownOnEveryStop == true)
        {
            _ = NotifyAsync("stopped", e);
        }
    }

    private void OnSessionEnded(object? sender, SessionEventArgs e)
    {
        if (e.SessionInfo?.Id is not { } id)
        {
            return;
        }

        // The entry is removed whatever its mode; "stopped" is posted, with no user, device or
        // item, only if a timer was armed.
        if (_timers.TryRemove(id, out var t) && t.Mode != TimerMode.Off)
        {
            _log.LogInformation("Sleep timer: session {Session} ended with the timer on", id);
            _ = NotifyAsync("stopped", null);
        }
    }

    private void CheckDeadlines()
    {
        var now = DateTime.UtcNow;
        foreach (var (id, t) in _timers)
        {
            if (t.Mode == TimerMode.Minutes && t.Deadline is { } d && now >= d)
            {
                _log.LogInformation("Sleep timer: {Minutes} min elapsed in session {Session}, stopping playback", t.Minutes, id);
                // Clearing Deadline before sending the stop keeps later ticks from sending a
                // second stop for the same session.
                t.Deadline = null;
                t.StoppingByTimer = true;
                _ = StopSessionAsync(id);
            }
        }
    }

    private static bool FinishedItem(PlaybackStopEventArgs e)
    {
        if (e.PlayedToCompletion)
        {
            return true;
        }

        var ticks = e.Item?.RunTimeTicks;
        var pos = e.PlaybackPositionTicks;
        if (ticks is > 0 && pos is not null)
        {
            // The margin is 2% of the runtime or 30 seconds, whichever is larger. A 45-minute item
            // (27,000,000,000 ticks) gets 54 s, so a stop at 44:06 or later counts as finished; a
            // 10-minute item gets 30 s. A missing runtime or position counts as not finished.
            var margin = Math.Max(ticks.Value / 50, TimeSpan.FromSeconds(30).Ticks);
            return pos.Value >= ticks.Value - margin;
        }

        return false;
    }

    private static void Disarm(SessionTimer t)
    {
        // Disarm leaves StopNextStartUntil alone, so the end-of-item branch can open the autoplay
        // window after disarming.
        t.Mode = TimerMode.Off;
        t.Deadline = null;
        t.Minutes = null;
    }

    private async Task StopSessionAsync(string sessionId)
    {
        try
        {
            // Passes the session's own id as both the controlling and the target session.
            await _sessions.SendPlaystateCommand(sessionId, sessionId, new PlaystateRequest
            {
                Command = PlaystateCommand.Stop
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sleep timer: could not stop session {Session}", sessionId);
            if (_timers.TryGetValue(sessionId, out var t))
            {
                // Clearing the flag after a failed command keeps a later user stop from being
                // taken for the timer's own stop.
                t.StoppingByTimer = false;
            }
        }
    }

    private async Task NotifyAsync(string evt, PlaybackProgressEventArgs? e)
    {
        var cfg = Plugin.Instance?.Configuration;
        // When no webhook URL is configured, nothing is sent.
        if (cfg is null || string.IsNullOrWhiteSpace(cfg.WebhookUrl))
        {
            return;
        }

        // Serializes as, for example, {"event":"stopped","cooldown_minutes":15,...}; user, device
        // and item are null when no event args are given.
        var payload = new
        {
            @event = evt,
            cooldown_minutes = cfg.CooldownMinutes,
            user = e?.Session?.UserName,
            device = e?.Session?.DeviceName,
            item = e?.Item?.Name
        };
        try
        {
            // With the client's 10-second timeout and the catch below, a slow or failing endpoint
            // only produces a warning; the response status is logged without being checked.
            using var resp = await _http.PostAsJsonAsync(cfg.WebhookUrl, payload).ConfigureAwait(false);
            _log.LogInformation("Sleep timer: told Home Assistant '{Event}' ({Status})", evt, (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sleep timer: webhook '{Event}' failed", evt);
        }
    }
}
