/*
 * Ways to handle replacement text that overflows its region; Cancel is the default.
 */
namespace LeanPDF.Core.Models;

public enum PdfTextOverflowStrategy
{
    Cancel,
    ReduceFontSize,
    WrapWithinRegion,
    ExpandRegion
}
