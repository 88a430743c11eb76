/*
 * Holds one recognized word's text and its left, top, width and height.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfOcrWord(
    string Text,
    double Left,
    double Top,
    double Width,
    double Height);
