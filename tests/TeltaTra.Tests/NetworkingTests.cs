/*
 * Tests TransferService peers talking over loopback, LanBus dropping packets that are not meant
 * for it, and SyncMath's playback plans. Each transfer service gets its own incoming folder, so a
 * test can check exactly which files were received. The LanBus tests share the App collection,
 * which keeps them from running alongside the App tests.
 */
using System.Net;
using TeltaTra.Core.Networking;
using Xunit;

namespace TeltaTra.Tests;

public class TransferServiceTests
{
    private static (TransferService Service, string Incoming) Start(string id, int port = 0)
    {
        string incoming = TestApp.NewFolder();
        var service = new TransferService(id, () => "Device " + id, incoming);
        service.Start(port);
        return (service, incoming);
    }

    private static string Book()
    {
        string path = Path.Combine(TestApp.NewFolder(), "Set list.pmbook");
        // Casting to byte wraps, so the 1000 bytes run 0 to 255 and then start again from 0.
        File.WriteAllBytes(path, Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
        return path;
    }

    [Fact]
    public async Task Requested_book_skips_the_dialog_exactly_once()
    {
        var (asker, _) = Start("asker");
        var (owner, _) = Start("owner");
        string book = Book();
        // The owner answers any book request with this path.
        owner.RequestHandler = _ => Task.FromResult<string?>(book);
        int dialogs = 0;
        // Counts offer dialogs and always declines, so an offer that gets through without a dialog
        // shows up as a received file.
        asker.OfferHandler = _ => { dialogs++; return Task.FromResult(false); };
        var received = new TaskCompletionSource<TransferOffer>();
        asker.FileReceived += (o, _) => received.TrySetResult(o);

        Assert.True(await asker.RequestBookAsync("owner", IPAddress.Loopback, owner.Port, CancellationToken.None));
        Assert.True((await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).WasRequested);
        // A second, unrequested offer from the same device goes through the dialog again.
        Assert.False(await owner.SendFileAsync(IPAddress.Loopback, asker.Port, book, "again", null, CancellationToken.None));
        Assert.Equal(1, dialogs);

        // While a request to the owner at another address waits, a device at this address that
        // gives the owner's id is asked about like any other.
        var answer = new TaskCompletionSource<string?>();
        // The answer is held back so the next request stays pending while the other device sends.
        owner.RequestHandler = _ => answer.Task;
        var (other, _) = Start("owner");
        var pending = asker.RequestBookAsync("owner", IPAddress.Parse("127.0.0.2"), owner.Port, CancellationToken.None);
        Assert.False(await other.SendFileAsync(IPAddress.Loopback, asker.Port, book, "other", null, CancellationToken.None));
        Assert.Equal(2, dialogs);
        // A null answer means no book, so the pending request returns false.
        answer.SetResult(null);
        Assert.False(await pending);
        asker.Dispose(); owner.Dispose(); other.Dispose();
    }

    [Fact]
    public async Task Connection_dropped_mid_file_leaves_no_file()
    {
        var (receiver, incoming) = Start("b");
        receiver.OfferHandler = _ => Task.FromResult(true);
        // A raw client speaks the protocol by hand: a 4-byte header length, then the JSON offer
        // promising 100000 bytes.
        using (var client = new System.Net.Sockets.TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, receiver.Port);
            var stream = client.GetStream();
            byte[] header = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new { type = "offer", senderId = "x", senderName = "X", fileName = "cut.pmbook", size = 100_000 });
            await stream.WriteAsync(BitConverter.GetBytes(header.Length));
            await stream.WriteAsync(header);
            // The 4-byte reply length is the sign that the offer was accepted.
            await stream.ReadExactlyAsync(new byte[4]);     // the reply's length: accepted
            // Only 5000 of the promised bytes are sent before the using block closes the
            // connection.
            await stream.WriteAsync(new byte[5000]);
        }
        // This gives the receiver time to notice the cut before the folder is checked.
        await Task.Delay(500);
        Assert.Empty(Directory.GetFiles(incoming));
        receiver.Dispose();
    }

    [Fact]
    public void Busy_preferred_port_steps_up()
    {
        // Both services prefer port 47613; the second finds it taken and takes a higher port below
        // 47613 + PortAttempts.
        var (first, _) = Start("a", 47613);
        var (second, _) = Start("b", 47613);
        Assert.Equal(47613, second.PreferredPort);
        Assert.True(second.Port > first.Port && second.Port < 47613 + TransferService.PortAttempts);
        first.Dispose(); second.Dispose();
    }
}

