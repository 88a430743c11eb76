/*
 * A selectable text span with its bounds and its page's size.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfSelectableTextRegion(
    int PageNumber,
    string Text,
    PdfRectangle Bounds,
    double PageWidth,
    double PageHeight);
