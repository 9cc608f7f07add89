using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeltaTra.Core.Networking;

/// <summary>
/// LAN presence: every instance broadcasts a JSON <see cref="LanPacket"/> on the discovery port at
/// start, on <see cref="AnnounceAsync"/> and every few seconds, and lists the others it hears in
/// <see cref="Peers"/>. Packets for one peer go to its unicast socket and carry <c>To</c>.
/// </summary>
public sealed class LanBus : IDisposable
{
    public const int DiscoveryPort = 47312;

    private static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(3);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly object _gate = new();
    private readonly List<PeerInfo> _peers = new();
    private UdpClient? _discovery;
    private UdpClient? _unicast;
    private CancellationTokenSource? _cts;

    public LanBus(string localId, string localName)
    {
        LocalId = localId;
        LocalName = localName;
    }

    public string LocalId { get; }
    public string LocalName { get; set; }
    public string Platform { get; set; } = "";
    public int TransferPort { get; set; }
    /// <summary>The port of this bus's own unicast socket; 0 until started.</summary>
    public int UnicastPort { get; private set; }
    /// <summary>Where presence is broadcast; 127.255.255.255 keeps it on this machine.</summary>
    public IPAddress BroadcastAddress { get; set; } = IPAddress.Broadcast;
    /// <summary>A peer not heard for this long is dropped.</summary>
    public TimeSpan PeerTimeout { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>Announced in presence so other devices can offer to follow.</summary>
    public bool Leading { get; set; }
    /// <summary>The book open here, read on every announcement.</summary>
    public Func<(string? Id, string? Title)>? BookInfoProvider { get; set; }

    public bool IsRunning => _cts is not null;

    public IReadOnlyList<PeerInfo> Peers { get { lock (_gate) return _peers.ToList(); } }

    public event Action? PeersChanged;
    public event Action<string>? Log;
    /// <summary>Any packet other than presence that is meant for this instance.</summary>
    public event Action<LanPacket, IPEndPoint>? PacketReceived;

    public void Start()
    {
        if (IsRunning) return;
        var discovery = new UdpClient(AddressFamily.InterNetwork);
        // Several instances on one machine share the discovery port.
        discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        discovery.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        var unicast = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        _discovery = discovery;
        _unicast = unicast;
        UnicastPort = ((IPEndPoint)unicast.Client.LocalEndPoint!).Port;
        _cts = new CancellationTokenSource();
        _ = ReceiveLoop(discovery, _cts.Token);
        _ = ReceiveLoop(unicast, _cts.Token);
        _ = AnnounceLoop(_cts.Token);
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _cts!.Cancel();
        _cts = null;
        _discovery?.Dispose();
        _unicast?.Dispose();
        _discovery = _unicast = null;
        lock (_gate) _peers.Clear();
        PeersChanged?.Invoke();
    }

    public void Dispose() => Stop();

    /// <summary>Broadcasts this instance's presence now.</summary>
    public Task AnnounceAsync()
    {
        if (!IsRunning) return Task.CompletedTask;
        var book = BookInfoProvider?.Invoke() ?? (null, null);
        var packet = new LanPacket
        {
            Type = "presence",
            TransferPort = TransferPort,
            UnicastPort = UnicastPort,
            BookId = book.Id,
            BookTitle = book.Title,
            Leading = Leading,
        };
        return SendAsync(packet, new IPEndPoint(BroadcastAddress, DiscoveryPort));
    }

    /// <summary>Sends a packet to one peer's unicast socket, addressed to it.</summary>
    public Task SendToAsync(PeerInfo peer, LanPacket packet)
    {
        packet.To = peer.Id;
        return SendAsync(packet, peer.UnicastEndPoint);
    }

    private async Task SendAsync(LanPacket packet, IPEndPoint target)
    {
        var socket = _unicast;
        if (socket is null) return;
        packet.Id = LocalId;
        packet.Name = LocalName;
        packet.Platform = Platform;
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(packet, Json), target);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            Log?.Invoke($"send to {target}: {ex.Message}");
        }
    }

    private async Task AnnounceLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await AnnounceAsync();
            DropSilentPeers();
            try { await Task.Delay(AnnounceInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void DropSilentPeers()
    {
        List<PeerInfo> gone;
        lock (_gate)
        {
            gone = _peers.Where(p => DateTime.UtcNow - p.LastSeen > PeerTimeout).ToList();
            _peers.RemoveAll(gone.Contains);
        }
        foreach (var p in gone) Log?.Invoke($"{p.Name} left");
        if (gone.Count > 0) PeersChanged?.Invoke();
    }

    private async Task ReceiveLoop(UdpClient socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try { result = await socket.ReceiveAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }

            LanPacket? packet;
            try { packet = JsonSerializer.Deserialize<LanPacket>(result.Buffer, Json); }
            catch (JsonException) { continue; }
            if (packet is null || packet.Magic != LanPacket.CurrentMagic || packet.Id == LocalId) continue;
            if (packet.To is not null && packet.To != LocalId) continue;

            if (packet.Type == "presence") Seen(packet, result.RemoteEndPoint.Address);
            else PacketReceived?.Invoke(packet, result.RemoteEndPoint);
        }
    }

    private void Seen(LanPacket packet, IPAddress from)
    {
        bool added = false;
        lock (_gate)
        {
            var peer = _peers.FirstOrDefault(p => p.Id == packet.Id);
            if (peer is null)
            {
                peer = new PeerInfo { Id = packet.Id };
                _peers.Add(peer);
                added = true;
            }
            peer.Name = packet.Name;
            peer.Address = from;
            peer.Platform = packet.Platform;
            peer.TransferPort = packet.TransferPort;
            peer.UnicastPort = packet.UnicastPort;
            peer.BookId = packet.BookId;
            peer.BookTitle = packet.BookTitle;
            peer.Leading = packet.Leading;
            peer.LastSeen = DateTime.UtcNow;
        }
        if (added) Log?.Invoke($"Found {packet.Name} ({from})");
        PeersChanged?.Invoke();
    }

    /// <summary>This machine's first IPv4 address on a network that is up, or null.</summary>
    public static IPAddress? LocalIPv4() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
}
