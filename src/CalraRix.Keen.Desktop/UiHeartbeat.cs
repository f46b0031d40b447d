using System.Threading;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Tracks when the UI thread last beat, so a stalled UI thread can be told
/// apart from a live one.
/// </summary>
internal sealed class UiHeartbeat
{
    /// <summary>
    /// How long the UI thread may stay silent before
    /// <see cref="IsAlive"/> turns false.
    /// </summary>
    public static readonly TimeSpan HungAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Starts at construction time, so a heartbeat that has never beaten counts as alive for the
    /// first 30 seconds.
    /// </summary>
    private long _last = Environment.TickCount64;

    /// <summary>Called on the UI thread to record that it is still responsive.</summary>
    public void Beat() => Volatile.Write(ref _last, Environment.TickCount64);

    /// <summary>True while the UI thread has been silent for less than <see cref="HungAfter"/>.</summary>
    public bool IsAlive => IsAliveAt(Environment.TickCount64);

    /// <summary>
    /// TickCount64 is monotonic, so clock changes do not move the result. For example, a last beat
    /// at 10000 and now at 39999 is alive; at 40000 it is not.
    /// </summary>
    internal bool IsAliveAt(long now) => now - Volatile.Read(ref _last) < (long)HungAfter.TotalMilliseconds;
}
