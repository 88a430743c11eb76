/*
 * Reports file sizes before and after optimizing, with savings floored at zero so a larger output
 * shows nothing saved.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfOptimizeResult(
    int Level,
    bool Linearized,
    long InputBytes,
    long OutputBytes)
{
    public long BytesSaved => Math.Max(0, InputBytes - OutputBytes);

    /// <summary>
    /// An input size of zero or less yields 0 rather than dividing by it.
    /// </summary>
    public double PercentSaved => InputBytes <= 0
        ? 0
        : BytesSaved * 100d / InputBytes;
}
