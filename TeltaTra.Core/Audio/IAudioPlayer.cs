namespace TeltaTra.Core.Audio;

public enum PlaybackState { Stopped, Playing, Paused }

/// <summary>
/// Computed from a monotonic clock (<see cref="MonoClock"/>) so the reported
/// position cannot move backwards, even if the OS wall clock is adjusted —
/// which matters on Windows 7, whose clock is set manually.
/// </summary>
public sealed class PositionClock
{
    private readonly object _gate = new();
    private double _basePositionMs;
    private double _baseClockMs;
    private double _rate = 1.0;
    private bool _running;

    /// <summary>Playback speed multiplier; 1.0 is normal.</summary>
    public double Rate
    {
        get { return _rate; }
        set
        {
            lock (_gate)
            {
                // Snapshot before changing rate, so time already played counts at the old rate.
                // Example: 2000 ms at 1.0, then 2.0, keeps 2000 and adds 2 ms per elapsed ms.
                Snapshot();
                _rate = value;
            }
        }
    }

    public bool IsRunning { get { lock (_gate) return _running; } }

    public double PositionMs
    {
        get
        {
            lock (_gate)
                return _running
                    ? _basePositionMs + (MonoClock.NowMs - _baseClockMs) * _rate
                    : _basePositionMs;
        }
    }

    /// <summary>Re-anchor to an absolute position (from the native engine), rate unchanged.</summary>
    public void Update(double positionMs, bool running)
    {
        lock (_gate)
        {
            // A negative engine position is stored as 0.
            _basePositionMs = Math.Max(0, positionMs);
            _baseClockMs = MonoClock.NowMs;
            _running = running;
        }
    }

    /// <summary>
    /// Re-anchor to an absolute position only when it has drifted more than
    /// <paramref name="toleranceMs"/> from what we are already predicting, or when
    /// the transport state itself changed.
    /// </summary>
    /// <remarks>
    /// Polling the native engine for position would otherwise re-anchor on a stale
    /// sample — a few milliseconds old by the time it arrives — replacing our
    /// smooth prediction with a value that lags the true position. That would
    /// visibly tear the page image and leave markers firing early or late.
    /// </remarks>
    public void Correct(double positionMs, bool running, double toleranceMs = 60)
    {
        lock (_gate)
        {
            // PositionMs takes _gate again, which Monitor allows on the same thread. Example:
            // predicted 10,030 against an engine value of 10,000 keeps the anchor.
            if (_running == running && Math.Abs(PositionMs - positionMs) <= toleranceMs)
                return;
            _basePositionMs = Math.Max(0, positionMs);
            _baseClockMs = MonoClock.NowMs;
            _running = running;
        }
    }

    public void SetRunning(bool running)
    {
        lock (_gate)
        {
            // Freezes at the predicted position, so pausing then resuming continues from where it
            // stopped.
            Snapshot();
            _running = running;
        }
    }

    /// <summary>
    /// The caller must hold _gate.
    /// </summary>
    private void Snapshot()
    {
        // Freeze the current predicted position as the new base so the reported
        // position stays continuous when the rate changes or playback stops.
        _basePositionMs = PositionMsUnlocked();
        _baseClockMs = MonoClock.NowMs;
    }

    /// <summary>
    /// Same formula as PositionMs without locking, for use inside locked sections.
    /// </summary>
    private double PositionMsUnlocked() =>
        _running ? _basePositionMs + (MonoClock.NowMs - _baseClockMs) * _rate : _basePositionMs;
}

/// <summary>
/// A monotonic clock: never moves backwards, however often the OS wall clock is
/// adjusted (Windows 7's is set by hand). Audio playback positions, lead-in
/// countdowns, and sync-correction estimates must all be computed from this and
/// never from <c>DateTime.UtcNow</c>.
/// </summary>
public static class MonoClock
{
    /// <summary>
    /// Stopwatch.Frequency differs between machines, so raw timestamps are always converted through
    /// this.
    /// </summary>
    private static readonly double TicksPerMs = System.Diagnostics.Stopwatch.Frequency / 1000.0;

    /// <summary>
    /// The origin is arbitrary. Only differences between readings are meaningful.
    /// </summary>
    public static double NowMs => System.Diagnostics.Stopwatch.GetTimestamp() / TicksPerMs;
}

/// <summary>
/// The player contract is deliberately small and expressed in plain C#, so the
/// same ViewModels drive native NAudio on Windows and a JS &lt;audio&gt; element on
/// Mac Catalyst. Position is always reported in milliseconds.
/// </summary>
public interface IAudioPlayer : IDisposable
{
    /// <summary>Load a file on disk. Throws <see cref="System.IO.FileNotFoundException"/> when missing.</summary>
    Task LoadAsync(string filePath, CancellationToken ct = default);

    void Play();
    void Pause();
    void Stop();
    void Seek(double positionMs);

    double PositionMs { get; }
    double DurationMs { get; }
    PlaybackState State { get; }

    /// <summary>0.0 – 1.0</summary>
    double Volume { get; set; }

    bool IsLoaded { get; }

    event EventHandler? StateChanged;
    event EventHandler? MediaEnded;
    event EventHandler? DurationChanged;
}
