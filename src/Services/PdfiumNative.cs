using System.Numerics;
using System.Runtime.InteropServices;

namespace LeanPDF.Core.Services;

/// <summary>
/// The PDFium functions the engine calls. PDFium is not thread-safe, so every caller holds Sync.
/// </summary>
internal static class PdfiumNative
{
    internal static readonly Lock Sync = new();

    static PdfiumNative() => FPDF_InitLibrary();

    internal delegate int WriteBlock(IntPtr self, IntPtr data, nuint size);

    [StructLayout(LayoutKind.Sequential)]
    internal struct FileWrite
    {
        public int Version;
        public WriteBlock Write;
    }

    [DllImport("pdfium")] private static extern void FPDF_InitLibrary();
    [DllImport("pdfium")] internal static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport("pdfium")] internal static extern IntPtr FPDF_CreateNewDocument();
    [DllImport("pdfium")] internal static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport("pdfium")] internal static extern nuint FPDF_GetLastError();
    [DllImport("pdfium")] internal static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport("pdfium")] internal static extern int FPDF_GetSignatureCount(IntPtr document);
    [DllImport("pdfium")] internal static extern int FPDF_SaveAsCopy(IntPtr document, ref FileWrite fileWrite, uint flags);
    [DllImport("pdfium")] internal static extern int FPDF_ImportPagesByIndex(IntPtr destination, IntPtr source, int[] pageIndices, nuint length, int index);
    [DllImport("pdfium")] internal static extern int FPDF_MovePages(IntPtr document, int[] pageIndices, nuint length, int destinationIndex);
    [DllImport("pdfium")] internal static extern void FPDFPage_Delete(IntPtr document, int pageIndex);
    [DllImport("pdfium")] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
    [DllImport("pdfium")] internal static extern void FPDF_ClosePage(IntPtr page);
    [DllImport("pdfium")] internal static extern float FPDF_GetPageWidthF(IntPtr page);
    [DllImport("pdfium")] internal static extern float FPDF_GetPageHeightF(IntPtr page);
    [DllImport("pdfium")] internal static extern int FPDFPage_GetRotation(IntPtr page);
    [DllImport("pdfium")] internal static extern void FPDFPage_SetRotation(IntPtr page, int rotation);
    [DllImport("pdfium")] internal static extern int FPDFPage_GetCropBox(IntPtr page, out float left, out float bottom, out float right, out float top);
    [DllImport("pdfium")] internal static extern int FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top);
    [DllImport("pdfium")] internal static extern void FPDFPage_SetCropBox(IntPtr page, float left, float bottom, float right, float top);
    [DllImport("pdfium")] internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
    [DllImport("pdfium")] internal static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport("pdfium")] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    [DllImport("pdfium")] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
}
