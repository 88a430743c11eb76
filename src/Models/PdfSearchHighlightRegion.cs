/*
 * One search match rectangle in page points, with its page's size.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfSearchHighlightRegion(
    int PageNumber,
    PdfRectangle Bounds,
    double PageWidth,
    double PageHeight);
