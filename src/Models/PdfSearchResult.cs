namespace LeanPDF.Core.Models;

/// <summary>
/// A match with its 1-based page number and its character offset into that page's text.
/// </summary>
public sealed record PdfSearchResult(
    int PageNumber,
    int StartIndex,
    int Length,
    string Snippet);
