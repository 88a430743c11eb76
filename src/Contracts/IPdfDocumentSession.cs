/*
 * Defines what can be done with one opened PDF: render pages and thumbnails, search and select
 * text, edit pages, replace images and text, add an OCR text layer, save, and undo or redo. Every
 * operation is asynchronous and takes a cancellation token. The session is disposable, so whoever
 * opens it must release it when done. CanUndo and CanRedo tell whether UndoAsync and RedoAsync
 * have a step to apply.
 */
using LeanPDF.Core.Models;

namespace LeanPDF.Core.Contracts;

public interface IPdfDocumentSession : IDisposable
{
    string SourceFilePath { get; }

    int PageCount { get; }

    bool CanUndo { get; }

    bool CanRedo { get; }

    bool HasDigitalSignatures { get; }

    Task<PdfPageRenderResult> RenderPageAsync(int pageNumber, CancellationToken cancellationToken = default);

    Task<PdfPageRenderResult> RenderThumbnailAsync(int pageNumber, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PdfSearchResult>> SearchAsync(string query, PdfSearchOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same query and options as SearchAsync, but for a single page, and returns the
    /// regions used to draw highlights.
    /// </summary>
    Task<IReadOnlyList<PdfSearchHighlightRegion>> GetSearchHighlightRegionsAsync(int pageNumber, string query, PdfSearchOptions options, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PdfSelectableTextRegion>> GetPageSelectableTextRegionsAsync(int pageNumber, CancellationToken cancellationToken = default);

    Task SaveCopyAsync(string destinationPath, CancellationToken cancellationToken = default);

    Task RotatePagesAsync(IReadOnlyCollection<int> pageNumbers, int clockwiseDegrees, CancellationToken cancellationToken = default);

    Task DuplicatePagesAsync(IReadOnlyCollection<int> pageNumbers, CancellationToken cancellationToken = default);

    Task DeletePagesAsync(IReadOnlyCollection<int> pageNumbers, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a list rather than a collection because the order of its entries is the new page
    /// sequence.
    /// </summary>
    Task ReorderPagesAsync(IReadOnlyList<int> pageOrder, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pages come from another file, which may need its own password, and are placed after
    /// insertAfterPageNumber in the order sourcePageOrder gives.
    /// </summary>
    Task InsertPagesAsync(string sourceFilePath, IReadOnlyList<int> sourcePageOrder, int insertAfterPageNumber, string? sourcePassword = null, CancellationToken cancellationToken = default);

    Task CropPagesAsync(IReadOnlyCollection<int> pageNumbers, PdfPageCropMargins margins, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the listed pages, in list order, to a separate file at destinationPath.
    /// </summary>
    Task ExtractPagesAsync(IReadOnlyList<int> pageOrder, string destinationPath, CancellationToken cancellationToken = default);

    Task<PdfOptimizeResult> OptimizeAsync(PdfOptimizeOptions options, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PdfPageImageCandidate>> GetPageImagesAsync(int pageNumber, CancellationToken cancellationToken = default);

    Task<PdfImageReplacementResult> ReplacePageImageAsync(PdfImageReplacementRequest request, CancellationToken cancellationToken = default);

    Task<PdfPageTextDetectionResult> GetPageTextCandidatesAsync(int pageNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a PdfTextReplacementRequest, whose Validate method checks the page number, candidate
    /// id, bounds, overflow strategy, font choice and suggested size.
    /// </summary>
    Task<PdfTextReplacementResult> ReplacePageTextAsync(PdfTextReplacementRequest request, CancellationToken cancellationToken = default);

    Task<PdfOcrTextLayerResult> AddOcrTextLayerAsync(PdfOcrTextLayerRequest request, CancellationToken cancellationToken = default);

    Task UndoAsync(CancellationToken cancellationToken = default);

    Task RedoAsync(CancellationToken cancellationToken = default);
}
