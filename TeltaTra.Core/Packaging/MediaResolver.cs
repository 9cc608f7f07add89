using TeltaTra.Core.Models;

namespace TeltaTra.Core.Packaging;

/// <summary>
/// Makes a MediaSource present on this computer: uses a local file or downloads a URL into the cache.
/// </summary>
public static class MediaResolver
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static string CachePathFor(string cacheRoot, MediaSource src)
    {
        // The key is the first 16 hex characters (8 bytes) of SHA-1 over the URL, or over the file
        // name when there is no URL. The same address always maps to the same cache file.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(src.Url ?? src.FileName)))[..16];
        return Path.Combine(cacheRoot, "downloads", key + "_" + BookPackage.Sanitize(src.FileName));
    }

    /// <summary>Ensure src.ResolvedPath points at an existing local file. Returns false if impossible.</summary>
    public static async Task<bool> EnsureResolvedAsync(MediaSource src, string cacheRoot, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (src.IsResolved)
            return true;
        // Embedded sources return false here; they resolve only when the package is loaded.
        switch (src.Kind)
        {
            case MediaSourceKind.File:
                if (!string.IsNullOrEmpty(src.Path) && File.Exists(src.Path))
                {
                    src.ResolvedPath = src.Path;
                    return true;
                }
                return false;
            case MediaSourceKind.Url:
                if (string.IsNullOrEmpty(src.Url)) return false;
                string target = CachePathFor(cacheRoot, src);
                if (File.Exists(target))
                {
                    src.ResolvedPath = target;
                    return true;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Data goes to a ".part" file and is moved into place only when complete, so the
                // File.Exists check above never accepts a partial download.
                string temp = target + ".part";
                try
                {
                    // Reading stops at the headers so the body is streamed in 64 KB chunks instead
                    // of being buffered whole.
                    using var response = await Http.GetAsync(src.Url, HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();
                    // The content type is checked before anything is written, so a web page never
                    // reaches the cache.
                    if (IsWebPage(response.Content.Headers.ContentType?.MediaType))
                        throw new InvalidDataException(
                            src.Url + " is a web page, not an audio or PDF file. TeltaTra needs a direct link to the file itself (for example https://example.com/song.mp3).");
                    // -1 means the server sent no length; no progress is reported then.
                    long total = response.Content.Headers.ContentLength ?? -1;
                    await using (var input = await response.Content.ReadAsStreamAsync(ct))
                    await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long done = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, ct)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), ct);
                            done += read;
                            // For example, 32 MB done of 64 MB reports 0.5.
                            if (total > 0)
                                progress?.Report((double)done / total);
                        }
                    }
                }
                catch
                {
                    // The partial file is deleted on any failure, including cancellation, and the
                    // original exception is rethrown.
                    try { File.Delete(temp); } catch { }
                    throw;
                }
                File.Move(temp, target, overwrite: true);
                src.ResolvedPath = target;
                src.SizeBytes = new FileInfo(target).Length;
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when a downloaded link delivered a web page instead of media — usually a sharing page
    /// rather than a link to the file itself.
    /// </summary>
    public static bool IsWebPage(string? mediaType) =>
        mediaType != null &&
        (mediaType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) ||
         mediaType.StartsWith("application/xhtml", StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the URL or file name carries an audio-file extension.</summary>
    public static bool HasAudioExtension(string? name) =>
        !string.IsNullOrEmpty(name) &&
        AudioExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    public static readonly string[] AudioExtensions =
        { ".mp3", ".m4a", ".aac", ".wav", ".ogg", ".flac", ".wma", ".opus" };

    /// <summary>
    /// Result of looking at a recording address before it is added to a book. The address is examined
    /// (a lightweight request for the headers only) so that the right screen and player can be chosen.
    /// </summary>
    public sealed record UrlProbe(
        bool IsAudio,
        string? ContentType,
        string FileName,
        long SizeBytes,
        string? Problem);

    /// <summary>
    /// Find out what an address points at before accepting it as a recording: an audio file, a web
    /// page, or something unreachable. Soundslice addresses are rejected outright — they only expose
    /// the audio inside their own website, so a slice link is not a recording file.
    /// </summary>
    public static async Task<UrlProbe> ProbeUrlAsync(string url, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return new UrlProbe(false, null, "", 0, "Enter a complete http:// or https:// address.");

        string pathName = "";
        // A path that cannot be parsed leaves the name blank.
        try { pathName = Path.GetFileName(uri.AbsolutePath); } catch { }

        if (uri.Host.EndsWith("soundslice.com", StringComparison.OrdinalIgnoreCase))
            return new UrlProbe(false, null, pathName, 0,
                "Soundslice plays its audio inside the Soundslice website only; a slice link does not give access to the recording. If you have the rights to the audio, download or export it from Soundslice and add the MP3 file instead.");

        HttpResponseMessage? response = null;
        try
        {
            try
            {
                // HEAD is tried first. A non-success status or a request error discards the
                // response and leads to the GET below.
                using var head = new HttpRequestMessage(HttpMethod.Head, uri);
                response = await Http.SendAsync(head, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    response.Dispose();
                    response = null;
                }
            }
            catch (HttpRequestException)
            {
                response = null;
            }
            // Many servers refuse HEAD; fall back to GET with headers only.
            response ??= await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);

            if (!response.IsSuccessStatusCode)
                return new UrlProbe(false, null, pathName, 0, $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");

            string? type = response.Content.Headers.ContentType?.MediaType;
            // Unknown length is 0 here, unlike the -1 used while downloading.
            long size = response.Content.Headers.ContentLength ?? 0;
            // The encoded filename* parameter wins over the plain, possibly quoted, filename.
            // After that come the last path segment, then "recording".
            string? name = response.Content.Headers.ContentDisposition?.FileNameStar
                          ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
            if (string.IsNullOrWhiteSpace(name)) name = pathName;
            if (string.IsNullOrWhiteSpace(name)) name = "recording";

            if (IsWebPage(type))
                return new UrlProbe(false, type, name, size,
                    "This address is a web page, not an audio file. TeltaTra needs a direct link to the MP3 itself (for example https://example.com/song.mp3).");

            // Either signal is enough, so a generic binary type with an ".mp3" name passes.
            bool audio = (type != null && type.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)) ||
                         HasAudioExtension(name);
            if (!audio)
                return new UrlProbe(false, type, name, size,
                    "The address does not look like an audio file (type: " + (type ?? "unknown") + ").");

            // Give the cached copy a sensible extension when the name has none.
            if (!HasAudioExtension(name))
                name += type switch
                {
                    "audio/mpeg" or "audio/mp3" => ".mp3",
                    "audio/mp4" or "audio/m4a" or "audio/x-m4a" => ".m4a",
                    "audio/ogg" => ".ogg",
                    "audio/wave" or "audio/wav" or "audio/x-wav" => ".wav",
                    "audio/flac" or "audio/x-flac" => ".flac",
                    "audio/aac" => ".aac",
                    _ => ".mp3"
                };
            return new UrlProbe(true, type, name, size, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new UrlProbe(false, null, pathName, 0, "The address could not be reached: " + ex.Message);
        }
        finally
        {
            response?.Dispose();
        }
    }
}
