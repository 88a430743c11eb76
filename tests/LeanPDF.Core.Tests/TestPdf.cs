using System.Diagnostics;
using System.Text;

namespace LeanPDF.Core.Tests;

/// <summary>
/// Writes tiny PDFs: page i is 100 × i points wide and 200 high, and every page can draw the
/// Helvetica font F1, a 2 × 2 image Im1 and a form Fm1 that holds the text "Form text".
/// </summary>
internal static class TestPdf
{
    public static string Write(params string[] pageContents)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pageContents.Select((_, i) => $"{6 + 2 * i} 0 R"))}] /Count {pageContents.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            Stream("/Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /ASCIIHexDecode", "FF000000FF000000FFFFFFFF>"),
            Stream("/Type /XObject /Subtype /Form /BBox [0 0 100 30] /Resources << /Font << /F1 3 0 R >> >>", "BT /F1 12 Tf 5 10 Td (Form text) Tj ET"),
        };
        for (var i = 0; i < pageContents.Length; i++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {100 * (i + 1)} 200] /Resources << /Font << /F1 3 0 R >> /XObject << /Im1 4 0 R /Fm1 5 0 R >> >> /Contents {7 + 2 * i} 0 R >>");
            objects.Add(Stream("", pageContents[i]));
        }

        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.GetTempFileName();
        File.WriteAllText(path, pdf.ToString(), Encoding.Latin1);
        return path;
    }

    public static string Qpdf(params string[] arguments)
    {
        using var process = Process.Start("qpdf", arguments);
        process.WaitForExit();
        Assert.True(process.ExitCode is 0 or 3, $"qpdf exited with {process.ExitCode}");
        return arguments[^1];
    }

    private static string Stream(string dictionary, string data) =>
        $"<< {dictionary} /Length {data.Length} >>\nstream\n{data}\nendstream";
}
