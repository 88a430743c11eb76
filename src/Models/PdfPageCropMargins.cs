/*
 * Gives the amount to crop from each page edge; Validate accepts zero or more on all four sides
 * and throws on any negative side.
 */
namespace LeanPDF.Core.Models;

public readonly record struct PdfPageCropMargins(
    double Top,
    double Bottom,
    double Left,
    double Right)
{
    public void Validate()
    {
        if (Top < 0 || Bottom < 0 || Left < 0 || Right < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Top), "Crop margins must be zero or greater.");
        }
    }
}
