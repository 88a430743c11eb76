/*
 * Horizontal text alignment values; Unknown comes first, so it is the default.
 */
namespace LeanPDF.Core.Models;

public enum PdfTextAlignment
{
    Unknown,
    Left,
    Center,
    Right
}
