using LeanPDF.Core.Contracts;
using LeanPDF.Core.Services;

namespace LeanPDF.Core.Tests;

public class EngineTests
{
    private static readonly string[] ThreePages = ["BT /F1 12 Tf 10 100 Td (one) Tj ET", "BT /F1 12 Tf 10 100 Td (two) Tj ET", "BT /F1 12 Tf 10 100 Td (three) Tj ET"];

    internal static Task<IPdfDocumentSession> Open(params string[] pageContents) =>
        new PdfiumDocumentEngine().OpenAsync(TestPdf.Write(pageContents.Length > 0 ? pageContents : ThreePages));

    /// <summary>
    /// Thumbnail widths tell the pages apart: page i of a test PDF is 100 × i points wide.
    /// </summary>
    private static async Task<string> Widths(IPdfDocumentSession session) =>
        string.Join(",", await Task.WhenAll(Enumerable.Range(1, session.PageCount).Select(async page => (await session.RenderThumbnailAsync(page)).Width)));

    [Fact]
    public async Task OpensAndRendersOnWhite()
    {
        using var session = await Open();
        var page = await session.RenderPageAsync(2);

        Assert.Equal((3, false), (session.PageCount, session.HasDigitalSignatures));
        Assert.Equal((400, 400, 1600), (page.Width, page.Height, page.Stride));
        Assert.Equal(page.Width * page.Height * 4, page.Bgra32Pixels.Length);
        Assert.All(page.Bgra32Pixels[..16], value => Assert.Equal(255, value));
        Assert.Equal("25,50,75", await Widths(session));
    }

    [Fact]
    public async Task PageEditsSaveAndUndo()
    {
        using var session = await Open();
        await session.RotatePagesAsync([1], -90);
        await session.DuplicatePagesAsync([1, 3]);
        await session.DeletePagesAsync([2]);
        await session.ReorderPagesAsync([4, 1, 2, 3]);
        await session.InsertPagesAsync(TestPdf.Write("", ""), [2, 1], 1);
        await session.CropPagesAsync([1], new(Top: 10, Bottom: 10, Left: 20, Right: 20));

        Assert.Equal("65,50,25,50,50,75", await Widths(session));
        var page = await session.RenderPageAsync(6);
        Assert.Equal((600, 400), (page.Width, page.Height));

        var copy = Path.GetTempFileName();
        await session.SaveCopyAsync(copy);
        using (var saved = await new PdfiumDocumentEngine().OpenAsync(copy))
        {
            Assert.Equal(await Widths(session), await Widths(saved));
        }

        await session.UndoAsync();
        Assert.Equal("75,50,25,50,50,75", await Widths(session));
        await session.RedoAsync();
        Assert.Equal((6, true, false), (session.PageCount, session.CanUndo, session.CanRedo));
    }

    [Fact]
    public async Task ExtractsPagesInOrderWithoutChangingTheDocument()
    {
        using var session = await Open();
        var path = Path.GetTempFileName();
        await session.ExtractPagesAsync([3, 1, 3], path);

        using var extracted = await new PdfiumDocumentEngine().OpenAsync(path);
        Assert.Equal("75,25,75", await Widths(extracted));
        Assert.False(session.CanUndo);
    }

    [Fact]
    public async Task ProtectedFileNeedsItsPasswordAndKeepsIt()
    {
        var path = TestPdf.Qpdf("--encrypt", "secret", "owner", "256", "--", TestPdf.Write(ThreePages), Path.GetTempFileName());
        var engine = new PdfiumDocumentEngine();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => engine.OpenAsync(path));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => engine.OpenAsync(path, "wrong"));
        using var session = await engine.OpenAsync(path, "secret");
        await session.DeletePagesAsync([1]);
        await session.SaveCopyAsync(path);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => engine.OpenAsync(path));
        using var saved = await engine.OpenAsync(path, "secret");
        Assert.Equal(2, saved.PageCount);
    }

    [Fact]
    public async Task RefusesBadPageEditsWithoutChangingAnything()
    {
        using var session = await Open();

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.RenderPageAsync(4));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.RotatePagesAsync([0], 90));
        await Assert.ThrowsAsync<ArgumentException>(() => session.RotatePagesAsync([1], 45));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.DeletePagesAsync([1, 2, 3, 3]));
        await Assert.ThrowsAsync<ArgumentException>(() => session.ReorderPagesAsync([1, 2, 2]));
        await Assert.ThrowsAsync<ArgumentException>(() => session.ReorderPagesAsync([1, 2]));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.CropPagesAsync([1], new(0, 0, 50, 50)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.CropPagesAsync([1], new(-1, 0, 0, 0)));
        Assert.False(session.CanUndo);
        Assert.Equal("25,50,75", await Widths(session));
    }
}
