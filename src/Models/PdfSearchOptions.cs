/*
 * Search switches for matching case and whole words, both off by default.
 */
namespace LeanPDF.Core.Models;

public readonly record struct PdfSearchOptions(bool CaseSensitive = false, bool WholeWord = false);
