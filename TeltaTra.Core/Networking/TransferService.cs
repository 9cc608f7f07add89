using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TeltaTra.Core.Packaging;

namespace TeltaTra.Core.Networking;

/// <summary>
/// Sends and receives .pmbook bundles over TCP. One connection per file:
///
///   Sender → Receiver:  header frame (JSON), then the raw file bytes
///   Receiver → Sender:  reply frame (accepted / declined / failed)
///
/// A third frame type, "request", asks the receiving device to send its
/// currently shared book back (compare &amp; merge). Offers for files that were
/// not asked for go through the application's accept/decline dialog.
/// </summary>
public sealed class TransferService : IDisposable
{
    /// <summary>
    /// Start binds this port unless given another, and Bind steps upward from it when it is busy.
    /// </summary>
    public const int DefaultPort = 47313;

    /// <summary>How many ascending ports to try when the preferred one is busy.</summary>
    public const int PortAttempts = 10;

    private readonly string _localId;
    /// <summary>
    /// Read on each send, so a rename shows up in the next header without restarting the service.
    /// </summary>
    private readonly Func<string> _localName;
    private readonly string _incomingDir;

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    /// <summary>The port actually in use; 0 until <see cref="Start"/> runs.</summary>
    public int Port { get; private set; }

    /// <summary>
    /// The port the user asked for — what gets announced in presence. <see cref="Port"/> can
    /// differ when it was busy or taken from Mac Catalyst's ephemeral range.
    /// </summary>
    public int PreferredPort { get; private set; }

    /// <summary>
    /// Peers we recently asked for a compare, by id and address; <see cref="HandleOfferAsync"/>
    /// removes the entry so request/reply exchanges do not leak here.
    /// </summary>
    private readonly HashSet<(string Id, IPAddress Address)> _expectingFrom = new();

    /// <summary>Asked to accept a book nobody requested; return true to keep it.</summary>
    public Func<TransferOffer, Task<bool>>? OfferHandler { get; set; }

    /// <summary>
    /// Asked for the book we are currently sharing (compare &amp; merge); return its file
    /// path, or null to decline. The service sends the file back to the requester's
    /// transfer port.
    /// </summary>
    public Func<TransferRequest, Task<string?>>? RequestHandler { get; set; }

    /// <summary>A book arrived and is safely on disk in the incoming folder.</summary>
    public event Action<TransferOffer, string>? FileReceived;

    /// <summary>Fraction 0–1 of the file currently being received.</summary>
    public event Action<TransferOffer, double>? ReceiveProgress;

    /// <summary>
    /// Accept and per-connection errors are reported here instead of being thrown from the
    /// background tasks.
    /// </summary>
    public event Action<string>? Log;

    public TransferService(string localId, Func<string> localName, string incomingDir)
    {
        _localId = localId;
        _localName = localName;
        _incomingDir = incomingDir;
    }

    public void Start(int preferredPort = DefaultPort)
    {
        // Calling Start again while running does nothing. Stop clears the listener, so a later
        // Start binds afresh.
        if (_listener is not null) return;
        Directory.CreateDirectory(_incomingDir);
        // Zero means no preference, and Bind goes straight to a port the OS assigns.
        PreferredPort = Math.Clamp(preferredPort, 0, IPEndPoint.MaxPort);
        _cts = new CancellationTokenSource();
        _listener = Bind(PreferredPort);
        // Read back from the socket because Bind may have stepped up or fallen back to an
        // OS-chosen port.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        if (PreferredPort != 0 && Port != PreferredPort)
            Log?.Invoke($"transfer port {PreferredPort} is in use; listening on {Port} instead");
        // Not awaited. The loop ends when _cts is cancelled or the listener is stopped.
        _ = AcceptLoop(_cts.Token);
    }

