/*
 * Declares the PDFium entry points the session uses and the lock that guards them. The static
 * constructor initialises the library once, before the first use of any member. Handles travel as
 * nint, page indices are 0-based, and query functions that fill a buffer take a null buffer to
 * report the byte length they need.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace LeanPDF.Core.Services;

// The PDFium functions the engine calls. PDFium is not thread-safe: every caller holds Sync.
internal static class PdfiumNative
{
    /// <summary>
    /// Static, so it serialises calls across every session and the engine's loading, not only
    /// within one document.
    /// </summary>
    public static readonly Lock Sync = new();

    /// <summary>
    /// Runs once, before the first access to any member, so every handle comes from an initialised
    /// library.
    /// </summary>
    static PdfiumNative() => FPDF_InitLibrary();

    /// <summary>
    /// PDFium calls this for each block of output: self is the FileWrite structure, data and size
    /// the block, and a nonzero return reports success.
    /// </summary>
    public delegate int WriteBlock(nint self, nint data, nuint size);

    /// <summary>
    /// Sequential layout so the structure matches PDFium's: an int version followed by the
    /// callback, which marshals as a function pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileWrite
    {
        public int Version;
        public WriteBlock Write;
    }

    /// <summary>
    /// Private, as only the static constructor calls it.
    /// </summary>
    [DllImport("pdfium")] private static extern void FPDF_InitLibrary();
    /// <summary>
    /// PDFium reads from the given memory for as long as the document stays open; the password uses
    /// DllImport's default string marshalling.
    /// </summary>
    [DllImport("pdfium")] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, string? password);
    [DllImport("pdfium")] public static extern nint FPDF_CreateNewDocument();
    [DllImport("pdfium")] public static extern void FPDF_CloseDocument(nint document);
    /// <summary>
    /// Error code of the most recent failed load.
    /// </summary>
    [DllImport("pdfium")] public static extern nuint FPDF_GetLastError();
    [DllImport("pdfium")] public static extern int FPDF_GetPageCount(nint document);
    [DllImport("pdfium")] public static extern int FPDF_GetSignatureCount(nint document);
    [DllImport("pdfium")] public static extern int FPDF_SaveAsCopy(nint document, ref FileWrite fileWrite, uint flags);
    /// <summary>
    /// Inserts copies of the listed source pages at index in list order; source may be the
    /// destination itself.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDF_ImportPagesByIndex(nint destination, nint source, int[] pageIndices, nuint length, int index);
    /// <summary>
    /// Moves the listed pages, in list order, so they start at destinationIndex.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDF_MovePages(nint document, int[] pageIndices, nuint length, int destinationIndex);
    [DllImport("pdfium")] public static extern void FPDFPage_Delete(nint document, int pageIndex);
    [DllImport("pdfium")] public static extern nint FPDF_LoadPage(nint document, int pageIndex);
    [DllImport("pdfium")] public static extern void FPDF_ClosePage(nint page);
    [DllImport("pdfium")] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport("pdfium")] public static extern float FPDF_GetPageHeightF(nint page);
    [DllImport("pdfium")] public static extern int FPDFPage_GetRotation(nint page);
    [DllImport("pdfium")] public static extern void FPDFPage_SetRotation(nint page, int rotation);
    /// <summary>
    /// Fills four floats as left, top, right, bottom: the area media box and crop box share.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDF_GetPageBoundingBox(nint page, float[] box);
    [DllImport("pdfium")] public static extern void FPDFPage_SetCropBox(nint page, float left, float bottom, float right, float top);
    /// <summary>
    /// Wraps caller-owned memory when firstScan is nonzero; stride is bytes per row.
    /// </summary>
    [DllImport("pdfium")] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
    [DllImport("pdfium")] public static extern void FPDFBitmap_Destroy(nint bitmap);
    /// <summary>
    /// rotate counts quarter turns, and flags add extras such as annotations.
    /// </summary>
    [DllImport("pdfium")] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport("pdfium")] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport("pdfium")] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport("pdfium")] public static extern int FPDFText_CountChars(nint textPage);
    /// <summary>
    /// Writes UTF-16 into the buffer and returns the units written, terminator included.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDFText_GetText(nint textPage, int start, int count, byte[] buffer);
    [DllImport("pdfium")] public static extern int FPDFText_CountRects(nint textPage, int start, int count);
    /// <summary>
    /// The out order is left, top, right, bottom, unlike GetBounds.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDFText_GetRect(nint textPage, int index, out double left, out double top, out double right, out double bottom);
    [DllImport("pdfium")] public static extern int FPDFPage_CountObjects(nint page);
    [DllImport("pdfium")] public static extern nint FPDFPage_GetObject(nint page, int index);
    [DllImport("pdfium")] public static extern int FPDFPageObj_GetType(nint pageObject);
    [DllImport("pdfium")] public static extern int FPDFPageObj_GetBounds(nint pageObject, out float left, out float bottom, out float right, out float top);
    /// <summary>
    /// Matrix3x2 has the same six-float layout as PDFium's a, b, c, d, e, f matrix.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDFPageObj_GetMatrix(nint pageObject, out Matrix3x2 matrix);
    [DllImport("pdfium")] public static extern int FPDFPageObj_GetFillColor(nint pageObject, out uint red, out uint green, out uint blue, out uint alpha);
    [DllImport("pdfium")] public static extern int FPDFPageObj_SetFillColor(nint pageObject, uint red, uint green, uint blue, uint alpha);
    /// <summary>
    /// Multiplies the object's current matrix by a, b, c, d, e, f.
    /// </summary>
    [DllImport("pdfium")] public static extern void FPDFPageObj_Transform(nint pageObject, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// The removed object is then the caller's to destroy.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDFPage_RemoveObject(nint page, nint pageObject);
    [DllImport("pdfium")] public static extern void FPDFPageObj_Destroy(nint pageObject);
    [DllImport("pdfium")] public static extern void FPDFPage_InsertObject(nint page, nint pageObject);
    [DllImport("pdfium")] public static extern int FPDFPage_GenerateContent(nint page);
    /// <summary>
    /// Returns the UTF-16 byte length needed, terminator included.
    /// </summary>
    [DllImport("pdfium")] public static extern nuint FPDFTextObj_GetText(nint textObject, nint textPage, byte[]? buffer, nuint length);
    [DllImport("pdfium")] public static extern nint FPDFTextObj_GetFont(nint textObject);
    [DllImport("pdfium")] public static extern int FPDFTextObj_GetFontSize(nint textObject, out float size);
    [DllImport("pdfium")] public static extern int FPDFTextObj_SetTextRenderMode(nint textObject, int renderMode);
    [DllImport("pdfium")] public static extern nuint FPDFFont_GetBaseFontName(nint font, byte[]? buffer, nuint length);
    /// <summary>
    /// Returns 0 for a name that is not a standard PDF font.
    /// </summary>
    [DllImport("pdfium")] public static extern nint FPDFText_LoadStandardFont(nint document, string font);
    [DllImport("pdfium")] public static extern int FPDFFont_GetAscent(nint font, float size, out float ascent);
    [DllImport("pdfium")] public static extern void FPDFFont_Close(nint font);
    [DllImport("pdfium")] public static extern nint FPDFPageObj_CreateTextObj(nint document, nint font, float size);
    /// <summary>
    /// PDFium takes wide strings as UTF-16, hence LPWStr.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDFText_SetText(nint textObject, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport("pdfium")] public static extern nuint FPDFImageObj_GetImageFilter(nint imageObject, int index, byte[]? buffer, nuint length);
    /// <summary>
    /// pages and count name loaded pages whose image cache should refresh; the session passes none.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDFImageObj_SetBitmap(nint pages, int count, nint imageObject, nint bitmap);
    /// <summary>
    /// Sets the image's whole matrix, replacing its previous placement.
    /// </summary>
    [DllImport("pdfium")] public static extern int FPDFImageObj_SetMatrix(nint imageObject, double a, double b, double c, double d, double e, double f);
}
