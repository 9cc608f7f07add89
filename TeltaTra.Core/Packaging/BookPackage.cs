using System.IO.Compression;
using TeltaTra.Core.Models;

namespace TeltaTra.Core.Packaging;

/// <summary>
/// A book is a single ".pmbook" file: a ZIP containing a book.json manifest and its media/documents.
/// </summary>
public static class BookPackage
{
    public const string Extension = ".pmbook";
    public const string ManifestEntry = "book.json";
    public const string MediaFolder = "media/";

    /// <summary>
    /// Write the book to <paramref name="path"/>. Media with a local file is embedded when
    /// <paramref name="embedMedia"/> is true or when it was already embedded.
    /// </summary>
    /// <remarks>
    /// The package is assembled in a temporary folder and moved into place once it is fully written.
    /// If the target folder refuses the write, an <see cref="IOException"/> explains why; the
    /// temporary file is always removed.
    /// </remarks>
    public static async Task SaveAsync(
        Book book,
        string path,
        bool embedMedia,
        IProgress<(string message, double fraction)>? progress = null,
        CancellationToken ct = default,
        string? tempDir = null)
    {
        path = Path.GetFullPath(path);
        string? parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);
        tempDir = string.IsNullOrEmpty(tempDir) ? Path.GetTempPath() : tempDir;
        Directory.CreateDirectory(tempDir);

        // A fresh name per call lets several saves share one temporary folder without overwriting
        // each other's output.
        string temp = Path.Combine(tempDir, "save_" + Guid.NewGuid().ToString("N") + Extension);
        Book copy = BookJson.Clone(book);
        copy.Modified = DateTimeOffset.Now;

        // Pair up originals and copies by index so ResolvedPath (not serialized) is visible.
        var originals = book.AllMediaSources().ToList();
        // Both lists must enumerate sources in the same order and count, because index i pairs
        // each clone with the original whose ResolvedPath it uses.
        var clones = copy.AllMediaSources().ToList();

