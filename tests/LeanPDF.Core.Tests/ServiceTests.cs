/*
 * Tests the helpers that work without opening a PDF: page-range parsing, search over plain page
 * strings, choosing an editable text candidate for a selection, and the savings figures of an
 * optimize result. Candidate builds the candidate records these tests use, and EngineTests uses it
 * too.
 */
using LeanPDF.Core.Models;
using LeanPDF.Core.Services;

namespace LeanPDF.Core.Tests;

public class ServiceTests
{
    /// <summary>
    /// Every candidate gets the id "id", a 612 × 792 page, font F1 and black text; removable sets
    /// both flags that follow the colour.
    /// </summary>
    internal static PdfPageTextCandidate Candidate(int page, string text, PdfRectangle bounds, bool removable = true) =>
        new("id", page, text, bounds, 612, 792, "F1", null, null, "#000000", default, 0, removable, removable, "");

    [Fact]
    public void PageRangesKeepInputOrderAndDirection()
    {
        // Spaces and the empty segment are ignored, and 6-4 runs downward; repeats are dropped at
        // first sight, so 5 and 2 appear once: 1, 2, 3, 5, 6, 5→skip, 4, 2→skip.
        Assert.Equal([1, 2, 3, 5, 6, 4], PdfPageRangeParser.ExpandToPages(PdfPageRangeParser.ParseSegments(" 1-3, 5,,6-4,2 ", 6)));
        Assert.Equal([1, 2, 2], PdfPageRangeParser.ExpandToPages(PdfPageRangeParser.ParseSegments("1-2,2", 3), allowDuplicates: true));
        // A range with no start is malformed; 2-4 passes the 3-page limit.
        Assert.Throws<FormatException>(() => PdfPageRangeParser.ParseSegments("-3", 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRangeParser.ParseSegments("2-4", 3));
    }

    [Fact]
    public void SearchHonoursCaseWholeWordsAndSnippets()
    {
        // The x's fill indices 0–39 of page 2, so "Cat" starts at 41, "cat_1" at 45 and the last
        // "cat" at 51.
        string[] pages = ["", new string('x', 40) + " Cat cat_1 cat"];
        var matches = PdfTextSearch.FindMatches(pages, "cat", default);

        Assert.Equal([(2, 41), (2, 45), (2, 51)], matches.Select(match => (match.PageNumber, match.StartIndex)));
        // The snippet keeps the 36 characters before index 41 (35 x's and a space) and marks the
        // cut with "...".
        Assert.Equal("..." + new string('x', 35) + " Cat cat_1 cat", matches[0].Snippet);
        Assert.Single(PdfTextSearch.FindMatches(pages, "Cat", new(CaseSensitive: true)));
        // Whole-word search skips "cat_1", since the underscore counts as part of the word.
        Assert.Equal(2, PdfTextSearch.FindMatches(pages, "cat", new(WholeWord: true)).Count);
    }

    [Fact]
    public void ResolverPicksTheRemovableCandidateOnThePageThatOverlapsMost()
    {
        var selection = Candidate(1, "quick  brown", new(10, 10, 50, 10));
        var near = Candidate(1, "THE QUICK BROWN FOX", new(0, 5, 100, 20));
        PdfPageTextCandidate[] others = [Candidate(1, "The quick\nbrown", new(200, 200, 50, 10)), Candidate(2, "quick brown", selection.Bounds), Candidate(1, "quick brown", selection.Bounds, removable: false)];

        // The candidate on page 2 and the non-removable one are passed over, and near, which
        // contains the selection's box, beats others[0].
        Assert.Same(near, PdfTextEditCandidateResolver.FindContainingEditableCandidate(selection, [.. others, near]));
        // Without near, the only removable page-1 candidate is chosen, even though its bounds do
        // not touch the selection.
        Assert.Same(others[0], PdfTextEditCandidateResolver.FindContainingEditableCandidate(selection, others));
    }

    [Fact]
    public void OptimizeResultClampsSavings() =>
        Assert.Equal((75d, 0L), (new PdfOptimizeResult(1, false, 1000, 250).PercentSaved, new PdfOptimizeResult(1, false, 100, 250).BytesSaved));
}
