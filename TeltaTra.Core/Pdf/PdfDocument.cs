using System.Runtime.InteropServices;

namespace TeltaTra.Core.Pdf;

/// <summary>
/// A rendered page: BGRA, premultiplied, row-major, 4 bytes per pixel.
///
/// This is deliberately the same memory layout on every platform, with
/// stride = width * 4.
/// </summary>
public sealed class PdfPageImage
{
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Rows carry no padding; Render hands PDFium exactly this stride.
    /// </summary>
    public int Stride => Width * 4;

    /// <summary>Length = Width * Height * 4.</summary>
    public byte[] Pixels { get; }

    public PdfPageImage(int width, int height, byte[] pixels)
    {
        Width = width;
        Height = height;
        // The array is kept as given, not copied.
        Pixels = pixels;
    }
}

/// <summary>
/// One music score.
///
/// The native library reads the file's bytes straight out of memory, so every
/// page renders out of RAM with no temp file. The array is pinned until
/// <see cref="Dispose"/>; PDFium reads pages lazily, so freeing it early is a
/// crash, not an error.
/// </summary>
public sealed class PdfDocument : IDisposable
{
    /// <summary>
    /// Held so the pinned buffer stays reachable as long as PDFium can read it.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Freed in Dispose, or in the constructor when the load fails.
    /// </summary>
    private GCHandle _pin;
    private IntPtr _doc;
    private bool _disposed;

    public int PageCount { get; }

    /// <summary>The file it was loaded from, or null when it was supplied as bytes.</summary>
    public string? SourcePath { get; }

    private PdfDocument(byte[] data, string? sourcePath)
    {
        // The library must be initialized before any other PDFium call.
        PdfiumNative.EnsureInitialized();

        _data = data;
        SourcePath = sourcePath;
        // PDFium keeps reading from this buffer for the document's lifetime, so
        // the array is pinned and the GC cannot move it.
        _pin = GCHandle.Alloc(_data, GCHandleType.Pinned);

        // PDFium is not thread-safe, so every call into it in this file goes through
        // PdfiumNative.Lock.
        lock (PdfiumNative.Lock)
        {
            _doc = PdfiumNative.FPDF_LoadMemDocument(_pin.AddrOfPinnedObject(), _data.Length, null);
            if (_doc == IntPtr.Zero)
            {
                // Read inside the lock, before another call can replace the error.
                uint error = PdfiumNative.FPDF_GetLastError();
                // The constructor throws, so no Dispose will ever free this pin.
                _pin.Free();
                throw new InvalidDataException(
                    $"PDFium could not open the document (error {error}).");
            }
            // Read once at open; the count is not rechecked later.
            PageCount = PdfiumNative.FPDF_GetPageCount(_doc);
        }
    }

    /// <summary>Loads the whole file into memory.</summary>
    public static PdfDocument Load(string path) => new(File.ReadAllBytes(path), path);

    /// <summary>Uses the caller's bytes directly.</summary>
    public static PdfDocument Load(byte[] data) => new(data, null);

    /// <summary>Page count without keeping the document open.</summary>
    public static int GetPageCount(string path)
    {
        using PdfDocument doc = Load(path);
        // The document is closed when this returns.
        return doc.PageCount;
    }

