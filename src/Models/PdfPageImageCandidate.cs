/*
 * Immutable record describing one image placed on a page, with its bounds, page size, and flags
 * for supported replacement or removal.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfPageImageCandidate(
    string CandidateId,
    int PageNumber,
    string ResourceName,
    string ImageObjectReference,
    PdfRectangle Bounds,
    double PageWidth,
    double PageHeight,
    bool SupportsDirectReplacement,
    bool SupportsOriginalImageRemoval,
    string OriginalImageRemovalLimitation);
