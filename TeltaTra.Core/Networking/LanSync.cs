using System.Net;

namespace TeltaTra.Core.Networking;

/// <summary>A device seen on the LAN.</summary>
public sealed class PeerInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// IPAddress.None until a real address is assigned.
    /// </summary>
    public IPAddress Address { get; set; } = IPAddress.None;
    public string Platform { get; set; } = "";
    public int TransferPort { get; set; }
    public int UnicastPort { get; set; }
    public DateTime LastSeen { get; set; }

    /// <summary>The book the peer currently has open.</summary>
    public string? BookId { get; set; }
    public string? BookTitle { get; set; }
    public bool Leading { get; set; }

    /// <summary>
    /// A new endpoint is built on every read from the current Address and UnicastPort.
    /// </summary>
    public IPEndPoint UnicastEndPoint => new IPEndPoint(Address, UnicastPort);
    public override string ToString() => $"{Name} ({Address})";
}

/// <summary>The leader's playback state.</summary>
public sealed class SyncState
{
    /// <summary>Sequence number so followers can drop stale packets.</summary>
    public long Seq { get; set; }
    public string SessionId { get; set; } = "";
    public string? BookId { get; set; }
    public string? BookTitle { get; set; }
    public string? SongId { get; set; }
    public string? SongTitle { get; set; }
    /// <summary>
    /// -1 by default, until a song index is set.
    /// </summary>
    public int SongIndex { get; set; } = -1;
    public string? RecordingId { get; set; }
    public string? RecordingName { get; set; }
    /// <summary>
    /// While playing, the position follows from the leader's clock. For example, PositionMs 12000
    /// at leader time 5000 means 12500 when the leader's clock reads 5500.
    /// </summary>
    public bool IsPlaying { get; set; }
    /// <summary>Position within the current recording, in milliseconds, at <see cref="AtLeaderTimeMs"/>.</summary>
    public double PositionMs { get; set; }
    /// <summary>Leader clock (ms) at which PositionMs was true.</summary>
    public double AtLeaderTimeMs { get; set; }
}

/// <summary>Everything that travels as a single UDP datagram.</summary>
public sealed class LanPacket
{
    public const string CurrentMagic = "PMUS1";

    /// <summary>
    /// Defaults to CurrentMagic on every newly created packet.
    /// </summary>
    public string Magic { get; set; } = CurrentMagic;
    public string Type { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    /// <summary>Target id for unicast packets.</summary>
    public string? To { get; set; }

    public int TransferPort { get; set; }
    public int UnicastPort { get; set; }
    public string? BookId { get; set; }
    public string? BookTitle { get; set; }
    public bool Leading { get; set; }
    public SyncState? Sync { get; set; }
    /// <summary>Clock-sync timestamps (ms).</summary>
    public double T0 { get; set; }
    public double T1 { get; set; }
}
