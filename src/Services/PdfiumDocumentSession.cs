using System.Runtime.InteropServices;
using LeanPDF.Core.Contracts;
using LeanPDF.Core.Models;
using static LeanPDF.Core.Services.PdfiumNative;

namespace LeanPDF.Core.Services;

/// <summary>
/// A document held as its current bytes and loaded into PDFium from them. Every edit pushes the
/// bytes from before it onto the undo stack.
/// </summary>
public sealed class PdfiumDocumentSession : IPdfDocumentSession
{
    private const double PageRenderScale = 2.0;
    private const double ThumbnailRenderScale = 0.25;
    private const int BitmapFormatBgra = 4;
    private const int RenderAnnotations = 0x01;
    private const int PasswordError = 4;

    private readonly string? _password;
    private readonly Stack<byte[]> _undo = new();
    private readonly Stack<byte[]> _redo = new();
    private byte[] _bytes;
    private byte[]? _loadedBuffer;
    private IntPtr _document;

    internal PdfiumDocumentSession(string sourceFilePath, byte[] bytes, string? password)
    {
        SourceFilePath = sourceFilePath;
        _password = password;
        _bytes = bytes;
        lock (Sync)
        {
            (_document, _loadedBuffer) = Load(bytes, password);
        }
    }

    public string SourceFilePath { get; }

    public int PageCount => Native(() => FPDF_GetPageCount(_document));

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public bool HasDigitalSignatures => Native(() => FPDF_GetSignatureCount(_document) > 0);

    public Task<PdfPageRenderResult> RenderPageAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        Run(() => Render(pageNumber, PageRenderScale), cancellationToken);

    public Task<PdfPageRenderResult> RenderThumbnailAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        Run(() => Render(pageNumber, ThumbnailRenderScale), cancellationToken);

    public Task SaveCopyAsync(string destinationPath, CancellationToken cancellationToken = default) =>
        Run(() => { File.WriteAllBytes(destinationPath, Save(_document)); return 0; }, cancellationToken);

    public Task RotatePagesAsync(IReadOnlyCollection<int> pageNumbers, int clockwiseDegrees, CancellationToken cancellationToken = default) =>
        Edit(() =>
        {
            CheckPages(pageNumbers);
            if (clockwiseDegrees % 90 != 0)
            {
                throw new ArgumentException("Rotation must be a multiple of 90 degrees.", nameof(clockwiseDegrees));
            }

            var quarterTurns = clockwiseDegrees / 90 % 4 + 4;
            foreach (var pageNumber in pageNumbers.Distinct())
            {
                WithPage(pageNumber, page => FPDFPage_SetRotation(page, (FPDFPage_GetRotation(page) + quarterTurns) % 4));
            }
        }, cancellationToken);

    public Task DuplicatePagesAsync(IReadOnlyCollection<int> pageNumbers, CancellationToken cancellationToken = default) =>
        Edit(() =>
        {
            CheckPages(pageNumbers);
            var (copy, buffer) = Load(_bytes, _password);
            try
            {
                // From the last page back, so that each copy's index is still right.
                foreach (var pageNumber in pageNumbers.Distinct().OrderDescending())
                {
                    Import(copy, [pageNumber - 1], pageNumber);
                }
            }
            finally
            {
                FPDF_CloseDocument(copy);
                GC.KeepAlive(buffer);
            }
        }, cancellationToken);

    public Task DeletePagesAsync(IReadOnlyCollection<int> pageNumbers, CancellationToken cancellationToken = default) =>
        Edit(() =>
        {
            CheckPages(pageNumbers);
            var pages = pageNumbers.Distinct().OrderDescending().ToList();
            if (pages.Count >= FPDF_GetPageCount(_document))
            {
                throw new InvalidOperationException("A document must keep at least one page.");
            }

            pages.ForEach(pageNumber => FPDFPage_Delete(_document, pageNumber - 1));
        }, cancellationToken);

    public Task ReorderPagesAsync(IReadOnlyList<int> pageOrder, CancellationToken cancellationToken = default) =>
        Edit(() =>
        {
            CheckPages(pageOrder);
            var count = FPDF_GetPageCount(_document);
            if (pageOrder.Count != count || pageOrder.Distinct().Count() != count)
            {
                throw new ArgumentException("The order must name every page exactly once.", nameof(pageOrder));
            }

            if (FPDF_MovePages(_document, pageOrder.Select(pageNumber => pageNumber - 1).ToArray(), (nuint)count, 0) == 0)
            {
                throw new InvalidOperationException("PDFium could not reorder the pages.");
            }
        }, cancellationToken);

