/*
 * Opens the PDF named first, with an optional password, prints its page count, whether it is
 * signed and page 1's render size, then rotates page 1 by 90 degrees and saves a copy.
 */
using LeanPDF.Core.Services;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: LeanPDF.Example <input.pdf> <output.pdf> [password]");
    return 1;
}

using var session = await new PdfiumDocumentEngine().OpenAsync(args[0], args.ElementAtOrDefault(2));
var page = await session.RenderPageAsync(1);
Console.WriteLine($"{session.PageCount} pages, signed: {session.HasDigitalSignatures}; page 1 renders at {page.Width} x {page.Height} pixels");
await session.RotatePagesAsync([1], 90);
await session.SaveCopyAsync(args[1]);
Console.WriteLine($"Rotated page 1 by 90 degrees and saved the result to {args[1]}");
return 0;
