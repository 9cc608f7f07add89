using System.Net;

namespace TeltaTra.Core.Networking;

/// <summary>The first frame of every transfer connection: an offer of a file or a request for one.</summary>
public sealed class TransferHeader
{
    /// <summary>"offer" or "request".</summary>
    public string Type { get; set; } = "";
    public string SenderId { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string Title { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Where the sender listens, so a requested book can be sent back.</summary>
    public int SenderTransferPort { get; set; }
}

/// <summary>The receiver's answer: Accept before the bytes, Ok once the file is on disk.</summary>
public sealed class TransferReply
{
    public bool Accept { get; set; }
    public string? Reason { get; set; }
    public bool Ok { get; set; }
}

/// <summary>A book another device wants to send here.</summary>
public sealed class TransferOffer
{
    public string SenderId { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string Title { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public IPAddress From { get; set; } = IPAddress.None;
    /// <summary>True when this device asked for the book, so no dialog is needed.</summary>
    public bool WasRequested { get; set; }
}

/// <summary>Another device asks for the book this device is sharing.</summary>
public sealed class TransferRequest
{
    public string SenderId { get; set; } = "";
    public string SenderName { get; set; } = "";
    public IPAddress From { get; set; } = IPAddress.None;
    public int SenderTransferPort { get; set; }
}
