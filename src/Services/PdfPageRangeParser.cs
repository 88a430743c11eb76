/*
 * Turns comma-separated page text such as "1,3-5" into range segments bounded by a page count, and
 * flattens segments into a list of page numbers. ParseSegments splits the input into tokens,
 * treating a token with a dash as a range and one without as a single page. ParsePage does every
 * number check. ExpandToPages then walks each segment's pages in order.
 */
using LeanPDF.Core.Models;

namespace LeanPDF.Core.Services;

public static class PdfPageRangeParser
{
    public static IReadOnlyList<PdfPageRangeSegment> ParseSegments(string input, int maxPageNumber)
    {
        if (maxPageNumber < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxPageNumber), "Maximum page number must be at least 1.");
        }

        if (string.IsNullOrWhiteSpace(input))
        {
            throw new ArgumentException("Page range input is required.", nameof(input));
        }

        var tokens = input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            throw new ArgumentException("No valid page range tokens were found.", nameof(input));
        }

        var segments = new List<PdfPageRangeSegment>(tokens.Length);
        foreach (var token in tokens)
        {
            // Only the first dash splits the token, so in "3-5-7" the end part is "5-7", which
            // fails integer parsing.
            var dashIndex = token.IndexOf('-', StringComparison.Ordinal);
            if (dashIndex < 0)
            {
                var page = ParsePage(token, maxPageNumber);
                segments.Add(new PdfPageRangeSegment(page, page));
                continue;
            }

            // A dash at either end, as in "-3" or "3-", leaves one side empty, so the token is
            // rejected before any number is parsed.
            if (dashIndex == 0 || dashIndex == token.Length - 1)
            {
                throw new FormatException($"Invalid page range token '{token}'.");
            }

            var start = token[..dashIndex].Trim();
            var end = token[(dashIndex + 1)..].Trim();
            var startPage = ParsePage(start, maxPageNumber);
            var endPage = ParsePage(end, maxPageNumber);
            // Start is not compared with end here, so a token like "5-3" is added as parsed.
            segments.Add(new PdfPageRangeSegment(startPage, endPage));
        }

        return segments;
    }

    public static IReadOnlyList<int> ExpandToPages(
        IReadOnlyList<PdfPageRangeSegment> segments,
        bool allowDuplicates = false)
    {
        ArgumentNullException.ThrowIfNull(segments);

        var pages = new List<int>();
        var seen = new HashSet<int>();

        foreach (var segment in segments)
        {
            foreach (var page in segment.EnumeratePages())
            {
                if (allowDuplicates)
                {
                    pages.Add(page);
                    continue;
                }

                // HashSet.Add returns false for a page already taken. With duplicates off, each
                // page therefore appears once, at its first position.
                if (seen.Add(page))
                {
                    pages.Add(page);
                }
            }
        }

        return pages;
    }

    private static int ParsePage(string token, int maxPageNumber)
    {
        if (!int.TryParse(token, out var page))
        {
            throw new FormatException($"Invalid page number token '{token}'.");
        }

        if (page < 1 || page > maxPageNumber)
        {
            throw new ArgumentOutOfRangeException(nameof(token), $"Page number {page} is outside the valid range 1-{maxPageNumber}.");
        }

        return page;
    }
}
