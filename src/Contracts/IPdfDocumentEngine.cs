/*
 * Opens a PDF file, with an optional password, as a session for viewing and editing it.
 */
using LeanPDF.Core.Models;

namespace LeanPDF.Core.Contracts;

public interface IPdfDocumentEngine
{
    Task<IPdfDocumentSession> OpenAsync(string filePath, string? password = null, CancellationToken cancellationToken = default);
}
