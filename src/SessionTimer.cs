/*
 * Per-session sleep-timer state that TimerManager mutates and the controller reports.
 */
namespace Jellyfin.Plugin.LightsOffTimer;

public enum TimerMode { Off, EndOfItem, Minutes }

public sealed class SessionTimer
{
    public TimerMode Mode { get; set; } = TimerMode.Off;
    public DateTime? Deadline { get; set; }
    public int? Minutes { get; set; }
    public DateTime? StopNextStartUntil { get; set; }
    public bool StoppingByTimer { get; set; }
}