        try
        {
            await using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false))
            {
                // Names are compared case-insensitively, so "Take.mp3" and "take.mp3" get
                // different entries and cannot collide when extracted to a case-insensitive file
                // system.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < clones.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    MediaSource src = clones[i];
                    string? resolved = originals[i].ResolvedPath;
                    bool hasLocalFile = !string.IsNullOrEmpty(resolved) && File.Exists(resolved);
                    // Media that is already embedded stays embedded even when embedMedia is false,
                    // as long as its bytes are still on disk.
                    bool wantEmbed = embedMedia || src.Kind == MediaSourceKind.Embedded;

                    if (wantEmbed && hasLocalFile)
                    {
                        // A second "take.mp3" becomes "take_1.mp3", and a blank name at index 3
                        // becomes "media3".
                        string entryName = MediaFolder + UniqueName(used, i, src.FileName);
                        progress?.Report((src.FileName, (double)i / Math.Max(1, clones.Count)));
                        // PDFs get light compression. Every other file, such as a recording, is
                        // stored as-is.
                        var entry = zip.CreateEntry(entryName,
                            src.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                                ? CompressionLevel.Fastest : CompressionLevel.NoCompression);
                        await using (Stream es = entry.Open())
                        await using (var input = File.OpenRead(resolved!))
                            await input.CopyToAsync(es, ct);
                        // The clone now points at the entry instead of a local path. Only the
                        // clone's sources are rewritten; originals are only read.
                        src.Kind = MediaSourceKind.Embedded;
                        src.EntryName = entryName;
                        src.Path = null;
                        src.SizeBytes = new FileInfo(resolved!).Length;
                    }
                    else if (src.Kind == MediaSourceKind.Embedded)
                    {
                        // No media bytes available (embedding was removed and no cached file known).
                        // Keep the original reference instead of dangling.
                        src.EntryName = null;
                        // This source falls back to a plain file reference. An existing Path wins;
                        // otherwise the last known resolved path, which may be null.
                        src.Kind = MediaSourceKind.File;
                        src.Path ??= resolved;
                    }
                }

                // The manifest is written after the loop so it records the rewritten entry names
                // and kinds.
                var manifest = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal);
                await using (Stream ms = manifest.Open())
                {
                    await using var writer = new StreamWriter(ms);
                    await writer.WriteAsync(BookJson.Serialize(copy));
                }
            }

            // The archive was disposed when the using block closed, so the temporary file is
            // complete here.
            if (!File.Exists(temp))
                throw new IOException("The book could not be written to the temporary folder \"" + tempDir + "\".");
            // The size is kept so the moved file can be checked against it.
            long written = new FileInfo(temp).Length;

            progress?.Report(("done", 0.98));
            MoveIntoPlace(temp, path);
            // -1 for a missing target always mismatches. A missing or differently sized file is
            // reported as a refused write.
            long landed = File.Exists(path) ? new FileInfo(path).Length : -1;
            if (landed != written)
                throw new IOException(ProtectedFolderMessage(path));
        }
        finally
        {
            // Removal runs whether the save succeeded, failed or was cancelled. A failed delete is
            // ignored so it cannot hide the original exception.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
        progress?.Report(("done", 1));
    }

    /// <summary>
    /// Move an already assembled file to its final place, falling back to copy+delete where rename
    /// is refused. Used when a command's temporary output cannot be written beside its library.
    /// </summary>
    public static void MoveFile(string source, string target)
    {
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        // Linux file names differ by case, so there a change of case alone is a move.
        if (string.Equals(source, target, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
            return;
        // The size is read before the move, because the source may be gone afterwards.
        long expected = new FileInfo(source).Length;
        string? folder = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        MoveIntoPlace(source, target);
        long landed = File.Exists(target) ? new FileInfo(target).Length : -1;
        if (landed != expected)
            throw new IOException(ProtectedFolderMessage(target));
        // After the copy fallback the source still exists, so it is removed here on a best-effort
        // basis.
        if (File.Exists(source))
        {
            try { File.Delete(source); } catch { }
        }
    }

    /// <summary>Move a finished file over its target, retrying briefly and falling back to copy.</summary>
    private static void MoveIntoPlace(string temp, string path)
    {
        Exception? lastRefusal = null;
        // Four attempts sleep 150, 300, 450 and 600 ms, about 1.5 s in all, before copying is
        // tried.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try { File.Move(temp, path, overwrite: true); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The most recent refused move's message is the one appended if the copy also fails.
                lastRefusal = ex;
                Thread.Sleep(150 * (attempt + 1));
            }
        }
        // When moving keeps being refused, copy the finished file instead.
        try { File.Copy(temp, path, overwrite: true); }
        catch (Exception ex) { throw new IOException(ProtectedFolderMessage(path) + " (" + (lastRefusal ?? ex).Message + ")", ex); }
    }

    /// <summary>A message for library folders that refuse the write, with a way around on Windows.</summary>
    private static string ProtectedFolderMessage(string path)
    {
        string folder = Path.GetDirectoryName(path) ?? path;
        string advice = OperatingSystem.IsWindows()
            ? " On Windows this usually means \"Controlled folder access\" (Windows Security → Virus & threat protection → Ransomware protection) is blocking TeltaTra. Allow the app there, or save to a folder that is not protected, such as Downloads."
            : " Check that you have permission to write to that folder.";
        return "The book could not be saved to \"" + folder + "\"." + advice;
    }

    /// <summary>Read only the manifest (for previews). NormalizeSongs is NOT called here.</summary>
    public static Book ReadManifest(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var manifest = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("Not a TeltaTra book (book.json missing).");
        using var reader = new StreamReader(manifest.Open());
        return BookJson.Deserialize(reader.ReadToEnd());
    }

    /// <summary>Read the book and extract embedded media to the cache; URL sources already in the cache resolve.</summary>
    public static async Task<Book> LoadAsync(string path, string cacheRoot, CancellationToken ct = default)
    {
        using var zip = ZipFile.OpenRead(path);
        var manifest = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("Not a TeltaTra book (book.json missing).");
        Book book;
        using (var reader = new StreamReader(manifest.Open()))
            book = BookJson.Deserialize(await reader.ReadToEndAsync(ct));

        // Each book extracts into its own cache folder. The id is sanitized so it cannot add path
        // separators or name the cache folder itself or its parent.
        string bookCache = Path.GetFullPath(Path.Combine(cacheRoot, Sanitize(book.Id)));
        string packageDir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";

        foreach (MediaSource src in book.AllMediaSources())
        {
            ct.ThrowIfCancellationRequested();
            switch (src.Kind)
            {
                case MediaSourceKind.Embedded:
                    if (!string.IsNullOrEmpty(src.EntryName))
                    {
                        var entry = zip.GetEntry(src.EntryName);
                        string target = Path.GetFullPath(Path.Combine(bookCache, src.EntryName.Replace('/', Path.DirectorySeparatorChar)));
                        // An entry name that resolves outside the book's cache folder, for example
                        // through "..", is not extracted, and the source stays unresolved.
                        if (entry != null && IsInsideFolder(bookCache, target))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            var fi = new FileInfo(target);
                            // A cached file of the same length is reused without extracting it
                            // again.
                            if (!fi.Exists || fi.Length != entry.Length)
                            {
                                await using Stream es = entry.Open();
                                await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                                await es.CopyToAsync(output, ct);
                            }
                            src.ResolvedPath = target;
                            src.SizeBytes = entry.Length;
                        }
                    }
                    break;
                case MediaSourceKind.File:
                    // An absolute Path is tried first, then a file with the same name beside the
                    // package.
                    if (!string.IsNullOrEmpty(src.Path) && File.Exists(src.Path))
                        src.ResolvedPath = src.Path;
                    else if (!string.IsNullOrEmpty(src.FileName) && File.Exists(Path.Combine(packageDir, src.FileName)))
                        src.ResolvedPath = Path.Combine(packageDir, src.FileName);
                    break;
                case MediaSourceKind.Url:
                    // URL sources are never downloaded here; they resolve only if an earlier
                    // download is cached.
                    string cached = MediaResolver.CachePathFor(cacheRoot, src);
                    if (File.Exists(cached))
                        src.ResolvedPath = cached;
                    break;
            }
        }

        // This runs after media resolution, unlike ReadManifest, which skips it.
        book.NormalizeSongs();
        return book;
    }

    private static bool IsInsideFolder(string folder, string fullPath)
    {
        // A trailing separator is added so "/cache/book" does not accept "/cache/bookX/a.mp3".
        string root = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private static string UniqueName(HashSet<string> used, int index, string fileName)
    {
        string safe = Sanitize(string.IsNullOrWhiteSpace(fileName) ? $"media{index}" : fileName);
        string candidate = safe;
        int n = 1;
        while (!used.Add(candidate))
            candidate = $"{Path.GetFileNameWithoutExtension(safe)}_{n++}{Path.GetExtension(safe)}";
        return candidate;
    }

    public static string Sanitize(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Both slash kinds are always replaced, whatever the platform. A name left blank,
        // whitespace-only or of dots alone (".", "..", which name a folder or its parent) becomes
        // "file".
        string cleaned = new(name.Select(c => invalid.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
        string trimmed = cleaned.Trim();
        return trimmed.All(c => c == '.') ? "file" : trimmed;
    }
}
