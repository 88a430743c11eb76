/*
 * Describes an OCR text layer as words placed in pixel coordinates of each page's source image,
 * and checks it before use. Validate rejects an empty page list, repeated page numbers,
 * non-positive page numbers or image sizes, and any word that is blank or lies outside its image.
 */
namespace LeanPDF.Core.Models;

public sealed record PdfOcrTextLayerRequest(IReadOnlyList<PdfOcrPageTextLayer> Pages)
{
    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Pages);
        if (Pages.Count == 0)
        {
            throw new ArgumentException("At least one OCR page is required.", nameof(Pages));
        }

        // Comparing the distinct page-number count with the list length catches any repeat: pages
        // 1, 2, 2 give 2 distinct against 3.
        if (Pages.Select(page => page.PageNumber).Distinct().Count() != Pages.Count)
        {
            throw new ArgumentException("Each OCR page may only appear once.", nameof(Pages));
        }

        foreach (PdfOcrPageTextLayer page in Pages)
        {
            if (page.PageNumber < 1 || page.ImageWidth <= 0 || page.ImageHeight <= 0)
            {
                throw new ArgumentException("OCR page numbers and image dimensions must be positive.", nameof(Pages));
            }

            ArgumentNullException.ThrowIfNull(page.Words);
            foreach (PdfOcrWord word in page.Words)
            {
                // Right and bottom edges may overshoot the image by up to 0.01 to absorb rounding:
                // width 100, Left 90, Width 10.005 ends at 100.005 and passes.
                if (string.IsNullOrWhiteSpace(word.Text) ||
                    word.Left < 0 ||
                    word.Top < 0 ||
                    word.Width <= 0 ||
                    word.Height <= 0 ||
                    word.Left + word.Width > page.ImageWidth + 0.01 ||
                    word.Top + word.Height > page.ImageHeight + 0.01)
                {
                    throw new ArgumentException("OCR words must have text and valid image-relative bounds.", nameof(Pages));
                }
            }
        }
    }
}

public sealed record PdfOcrPageTextLayer(
    int PageNumber,
    int ImageWidth,
    int ImageHeight,
    IReadOnlyList<PdfOcrWord> Words);

public sealed record PdfOcrTextLayerResult(int PageCount, int WordCount);
