/*
 * Drives the Pdfium-backed document engine end to end. Each test writes a small PDF through
 * TestPdf and opens a session from the shared engine. It then applies edits and checks the outcome
 * through rendered pixels, thumbnail widths, search hits, or files that are saved and reopened.
 * Widths and ColourAt turn a session's rendering into short strings, so a whole page layout or a
 * single pixel can be compared in one assertion.
 */
using LeanPDF.Core.Contracts;
using LeanPDF.Core.Models;
using LeanPDF.Core.Services;
using SkiaSharp;

namespace LeanPDF.Core.Tests;

public class EngineTests
{
    /// <summary>
    /// Shared by every test; each test opens its own session from it and disposes that session with
    /// using.
    /// </summary>
    private static readonly PdfiumDocumentEngine Engine = new();

    /// <summary>
    /// With no pages given, the PDF has three pages 100, 200 and 300 points wide: "one" on page 1,
    /// "two" on page 2, and a blank page 3.
    /// </summary>
    private static Task<IPdfDocumentSession> Open(params string[] pages) =>
        Engine.OpenAsync(TestPdf.Write(pages.Length > 0 ? pages : ["BT /F1 12 Tf 10 100 Td (one) Tj ET", "BT /F1 12 Tf 10 100 Td (two) Tj ET", ""]));

    // Page i of a test PDF is 100 × i points wide, so thumbnail widths tell the pages apart.
    private static async Task<string> Widths(IPdfDocumentSession session) =>
        string.Join(",", await Task.WhenAll(Enumerable.Range(1, session.PageCount).Select(async page => (await session.RenderThumbnailAsync(page)).Width)));

    // Blue, green and red of page 1's pixel at a point; pages render at twice their size in points.
    private static async Task<string> ColourAt(IPdfDocumentSession session, int x, int y) =>
        await session.RenderPageAsync(1) is var page ? Convert.ToHexString(page.Bgra32Pixels, (page.Height - 2 * y) * page.Stride + 8 * x, 3) : "";

    [Fact]
    public async Task OpensRendersEditsSavesAndUndoes()
    {
        using var session = await Open();
        var page = await session.RenderPageAsync(2);
        // Page 2 is 200 × 200 points, so at twice its size it has 400 rows, each 400 pixels × 4
        // bytes = 1600 bytes wide.
        Assert.Equal((3, false, 400, 1600, "FFFFFF"), (session.PageCount, session.HasDigitalSignatures, page.Height, page.Stride, await ColourAt(session, 1, 1)));

        // Starting from pages A, B, C, rotating A by -90 makes it 200 wide; the copies land right
        // after A and C; deleting page 2 drops A's copy; the reorder then gives C, A, B, C.
        await session.RotatePagesAsync([1], -90);
        await session.DuplicatePagesAsync([1, 3]);
        await session.DeletePagesAsync([2]);
        await session.ReorderPagesAsync([4, 1, 2, 3]);
        // The two new pages go in after page 1, second then first (200 then 100 wide), giving C,
        // 200, 100, A, B, C.
        await session.InsertPagesAsync(TestPdf.Write("", ""), [2, 1], 1);
        // Taking 20 points off each side leaves the first C 260 points wide.
        await session.CropPagesAsync([1], new(Top: 10, Bottom: 10, Left: 20, Right: 20));
        var path = Path.GetTempFileName();
        await session.SaveCopyAsync(path);
        // Pages 6 and 1 come out in that order: the uncropped C, then the cropped one.
        await session.ExtractPagesAsync([6, 1], path + ".pdf");
        // The expected widths are a quarter of each page's width in points, e.g. the cropped 260
        // shows as 65 and the rotated A, now 200 wide, as 50.
        Assert.Equal("65,50,25,50,50,75", await Widths(await Engine.OpenAsync(path)));
        Assert.Equal("75,65", await Widths(await Engine.OpenAsync(path + ".pdf")));

        // Undo reverses only the crop, so the first page returns to 75 while every other edit
        // stays.
        await session.UndoAsync();
        Assert.Equal("75,50,25,50,50,75", await Widths(session));
        await session.RedoAsync();
        Assert.Equal((6, true, false), (session.PageCount, session.CanUndo, session.CanRedo));
    }

    [Fact]
    public async Task ProtectedFileNeedsItsPasswordAndKeepsIt()
    {
        var path = Path.GetTempFileName();
        // qpdf sets user password "secret" and owner password "owner" with a 256-bit key; an exit
        // code of 0 means it succeeded.
        Assert.Equal(0, TestPdf.Qpdf("--encrypt", "secret", "owner", "256", "--", TestPdf.Write(""), path));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Engine.OpenAsync(path, "wrong"));

