using LeanPDF.Core.Models;

namespace LeanPDF.Core.Tests;

public class ModelTests
{
    private static readonly PdfRectangle Box = new(0, 0, 10, 10);

    [Theory]
    [InlineData(0, 0, 0, 1)]
    [InlineData(0, 0, 1, -1)]
    [InlineData(double.NaN, 0, 1, 1)]
    [InlineData(0, double.PositiveInfinity, 1, 1)]
    public void RectangleRefusesEmptyOrNonFiniteValues(double left, double bottom, double width, double height)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new PdfRectangle(left, bottom, width, height).Validate());
    }

    [Fact]
    public void ImageRequestChecksFieldsInOrder()
    {
        new PdfImageReplacementRequest(1, "a", "b.png", Box, new PdfImageCropInsets(10, 0, 89, 0), true).Validate();

        Assert.Equal("PageNumber", Assert.Throws<ArgumentOutOfRangeException>(() => new PdfImageReplacementRequest(0, "", "", default, default, true).Validate()).ParamName);
        Assert.Equal("CandidateId", Assert.Throws<ArgumentException>(() => new PdfImageReplacementRequest(1, " ", "", default, default, true).Validate()).ParamName);
        Assert.Equal("ReplacementImagePath", Assert.Throws<ArgumentException>(() => new PdfImageReplacementRequest(1, "a", "", default, default, true).Validate()).ParamName);
        Assert.Throws<ArgumentOutOfRangeException>(() => new PdfImageReplacementRequest(1, "a", "b", default, default, true).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new PdfImageCropInsets(60, 0, 40, 0).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new PdfImageCropInsets(0, -1, 0, 0).Validate());
    }

    [Fact]
    public void TextRequestChecksFieldsInOrder()
    {
        PdfTextReplacementRequest Request(string? text = "", PdfRectangle? source = null, int strategy = 0, bool original = false, string font = "Helvetica", double? size = null) =>
            new(1, "a", text!, Box, (PdfTextOverflowStrategy)strategy, original, font, false, size, source);

        Request().Validate();
        Request(original: true, font: " ", size: 11.5).Validate();
        Assert.Throws<ArgumentNullException>(() => Request(text: null).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => Request(source: default(PdfRectangle)).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => Request(strategy: 7).Validate());
        Assert.Throws<ArgumentException>(() => Request(font: "").Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => Request(size: double.NaN).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => Request(size: 0).Validate());
    }

    [Fact]
    public void OcrRequestRefusesDuplicatePagesAndWordsOutsideTheImage()
    {
        PdfOcrTextLayerRequest Request(int secondPage, double left, double width) =>
            new([new(1, 100, 50, []), new(secondPage, 100, 50, [new PdfOcrWord("word", left, 0, width, 10)])]);

        Request(2, 99.995, 0.01).Validate();
        Assert.Throws<ArgumentException>(() => Request(1, 0, 1).Validate());
        Assert.Throws<ArgumentException>(() => Request(2, 95, 10).Validate());
        Assert.Throws<ArgumentException>(() => new PdfOcrTextLayerRequest([]).Validate());
    }

    [Fact]
    public void OptionsAndMarginsRefuseValuesOutOfRange()
    {
        new PdfOptimizeOptions(20).Validate();
        Assert.Throws<ArgumentOutOfRangeException>(() => new PdfOptimizeOptions(0).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new PdfOptimizeOptions(21).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new PdfPageCropMargins(0, 0, 0, -1).Validate());
    }

    [Fact]
    public void OptimizeResultClampsSavings()
    {
        Assert.Equal(75, new PdfOptimizeResult(1, false, 1000, 250).PercentSaved);
        Assert.Equal(0, new PdfOptimizeResult(1, false, 100, 250).BytesSaved);
        Assert.Equal(0, new PdfOptimizeResult(1, false, 0, 0).PercentSaved);
    }
}
