using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TeltaTra.Core.Models;
using TeltaTra.Core.Pdf;

namespace TeltaTra.App.Services;

/// <summary>
/// PDF page to Avalonia bitmap, with an LRU page cache for instant navigation through the
/// book. Rendering runs off the UI thread.
/// </summary>
public sealed class PageRenderer : IDisposable
{
    /// <summary>
    /// One lock guards _docs, _cache, _cacheBytes and _tick.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, PdfDocument> _docs = new();
    // Key -> (bitmap, byte cost, lastUse). lastUse is a counter.
    private readonly Dictionary<string, (Bitmap Bitmap, long Bytes, long Used)> _cache = new();
    /// <summary>
    /// _cacheBytes is the sum of entry Bytes. _tick rises on every store or hit, so the lowest Used
    /// is the least recently used.
    /// </summary>
    private long _cacheBytes, _tick;
    // The size is rounded up to whole steps of 64 px, so the many small size changes a window
    // resize produces collapse into a handful of cache entries instead of each re-rendering.
    private const int SizeBucket = 64;
    /// <summary>
    /// Budget of 230,686,720 bytes. A 1280x1664 page costs 8,519,680, so about 27 such pages fit.
    /// </summary>
    private const int MaxCacheBytes = 220 * 1024 * 1024;

    public int GetPageCount(string path) => Open(path)?.PageCount ?? 0;

    public (double W, double H)? GetPageSize(Book book, int globalPage)
    {
        var page = book.ResolvePage(globalPage);
        if (page == null) return null;
        var path = page.Value.Document.Source.ResolvedPath;
        if (string.IsNullOrEmpty(path)) return null;
        var doc = Open(path);
        if (doc == null || page.Value.LocalPage >= doc.PageCount) return null;
        try { return doc.GetPageSize(page.Value.LocalPage); } catch { return null; }
    }

    /// <summary>Renders the global page to a bitmap that fits in <paramref name="maxWidth"/> x <paramref name="maxHeight"/>
    /// (the page can fill the width or the height; whichever is the binding constraint). Pass
    /// <c>int.MaxValue</c> on one axis to fit on the other.</summary>
    public Task<Bitmap?> RenderAsync(Book book, int globalPage, int maxWidth, int maxHeight, CancellationToken ct = default)
    {
        var resolved = book.ResolvePage(globalPage);
        if (resolved == null) return Task.FromResult<Bitmap?>(null);
        var (doc, pageIndex) = resolved.Value;
        var path = doc.Source.ResolvedPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Task.FromResult<Bitmap?>(null);

        // 1000 rounds up to 1024. Zero or negative becomes 64.
        maxWidth = Math.Max(SizeBucket, (maxWidth + SizeBucket - 1) / SizeBucket * SizeBucket);
        // Heights from int.MaxValue/2 up are kept as int.MaxValue, so "fit width" is not rounded
        // and the addition cannot overflow.
        maxHeight = maxHeight >= int.MaxValue / 2 ? int.MaxValue
                    : Math.Max(SizeBucket, (maxHeight + SizeBucket - 1) / SizeBucket * SizeBucket);
        // Path comes first so Forget can drop a file's pages by the prefix "path|".
        var key = $"{path}|{pageIndex}|{maxWidth}x{maxHeight}";
        lock (_gate)
        {
            if (_cache.TryGetValue(key, out var hit))
            {
                // A hit only refreshes recency; the byte total is unchanged.
                _cache[key] = (hit.Bitmap, hit.Bytes, ++_tick);
                return Task.FromResult<Bitmap?>(hit.Bitmap);
            }
        }

        return Task.Run(() =>
        {
            // Cancellation is checked only before rendering starts.
            ct.ThrowIfCancellationRequested();
            var pdf = Open(path);
            if (pdf == null || pageIndex >= pdf.PageCount) return null;
            PdfPageImage image;
            try { image = pdf.Render(pageIndex, maxWidth, maxHeight); }
            catch { return null; }

            var bitmap = ToBitmap(image);
            lock (_gate)
            {
                // A file that Forget or Dispose dropped while this page rendered is not cached
                // again under its path.
                if (!_docs.TryGetValue(path, out var open) || open != pdf) return bitmap;
                // The same key can render twice concurrently. The first one stored wins, and the
                // later bitmap is disposed, so each key holds one bitmap.
                if (_cache.TryGetValue(key, out var raced)) // another task beat us
                {
                    bitmap.Dispose();
                    return raced.Bitmap;
                }
                // Cost is 4 bytes per pixel for Bgra8888.
                var bytes = (long)image.Width * image.Height * 4;
                _cache[key] = (bitmap, bytes, ++_tick);
                _cacheBytes += bytes;
                Evict();
            }
            return bitmap;
        }, ct);
    }

    private void Evict()
    {
        // At least 4 entries are kept even over budget, so pages just rendered survive a very
        // large render.
        while (_cacheBytes > MaxCacheBytes && _cache.Count > 4)
        {
            // Linear scan per victim.
            var victim = _cache.MinBy(kv => kv.Value.Used);
            _cache.Remove(victim.Key);
            _cacheBytes -= victim.Value.Bytes;
            // NOT disposing the bitmap: an evicted page may still be on screen, and drawing a
            // disposed bitmap fails. The dropped reference frees it once nothing uses it.
        }
    }

    private static unsafe Bitmap ToBitmap(PdfPageImage image)
    {
        // The pixel array is pinned only for the constructor call.
        fixed (byte* pixels = image.Pixels)
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Opaque,
                (IntPtr)pixels, new PixelSize(image.Width, image.Height),
                new Vector(96, 96), image.Stride);
    }

    private PdfDocument? Open(string path)
    {
        lock (_gate)
        {
            if (_docs.TryGetValue(path, out var doc)) return doc;
            // Failed loads are not remembered, so the next call tries again.
            try { doc = PdfDocument.Load(path); _docs[path] = doc; return doc; }
            catch { return null; }
        }
    }

    /// <summary>Drops one file from the cache (a changed book only needs its own pages dropped).</summary>
    public void Forget(string path)
    {
        lock (_gate)
        {
            if (_docs.Remove(path, out var doc)) doc.Dispose();
            // ToList snapshots the keys, so removing entries does not break the enumeration.
            foreach (var key in _cache.Keys.Where(k => k.StartsWith(path + "|", StringComparison.Ordinal)).ToList())
            {
                _cacheBytes -= _cache[key].Bytes;
                _cache.Remove(key);
            }
        }
    }

    public void ClearCache()
    {
        // Bitmaps are dropped, not disposed, as in Evict. Open documents stay loaded.
        lock (_gate) { _cache.Clear(); _cacheBytes = 0; }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var doc in _docs.Values) doc.Dispose();
            _docs.Clear();
            _cache.Clear();
            _cacheBytes = 0;
        }
    }
}
