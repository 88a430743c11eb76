namespace LeanPDF.Core.Models;

/// <summary>
/// Area in PDF points with its origin at the page's bottom left.
/// </summary>
public readonly record struct PdfRectangle(
    double Left,
    double Bottom,
    double Width,
    double Height)
{
    public void Validate()
    {
        if (!double.IsFinite(Left) || !double.IsFinite(Bottom) || !double.IsFinite(Width) || !double.IsFinite(Height))
        {
            throw new ArgumentOutOfRangeException(nameof(Left), "Rectangle values must be finite.");
        }

        if (Width <= 0 || Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Width), "Rectangle width and height must be greater than zero.");
        }
    }
}
