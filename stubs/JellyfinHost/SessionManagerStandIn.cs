// Stand-in for Jellyfin's session manager: sessions, the playback and session events the plugin
// handles, and the Stop command, which it obeys as the client would.
using System.Collections.Concurrent;
using System.Security.Claims;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Session;

public record PlayingItem(string Name, BaseItemKind Type, long RunTimeTicks, long? PositionTicks);

public record StoppedInfo(long? PositionTicks);

public class SessionManagerStandIn
{
    private readonly ConcurrentDictionary<string, SessionInfo> _sessions = new();
    private readonly ILogger<SessionManagerStandIn> _log;

    public SessionManagerStandIn(ILogger<SessionManagerStandIn> log)
    {
        _log = log;
        Proxy = StandIn<ISessionManager>.For(this);
    }

    public ISessionManager Proxy { get; }

    public IEnumerable<SessionInfo> Sessions => _sessions.Values;

    public event EventHandler<PlaybackProgressEventArgs>? PlaybackStart;

    public event EventHandler<PlaybackStopEventArgs>? PlaybackStopped;

    public event EventHandler<SessionEventArgs>? SessionEnded;

    // The session of the caller's user and device, created on its first request.
    public SessionInfo Of(ClaimsPrincipal user)
    {
        var userId = Guid.Parse(user.FindFirst("Jellyfin-UserId")!.Value);
        var deviceId = user.FindFirst("Jellyfin-DeviceId")!.Value;
        lock (_sessions)
        {
            return _sessions.Values.FirstOrDefault(s => s.UserId == userId && s.DeviceId == deviceId)
                ?? _sessions.GetOrAdd(Guid.NewGuid().ToString("N"), id => new SessionInfo(Proxy, _log)
                {
                    Id = id,
                    UserId = userId,
                    UserName = userId.ToString(),
                    DeviceId = deviceId,
                    DeviceName = user.FindFirst("Jellyfin-Device")!.Value,
                    Client = user.FindFirst("Jellyfin-Client")!.Value
                });
        }
    }

    public void Start(SessionInfo session, PlayingItem playing)
    {
        // Any kind other than Movie becomes an Episode, and the item is built from the request
        // rather than looked up in a library as Jellyfin does.
        BaseItem item = playing.Type == BaseItemKind.Movie ? new Movie() : new Episode();
        item.Name = playing.Name;
        item.RunTimeTicks = playing.RunTimeTicks;
        session.FullNowPlayingItem = item;
        session.NowPlayingItem = new BaseItemDto { Name = item.Name, Type = item.GetBaseItemKind(), RunTimeTicks = item.RunTimeTicks };
        session.PlayState.PositionTicks = playing.PositionTicks;
        PlaybackStart?.Invoke(this, new PlaybackProgressEventArgs { Session = session, Item = item, PlaybackPositionTicks = playing.PositionTicks });
    }

    // Played to completion as Jellyfin decides it: no position, or one at or past 90% of the runtime.
    public void Stop(SessionInfo session, long? positionTicks)
    {
        if (session.FullNowPlayingItem is not { } item)
        {
            return;
        }

        session.FullNowPlayingItem = null;
        session.NowPlayingItem = null;
        PlaybackStopped?.Invoke(this, new PlaybackStopEventArgs
        {
            Session = session,
            Item = item,
            PlaybackPositionTicks = positionTicks,
            PlayedToCompletion = positionTicks is not { } p || p >= item.RunTimeTicks * 0.9
        });
    }

    public void End(SessionInfo session)
    {
        if (_sessions.TryRemove(session.Id, out _))
        {
            SessionEnded?.Invoke(this, new SessionEventArgs { SessionInfo = session });
        }
    }

    public Task SendPlaystateCommand(string controllingSessionId, string sessionId, PlaystateRequest command, CancellationToken cancellationToken)
    {
        _log.LogInformation("Playstate command {Command} to session {Session}", command.Command, sessionId);
        // Only Stop has an effect, and it is applied to the session directly. Other commands are
        // just logged, whereas Jellyfin forwards every playstate command to the client.
        if (command.Command == PlaystateCommand.Stop && _sessions.TryGetValue(sessionId, out var session))
        {
            Stop(session, session.PlayState.PositionTicks);
        }

        return Task.CompletedTask;
    }
}
