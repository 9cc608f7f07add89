using System.Net;
using TeltaTra.Core.Audio;

namespace TeltaTra.Core.Networking;

/// <summary>
/// Synchronized playback over a <see cref="LanBus"/>. The leader publishes its
/// <see cref="SyncState"/> to the devices that follow it; a follower measures the offset between
/// the leader's <see cref="MonoClock"/> and its own with ping/pong timestamps (T0, T1) and hands
/// each state on with the leader's time mapped onto its own clock.
/// </summary>
public sealed class SyncService
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(1);

    private readonly LanBus _bus;
    private readonly object _gate = new();
    /// <summary>Leader side: the followers that pinged, by id, with their unicast endpoints.</summary>
    private readonly Dictionary<string, PeerInfo> _followers = new();
    private SyncState? _lastState;
    private long _seq;
    private long _lastSeqReceived = -1;
    private string _sessionId = "";
    private CancellationTokenSource? _pingCts;

    public SyncService(LanBus bus)
    {
        _bus = bus;
        _bus.PacketReceived += OnPacket;
    }

    public SyncRole Role { get; private set; }
    /// <summary>The device followed; null unless following.</summary>
    public PeerInfo? Leader { get; private set; }
    public DateTime FollowingSince { get; private set; }
    public bool ClockSynced { get; private set; }
    /// <summary>Leader clock minus this device's clock, in milliseconds.</summary>
    public double ClockOffsetMs { get; private set; }
    public double RttMs { get; private set; }

    /// <summary>A state from the leader, and the moment (this device's MonoClock) it was true.</summary>
    public event Action<SyncState, double>? StateReceived;
    /// <summary>The role or the clock measurement changed.</summary>
    public event Action? Changed;

    public void StartLeading()
    {
        StopFollowing();
        lock (_gate)
        {
            _followers.Clear();
            _lastState = null;
            _sessionId = Guid.NewGuid().ToString("N");
        }
        Role = SyncRole.Leader;
        _bus.Leading = true;
        _ = _bus.AnnounceAsync();
        Changed?.Invoke();
    }

    public void StopLeading()
    {
        if (Role != SyncRole.Leader) return;
        Role = SyncRole.Off;
        _bus.Leading = false;
        _ = _bus.AnnounceAsync();
        Changed?.Invoke();
    }

    public void Follow(string peerId)
    {
        var leader = _bus.Peers.FirstOrDefault(p => p.Id == peerId);
        if (leader is null) return;
        StopLeading();
        StopFollowing();
        Leader = leader;
        Role = SyncRole.Follower;
        FollowingSince = DateTime.UtcNow;
        ClockSynced = false;
        RttMs = double.MaxValue;
        _lastSeqReceived = -1;
        _pingCts = new CancellationTokenSource();
        _ = PingLoop(leader, _pingCts.Token);
        Changed?.Invoke();
    }

    public void StopFollowing()
    {
        if (Role != SyncRole.Follower) return;
        _pingCts?.Cancel();
        _pingCts = null;
        Role = SyncRole.Off;
        Leader = null;
        ClockSynced = false;
        Changed?.Invoke();
    }

    /// <summary>Leader only: sends the state to every follower.</summary>
    public async Task PublishAsync(SyncState state)
    {
        if (Role != SyncRole.Leader) return;
        List<PeerInfo> followers;
        lock (_gate)
        {
            state.Seq = ++_seq;
            state.SessionId = _sessionId;
            _lastState = state;
            followers = _followers.Values.ToList();
        }
        foreach (var f in followers)
            await _bus.SendToAsync(f, new LanPacket { Type = "sync", Sync = state });
    }

    private async Task PingLoop(PeerInfo leader, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await _bus.SendToAsync(leader, new LanPacket { Type = "ping", T0 = MonoClock.NowMs });
            try { await Task.Delay(PingInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void OnPacket(LanPacket packet, IPEndPoint from)
    {
        double now = MonoClock.NowMs;
        switch (packet.Type)
        {
            case "ping" when Role == SyncRole.Leader:
                var follower = new PeerInfo { Id = packet.Id, Name = packet.Name, Address = from.Address, UnicastPort = from.Port };
                SyncState? catchUp = null;
                lock (_gate)
                {
                    // A new follower gets the latest state at once instead of waiting for the next change.
                    if (!_followers.ContainsKey(packet.Id)) catchUp = _lastState;
                    _followers[packet.Id] = follower;
                }
                _ = _bus.SendToAsync(follower, new LanPacket { Type = "pong", T0 = packet.T0, T1 = MonoClock.NowMs });
                if (catchUp is not null)
                    _ = _bus.SendToAsync(follower, new LanPacket { Type = "sync", Sync = catchUp });
                break;

            case "pong" when Role == SyncRole.Follower && packet.Id == Leader?.Id:
                double rtt = now - packet.T0;
                // The sample with the shortest round trip measures the offset best.
                if (rtt < RttMs || !ClockSynced)
                {
                    RttMs = rtt;
                    ClockOffsetMs = packet.T1 - (packet.T0 + now) / 2;
                }
                ClockSynced = true;
                Changed?.Invoke();
                break;

            case "sync" when Role == SyncRole.Follower && packet.Id == Leader?.Id && packet.Sync is { } state:
                // Stale packets (an older sequence number) are dropped.
                if (state.Seq <= _lastSeqReceived) return;
                _lastSeqReceived = state.Seq;
                StateReceived?.Invoke(state, state.AtLeaderTimeMs - ClockOffsetMs);
                break;
        }
    }
}

/// <summary>What a follower does with a leader's state.</summary>
public readonly record struct SyncPlan(SyncAction Action, double PositionMs, double DelayMs);

public static class SyncMath
{
    /// <summary>
    /// Plans the follower's move: pause at the leader's position when it is not playing, start
    /// after a delay when the leader's start lies ahead, or play from the position advanced by the
    /// time since the state was true. Positions stay within the duration when it is known.
    /// </summary>
    public static SyncPlan Plan(SyncState state, double localAtMs, double nowMs, double durationMs)
    {
        double Clamp(double ms) => Math.Clamp(ms, 0, durationMs > 0 ? durationMs : Math.Max(0, ms));

        if (!state.IsPlaying)
            return new SyncPlan(SyncAction.Pause, Clamp(state.PositionMs), 0);
        if (localAtMs > nowMs)
            return new SyncPlan(SyncAction.StartAt, Clamp(state.PositionMs), localAtMs - nowMs);
        return new SyncPlan(SyncAction.PlayFrom, Clamp(state.PositionMs + (nowMs - localAtMs)), 0);
    }
}
