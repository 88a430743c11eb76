/*
 * Finds the page text candidate whose text contains a selected span and which allows removal of
 * its original text, choosing among matches by geometry. Texts are compared after runs of
 * whitespace collapse to single spaces, and case is ignored. Candidates are ranked first by how
 * much of the selection's bounds they cover, then by the summed differences of their edges and
 * sizes.
 */
using LeanPDF.Core.Models;

namespace LeanPDF.Core.Services;

public static class PdfTextEditCandidateResolver
{
    public static PdfPageTextCandidate? FindContainingEditableCandidate(
        PdfPageTextCandidate selection,
        IEnumerable<PdfPageTextCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(candidates);

        var selectedText = NormalizeText(selection.OriginalText);
        // A selection made only of whitespace normalizes to an empty string, which every text
        // would contain, so null is returned instead.
        if (selectedText.Length == 0)
        {
            return null;
        }

        return candidates
            .Where(candidate => candidate.PageNumber == selection.PageNumber &&
                                candidate.SupportsOriginalTextRemoval &&
                                NormalizeText(candidate.OriginalText)
                                    .Contains(selectedText, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(candidate => GetOverlapRatio(candidate.Bounds, selection.Bounds))
            .ThenBy(candidate => GetBoundsDistance(candidate.Bounds, selection.Bounds))
            .FirstOrDefault();
    }

    private static string NormalizeText(string text)
    {
        return string.Join(
            ' ',
            text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    private static double GetOverlapRatio(PdfRectangle left, PdfRectangle right)
    {
        var intersectionLeft = Math.Max(left.Left, right.Left);
        var intersectionBottom = Math.Max(left.Bottom, right.Bottom);
        var intersectionRight = Math.Min(left.Left + left.Width, right.Left + right.Width);
        var intersectionTop = Math.Min(left.Bottom + left.Height, right.Bottom + right.Height);

        var intersectionWidth = Math.Max(0, intersectionRight - intersectionLeft);
        var intersectionHeight = Math.Max(0, intersectionTop - intersectionBottom);
        var intersectionArea = intersectionWidth * intersectionHeight;
        // The ratio is taken over the second rectangle, the selection. Its area is floored at 1 so
        // a zero-size selection does not divide by zero. For a 10 by 10 selection that is half
        // covered, the ratio is 0.5.
        var rightArea = Math.Max(1d, right.Width * right.Height);
        return intersectionArea / rightArea;
    }

    private static double GetBoundsDistance(PdfRectangle left, PdfRectangle right)
    {
        return
            Math.Abs(left.Left - right.Left) +
            Math.Abs(left.Bottom - right.Bottom) +
            Math.Abs(left.Width - right.Width) +
            Math.Abs(left.Height - right.Height);
    }
}