    /// <summary>
    /// Binds the preferred port, stepping up a few ports while it is taken. Mac Catalyst
    /// keeps its very first connection and listener from the ephemeral range, which used to
    /// stop this process accepting offers on 47313 — so hand to whatever the OS
    /// gives rather than failing. The chosen port is announced and therefore reachable.
    /// </summary>
    private static TcpListener Bind(int preferredPort)
    {
        // Example: 47313 tries 47313–47322. The upper bound stops at 65535, so 65530 tries only
        // six ports.
        if (preferredPort > 0)
            for (int attempt = 0; attempt < PortAttempts && preferredPort + attempt <= IPEndPoint.MaxPort; attempt++)
            {
                var listener = CreateListener(preferredPort + attempt);
                try
                {
                    listener.Start();
                    return listener;
                }
                catch (SocketException)
                {
                    // That port is taken — try the next one.
                    listener.Stop();
                }
            }

        // Port 0 lets the OS pick a free port. It is reached when no port was preferred or every
        // attempt was taken.
        var fallback = CreateListener(0);
        fallback.Start();
        return fallback;
    }

    /// <summary>A listener that owns its port outright — nothing else may bind it.</summary>
    private static TcpListener CreateListener(int port)
    {
        var listener = new TcpListener(IPAddress.Any, port);
        // On Windows, exclusive use keeps other sockets off the port. Elsewhere .NET already lets a
        // restart rebind a port still in TIME_WAIT, and ReuseAddress would also let a second
        // instance share a port that is in use.
        if (OperatingSystem.IsWindows())
            listener.ExclusiveAddressUse = true;
        return listener;
    }

