using LeanPDF.Core.Models;
using LeanPDF.Core.Services;

namespace LeanPDF.Core.Tests;

public class ServiceTests
{
    [Fact]
    public void PageRangesExpandInInputOrder()
    {
        var segments = PdfPageRangeParser.ParseSegments(" 1-3, 5,,6-4 ", 6);

        Assert.Equal([1, 2, 3, 5, 6, 4], PdfPageRangeParser.ExpandToPages(segments));
        Assert.Equal([1, 2, 3, 2], PdfPageRangeParser.ExpandToPages(PdfPageRangeParser.ParseSegments("1-3,2", 3), allowDuplicates: true));
    }

    [Theory]
    [InlineData("-3")]
    [InlineData("3-")]
    [InlineData("1-2-3")]
    [InlineData("x")]
    public void PageRangesRefuseBadTokens(string input)
    {
        Assert.Throws<FormatException>(() => PdfPageRangeParser.ParseSegments(input, 9));
        Assert.Throws<ArgumentException>(() => PdfPageRangeParser.ParseSegments(" , ", 9));
    }

    [Theory]
    [InlineData("0")]
    [InlineData("2-4")]
    public void PageRangesRefusePagesOutOfRange(string input)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRangeParser.ParseSegments(input, 3));
    }

    [Fact]
    public void SearchReportsPagesOffsetsAndSnippets()
    {
        var results = PdfTextSearch.FindMatches(["nothing", "aaaa", new string('x', 40) + "Cat" + new string('y', 40)], "aa", default);
        var snippet = PdfTextSearch.FindMatches(["", "", new string('x', 40) + "Cat" + new string('y', 40)], "cat", default).Single();

        Assert.Equal([(2, 0), (2, 2)], results.Select(result => (result.PageNumber, result.StartIndex)));
        Assert.Equal("..." + new string('x', 36) + "Cat" + new string('y', 36) + "...", snippet.Snippet);
        Assert.Equal(3, snippet.PageNumber);
    }

    [Fact]
    public void SearchHonoursCaseAndWholeWord()
    {
        string[] pages = ["Cat cat_1 cat"];

        Assert.Equal(3, PdfTextSearch.FindMatches(pages, "cat", default).Count);
        Assert.Equal(2, PdfTextSearch.FindMatches(pages, "cat", new PdfSearchOptions(CaseSensitive: true)).Count);
        Assert.Equal([0, 10], PdfTextSearch.FindMatches(pages, "cat", new PdfSearchOptions(WholeWord: true)).Select(result => result.StartIndex));
        Assert.Empty(PdfTextSearch.FindMatches(pages, " ", default));
    }

    [Fact]
    public void ResolverPicksRemovableCandidateOnPageThatOverlapsMost()
    {
        var selection = Candidate(1, "quick  brown", new PdfRectangle(10, 10, 50, 10));
        var far = Candidate(1, "The quick\nbrown fox", new PdfRectangle(200, 200, 50, 10));
        var near = Candidate(1, "THE QUICK BROWN FOX", new PdfRectangle(0, 5, 100, 20));
        var otherPage = Candidate(2, "quick brown", selection.Bounds);
        var fixedText = Candidate(1, "quick brown", selection.Bounds, removable: false);

        Assert.Same(near, PdfTextEditCandidateResolver.FindContainingEditableCandidate(selection, [far, otherPage, fixedText, near]));
        Assert.Same(far, PdfTextEditCandidateResolver.FindContainingEditableCandidate(selection, [far, otherPage, fixedText]));
        Assert.Null(PdfTextEditCandidateResolver.FindContainingEditableCandidate(Candidate(1, " ", selection.Bounds), [near]));
    }

    internal static PdfPageTextCandidate Candidate(int page, string text, PdfRectangle bounds, bool removable = true) =>
        new("id", page, text, bounds, 612, 792, "F1", null, null, "#000000", PdfTextAlignment.Left, 0, removable, removable, "");
}
