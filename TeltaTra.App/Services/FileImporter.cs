using Avalonia.Platform.Storage;
using TeltaTra.Core.Models;

namespace TeltaTra.App.Services;

/// <summary>
/// Files are picked through the OS's own pickers. A picked file with a usable local path can be
/// used in place; otherwise it is copied into the library through the picker's own stream.
/// </summary>
public static class FileImporter
{
    /// <summary>
    /// One list drives both the picker patterns and IsAudio, so they stay in step.
    /// </summary>
    public static readonly string[] AudioExtensions =
        { ".mp3", ".m4a", ".aac", ".wav", ".ogg", ".flac", ".wma", ".opus" };

    public static readonly FilePickerFileType PdfType = new("PDF sheet music")
    {
        Patterns = new[] { "*.pdf" },
        MimeTypes = new[] { "application/pdf" }
    };

    public static readonly FilePickerFileType AudioType = new("Audio files")
    {
        Patterns = AudioExtensions.Select(e => "*" + e).ToArray(),
        MimeTypes = new[] { "audio/*" }
    };

    public static readonly FilePickerFileType BookType = new("TeltaTra book")
    {
        Patterns = new[] { "*.pmbook" },
        // .pmbook is not a registered type, so give the picker types it actually conforms to
        // (ZIP) and keep the all-files fallback, so books are always selectable.
        MimeTypes = new[] { "application/zip", "application/octet-stream", "*/*" }
    };

    /// <summary>
    /// Appended to every PickAsync filter.
    /// </summary>
    public static readonly FilePickerFileType AnyType = new("All files")
    {
        Patterns = new[] { "*" }
    };

    /// <summary>
    /// Matching is by suffix and ignores case, so "Song.PDF" counts.
    /// </summary>
    public static bool IsPdf(string name) => name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
    public static bool IsAudio(string name) => AudioExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));
    public static bool IsBook(string name) => name.EndsWith(".pmbook", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the system's file picker. Always offers All files as well, so a file is never
    /// hidden by an over-strict type filter.
    /// </summary>
    public static async Task<IReadOnlyList<IStorageFile>> PickAsync(string title, bool multiple,
        params FilePickerFileType[] types)
    {
        var storage = AppServices.Storage;
        // No usable storage provider gives an empty list, the same as a cancelled pick.
        if (storage is not { CanOpen: true }) return Array.Empty<IStorageFile>();
        return await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            FileTypeFilter = types.Concat(new[] { AnyType }).ToList()
        });
    }

    /// <summary>
    /// Shows the system's save panel. Starts in the folder of the last save. Returns null when
    /// cancelled.
    /// </summary>
    public static async Task<IStorageFile?> PickSaveAsync(string title, string suggestedName,
        FilePickerFileType type)
    {
        var storage = AppServices.Storage;
        // Without save support this returns null, indistinguishable from a cancelled save.
        if (storage is not { CanSave: true }) return null;
        return await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            SuggestedStartLocation = await SaveStartFolderAsync(storage),
            DefaultExtension = type.Patterns?.FirstOrDefault()?.TrimStart('*'),
            FileTypeChoices = new[] { type },
            ShowOverwritePrompt = true
        });
    }

    /// <summary>
    /// Start the save panel in the folder of the last save, then Documents, then the system's own
    /// Documents folder. Returns null when none resolves, which keeps the default.
    /// </summary>
    private static async Task<IStorageFolder?> SaveStartFolderAsync(IStorageProvider storage)
    {
        // Any failure while resolving a start folder falls back to the picker's default rather
        // than blocking the save.
        try
        {
            var last = AppServices.Settings.LastSaveFolder;
            // A remembered folder that no longer exists is skipped.
            if (!string.IsNullOrEmpty(last) && Directory.Exists(last))
            {
                var folder = await storage.TryGetFolderFromPathAsync(last);
                if (folder != null) return folder;
            }

            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(documents) && Directory.Exists(documents))
            {
                var folder = await storage.TryGetFolderFromPathAsync(documents);
                if (folder != null) return folder;
            }

            return await storage.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
        }
        catch { return null; }
    }

    /// <summary>
    /// Imports a picked file into the library. <paramref name="copy"/> null follows the
    /// platform policy; true always makes a copy, false uses a file with a local path in place.
    /// </summary>
    public static async Task<MediaSource?> ImportAsync(IStorageFile file, bool? copy = null,
        CancellationToken ct = default)
    {
        var local = file.TryGetLocalPath();
        var shouldCopy = copy ?? AppServices.Platform.CopyImportedFiles;
        // Use in place only when the local path exists and no copy is wanted. Otherwise the
        // picker's stream is copied, which also covers files without a local path.
        if (!string.IsNullOrEmpty(local) && File.Exists(local) && !shouldCopy)
            return MediaSource.FromFile(local);

        // The name is prefixed with local time to the second. FileMode.Create replaces any file
        // already at that name.
        var target = Path.Combine(AppServices.LibraryDir, UniqueName(file.Name));
        // Both streams close at the end of this statement, before the copy is registered below.
        await using (var input = await file.OpenReadAsync())
        await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write,
                         FileShare.None, 64 * 1024, true))
            await input.CopyToAsync(output, ct);
        // The entry keeps the picked file's name rather than the timestamped name of the copy.
        var imported = MediaSource.FromFile(target);
        imported.FileName = file.Name;
        return imported;
    }

    /// <summary>Just the path (for .pmbook extraction).</summary>
    public static async Task<string?> ToLocalPathAsync(IStorageFile file, CancellationToken ct = default)
    {
        var local = file.TryGetLocalPath();
        if (!string.IsNullOrEmpty(local) && File.Exists(local)) return local;
        // Goes to TempDir, not the library: the copy only serves as a source to read from.
        var target = Path.Combine(AppServices.TempDir, UniqueName(file.Name));
        await using var input = await file.OpenReadAsync();
        await using var output = File.Create(target);
        await input.CopyToAsync(output, ct);
        return target;
    }

    private static string UniqueName(string name)
    {
        var safe = Core.Packaging.BookPackage.Sanitize(name);
        // Prefix format is yyyyMMdd_HHmmss_ followed by the sanitized name.
        return DateTime.Now.ToString("yyyyMMdd_HHmmss_") + safe;
    }
}
