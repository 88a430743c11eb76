/*
 * Describes a request to replace the text chosen by a candidate id on one page, and the result
 * reported back. Validate throws on the first rule that fails. It checks the target rectangle, and
 * the source rectangle only when one is given, through their own Validate methods. The result
 * record tells whether the text was replaced in place or placed as an overlay, whether the
 * original text was removed, which font was applied and whether overflow occurred.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfTextReplacementRequest(
    int PageNumber,
    string CandidateId,
    string ReplacementText,
    PdfRectangle TargetBounds,
    PdfTextOverflowStrategy OverflowStrategy,
    bool PreferOriginalFont,
    string SubstituteFontName,
    bool AllowOverlayFallback,
    double? SuggestedFontSize = null,
    PdfRectangle? SourceBounds = null,
    string? SourceText = null)
{
    public void Validate()
    {
        if (PageNumber < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(PageNumber), "Page number must be at least 1.");
        }

        if (string.IsNullOrWhiteSpace(CandidateId))
        {
            throw new ArgumentException("A selected text candidate is required.", nameof(CandidateId));
        }

        // Only null is rejected, so an empty replacement text is allowed.
        if (ReplacementText is null)
        {
            throw new ArgumentNullException(nameof(ReplacementText));
        }

        TargetBounds.Validate();
        SourceBounds?.Validate();

        // This rejects integers cast to the enum that have no named member, such as
        // (PdfTextOverflowStrategy)7.
        if (!Enum.IsDefined(OverflowStrategy))
        {
            throw new ArgumentOutOfRangeException(nameof(OverflowStrategy), "Unsupported overflow strategy.");
        }

        // A substitute font name may be blank only while original font matching is preferred.
        if (!PreferOriginalFont && string.IsNullOrWhiteSpace(SubstituteFontName))
        {
            throw new ArgumentException("A substitute font name is required when original font matching is disabled.", nameof(SubstituteFontName));
        }

        // The pattern catches zero, negatives, negative infinity, NaN and positive infinity; null
        // matches none of them and passes. For example, 12 passes, while 0 and -3 throw.
        if (SuggestedFontSize is <= 0 or double.NaN or double.PositiveInfinity)
        {
            throw new ArgumentOutOfRangeException(nameof(SuggestedFontSize), "Suggested font size must be a finite positive value.");
        }
    }
}

public sealed record PdfTextReplacementResult(
    bool ReplacedInPlace,
    bool UsedOverlayPlacement,
    bool RemovedOriginalText,
    bool UsedSubstituteFont,
    string AppliedFontName,
    bool OverflowDetected,
    string Message);
