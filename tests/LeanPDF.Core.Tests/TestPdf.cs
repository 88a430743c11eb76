using System.Diagnostics;

namespace LeanPDF.Core.Tests;

// Tiny PDFs: page i is 100 × i points wide and 200 high and may draw the font F1 (Helvetica) and
// the 2 × 2 image Im1.
internal static class TestPdf
{
    public static string Write(params string[] pages)
    {
        List<string> objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Count {pages.Length} /Kids [{string.Join(" ", pages.Select((_, i) => $"{5 + 2 * i} 0 R"))}] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /ASCIIHexDecode /Length 25 >> stream\nFF000000FF000000FFFFFFFF>\nendstream",
        ];
        for (var i = 0; i < pages.Length; i++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {100 * (i + 1)} 200] /Resources << /Font << /F1 3 0 R >> /XObject << /Im1 4 0 R >> >> /Contents {6 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {pages[i].Length} >> stream\n{pages[i]}\nendstream");
        }

        // qpdf writes the objects out as a whole PDF, with the cross-reference table they lack.
        var (draft, path) = (Path.GetTempFileName(), Path.GetTempFileName());
        File.WriteAllText(draft, $"%PDF-1.7\n{string.Concat(objects.Select((body, i) => $"{i + 1} 0 obj {body} endobj\n"))}trailer << /Size {objects.Count + 1} /Root 1 0 R >>\n");
        Qpdf("--no-warn", draft, path);
        return path;
    }

    public static int Qpdf(params string[] arguments)
    {
        using var qpdf = Process.Start("qpdf", arguments);
        qpdf.WaitForExit();
        return qpdf.ExitCode;
    }
}
