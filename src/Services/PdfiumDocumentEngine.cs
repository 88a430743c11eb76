/*
 * Reads the whole file asynchronously, then builds the session on the thread pool, where loading
 * into PDFium takes the shared native lock.
 */
using LeanPDF.Core.Contracts;

namespace LeanPDF.Core.Services;

public sealed class PdfiumDocumentEngine : IPdfDocumentEngine
{
    public async Task<IPdfDocumentSession> OpenAsync(string filePath, string? password = null, CancellationToken cancellationToken = default)
    {
        var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
        return await Task.Run(() => new PdfiumDocumentSession(filePath, bytes, password), cancellationToken);
    }
}