/// <summary>Beside the App tests, whose device would otherwise hear these buses.</summary>
[Collection("App")]
public class LanBusTests
{
    private static LanBus Bus(string id)
    {
        var bus = new LanBus(id, "Bus " + id)
        {
            BroadcastAddress = IPAddress.Parse("127.255.255.255"),
        };
        bus.Start();
        return bus;
    }

    private static async Task<PeerInfo?> WaitForPeer(LanBus bus, string id, int ms = 5000)
    {
        for (int waited = 0; waited < ms; waited += 50)
        {
            if (bus.Peers.FirstOrDefault(p => p.Id == id) is { } peer) return peer;
            await Task.Delay(50);
        }
        return null;
    }

    [Fact]
    public async Task Packets_for_another_peer_or_with_a_wrong_magic_are_ignored()
    {
        // Fresh GUID ids keep packets from other buses or runs from matching these peers.
        string a = Guid.NewGuid().ToString("N"), b = Guid.NewGuid().ToString("N");
        using var busA = Bus(a);
        using var busB = Bus(b);
        // SendToAsync needs B's address and unicast port, which A only learns from B's
        // announcements.
        var peerB = await WaitForPeer(busA, b);
        var got = new List<string>();
        busB.PacketReceived += (p, _) => { lock (got) got.Add(p.Type); };

        // Three sends go to B's address: one addressed to B, one to another id and one with a
        // different magic; only the first may arrive.
        await busA.SendToAsync(peerB!, new LanPacket { Type = "mine" });
        await busA.SendToAsync(new PeerInfo { Id = "someone-else", Address = peerB!.Address, UnicastPort = peerB.UnicastPort },
            new LanPacket { Type = "theirs" });
        await busA.SendToAsync(peerB, new LanPacket { Type = "old", Magic = "PMUS0" });
        // The wait gives the two ignored packets time to arrive if they were going to.
        await Task.Delay(500);

        lock (got) Assert.Equal(new[] { "mine" }, got);
    }
}

public class SyncMathTests
{
    [Fact]
    public void Plans_follow_the_leader()
    {
        // A paused leader gives Pause at its own position, 4000, with no delay.
        var paused = SyncMath.Plan(new SyncState { IsPlaying = false, PositionMs = 4000 }, 1000, 2000, 60000);
        Assert.Equal(new SyncPlan(SyncAction.Pause, 4000, 0), paused);

        // The leader starts at 3000 when its clock reads 2700 and ours reads 2000, so StartAt 3000
        // with a delay of 2700 − 2000 = 700.
        var ahead = SyncMath.Plan(new SyncState { IsPlaying = true, PositionMs = 3000 }, 2700, 2000, 60000);
        Assert.Equal(new SyncPlan(SyncAction.StartAt, 3000, 700), ahead);

        // SyncState's own example: 12000 ms at leader time 5000 is 12500 at 5500.
        var behind = SyncMath.Plan(new SyncState { IsPlaying = true, PositionMs = 12000 }, 5000, 5500, 60000);
        Assert.Equal(new SyncPlan(SyncAction.PlayFrom, 12500, 0), behind);

        // 9800 + (1000 − 0) = 10800 is clamped to the length 10000; with a length of 0 no clamp is
        // applied and 10800 stands.
        Assert.Equal(10000, SyncMath.Plan(new SyncState { IsPlaying = true, PositionMs = 9800 }, 0, 1000, 10000).PositionMs);
        Assert.Equal(10800, SyncMath.Plan(new SyncState { IsPlaying = true, PositionMs = 9800 }, 0, 1000, 0).PositionMs);
    }
}
