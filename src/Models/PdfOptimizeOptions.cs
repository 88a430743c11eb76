/*
 * Carries an optimize level and a linearize flag that is off unless set; Validate accepts levels 1
 * through 20 only.
 */
namespace LeanPDF.Core.Models;

public readonly record struct PdfOptimizeOptions(int Level, bool Linearize = false)
{
    public void Validate()
    {
        if (Level is < 1 or > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(Level), "Optimize level must be between 1 and 20.");
        }
    }
}
