namespace TeltaTra.Core.Models;

/// <summary>
/// A PDF that contributes pages to the book. The source is either the
/// <c>source/</c> folder inside a local bundle or an HTTP(S) URL.
/// </summary>
public sealed class PdfDocumentRef
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public MediaSource Source { get; set; } = new();
    /// <summary>
    /// Book sums these counts to map global page numbers onto documents.
    /// </summary>
    public int PageCount { get; set; }
}