    /// <summary>The page's size in PDF points.</summary>
    public (double Width, double Height) GetPageSize(int pageIndex)
    {
        ThrowIfDisposed();
        lock (PdfiumNative.Lock)
        {
            // Page handles are opened and closed on each call; none are cached.
            IntPtr page = PdfiumNative.FPDF_LoadPage(_doc, pageIndex);
            if (page == IntPtr.Zero)
            {
                // Any failed page load is reported as an out-of-range index.
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            }
            try
            {
                return (PdfiumNative.FPDF_GetPageWidthF(page), PdfiumNative.FPDF_GetPageHeightF(page));
            }
            finally
            {
                PdfiumNative.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Renders one page so that both its sides fit within <paramref name="maxWidth"/>
    /// by <paramref name="maxHeight"/> pixels. <c>maxWidth</c> is the whole pane
    /// width; the page is never drawn wider or taller than that.
    /// </summary>
    public PdfPageImage Render(int pageIndex, int maxWidth, int maxHeight = int.MaxValue)
    {
        ThrowIfDisposed();

        lock (PdfiumNative.Lock)
        {
            IntPtr page = PdfiumNative.FPDF_LoadPage(_doc, pageIndex);
            if (page == IntPtr.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            }
            try
            {
                double pointWidth = PdfiumNative.FPDF_GetPageWidthF(page);
                double pointHeight = PdfiumNative.FPDF_GetPageHeightF(page);
                // Zero or negative sizes fall back to 612 by 792 points.
                if (pointWidth <= 0 || pointHeight <= 0)
                {
                    pointWidth = 612;   // US Letter; PDFium reports nothing for a page it could not measure
                    pointHeight = 792;
                }

                // Scale to fit the bounds, keeping the aspect ratio.
                double scale = Math.Min(maxWidth / pointWidth, maxHeight / pointHeight);
                // A 612 by 792 page in a 1224-pixel pane with no height limit gets scale 2 and
                // 1224 by 1584 pixels; Math.Max keeps at least one pixel.
                int pixelWidth = Math.Max(1, (int)Math.Round(pointWidth * scale));
                int pixelHeight = Math.Max(1, (int)Math.Round(pointHeight * scale));

                byte[] pixels = new byte[pixelWidth * pixelHeight * 4];
                // Pinned so PDFium draws straight into the managed array and no copy is needed
                // afterwards.
                GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    IntPtr bitmap = PdfiumNative.FPDFBitmap_CreateEx(
                        pixelWidth, pixelHeight, PdfiumNative.FPDFBitmap_BGRA,
                        pin.AddrOfPinnedObject(), pixelWidth * 4);
                    if (bitmap == IntPtr.Zero)
                    {
                        throw new OutOfMemoryException("PDFium could not allocate a bitmap.");
                    }
                    try
                    {
                        // Paint the background white before rendering the page onto it.
                        PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFF);
                        // No rotation; FPDF_ANNOT draws annotations along with the page.
                        PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, pixelWidth, pixelHeight,
                            0, PdfiumNative.FPDF_ANNOT);
                    }
                    finally
                    {
                        // Destroyed before the array is unpinned, so PDFium never holds a pointer
                        // to memory the GC may move.
                        PdfiumNative.FPDFBitmap_Destroy(bitmap);
                    }
                }
                finally
                {
                    pin.Free();
                }

                // The pixels are complete once both handles are released.
                return new PdfPageImage(pixelWidth, pixelHeight, pixels);
            }
            finally
            {
                PdfiumNative.FPDF_ClosePage(page);
            }
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(PdfDocument));
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }
        // Set first so any later Render or GetPageSize throws ObjectDisposedException.
        _disposed = true;

        lock (PdfiumNative.Lock)
        {
            if (_doc != IntPtr.Zero)
            {
                PdfiumNative.FPDF_CloseDocument(_doc);
            }
            _doc = IntPtr.Zero;
        }
        // Only after the document is gone - PDFium may have been streaming from it.
        if (_pin.IsAllocated)
        {
            // The pin is freed only after the document is closed.
            _pin.Free();
        }
    }
}

/// <summary>
/// The subset of PDFium's C API this app uses.
/// </summary>
internal static class PdfiumNative
{
    private const string Lib = "pdfium";

    /// <summary>
    /// Format code for 4-byte BGRA bitmaps.
    /// </summary>
    public const int FPDFBitmap_BGRA = 4;
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_LCD_TEXT = 0x02;
    public const int FPDF_PRINTING = 0x0800;

    /// <summary>
    /// Guarded by Lock.
    /// </summary>
    private static bool _initialized;

    [DllImport(Lib, EntryPoint = "FPDF_InitLibrary")]
    public static extern void FPDF_InitLibrary();

    [DllImport(Lib, EntryPoint = "FPDF_DestroyLibrary")]
    public static extern void FPDF_DestroyLibrary();

    [DllImport(Lib, EntryPoint = "FPDF_LoadMemDocument")]
    public static extern IntPtr FPDF_LoadMemDocument(IntPtr dataBuf, int size,
        [MarshalAs(UnmanagedType.LPStr)] string? password);

    [DllImport(Lib, EntryPoint = "FPDF_CloseDocument")]
    public static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport(Lib, EntryPoint = "FPDF_GetLastError")]
    public static extern uint FPDF_GetLastError();

    [DllImport(Lib, EntryPoint = "FPDF_GetPageCount")]
    public static extern int FPDF_GetPageCount(IntPtr document);

    [DllImport(Lib, EntryPoint = "FPDF_LoadPage")]
    public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

    [DllImport(Lib, EntryPoint = "FPDF_ClosePage")]
    public static extern void FPDF_ClosePage(IntPtr page);

    /// <summary>
    /// Points as float, widened to double by callers.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_GetPageWidthF")]
    public static extern float FPDF_GetPageWidthF(IntPtr page);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageHeightF")]
    public static extern float FPDF_GetPageHeightF(IntPtr page);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_CreateEx")]
    public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format,
        IntPtr firstScan, int stride);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_FillRect")]
    public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top,
        int width, int height, uint color);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_Destroy")]
    public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    [DllImport(Lib, EntryPoint = "FPDF_RenderPageBitmap")]
    public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    public static void EnsureInitialized()
    {
        lock (Lock)
        {
            if (_initialized)
            {
                return;
            }
            // Runs at most once per process, under Lock.
            FPDF_InitLibrary();
            _initialized = true;
        }
    }

    /// <summary>
    /// Static field initializers run before the first static member is used, so Lock is set before
    /// EnsureInitialized locks on it.
    /// </summary>
    public static readonly object Lock = new();
}