    public void Stop()
    {
        // Cancel before stopping, so the accept loop exits through cancellation instead of logging
        // an error. Connections in progress share this token and are cancelled too.
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
        _cts = null;
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        // Captured locally because Stop sets _listener to null while this loop may still be
        // awaiting.
        var listener = _listener!;
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { Log?.Invoke("accept: " + ex.Message); continue; }
            // Not awaited, so connections are handled concurrently. Each one catches its own
            // exceptions.
            _ = HandleClientAsync(client, ct);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            // Taken before the try so the catch can say which peer failed.
            var from = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            try
            {
                // Every frame is answered before the next is sent, so Nagle batching would only
                // add delay.
                client.NoDelay = true;
                await using var stream = client.GetStream();
                // A JSON null payload deserializes to null and is treated as a bad connection.
                var header = await ReadFrameAsync<TransferHeader>(stream, ct)
                             ?? throw new InvalidDataException("empty header");

                // Types match exactly and case-sensitively. Anything else gets a declining reply.
                if (header.Type == "offer")
                    await HandleOfferAsync(stream, header, from, ct);
                else if (header.Type == "request")
                    await HandleRequestAsync(stream, header, from, ct);
                else
                    await WriteFrameAsync(stream, new TransferReply { Accept = false, Reason = "unknown type" }, ct);
            }
            catch (Exception ex)
            {
                // Every failure ends here. The using block closes the connection and nothing is
                // rethrown.
                Log?.Invoke($"transfer from {from}: {ex.Message}");
            }
        }
    }

    private async Task HandleOfferAsync(NetworkStream stream, TransferHeader header,
                                        IPAddress from, CancellationToken ct)
    {
        var offer = new TransferOffer
        {
            SenderId = header.SenderId,
            SenderName = header.SenderName,
            Title = header.Title,
            FileName = header.FileName,
            Size = header.Size,
            From = from,
        };

        bool accept;
        // Removing the entry means one request admits exactly one offer without the dialog. Later
        // offers from that peer, and offers from another address that give its id, go to
        // OfferHandler again.
        lock (_expectingFrom) offer.WasRequested = _expectingFrom.Remove((header.SenderId, from));
        accept = offer.WasRequested;
        // With no OfferHandler, unrequested offers are declined.
        if (!accept && OfferHandler is not null) accept = await OfferHandler(offer);

        // The sender waits for this reply before it streams any bytes.
        await WriteFrameAsync(stream, new TransferReply { Accept = accept, Reason = accept ? null : "declined" }, ct);
        if (!accept) return;

        // Write to a temp file and move into place only when complete, so a dropped
        // connection can never leave a truncated book that looks valid.
        var target = Path.Combine(_incomingDir,
            BookPackage.Sanitize(string.IsNullOrWhiteSpace(header.FileName) ? "book.pmbook" : header.FileName));
        // The temp file sits beside the target, so File.Move stays on one volume. Its name is this
        // receive's own, as two books of the same name can arrive at once.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".part";

        try
        {
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write,
                                                     FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                // Exactly header.Size bytes are read. A size of zero or less skips the loop and
                // yields an empty file.
                long remaining = header.Size;
                long done = 0;
                while (remaining > 0)
                {
                    // Never asks for more than remains, so nothing after the declared size is
                    // consumed.
                    int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct);
                    if (read <= 0) throw new EndOfStreamException("sender closed the connection early");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    remaining -= read;
                    done += read;
                    // Raised from the receive task once per chunk, not on any particular thread.
                    ReceiveProgress?.Invoke(offer, header.Size > 0 ? (double)done / header.Size : 1);
                }
            }
            // The free name is chosen only now, so a book of the same name that landed meanwhile is
            // kept.
            target = UniquePath(target);
            File.Move(temp, target);
        }
        catch
        {
            // A failed delete is swallowed so the original exception is the one rethrown and
            // logged.
            try { File.Delete(temp); } catch { }
            throw;
        }

        // SendFileAsync waits for this Ok frame. It is sent only after the move succeeded.
        await WriteFrameAsync(stream, new TransferReply { Ok = true }, ct);
        FileReceived?.Invoke(offer, target);
    }

    /// <summary>
    /// A peer asked for the book we are sharing (compare &amp; merge). Ask the
    /// application for its current file, acknowledge, then send that file back over
    /// a new connection — the requester is listening on its own transfer port for
    /// the reply.
    /// </summary>
    private async Task HandleRequestAsync(NetworkStream stream, TransferHeader header,
                                          IPAddress from, CancellationToken ct)
    {
        var req = new TransferRequest
        {
            SenderId = header.SenderId,
            SenderName = header.SenderName,
            From = from,
            SenderTransferPort = header.SenderTransferPort,
        };

        // With no RequestHandler, every request is declined.
        string? path = RequestHandler is not null ? await RequestHandler(req) : null;
        // A path that no longer exists is declined here rather than failing later in
        // SendFileAsync.
        bool accept = !string.IsNullOrEmpty(path) && File.Exists(path);
        await WriteFrameAsync(stream, new TransferReply { Accept = accept, Reason = accept ? null : "declined" }, ct);
        if (!accept) return;

        // Send on our own connection, so the requester can close this one the moment the
        // acknowledgement arrives.
        _ = Task.Run(async () =>
        {
            try
            {
                // Sent to the port the requester declared. CancellationToken.None lets it finish
                // even after this connection closes or Stop runs.
                await SendFileAsync(from, header.SenderTransferPort, path!,
                                    Path.GetFileNameWithoutExtension(path!), null, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log?.Invoke("reply send failed: " + ex.Message);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Sends one file. Resolves once the receiver has the whole file safely on disk,
    /// returns false when declined, or throws (network error, cancellation).
    /// </summary>
    public async Task<bool> SendFileAsync(IPAddress address, int port, string filePath,
                                          string title, IProgress<double>? progress, CancellationToken ct)
    {
        // The length is read once. The header promises this size, and the receiver reads exactly
        // that many bytes.
        var fi = new FileInfo(filePath);

        using var client = new TcpClient { NoDelay = true };
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Only connecting is limited to 10 seconds. The linked source is disposed before the
            // transfer begins.
            connectCts.CancelAfter(TimeSpan.FromSeconds(10));
            await client.ConnectAsync(address, port, connectCts.Token);
        }
        await using var stream = client.GetStream();

        await WriteFrameAsync(stream, new TransferHeader
        {
            Type = "offer",
            SenderId = _localId,
            SenderName = _localName(),
            Title = title,
            FileName = fi.Name,
            Size = fi.Length,
            SenderTransferPort = Port,
        }, ct);

        // Five minutes, because the receiver may be waiting on its user's accept dialog.
        var reply = await ReadFrameAsync<TransferReply>(stream, ct, TimeSpan.FromMinutes(5));
        // On decline, no file bytes are sent.
        if (reply is null || !reply.Accept) return false;

        await using (var input = File.OpenRead(filePath))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                progress?.Report(fi.Length > 0 ? (double)done / fi.Length : 1);
            }
        }
        await stream.FlushAsync(ct);

        // Wait for the receiver to confirm the file is safely on disk. This can take a
        // while on a slow device, so allow generous time before giving up on a connection
        // that otherwise looks healthy.
        var confirm = await ReadFrameAsync<TransferReply>(stream, ct, TimeSpan.FromMinutes(2));
        // A missing confirm, or one without Ok, counts as failure.
        return confirm?.Ok ?? false;
    }

    /// <summary>
    /// Asks a peer to send the book it is sharing right now, so this device can
    /// compare and merge with it. Returns once the peer has accepted — the received
    /// book reaches you through <see cref="FileReceived"/> like any other transfer.
    /// </summary>
    public async Task<bool> RequestBookAsync(string peerId, IPAddress address, int port, CancellationToken ct)
    {
        // Registered before connecting, because the peer's answering offer can arrive on another
        // connection before this method returns.
        lock (_expectingFrom) _expectingFrom.Add((peerId, address));
        try
        {
            using var client = new TcpClient();
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connectCts.CancelAfter(TimeSpan.FromSeconds(10));
                await client.ConnectAsync(address, port, connectCts.Token);
            }
            await using var stream = client.GetStream();

            await WriteFrameAsync(stream, new TransferHeader
            {
                Type = "request",
                SenderId = _localId,
                SenderName = _localName(),
                SenderTransferPort = Port,
            }, ct);

            // The peer's application may take a while to pick a book, so allow the
            // acknowledgement plenty of time.
            var reply = await ReadFrameAsync<TransferReply>(stream, ct, TimeSpan.FromMinutes(5));
            // On acceptance the entry stays until HandleOfferAsync consumes it when the book
            // arrives.
            bool accepted = reply?.Accept ?? false;
            if (!accepted)
                lock (_expectingFrom) _expectingFrom.Remove((peerId, address));
            return accepted;
        }
        catch
        {
            // Cleared on failure so a later unrequested offer from this peer still goes through
            // the dialog.
            lock (_expectingFrom) _expectingFrom.Remove((peerId, address));
            throw;
        }
    }

    /// <summary>
    /// Example: if "Set.pmbook" exists, the result is "Set (2).pmbook", then "Set (3).pmbook",
    /// until a name is free.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path) ?? "";
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            string candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    // ---------- framing ----------  [length int32][JSON utf8]

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A frame is a 4-byte little-endian length followed by that many UTF-8 JSON bytes. Null
    /// properties are omitted, such as Reason on an accepted reply.
    /// </summary>
    private static async Task WriteFrameAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var len = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(len, payload.Length);
        await stream.WriteAsync(len, ct);
        await stream.WriteAsync(payload, ct);
        await stream.FlushAsync(ct);
    }

    private static async Task<T?> ReadFrameAsync<T>(Stream stream, CancellationToken ct,
                                                    TimeSpan? timeout = null)
    {
        // A peer that connects and then says nothing would otherwise hold this open forever.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // 30 seconds unless the caller allows longer for a user decision.
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));

        var len = new byte[4];
        // Throws EndOfStreamException if the peer closes partway through a frame.
        await stream.ReadExactlyAsync(len, cts.Token);
        int n = BinaryPrimitives.ReadInt32LittleEndian(len);
        // The 1 << 20 (1,048,576-byte) cap keeps a corrupt length from allocating a huge buffer.
        if (n <= 0 || n > 1 << 20) throw new InvalidDataException("bad frame size");
        var payload = new byte[n];
        await stream.ReadExactlyAsync(payload, cts.Token);
        return JsonSerializer.Deserialize<T>(payload, Json);
    }

    /// <summary>
    /// Only stops listening. Replies started by HandleRequestAsync run on CancellationToken.None
    /// and keep going.
    /// </summary>
    public void Dispose() => Stop();
}
