using LibVLCSharp.Shared;
using TeltaTra.Core.Audio;

namespace TeltaTra.Desktop;

/// <summary>
/// The desktop audio player on LibVLC. The position comes from a <see cref="PositionClock"/>,
/// corrected from the engine's time only when it drifts, so it moves smoothly between the
/// engine's coarse time reports. LibVLC raises its events on its own threads.
/// </summary>
public sealed class VlcAudioPlayer : IAudioPlayer
{
    /// <summary>The engine reports time in coarse steps; smaller differences keep the prediction.</summary>
    private const double CorrectionToleranceMs = 120;

    private readonly LibVLC _vlc;
    private readonly MediaPlayer _player;
    private readonly PositionClock _clock = new();
    private Media? _media;
    /// <summary>A seek asked for while the engine is stopped, applied once it plays.</summary>
    private double? _pendingSeekMs;
    /// <summary>Guards the state and the waiting seek, which the engine's threads read.</summary>
    private readonly object _gate = new();

    public VlcAudioPlayer()
    {
        LibVLCSharp.Shared.Core.Initialize();
        _vlc = new LibVLC("--no-video");
        _player = new MediaPlayer(_vlc);
        _player.Playing += (_, _) =>
        {
            bool playing;
            double? seek;
            lock (_gate)
            {
                playing = State == PlaybackState.Playing;
                seek = _pendingSeekMs;
                _pendingSeekMs = null;
                if (seek is { } ms) _clock.Update(ms, playing);
                else _clock.Correct(_player.Time, playing, CorrectionToleranceMs);
            }
            if (seek is { } to) ThreadPool.QueueUserWorkItem(_ => _player.Time = (long)to);
            // Paused while the engine was still starting: it is paused now that it plays.
            if (!playing) ThreadPool.QueueUserWorkItem(_ => _player.SetPause(true));
        };
        _player.TimeChanged += (_, e) =>
        {
            lock (_gate)
                if (State == PlaybackState.Playing && _pendingSeekMs is null)
                    _clock.Correct(e.Time, true, CorrectionToleranceMs);
        };
        _player.LengthChanged += (_, e) =>
        {
            if (e.Length <= 0 || Math.Abs(e.Length - DurationMs) < 1) return;
            DurationMs = e.Length;
            DurationChanged?.Invoke(this, EventArgs.Empty);
        };
        _player.EndReached += (_, _) =>
        {
            lock (_gate) _clock.Update(DurationMs, false);
            SetState(PlaybackState.Stopped);
            MediaEnded?.Invoke(this, EventArgs.Empty);
        };
    }

    public double PositionMs => DurationMs > 0 ? Math.Min(_clock.PositionMs, DurationMs) : _clock.PositionMs;
    public double DurationMs { get; private set; }
    public PlaybackState State { get; private set; } = PlaybackState.Stopped;
    public bool IsLoaded => _media is not null;

    public double Volume
    {
        get => _player.Volume / 100.0;
        set => _player.Volume = (int)Math.Round(Math.Clamp(value, 0, 1) * 100);
    }

    public event EventHandler? StateChanged;
    public event EventHandler? MediaEnded;
    public event EventHandler? DurationChanged;

    public async Task LoadAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath)) throw new FileNotFoundException("The audio file was not found.", filePath);
        _player.Stop();
        lock (_gate) _pendingSeekMs = null;
        var media = new Media(_vlc, filePath, FromType.FromPath);
        await media.Parse(MediaParseOptions.ParseLocal, cancellationToken: ct);
        ct.ThrowIfCancellationRequested();
        _player.Media = media;
        _media?.Dispose();
        _media = media;
        DurationMs = Math.Max(0, media.Duration);
        _clock.Update(0, false);
        SetState(PlaybackState.Stopped);
        DurationChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Play()
    {
        if (_media is null || State == PlaybackState.Playing) return;
        bool resume = State == PlaybackState.Paused;
        lock (_gate)
        {
            if (!resume)
            {
                // A stopped or finished engine starts over from the top, so the position asked for
                // while stopped is applied once it plays.
                double start = _pendingSeekMs ?? (_clock.PositionMs < DurationMs ? _clock.PositionMs : 0);
                _pendingSeekMs = start > 0 ? start : null;
                _clock.Update(start, false);
            }
            // Playing before the engine is asked, so its start report does not take it for paused.
            _clock.SetRunning(true);
            State = PlaybackState.Playing;
        }
        if (resume)
        {
            _player.SetPause(false);
        }
        else
        {
            _player.Stop();
            _player.Play();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Pause()
    {
        if (State != PlaybackState.Playing) return;
        lock (_gate)
        {
            _clock.SetRunning(false);
            State = PlaybackState.Paused;
        }
        _player.SetPause(true);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        _player.Stop();
        lock (_gate)
        {
            _pendingSeekMs = null;
            _clock.Update(0, false);
        }
        SetState(PlaybackState.Stopped);
    }

    public void Seek(double positionMs)
    {
        positionMs = Math.Max(0, DurationMs > 0 ? Math.Min(positionMs, DurationMs) : positionMs);
        bool waiting;
        lock (_gate)
        {
            // A seek before the engine has started replaces the one waiting for it.
            waiting = State == PlaybackState.Stopped || _pendingSeekMs is not null;
            if (waiting) _pendingSeekMs = positionMs;
            _clock.Update(positionMs, State == PlaybackState.Playing);
        }
        if (!waiting) _player.Time = (long)positionMs;
    }

    private void SetState(PlaybackState state)
    {
        lock (_gate)
        {
            if (State == state) return;
            State = state;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _player.Stop();
        _player.Dispose();
        _media?.Dispose();
        _vlc.Dispose();
    }
}