    public Task InsertPagesAsync(string sourceFilePath, IReadOnlyList<int> sourcePageOrder, int insertAfterPageNumber, string? sourcePassword = null, CancellationToken cancellationToken = default) =>
        Edit(() =>
        {
            ArgumentOutOfRangeException.ThrowIfNegative(insertAfterPageNumber);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(insertAfterPageNumber, FPDF_GetPageCount(_document));
            var (source, buffer) = Load(File.ReadAllBytes(sourceFilePath), sourcePassword);
            try
            {
                CheckPages(sourcePageOrder, FPDF_GetPageCount(source));
                Import(source, sourcePageOrder.Select(pageNumber => pageNumber - 1).ToArray(), insertAfterPageNumber);
            }
            finally
            {
                FPDF_CloseDocument(source);
                GC.KeepAlive(buffer);
            }
        }, cancellationToken);

    public Task CropPagesAsync(IReadOnlyCollection<int> pageNumbers, PdfPageCropMargins margins, CancellationToken cancellationToken = default) =>
        Edit(() =>
        {
            margins.Validate();
            CheckPages(pageNumbers);
            // Every box is checked before any page changes.
            var boxes = pageNumbers.Distinct().ToDictionary(pageNumber => pageNumber, pageNumber =>
            {
                var box = WithPage(pageNumber, GetCropBox);
                var cropped = new PdfRectangle(box.Left + margins.Left, box.Bottom + margins.Bottom, box.Width - margins.Left - margins.Right, box.Height - margins.Top - margins.Bottom);
                if (cropped.Width <= 0 || cropped.Height <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(margins), $"The margins leave no area on page {pageNumber}.");
                }

                return cropped;
            });
            foreach (var (pageNumber, box) in boxes)
            {
                WithPage(pageNumber, page => FPDFPage_SetCropBox(page, (float)box.Left, (float)box.Bottom, (float)(box.Left + box.Width), (float)(box.Bottom + box.Height)));
            }
        }, cancellationToken);

    public Task ExtractPagesAsync(IReadOnlyList<int> pageOrder, string destinationPath, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            CheckPages(pageOrder);
            var extracted = FPDF_CreateNewDocument();
            try
            {
                if (FPDF_ImportPagesByIndex(extracted, _document, pageOrder.Select(pageNumber => pageNumber - 1).ToArray(), (nuint)pageOrder.Count, 0) == 0)
                {
                    throw new InvalidOperationException("PDFium could not copy the pages.");
                }

                File.WriteAllBytes(destinationPath, Save(extracted));
            }
            finally
            {
                FPDF_CloseDocument(extracted);
            }

            return 0;
        }, cancellationToken);

    public Task<PdfOptimizeResult> OptimizeAsync(PdfOptimizeOptions options, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<IReadOnlyList<PdfSearchResult>> SearchAsync(string query, PdfSearchOptions options, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<IReadOnlyList<PdfSearchHighlightRegion>> GetSearchHighlightRegionsAsync(int pageNumber, string query, PdfSearchOptions options, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<IReadOnlyList<PdfSelectableTextRegion>> GetPageSelectableTextRegionsAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<IReadOnlyList<PdfPageImageCandidate>> GetPageImagesAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<PdfImageReplacementResult> ReplacePageImageAsync(PdfImageReplacementRequest request, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<PdfPageTextDetectionResult> GetPageTextCandidatesAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<PdfTextReplacementResult> ReplacePageTextAsync(PdfTextReplacementRequest request, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<PdfOcrTextLayerResult> AddOcrTextLayerAsync(PdfOcrTextLayerRequest request, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task UndoAsync(CancellationToken cancellationToken = default) =>
        Run(() => Restore(_undo, _redo), cancellationToken);

    public Task RedoAsync(CancellationToken cancellationToken = default) =>
        Run(() => Restore(_redo, _undo), cancellationToken);

    public void Dispose()
    {
        lock (Sync)
        {
            FPDF_CloseDocument(_document);
            _document = IntPtr.Zero;
            _loadedBuffer = null;
        }
    }

    private static T Native<T>(Func<T> work)
    {
        lock (Sync)
        {
            return work();
        }
    }

    private static Task<T> Run<T>(Func<T> work, CancellationToken cancellationToken) =>
        Task.Run(() => Native(work), cancellationToken);

    private Task Edit(Action work, CancellationToken cancellationToken) =>
        Run(() =>
        {
            var before = _bytes;
            work();
            Commit(before, Save(_document));
            return 0;
        }, cancellationToken);

    private int Commit(byte[] before, byte[] after)
    {
        _undo.Push(before);
        _redo.Clear();
        _bytes = after;
        return 0;
    }

    private int Restore(Stack<byte[]> from, Stack<byte[]> to)
    {
        if (from.Count == 0)
        {
            throw new InvalidOperationException("There is no edit to restore.");
        }

        var bytes = from.Pop();
        to.Push(_bytes);
        Reload(bytes);
        return 0;
    }

    private void Reload(byte[] bytes)
    {
        var (document, buffer) = Load(bytes, _password);
        FPDF_CloseDocument(_document);
        (_document, _loadedBuffer, _bytes) = (document, buffer, bytes);
    }

    /// <summary>
    /// PDFium reads the document from the buffer while it is open, so the buffer is pinned and is
    /// returned for the caller to keep.
    /// </summary>
    private static (IntPtr Document, byte[] Buffer) Load(byte[] bytes, string? password)
    {
        var buffer = GC.AllocateArray<byte>(bytes.Length, pinned: true);
        bytes.CopyTo(buffer, 0);
        var document = FPDF_LoadMemDocument64(Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0), (nuint)buffer.Length, password);
        if (document == IntPtr.Zero)
        {
            var error = FPDF_GetLastError();
            throw error == PasswordError
                ? new UnauthorizedAccessException("The PDF password is missing or wrong.")
                : new InvalidDataException($"PDFium could not open the document (error {error}).");
        }

        return (document, buffer);
    }

    private static byte[] Save(IntPtr document)
    {
        using var output = new MemoryStream();
        var writer = new FileWrite
        {
            Version = 1,
            Write = (_, data, size) =>
            {
                var block = new byte[(int)size];
                Marshal.Copy(data, block, 0, block.Length);
                output.Write(block);
                return 1;
            },
        };
        var saved = FPDF_SaveAsCopy(document, ref writer, 0);
        GC.KeepAlive(writer.Write);
        return saved != 0 ? output.ToArray() : throw new InvalidOperationException("PDFium could not save the document.");
    }

    private void Import(IntPtr source, int[] pageIndices, int index)
    {
        if (FPDF_ImportPagesByIndex(_document, source, pageIndices, (nuint)pageIndices.Length, index) == 0)
        {
            throw new InvalidOperationException("PDFium could not copy the pages.");
        }
    }

    private void CheckPages(IEnumerable<int> pageNumbers) => CheckPages(pageNumbers, FPDF_GetPageCount(_document));

    private static void CheckPages(IEnumerable<int> pageNumbers, int pageCount)
    {
        ArgumentNullException.ThrowIfNull(pageNumbers);
        foreach (var pageNumber in pageNumbers)
        {
            if (pageNumber < 1 || pageNumber > pageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumbers), $"Page {pageNumber} is outside 1-{pageCount}.");
            }
        }
    }

    private T WithPage<T>(int pageNumber, Func<IntPtr, T> work)
    {
        CheckPages([pageNumber]);
        var page = FPDF_LoadPage(_document, pageNumber - 1);
        try
        {
            return work(page);
        }
        finally
        {
            FPDF_ClosePage(page);
        }
    }

    private void WithPage(int pageNumber, Action<IntPtr> work) => WithPage(pageNumber, page => { work(page); return 0; });

    /// <summary>
    /// The crop box, which is the media box where the page sets none.
    /// </summary>
    private static PdfRectangle GetCropBox(IntPtr page)
    {
        if (FPDFPage_GetCropBox(page, out var left, out var bottom, out var right, out var top) == 0)
        {
            FPDFPage_GetMediaBox(page, out left, out bottom, out right, out top);
        }

        return new PdfRectangle(left, bottom, right - left, top - bottom);
    }

    private PdfPageRenderResult Render(int pageNumber, double scale) => WithPage(pageNumber, page =>
    {
        var width = Math.Max(1, (int)Math.Round(FPDF_GetPageWidthF(page) * scale));
        var height = Math.Max(1, (int)Math.Round(FPDF_GetPageHeightF(page) * scale));
        var pixels = GC.AllocateArray<byte>(width * height * 4, pinned: true);
        var bitmap = FPDFBitmap_CreateEx(width, height, BitmapFormatBgra, Marshal.UnsafeAddrOfPinnedArrayElement(pixels, 0), width * 4);
        FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
        FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, RenderAnnotations);
        FPDFBitmap_Destroy(bitmap);
        return new PdfPageRenderResult(width, height, pixels);
    });
}
