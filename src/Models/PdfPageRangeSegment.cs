/*
 * Inclusive page span that enumerates each page number between its two ends, in either direction.
 */
namespace LeanPDF.Core.Models;

public readonly record struct PdfPageRangeSegment(int StartPage, int EndPage)
{
    public IEnumerable<int> EnumeratePages()
    {
        if (StartPage <= EndPage)
        {
            for (var pageNumber = StartPage; pageNumber <= EndPage; pageNumber++)
            {
                yield return pageNumber;
            }

            yield break;
        }

        // A reversed span, such as 5 to 3, yields 5, 4, 3.
        for (var pageNumber = StartPage; pageNumber >= EndPage; pageNumber--)
        {
            yield return pageNumber;
        }
    }
}
