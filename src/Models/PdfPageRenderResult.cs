/*
 * Holds a rendered page bitmap as 32-bit BGRA pixels, rejecting non-positive sizes and a null
 * buffer at construction.
 */
namespace LeanPDF.Core.Models;

public sealed class PdfPageRenderResult
{
    public PdfPageRenderResult(int width, int height, byte[] bgra32Pixels)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        ArgumentNullException.ThrowIfNull(bgra32Pixels);

        Width = width;
        Height = height;
        Bgra32Pixels = bgra32Pixels;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Four bytes per pixel with no row padding, so a 100-pixel-wide image has a 400-byte stride.
    /// </summary>
    public int Stride => Width * 4;

    public byte[] Bgra32Pixels { get; }
}
