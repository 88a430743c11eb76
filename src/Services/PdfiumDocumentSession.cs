/*
 * Keeps one open PDF as a PDFium handle loaded from a pinned copy of its current bytes, and runs
 * most operations on the thread pool under the process-wide PdfiumNative.Sync lock. Page-level
 * reads such as rendering, search and candidate listing go through WithPage and WithTextPage,
 * which open the native page handles and close them again. Most edits run through Edit, which
 * changes the loaded document in place, saves it to fresh bytes and commits them, pushing the
 * earlier bytes onto the undo stack and clearing redo. Undo and redo swap whole byte arrays
 * between the two stacks and reload PDFium from them. Optimising hands the bytes to the external
 * qpdf tool and reloads from its output.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using LeanPDF.Core.Contracts;
using LeanPDF.Core.Models;
using SkiaSharp;
using static LeanPDF.Core.Services.PdfiumNative;

namespace LeanPDF.Core.Services;

/// <summary>
/// A document held as its current bytes and loaded into PDFium from them. Every edit saves the
/// document and pushes the bytes from before it onto the undo stack.
/// </summary>
public sealed class PdfiumDocumentSession : IPdfDocumentSession
{
    /// <summary>
    /// Render scales are output pixels per PDF point: a 612 x 792 point page renders at 1224 x 1584
    /// pixels as a page and at 153 x 198 as a thumbnail.
    /// </summary>
    private const double PageRenderScale = 2.0;
    private const double ThumbnailRenderScale = 0.25;
    /// <summary>
    /// These values must match PDFium's own: its BGRA bitmap format, the render flag that draws
    /// annotations, its password error code, its page object types for text and images, and its
    /// invisible text render mode.
    /// </summary>
    private const int BitmapFormatBgra = 4;
    private const int RenderAnnotations = 0x01;
    private const int PasswordError = 4;
    private const int TextObject = 1;
    private const int ImageObject = 3;
    private const int InvisibleText = 3;
    /// <summary>
    /// Slack in points before measured text counts as overflowing its target region.
    /// </summary>
    private const double FitTolerance = 0.5;
    /// <summary>
    /// A standard PDF font name, as FPDFText_LoadStandardFont needs; it sets the invisible OCR
    /// words.
    /// </summary>
    private const string OcrFontName = "Helvetica";

    /// <summary>
    /// Reused whenever the session reloads its own bytes after undo, redo or optimisation.
    /// </summary>
    private readonly string? _password;
    /// <summary>
    /// Each stack holds whole document byte arrays; the top of _undo is the state from before the
    /// latest commit.
    /// </summary>
    private readonly Stack<byte[]> _undo = new();
    private readonly Stack<byte[]> _redo = new();
    /// <summary>
    /// The bytes that SaveCopyAsync writes and that the next commit pushes onto undo; after an edit
    /// they come from saving _document, not from the buffer PDFium reads.
    /// </summary>
    private byte[] _bytes;
    /// <summary>
    /// Holds the pinned copy PDFium reads from, so it stays reachable for as long as _document is
    /// open.
    /// </summary>
    private byte[]? _loadedBuffer;
    /// <summary>
    /// Native document handle, zero after Dispose.
    /// </summary>
    private nint _document;

    /// <summary>
    /// Loads under the shared lock because no two PDFium calls may overlap; a wrong password or
    /// unreadable data throws here, so no session is built.
    /// </summary>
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

    /// <summary>
    /// Taken under the lock on the calling thread, not on the thread pool.
    /// </summary>
    public int PageCount => Native(() => FPDF_GetPageCount(_document));

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// True only when PDFium reports at least one signature; a negative error result counts as
    /// none.
    /// </summary>
    public bool HasDigitalSignatures => Native(() => FPDF_GetSignatureCount(_document) > 0);

    /// <summary>
    /// Both render sizes follow the page's width and height times the scale; see Render.
    /// </summary>
    public Task<PdfPageRenderResult> RenderPageAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        Run(() => Render(pageNumber, PageRenderScale), cancellationToken);

    public Task<PdfPageRenderResult> RenderThumbnailAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        Run(() => Render(pageNumber, ThumbnailRenderScale), cancellationToken);

    /// <summary>
    /// Every page's text is read in page order into one list before matching, so a search reads the
    /// whole document while holding the lock.
    /// </summary>
    public Task<IReadOnlyList<PdfSearchResult>> SearchAsync(string query, PdfSearchOptions options, CancellationToken cancellationToken = default) =>
        Run(() => PdfTextSearch.FindMatches(Enumerable.Range(1, FPDF_GetPageCount(_document)).Select(pageNumber => WithTextPage(pageNumber, (_, textPage) => PageText(textPage))).ToList(), query, options), cancellationToken);

    /// <summary>
    /// Matches are found again on this page's text alone, and each match may cover several
    /// rectangles, each turned into a bottom-left origin rectangle; match offsets come from
    /// PageText, which reads the text page from its first character, so they serve as the character
    /// indices FPDFText_CountRects expects.
    /// </summary>
    public Task<IReadOnlyList<PdfSearchHighlightRegion>> GetSearchHighlightRegionsAsync(int pageNumber, string query, PdfSearchOptions options, CancellationToken cancellationToken = default) => Run(() => WithTextPage(pageNumber, (page, textPage) => (IReadOnlyList<PdfSearchHighlightRegion>)PdfTextSearch.FindMatches([PageText(textPage)], query, options)
        .SelectMany(match => Enumerable.Range(0, FPDFText_CountRects(textPage, match.StartIndex, match.Length)).Select(index =>
        {
            // The rectangle comes back as left, top, right, bottom: left 72, top 700, right 150,
            // bottom 688 gives Left 72, Bottom 688, Width 78, Height 12.
            FPDFText_GetRect(textPage, index, out var left, out var top, out var right, out var bottom);
            return new PdfSearchHighlightRegion(pageNumber, new(left, bottom, right - left, top - bottom), FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page));
        }))
        .ToList()), cancellationToken);

    // One region a text object, so that a selection lies within one text candidate.
    public Task<IReadOnlyList<PdfSelectableTextRegion>> GetPageSelectableTextRegionsAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        Run(() => (IReadOnlyList<PdfSelectableTextRegion>)TextCandidates(pageNumber)
            .Select(candidate => new PdfSelectableTextRegion(pageNumber, candidate.OriginalText, candidate.Bounds, candidate.PageWidth, candidate.PageHeight))
            .ToList(), cancellationToken);

    /// <summary>
    /// Writes the committed bytes without PDFium or the lock, so it saves the state as of the last
    /// commit, undo or redo.
    /// </summary>
    public Task SaveCopyAsync(string destinationPath, CancellationToken cancellationToken = default) =>
        File.WriteAllBytesAsync(destinationPath, _bytes, cancellationToken);

    /// <summary>
    /// Any multiple of 90, negative ones included, becomes quarter turns added to each page's
    /// current rotation.
    /// </summary>
    public Task RotatePagesAsync(IReadOnlyCollection<int> pageNumbers, int clockwiseDegrees, CancellationToken cancellationToken = default) => Edit(() =>
    {
        CheckPages(pageNumbers);
        if (clockwiseDegrees % 90 != 0)
        {
            throw new ArgumentException("Rotation must be a multiple of 90 degrees.", nameof(clockwiseDegrees));
        }

        // Distinct so a page named twice turns only once.
        foreach (var pageNumber in pageNumbers.Distinct())
        {
            // PDFium keeps rotation as 0 to 3 quarter turns, and C# % keeps the sign, so adding 4
            // before the final % 4 keeps the result in range: rotation 3 with -90 gives 3 + (-1) +
            // 4 = 6, and 6 % 4 = 2.
            WithPage(pageNumber, page => FPDFPage_SetRotation(page, (FPDFPage_GetRotation(page) + clockwiseDegrees / 90 % 4 + 4) % 4));
        }
    }, cancellationToken);

    public Task DuplicatePagesAsync(IReadOnlyCollection<int> pageNumbers, CancellationToken cancellationToken = default) => Edit(() =>
    {
        CheckPages(pageNumbers);
        // From the last page back, so that each page's index still holds when its copy goes in.
        foreach (var pageNumber in pageNumbers.Distinct().OrderDescending())
        {
            // Importing from the document into itself at index pageNumber puts the copy right
            // after its original: duplicating pages 2 and 5 of six copies 5 first, then 2, ending
            // as 1, 2, 2', 3, 4, 5, 5', 6.
            FPDF_ImportPagesByIndex(_document, _document, [pageNumber - 1], 1, pageNumber);
        }
    }, cancellationToken);

    public Task DeletePagesAsync(IReadOnlyCollection<int> pageNumbers, CancellationToken cancellationToken = default) => Edit(() =>
    {
        CheckPages(pageNumbers);
        // Highest page first, so a deletion never shifts the index of a page still to go; Distinct
        // stops a repeated number from deleting a second page.
        var pages = pageNumbers.Distinct().OrderDescending().ToList();
        // Counts distinct pages against the total: deleting 3 of 3 pages throws, 2 of 3 goes
        // ahead.
        if (pages.Count >= FPDF_GetPageCount(_document))
        {
            throw new InvalidOperationException("A document must keep at least one page.");
        }

        pages.ForEach(pageNumber => FPDFPage_Delete(_document, pageNumber - 1));
    }, cancellationToken);

    public Task ReorderPagesAsync(IReadOnlyList<int> pageOrder, CancellationToken cancellationToken = default) => Edit(() =>
    {
        // The range check, the count and distinctness together make the list a permutation of 1 to
        // count, such as [3, 1, 2] for three pages.
        CheckPages(pageOrder);
        var count = FPDF_GetPageCount(_document);
        if (pageOrder.Count != count || pageOrder.Distinct().Count() != count)
        {
            throw new ArgumentException("The order must name every page once.", nameof(pageOrder));
        }

        // Moving every page, in the given order, to index 0 leaves the document in exactly that
        // order; [3, 1, 2] passes as indices [2, 0, 1].
        FPDF_MovePages(_document, Indices(pageOrder), (nuint)count, 0);
    }, cancellationToken);

    public Task InsertPagesAsync(string sourceFilePath, IReadOnlyList<int> sourcePageOrder, int insertAfterPageNumber, string? sourcePassword = null, CancellationToken cancellationToken = default) => Edit(() =>
    {
        // 0 inserts before the first page and the page count appends after the last; the 1-based
        // page number to insert after equals the 0-based index to insert at.
        ArgumentOutOfRangeException.ThrowIfNegative(insertAfterPageNumber);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(insertAfterPageNumber, FPDF_GetPageCount(_document));
        // The source gets its own pinned buffer and PDFium handle; a wrong source password throws
        // before anything changes.
        var (source, buffer) = Load(File.ReadAllBytes(sourceFilePath), sourcePassword);
        try
        {
            // Source page numbers are checked against the source's own page count, not this
            // document's.
            CheckPages(sourcePageOrder, FPDF_GetPageCount(source));
            FPDF_ImportPagesByIndex(_document, source, Indices(sourcePageOrder), (nuint)sourcePageOrder.Count, insertAfterPageNumber);
        }
        finally
        {
            // The source closes even when the import throws, and KeepAlive keeps its buffer
            // reachable until after the close, as PDFium reads it while the source is open.
            FPDF_CloseDocument(source);
            GC.KeepAlive(buffer);
        }
    }, cancellationToken);

    public Task CropPagesAsync(IReadOnlyCollection<int> pageNumbers, PdfPageCropMargins margins, CancellationToken cancellationToken = default) => Edit(() =>
    {
        // Validation and the area check both run before any crop box changes, so a rejected
        // request leaves every page as it was.
        margins.Validate();
        CheckPages(pageNumbers);
        // Each page's visible box is read first, and the margins are taken inward from it.
        var boxes = pageNumbers.Distinct().ToDictionary(pageNumber => pageNumber, pageNumber => WithPage(pageNumber, GetCropBox));
        // Margins that equal or exceed a box's size throw for the whole request: a 612-point-wide
        // box with left 300 and right 312 leaves no width.
        if (boxes.Values.Any(box => box.Width <= margins.Left + margins.Right || box.Height <= margins.Top + margins.Bottom))
        {
            throw new ArgumentOutOfRangeException(nameof(margins), "The margins leave no area on a page.");
        }

        foreach (var (pageNumber, box) in boxes)
        {
            // The crop box is set as left, bottom, right, top: box 0, 0, 612 x 792 with left and
            // right 36 and top and bottom 72 gives 36, 72, 576, 720.
            WithPage(pageNumber, page => FPDFPage_SetCropBox(page, (float)(box.Left + margins.Left), (float)(box.Bottom + margins.Bottom), (float)(box.Left + box.Width - margins.Right), (float)(box.Bottom + box.Height - margins.Top)));
        }
    }, cancellationToken);

    /// <summary>
    /// Runs without Edit: the loaded document is only read, so nothing goes onto the undo stack.
    /// </summary>
    public Task ExtractPagesAsync(IReadOnlyList<int> pageOrder, string destinationPath, CancellationToken cancellationToken = default) => Run(() =>
    {
        CheckPages(pageOrder);
        var extracted = FPDF_CreateNewDocument();
        try
        {
            // Imports the pages in the requested order into the empty document, so the new file
            // may order them differently from this one.
            FPDF_ImportPagesByIndex(extracted, _document, Indices(pageOrder), (nuint)pageOrder.Count, 0);
            File.WriteAllBytes(destinationPath, Save(extracted));
        }
        finally
        {
            // Closes whether the pages were written or the import or the write threw.
            FPDF_CloseDocument(extracted);
        }

        return 0;
    }, cancellationToken);

    public Task<PdfOptimizeResult> OptimizeAsync(PdfOptimizeOptions options, CancellationToken cancellationToken = default) => Run(() =>
    {
        // Validation comes before any temporary file is created.
        options.Validate();
        // Path.GetTempFileName creates both files empty; qpdf reads the committed bytes from one
        // and writes into the other.
        var (input, output) = (Path.GetTempFileName(), Path.GetTempFileName());
        try
        {
            File.WriteAllBytes(input, _bytes);
            string[] linearize = options.Linearize ? ["--linearize"] : [];
            // qpdf's zlib levels run from 1 to 9: Level 1 to 20 maps onto them in proportion, rounding up.
            using var qpdf = Process.Start("qpdf", [input, output, "--compress-streams=y", "--recompress-flate", $"--compression-level={(options.Level * 9 + 19) / 20}", "--object-streams=generate", $"--password={_password}", .. linearize]);
            // Blocks under the shared lock until qpdf ends, so no other PDFium work runs
            // meanwhile.
            qpdf.WaitForExit();
            // Exit code 3 means success with warnings.
            var optimized = qpdf.ExitCode is 0 or 3 ? File.ReadAllBytes(output) : throw new InvalidOperationException($"qpdf failed with exit code {qpdf.ExitCode}.");
            // Sizes are read before Commit, which replaces _bytes with the optimised copy.
            var result = new PdfOptimizeResult(options.Level, options.Linearize, _bytes.Length, optimized.Length);
            // The bytes from before optimising go onto the undo stack, and Reload then reopens
            // PDFium on the new bytes, which Edit does not do.
            Commit(optimized);
            Reload(optimized);
            return result;
        }
        finally
        {
            // Both temporary files are removed whether qpdf succeeded or not.
            File.Delete(input);
            File.Delete(output);
        }
    }, cancellationToken);

    // PDFium names no resource keys or object numbers: a candidate holds its image's first filter
    // and its place among the page's objects, which is also its id.
    public Task<IReadOnlyList<PdfPageImageCandidate>> GetPageImagesAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        Run(() => WithPage(pageNumber, page => (IReadOnlyList<PdfPageImageCandidate>)Objects(page, ImageObject)
            .Select(item => new PdfPageImageCandidate($"{item.Index}", pageNumber, ReadString((buffer, length) => FPDFImageObj_GetImageFilter(item.Handle, 0, buffer, length), Encoding.UTF8), $"page object {item.Index}", Bounds(item.Handle), FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page), true, true, ""))
            .ToList()), cancellationToken);

    /// <summary>
    /// Decodes the new image with SkiaSharp, crops it by percentage insets and sets it into the
    /// existing image object, so the object keeps its place among the page's objects.
    /// </summary>
    public Task<PdfImageReplacementResult> ReplacePageImageAsync(PdfImageReplacementRequest request, CancellationToken cancellationToken = default) => Edit(() =>
    {
        request.Validate();
        // SKCodec.Create gives null for a file it cannot decode, which becomes
        // InvalidDataException.
        using var codec = SKCodec.Create(request.ReplacementImagePath) ?? throw new InvalidDataException("The replacement image cannot be decoded.");
        // Decoded to unpremultiplied BGRA, the byte order of PDFium's BGRA bitmap format.
        using var decoded = SKBitmap.Decode(codec, codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Unpremul));
        var (insets, target) = (request.CropInsets, request.TargetBounds);
        using var source = new SKBitmap();
        // Insets are percentages of the decoded size: a 1000-pixel-wide image with left 10 and
        // right 20 keeps x 100 to 800, width 700; Math.Max keeps at least one pixel when the
        // insets add up to 100 or more.
        decoded.ExtractSubset(source, SKRectI.Create(
            (int)(decoded.Width * insets.LeftPercent / 100),
            (int)(decoded.Height * insets.TopPercent / 100),
            Math.Max(1, (int)(decoded.Width * (100 - insets.LeftPercent - insets.RightPercent) / 100)),
            Math.Max(1, (int)(decoded.Height * (100 - insets.TopPercent - insets.BottomPercent) / 100))));
        // Keeping the aspect ratio fits the whole image inside the target, centred.
        var scale = Math.Min(target.Width / source.Width, target.Height / source.Height);
        // Target 200 x 100 points with a 700 x 400 pixel source gives scale min(0.286, 0.25) =
        // 0.25, so 175 x 100 points; without the aspect ratio the image stretches to 200 x 100.
        var (width, height) = request.PreserveAspectRatio ? (source.Width * scale, source.Height * scale) : (target.Width, target.Height);
        return WithPage(request.PageNumber, page =>
        {
            // The candidate id must still name an image object at that index on the page, or Find
            // throws before anything changes.
            var image = Find(page, ImageObject, request.CandidateId).Handle;
            // The PDFium bitmap wraps the Skia pixels and row stride, so source must stay
            // undisposed while it is used; its using scope lasts to the end of the method.
            var bitmap = FPDFBitmap_CreateEx(source.Width, source.Height, BitmapFormatBgra, source.GetPixels(), source.RowBytes);
            FPDFImageObj_SetBitmap(0, 0, image, bitmap);
            FPDFBitmap_Destroy(bitmap);
            // An image draws into the unit square, so the matrix scales it to width x height
            // points and centres it in the target: with the numbers above the left offset is (200
            // - 175) / 2 = 12.5.
            FPDFImageObj_SetMatrix(image, width, 0, 0, height, target.Left + (target.Width - width) / 2, target.Bottom + (target.Height - height) / 2);
            // Writes the changed object into the page's content stream, so the following save
            // picks it up.
            FPDFPage_GenerateContent(page);
            return new PdfImageReplacementResult(true, false, true, "Replaced the image in place.");
        });
    }, cancellationToken);

    /// <summary>
    /// Lists every text object on the page, each with its object index as id.
    /// </summary>
    public Task<PdfPageTextDetectionResult> GetPageTextCandidatesAsync(int pageNumber, CancellationToken cancellationToken = default) =>
        Run(() => new PdfPageTextDetectionResult(pageNumber, TextCandidates(pageNumber)), cancellationToken);

    /// <summary>
    /// Uses Run, not Edit, so a replacement that changes nothing adds no undo entry and clears no
    /// redo.
    /// </summary>
    public Task<PdfTextReplacementResult> ReplacePageTextAsync(PdfTextReplacementRequest request, CancellationToken cancellationToken = default) => Run(() =>
    {
        request.Validate();
        var result = WithTextPage(request.PageNumber, (page, textPage) => ReplaceText(request, page, textPage));
        if (result.ReplacedInPlace)
        {
            // Saves and commits only when the replacement went in.
            Commit(Save(_document));
        }

        return result;
    }, cancellationToken);

    public Task<PdfOcrTextLayerResult> AddOcrTextLayerAsync(PdfOcrTextLayerRequest request, CancellationToken cancellationToken = default) => Edit(() =>
    {
        request.Validate();
        // Every layer's page is checked before any page changes.
        CheckPages(request.Pages.Select(layer => layer.PageNumber));
        // One standard font serves every word on every page and is closed once all pages are done.
        var font = FPDFText_LoadStandardFont(_document, OcrFontName);
        foreach (var layer in request.Pages)
        {
            WithPage(layer.PageNumber, page =>
            {
                // Image pixels run down from the top left; page points run up from the bottom left.
                var box = GetCropBox(page);
                // Points per image pixel: a 612 x 792 crop box over a 2550 x 3300 pixel scan gives
                // 0.24 on both axes.
                var (scaleX, scaleY) = (box.Width / layer.ImageWidth, box.Height / layer.ImageHeight);
                foreach (var word in layer.Words)
                {
                    // The font size is the word's pixel height in points: 50 pixels at 0.24 give
                    // 12.
                    var text = NewText(font, word.Height * scaleY, word.Text);
                    // Invisible render mode keeps the words as page text without painting over the
                    // scan.
                    FPDFTextObj_SetTextRenderMode(text, InvisibleText);
                    // Stretches the text to the word's scaled width by dividing by its natural
                    // width at the origin, and moves it to the word's bottom left: a word at top
                    // 100 with height 50 sits 792 - 150 x 0.24 = 756 points above the box bottom.
                    FPDFPageObj_Transform(text, word.Width * scaleX / Bounds(text).Width, 0, 0, 1, box.Left + word.Left * scaleX, box.Bottom + box.Height - (word.Top + word.Height) * scaleY);
                    FPDFPage_InsertObject(page, text);
                }

                // Once a page, after all its words, so the content stream holds the new objects
                // before the save.
                FPDFPage_GenerateContent(page);
            });
        }

        FPDFFont_Close(font);
        return new PdfOcrTextLayerResult(request.Pages.Count, request.Pages.Sum(layer => layer.Words.Count));
    }, cancellationToken);

    /// <summary>
    /// Nothing happens when the undo stack is empty; see Restore.
    /// </summary>
    public Task UndoAsync(CancellationToken cancellationToken = default) =>
        Run(() => Restore(_undo, _redo), cancellationToken);

    public Task RedoAsync(CancellationToken cancellationToken = default) =>
        Run(() => Restore(_redo, _undo), cancellationToken);

    /// <summary>
    /// Takes the shared lock, closes the document and drops the pinned buffer so it can be
    /// collected; the zero handle marks the session closed.
    /// </summary>
    public void Dispose()
    {
        lock (Sync)
        {
            FPDF_CloseDocument(_document);
            (_document, _loadedBuffer) = (0, null);
        }
    }

    /// <summary>
    /// Sync is static in PdfiumNative, so this serialises PDFium calls across all sessions, not
    /// just within one.
    /// </summary>
    private static T Native<T>(Func<T> work)
    {
        lock (Sync)
        {
            return work();
        }
    }

    /// <summary>
    /// Moves the locked work onto the thread pool; the token cancels only a task that has not
    /// started yet.
    /// </summary>
    private static Task<T> Run<T>(Func<T> work, CancellationToken cancellationToken) =>
        Task.Run(() => Native(work), cancellationToken);

    /// <summary>
    /// The work changes the loaded document in place, and its result is committed only once the
    /// document saves; a throwing work or save commits nothing.
    /// </summary>
    private Task<T> Edit<T>(Func<T> work, CancellationToken cancellationToken) => Run(() =>
    {
        var result = work();
        Commit(Save(_document));
        return result;
    }, cancellationToken);

    private Task Edit(Action work, CancellationToken cancellationToken) =>
        Edit(() => { work(); return 0; }, cancellationToken);

    /// <summary>
    /// A new edit makes any redo state stale, so redo clears and the bytes from before the edit
    /// become the top undo entry.
    /// </summary>
    private void Commit(byte[] after)
    {
        _undo.Push(_bytes);
        _redo.Clear();
        _bytes = after;
    }

    /// <summary>
    /// Pushes the current bytes onto the other stack before reloading, so undo then redo returns to
    /// the same bytes; an empty stack leaves everything as it is.
    /// </summary>
    private int Restore(Stack<byte[]> from, Stack<byte[]> to)
    {
        if (from.TryPop(out var bytes))
        {
            to.Push(_bytes);
            Reload(bytes);
        }

        return 0;
    }

    /// <summary>
    /// Loads the new document before closing the old one, so a load that throws leaves the session
    /// on its old document and bytes.
    /// </summary>
    private void Reload(byte[] bytes)
    {
        var (document, buffer) = Load(bytes, _password);
        FPDF_CloseDocument(_document);
        (_document, _loadedBuffer, _bytes) = (document, buffer, bytes);
    }

    // PDFium reads the document from the buffer while it is open: the caller keeps the pinned buffer.
    private static (nint Document, byte[] Buffer) Load(byte[] bytes, string? password)
    {
        // Pinned so the garbage collector cannot move the array while PDFium holds its address.
        var buffer = GC.AllocateArray<byte>(bytes.Length, pinned: true);
        bytes.CopyTo(buffer, 0);
        var document = FPDF_LoadMemDocument64(Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0), (nuint)buffer.Length, password);
        // Read straight after the load so the code belongs to this call.
        var error = FPDF_GetLastError();
        // A zero handle means failure: the password error becomes UnauthorizedAccessException, any
        // other code InvalidDataException carrying the code.
        return document != 0 ? (document, buffer)
            : error == PasswordError ? throw new UnauthorizedAccessException("The PDF password is missing or wrong.")
            : throw new InvalidDataException($"PDFium could not open the document (error {error}).");
    }

    /// <summary>
    /// Serialises a document into memory through PDFium's write callback.
    /// </summary>
    private static byte[] Save(nint document)
    {
        using var output = new MemoryStream();
        // Version 1 is the callback structure version PDFium expects.
        var writer = new FileWrite
        {
            Version = 1,
            Write = (_, data, size) =>
            {
                // Each block is copied out before the callback returns, as the data pointer
                // belongs to PDFium.
                var block = new byte[(int)size];
                Marshal.Copy(data, block, 0, block.Length);
                output.Write(block);
                // A nonzero return tells PDFium the block was written; zero would make the save
                // fail.
                return 1;
            },
        };
        var saved = FPDF_SaveAsCopy(document, ref writer, 0);
        // Keeps the delegate alive until PDFium returns, since the marshalled function pointer
        // alone does not keep it from being collected.
        GC.KeepAlive(writer.Write);
        return saved != 0 ? output.ToArray() : throw new InvalidOperationException("PDFium could not save the document.");
    }

    /// <summary>
    /// 1-based page numbers to PDFium's 0-based indices: [1, 3] becomes [0, 2].
    /// </summary>
    private static int[] Indices(IEnumerable<int> pageNumbers) => pageNumbers.Select(pageNumber => pageNumber - 1).ToArray();

    /// <summary>
    /// Checks against the loaded document's current page count.
    /// </summary>
    private void CheckPages(IEnumerable<int> pageNumbers) => CheckPages(pageNumbers, FPDF_GetPageCount(_document));

    private static void CheckPages(IEnumerable<int> pageNumbers, int pageCount)
    {
        // Every number must lie in 1 to pageCount; an empty list passes, and with 5 pages both 0
        // and 6 throw.
        if (pageNumbers.Any(pageNumber => pageNumber < 1 || pageNumber > pageCount))
        {
            throw new ArgumentOutOfRangeException(nameof(pageNumbers), $"Page numbers must lie within 1-{pageCount}.");
        }
    }

    /// <summary>
    /// Checks the number first, so PDFium never gets an out-of-range index, and closes the page
    /// even when the work throws.
    /// </summary>
    private T WithPage<T>(int pageNumber, Func<nint, T> work)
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

    private void WithPage(int pageNumber, Action<nint> work) => WithPage(pageNumber, page => { work(page); return 0; });

    private T WithTextPage<T>(int pageNumber, Func<nint, nint, T> work) => WithPage(pageNumber, page =>
    {
        // The text page is built from the page and closes before the page does.
        var textPage = FPDFText_LoadPage(page);
        try
        {
            return work(page, textPage);
        }
        finally
        {
            FPDFText_ClosePage(textPage);
        }
    });

    // The part of the media box that the crop box keeps.
    private static PdfRectangle GetCropBox(nint page)
    {
        var box = new float[4];
        FPDF_GetPageBoundingBox(page, box);
        // PDFium fills left, top, right, bottom: 0, 792, 612, 0 becomes Left 0, Bottom 0, Width
        // 612, Height 792.
        return new PdfRectangle(box[0], box[3], box[2] - box[0], box[1] - box[3]);
    }

    private PdfPageRenderResult Render(int pageNumber, double scale) => WithPage(pageNumber, page =>
    {
        // Pixel sizes round points times scale: 595.3 points at 2.0 give 1191.
        var (width, height) = ((int)Math.Round(FPDF_GetPageWidthF(page) * scale), (int)Math.Round(FPDF_GetPageHeightF(page) * scale));
        // Pinned four-byte BGRA pixels that PDFium renders into directly and that the result
        // returns.
        var pixels = GC.AllocateArray<byte>(width * height * 4, pinned: true);
        // Every byte starts at 255, so areas the page leaves unpainted come out opaque white.
        Array.Fill(pixels, byte.MaxValue);
        var bitmap = FPDFBitmap_CreateEx(width, height, BitmapFormatBgra, Marshal.UnsafeAddrOfPinnedArrayElement(pixels, 0), width * 4);
        FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, RenderAnnotations);
        // Only the bitmap handle goes; the managed pixels stay with the result.
        FPDFBitmap_Destroy(bitmap);
        return new PdfPageRenderResult(width, height, pixels);
    });

    private static string PageText(nint textPage)
    {
        // Two bytes per UTF-16 unit, plus room for the terminating zero PDFium writes.
        var buffer = new byte[(FPDFText_CountChars(textPage) + 1) * 2];
        var written = FPDFText_GetText(textPage, 0, buffer.Length / 2 - 1, buffer);
        // written counts the terminator, so one unit is dropped; Math.Max keeps a zero result from
        // going negative.
        return Encoding.Unicode.GetString(buffer, 0, Math.Max(0, written - 1) * 2);
    }

    // Reads a string from a PDFium call that returns its length in bytes with a trailing zero.
    private static string ReadString(Func<byte[]?, nuint, nuint> read, Encoding encoding)
    {
        // The first call, with no buffer, asks for the byte length needed; a zero length yields an
        // empty string.
        var buffer = new byte[(int)read(null, 0)];
        read(buffer, (nuint)buffer.Length);
        // Drops the trailing zero left in the decoded text.
        return encoding.GetString(buffer).TrimEnd('\0');
    }

    /// <summary>
    /// Keeps each object's index among all the page's objects, not among those of one type, since
    /// that index is the candidate id.
    /// </summary>
    private static List<(int Index, nint Handle)> Objects(nint page, int type) =>
        Enumerable.Range(0, FPDFPage_CountObjects(page)).Select(index => (index, FPDFPage_GetObject(page, index))).Where(item => FPDFPageObj_GetType(item.Item2) == type).ToList();

    /// <summary>
    /// The id must parse as an integer, name an existing object and have the wanted type, else
    /// ArgumentException; PDFium answers 0 for an index out of range.
    /// </summary>
    private static (int Index, nint Handle) Find(nint page, int type, string candidateId) =>
        int.TryParse(candidateId, out var index) && FPDFPage_GetObject(page, index) is not 0 and var handle && FPDFPageObj_GetType(handle) == type
            ? (index, handle)
            : throw new ArgumentException($"No candidate '{candidateId}' is on the page.", nameof(candidateId));

    private static PdfRectangle Bounds(nint handle)
    {
        // PDFium gives left, bottom, right, top in page points, turned here into origin and size.
        FPDFPageObj_GetBounds(handle, out var left, out var bottom, out var right, out var top);
        return new PdfRectangle(left, bottom, right - left, top - bottom);
    }

    private List<PdfPageTextCandidate> TextCandidates(int pageNumber) => WithTextPage(pageNumber, (page, textPage) =>
        Objects(page, TextObject).Select(item => TextCandidate(pageNumber, page, textPage, item)).ToList());

    private static PdfPageTextCandidate TextCandidate(int pageNumber, nint page, nint textPage, (int Index, nint Handle) item)
    {
        // The base font name, which for an embedded subset carries a tag before a '+'.
        var fontName = FontName(FPDFTextObj_GetFont(item.Handle));
        // Matrix3x2 fields M11, M12, M21, M22 hold the text matrix's a, b, c, d.
        FPDFPageObj_GetMatrix(item.Handle, out var matrix);
        FPDFTextObj_GetFontSize(item.Handle, out var fontSize);
        FPDFPageObj_GetFillColor(item.Handle, out var red, out var green, out var blue, out _);
        // Rotation is atan2(b, a) in degrees, so a 0 and b 1 give 90; font size 1 with c 0 and d
        // 12 gives 12 points; a name without '+' stays whole, as IndexOf gives -1; colour 255, 0,
        // 0 becomes #FF0000, alpha left out.
        return new PdfPageTextCandidate(
            $"{item.Index}",
            pageNumber,
            ReadString((buffer, length) => FPDFTextObj_GetText(item.Handle, textPage, buffer, length), Encoding.Unicode),
            Bounds(item.Handle),
            FPDF_GetPageWidthF(page),
            FPDF_GetPageHeightF(page),
            // PDFium names no font resource keys: this holds the font's base name, and the font name
            // drops a subset's tag from it.
            fontName,
            fontName[(fontName.IndexOf('+') + 1)..],
            // In page points: the font size scaled by the text matrix.
            fontSize * new Vector2(matrix.M21, matrix.M22).Length(),
            $"#{red:X2}{green:X2}{blue:X2}",
            // A content stream keeps only where each run starts, not how it was aligned.
            PdfTextAlignment.Unknown,
            Math.Atan2(matrix.M12, matrix.M11) * 180 / Math.PI,
            // The engine can remove any text object of the page and draw a replacement in its place.
            true,
            true,
            "");
    }

    private static string FontName(nint font) =>
        ReadString((buffer, length) => FPDFFont_GetBaseFontName(font, buffer, length), Encoding.UTF8);

    /// <summary>
    /// The new object is the caller's until it is inserted into a page or destroyed.
    /// </summary>
    private nint NewText(nint font, double size, string text)
    {
        var textObject = FPDFPageObj_CreateTextObj(_document, font, (float)size);
        FPDFText_SetText(textObject, text);
        return textObject;
    }

    // The glyphs' box of a line of text set at the origin.
    private PdfRectangle Measure(nint font, double size, string text)
    {
        // A temporary object measured at the origin, then destroyed, so the page never holds it.
        var textObject = NewText(font, size, text);
        var bounds = Bounds(textObject);
        FPDFPageObj_Destroy(textObject);
        return bounds;
    }

    private PdfTextReplacementResult ReplaceText(PdfTextReplacementRequest request, nint page, nint textPage)
    {
        // Find throws when the id no longer names a text object, before anything changes.
        var item = Find(page, TextObject, request.CandidateId);
        var candidate = TextCandidate(request.PageNumber, page, textPage, item);
        // An embedded subset may lack any glyph that the original text does not already show.
        var useOriginal = request.PreferOriginalFont && request.ReplacementText.All(character => char.IsWhiteSpace(character) || candidate.OriginalText.Contains(character));
        // Only characters already in the original text count, whitespace aside: original "Total"
        // allows "tot a" but not "Tax".
        var font = useOriginal ? FPDFTextObj_GetFont(item.Handle) : FPDFText_LoadStandardFont(_document, request.SubstituteFontName);
        // The standard font loader returns 0 for a name that is no standard PDF font.
        if (font == 0)
        {
            return new PdfTextReplacementResult(false, false, false, true, "", false, $"'{request.SubstituteFontName}' is no standard PDF font. Nothing changed.");
        }

        try
        {
            var (fontName, bounds) = (FontName(font), request.TargetBounds);
            // The size falls back from the request to the original text's size, then to the target
            // height.
            var size = request.SuggestedFontSize ?? candidate.FontSize ?? bounds.Height;
            // Each explicit line break starts a new line.
            var lines = request.ReplacementText.Split('\n').ToList();
            // The widest line, and the lines one font size apart down to the last one's glyphs.
            var boxes = lines.Select(line => Measure(font, size, line)).ToList();
            // Two lines at size 12 whose widest box is 80 and tallest 9 measure 80 x 21.
            var (width, height) = (boxes.Max(box => box.Width), (lines.Count - 1) * size + boxes.Max(box => box.Height));
            // Overflow allows FitTolerance points of slack on each axis.
            var overflow = width > bounds.Width + FitTolerance || height > bounds.Height + FitTolerance;
            if (overflow && request.OverflowStrategy == PdfTextOverflowStrategy.Cancel)
            {
                return new PdfTextReplacementResult(false, false, false, !useOriginal, fontName, overflow, "The text does not fit the region, so nothing changed.");
            }

            if (overflow && request.OverflowStrategy == PdfTextOverflowStrategy.ReduceFontSize)
            {
                // Shrinks by the tighter ratio: 80 x 21 into 60 x 20 gives min(0.75, 0.95), so
                // size 12 becomes 9; the text is not measured again.
                size *= Math.Min(bounds.Width / width, bounds.Height / height);
            }
            else if (overflow && request.OverflowStrategy == PdfTextOverflowStrategy.WrapWithinRegion)
            {
                // Rewraps greedily from scratch, splitting on all whitespace including explicit
                // breaks: a word joins the last line while the widened line still fits, and a word
                // wider than the region gets a line of its own.
                lines = [];
                foreach (var word in request.ReplacementText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (lines.Count > 0 && Measure(font, size, $"{lines[^1]} {word}").Width <= bounds.Width)
                    {
                        lines[^1] += $" {word}";
                    }
                    else
                    {
                        lines.Add(word);
                    }
                }
            }

            // Colour and alpha come from the original object; any strategy besides the three
            // handled above writes the lines at full size even when they overflow.
            FPDFPageObj_GetFillColor(item.Handle, out var red, out var green, out var blue, out var alpha);
            // Ascent at the final size, so the first line's glyph tops meet the region's top.
            FPDFFont_GetAscent(font, (float)size, out var ascent);
            for (var index = 0; index < lines.Count; index++)
            {
                var line = NewText(font, size, lines[index]);
                // Each baseline sits one font size below the last: top 700, ascent 9 and size 12
                // put baselines at 691, 679 and so on.
                FPDFPageObj_Transform(line, 1, 0, 0, 1, bounds.Left, bounds.Bottom + bounds.Height - ascent - index * size);
                FPDFPageObj_SetFillColor(line, red, green, blue, alpha);
                FPDFPage_InsertObject(page, line);
            }

            // Only now, as the original font may live no longer than the original text.
            FPDFPage_RemoveObject(page, item.Handle);
            // Destroyed after removal, as the page no longer owns the object once it is removed.
            FPDFPageObj_Destroy(item.Handle);
            // Rewrites the content stream with the new lines and without the old object.
            FPDFPage_GenerateContent(page);
            return new PdfTextReplacementResult(true, false, true, !useOriginal, fontName, overflow, $"Replaced the text in place in {fontName}{(overflow ? $", {request.OverflowStrategy}" : "")}.");
        }
        finally
        {
            // Only a font loaded here is closed; the original font belongs to the original text
            // object.
            if (!useOriginal)
            {
                FPDFFont_Close(font);
            }
        }
    }
}
