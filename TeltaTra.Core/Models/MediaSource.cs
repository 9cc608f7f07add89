using System.Text.Json.Serialization;

namespace TeltaTra.Core.Models;

/// <summary>
/// Saved by name through BookJson's enum converter, so renaming a member breaks existing books.
/// </summary>
public enum MediaSourceKind { File, Url, Embedded }

/// <summary>
/// Where a file used by the book lives. The book JSON only ever stores one of
/// these descriptors plus a file name; the bytes themselves are either external
/// (file / url) or inside the .pmbook bundle (embedded).
/// </summary>
public sealed class MediaSource
{
    public MediaSourceKind Kind { get; set; }

    /// <summary>For <see cref="MediaSourceKind.File"/>: absolute path on disk when packaging.</summary>
    public string? Path { get; set; }

    /// <summary>For <see cref="MediaSourceKind.Url"/>: http(s) URL fetched into the cache at prepare time.</summary>
    public string? Url { get; set; }

    /// <summary>For <see cref="MediaSourceKind.Embedded"/>: path inside the bundle archive.</summary>
    public string? EntryName { get; set; }

    /// <summary>Stored for UI and progress reporting.</summary>
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }

    /// <summary>Set once the bytes are available somewhere that plays can read.</summary>
    [JsonIgnore] public string? ResolvedPath { get; set; }

    /// <summary>
    /// Checks the disk on each access, so a file deleted after resolving reads as unresolved.
    /// </summary>
    [JsonIgnore] public bool IsResolved => !string.IsNullOrEmpty(ResolvedPath) && File.Exists(ResolvedPath);

    [JsonIgnore]
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(FileName) ? FileName : Path ?? Url ?? EntryName ?? "(unnamed)";

    public static MediaSource FromFile(string path)
    {
        // A missing file still gives a File source with its full path, but with size 0 and no
        // ResolvedPath.
        var fi = new FileInfo(path);
        return new MediaSource
        {
            Kind = MediaSourceKind.File,
            Path = fi.FullName,
            FileName = fi.Name,
            SizeBytes = fi.Exists ? fi.Length : 0,
            ResolvedPath = fi.Exists ? fi.FullName : null,
        };
    }

    public static MediaSource FromUrl(string url)
    {
        string name = url;
        // An unparsable URL keeps the whole URL as its name. A path ending in "/" gives an empty
        // name, which becomes "download".
        try { name = System.IO.Path.GetFileName(new Uri(url).AbsolutePath); } catch { }
        if (string.IsNullOrWhiteSpace(name)) name = "download";
        return new MediaSource { Kind = MediaSourceKind.Url, Url = url, FileName = name };
    }

    /// <summary>
    /// Copies ResolvedPath too, which a JSON round trip would drop.
    /// </summary>
    public MediaSource Clone() => new()
    {
        Kind = Kind,
        Path = Path,
        Url = Url,
        EntryName = EntryName,
        FileName = FileName,
        SizeBytes = SizeBytes,
        ResolvedPath = ResolvedPath,
    };
}
