/*
 * Immutable record for one piece of page text, with its bounds, page size, font, colour,
 * alignment, rotation and flags for supported replacement or removal.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfPageTextCandidate(
    string CandidateId,
    int PageNumber,
    string OriginalText,
    PdfRectangle Bounds,
    double PageWidth,
    double PageHeight,
    string FontResourceName,
    string? FontName,
    double? FontSize,
    string TextColorHex,
    PdfTextAlignment Alignment,
    double RotationDegrees,
    bool SupportsInPlaceReplacement,
    bool SupportsOriginalTextRemoval,
    string OriginalTextRemovalLimitation);
