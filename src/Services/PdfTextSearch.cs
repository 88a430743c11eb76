/*
 * Finds every occurrence of a query in per-page text and returns the 1-based page number,
 * character offset, query length and a short context snippet for each. FindMatches scans each page
 * with IndexOf, using ordinal or case-insensitive comparison, and filters by word boundaries when
 * whole-word matching is set. BuildSnippet cuts up to 36 characters on each side of the match.
 */
using LeanPDF.Core.Models;

namespace LeanPDF.Core.Services;

public static class PdfTextSearch
{
    public static IReadOnlyList<PdfSearchResult> FindMatches(
        IReadOnlyList<string> pageTexts,
        string query,
        PdfSearchOptions options)
    {
        ArgumentNullException.ThrowIfNull(pageTexts);

        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<PdfSearchResult>();
        }

        var comparison = options.CaseSensitive
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;

        var results = new List<PdfSearchResult>();
        for (var pageIndex = 0; pageIndex < pageTexts.Count; pageIndex++)
        {
            // A null page counts as empty, so it yields no matches but keeps later page numbers
            // aligned with their indexes.
            var pageText = pageTexts[pageIndex] ?? string.Empty;
            var searchStart = 0;
            while (searchStart < pageText.Length)
            {
                var matchIndex = pageText.IndexOf(query, searchStart, comparison);
                if (matchIndex < 0)
                {
                    break;
                }

                if (!options.WholeWord || IsWholeWordMatch(pageText, matchIndex, query.Length))
                {
                    results.Add(new PdfSearchResult(
                        pageIndex + 1,
                        matchIndex,
                        query.Length,
                        BuildSnippet(pageText, matchIndex, query.Length)));
                }

                // Resuming after the whole match skips overlapping hits, so "aa" in "aaaa" matches
                // at 0 and 2 only.
                searchStart = matchIndex + Math.Max(1, query.Length);
            }
        }

        return results;
    }

    private static bool IsWholeWordMatch(string text, int start, int length)
    {
        var hasLeftBoundary = start == 0 || !IsWordCharacter(text[start - 1]);
        var end = start + length;
        var hasRightBoundary = end >= text.Length || !IsWordCharacter(text[end]);
        return hasLeftBoundary && hasRightBoundary;
    }

    private static bool IsWordCharacter(char value)
    {
        // Underscore counts as a word character, so "cat" in "cat_x" is not a whole-word match.
        return char.IsLetterOrDigit(value) || value == '_';
    }

    private static string BuildSnippet(string text, int start, int length)
    {
        var snippetStart = Math.Max(0, start - 36);
        var snippetEnd = Math.Min(text.Length, start + length + 36);
        var snippet = text[snippetStart..snippetEnd]
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();

        // Ellipses mark only real truncation of the page text, tested against the cut points
        // before trimming.
        if (snippetStart > 0)
        {
            snippet = "..." + snippet;
        }

        if (snippetEnd < text.Length)
        {
            snippet += "...";
        }

        return snippet;
    }
}