        using var session = await Engine.OpenAsync(path, "secret");
        await session.RotatePagesAsync([1], 90);
        // The copy overwrites the file the session was opened from; the checks below show it still
        // requires "secret".
        await session.SaveCopyAsync(path);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Engine.OpenAsync(path));
        // The single 100-point page, rotated, is 200 wide and so shows as 50.
        Assert.Equal("50", await Widths(await Engine.OpenAsync(path, "secret")));
    }

    [Fact]
    public async Task RefusesBadPageEditsWithoutChangingAnything()
    {
        using var session = await Open();
        // Page numbers start at 1, so page 0 is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.RotatePagesAsync([0], 90));
        await Assert.ThrowsAsync<ArgumentException>(() => session.RotatePagesAsync([1], 45));
        // Deleting all three pages would leave an empty document.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.DeletePagesAsync([1, 2, 3]));
        await Assert.ThrowsAsync<ArgumentException>(() => session.ReorderPagesAsync([1, 2, 2]));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.CropPagesAsync([1], new(0, 0, 50, 50)));
        // The first option is accepted as 20 in the optimize test but refused at 0.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.OptimizeAsync(new(0)));
        // No refused edit left a step in the undo history.
        Assert.False(session.CanUndo);
    }

    [Fact]
    public async Task SearchHighlightsAndOcrWordsFindTheirPlace()
    {
        using var session = await Open();
        // The OCR image is 600 × 400, twice page 3's 300 × 200 points; the word box near pixel
        // (60, 40) is expected to land near point 31 from the left and 159 from the bottom.
        await session.AddOcrTextLayerAsync(new([new(3, 600, 400, [new("scanned", 60, 40, 300, 40)])]));
        var word = Assert.Single(await session.GetSearchHighlightRegionsAsync(2, "two", default)).Bounds;
        var scanned = Assert.Single(await session.GetSearchHighlightRegionsAsync(3, "scanned", default)).Bounds;

        // "TWO" finds page 2, so default search ignores case; "scanned" exists only in the OCR
        // layer.
        Assert.Equal([2, 3], (await session.SearchAsync("TWO", default)).Concat(await session.SearchAsync("scanned", default)).Select(match => match.PageNumber));
        // "two" is drawn from Td 10 100, so its box starts at x 10 with a bottom just under the
        // 100 baseline after truncation.
        Assert.Equal((10, 99, 31, 159), ((int)word.Left, (int)word.Bottom, (int)scanned.Left, (int)scanned.Bottom));
    }

    [Fact]
    public async Task ReplacesTheTextCandidateThatHoldsASelection()
    {
        using var session = await Open("BT /F1 12 Tf 10 100 Td (Hello world) Tj ET");
        var region = Assert.Single(await session.GetPageSelectableTextRegionsAsync(1));
        var candidate = PdfTextEditCandidateResolver.FindContainingEditableCandidate(ServiceTests.Candidate(1, "world", region.Bounds), (await session.GetPageTextCandidatesAsync(1)).Candidates)!;
        PdfTextReplacementRequest Request(string text, bool original = true) => new(1, candidate.CandidateId, text, candidate.Bounds, default, original, "Courier", false);
        // Resource F1 resolves to Helvetica, the font the test PDF declares.
        Assert.Equal(("Helvetica", 12d, "#000000"), (candidate.FontResourceName, candidate.FontSize, candidate.TextColorHex));

        // Text too long for the candidate's box is reported as overflow; the page and the undo
        // history are left untouched.
        var cancelled = await session.ReplacePageTextAsync(Request("Hello world, Hello world"));
        Assert.Equal((true, false, false), (cancelled.OverflowDetected, cancelled.ReplacedInPlace, session.CanUndo));
        var original = await session.ReplacePageTextAsync(Request("Hello"));
        Assert.Equal((true, false, "Helvetica"), (original.ReplacedInPlace, original.UsedSubstituteFont, original.AppliedFontName));
        Assert.Equal("Hello", Assert.Single((await session.GetPageTextCandidatesAsync(1)).Candidates).OriginalText);

        // Addresses the edited candidate by the id "0", not the id read before the first
        // replacement.
        var substitute = await session.ReplacePageTextAsync(Request("Zebra", original: false) with { CandidateId = "0" });
        Assert.Equal((true, "Courier"), (substitute.UsedSubstituteFont, substitute.AppliedFontName));
        Assert.Single(await session.SearchAsync("Zebra", default));
    }

    [Fact]
    public async Task ReplacesAnImageWhereItStands()
    {
        // The cm matrix scales Im1 to 50 × 100 points placed at (25, 50), which is the bounds
        // checked below.
        using var session = await Open("q 50 0 0 100 25 50 cm /Im1 Do Q");
        var image = Assert.Single(await session.GetPageImagesAsync(1));
        var png = Path.GetTempFileName();
        using var bitmap = new SKBitmap(2, 1) { Pixels = [SKColors.Red, SKColors.Blue] };
        File.WriteAllBytes(png, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());

        // "1" is not this image's id, so the request is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => session.ReplacePageImageAsync(new(1, "1", png, image.Bounds, default, true)));
        await session.ReplacePageImageAsync(new(1, image.CandidateId, png, image.Bounds, new(50, 0, 0, 0), true));
        // ColourAt reads blue, green, red, so "FF0000" is blue at (50, 100), while (50, 60),
        // inside the old box, shows white page.
        Assert.Equal((new PdfRectangle(25, 50, 50, 100), "FF0000", "FFFFFF"), (image.Bounds, await ColourAt(session, 50, 100), await ColourAt(session, 50, 60)));

        // Undo first, so the second replacement starts from the original image.
        await session.UndoAsync();
        await session.ReplacePageImageAsync(new(1, image.CandidateId, png, image.Bounds, default, false));
        // With the last flag false, the 2 × 1 picture fills the box: "0000FF" (red) on the left at
        // x 30, and blue on the right at x 70.
        Assert.Equal(("0000FF", "FF0000"), (await ColourAt(session, 30, 60), await ColourAt(session, 70, 140)));
    }

    [Fact]
    public async Task OptimizeLinearizesAndCountsTheBytes()
    {
        using var session = await Open();
        var result = await session.OptimizeAsync(new(20, Linearize: true));
        var path = Path.GetTempFileName();
        await session.SaveCopyAsync(path);

        // Byte counts must match the source file and the saved copy; qpdf's exit code 0 confirms
        // linearization; optimizing can be undone.
        Assert.Equal((new FileInfo(session.SourceFilePath).Length, new FileInfo(path).Length, 0, true), (result.InputBytes, result.OutputBytes, TestPdf.Qpdf("--check-linearization", path), session.CanUndo));
    }
}
