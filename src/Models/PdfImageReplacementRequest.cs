/*
 * Describes a request to replace a chosen image on a page with an image file placed in a target
 * rectangle, with optional percentage cropping of the source, and describes the outcome of that
 * replacement. The request's Validate checks its own fields and then hands off to the bounds and
 * crop checks.
 */
namespace LeanPDF.Core.Models;

public readonly record struct PdfImageCropInsets(
    double LeftPercent,
    double TopPercent,
    double RightPercent,
    double BottomPercent)
{
    public void Validate()
    {
        if (LeftPercent < 0 || TopPercent < 0 || RightPercent < 0 || BottomPercent < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(LeftPercent), "Crop inset percentages must be zero or greater.");
        }

        // Each opposite pair must total less than 100. For example, a left of 60 and a right of 40
        // sum to 100 and are rejected, while 60 and 39 leave 1 percent of the width.
        if (LeftPercent + RightPercent >= 100 || TopPercent + BottomPercent >= 100)
        {
            throw new ArgumentOutOfRangeException(nameof(LeftPercent), "Combined crop percentages must leave at least some source image area.");
        }
    }
}

public sealed record PdfImageReplacementRequest(
    int PageNumber,
    string CandidateId,
    string ReplacementImagePath,
    PdfRectangle TargetBounds,
    PdfImageCropInsets CropInsets,
    bool PreserveAspectRatio)
{
    public void Validate()
    {
        if (PageNumber < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(PageNumber), "Page number must be at least 1.");
        }

        if (string.IsNullOrWhiteSpace(CandidateId))
        {
            throw new ArgumentException("A selected image candidate is required.", nameof(CandidateId));
        }

        if (string.IsNullOrWhiteSpace(ReplacementImagePath))
        {
            throw new ArgumentException("Replacement image path is required.", nameof(ReplacementImagePath));
        }

        TargetBounds.Validate();
        CropInsets.Validate();
    }
}

public sealed record PdfImageReplacementResult(
    bool ReplacedInPlace,
    bool UsedOverlayFallback,
    bool RemovedOriginalImage,
    string Message);
