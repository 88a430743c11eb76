/*
 * Pairs a page number with the text candidates found on it.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfPageTextDetectionResult(
    int PageNumber,
    IReadOnlyList<PdfPageTextCandidate> Candidates);
