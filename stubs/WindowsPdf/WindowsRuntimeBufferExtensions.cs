// Stand-in for the Windows Runtime AsBuffer extension on machines without it: only what
// PdfPageRenderer calls. The "buffer" is the array itself, so reads into it fill the array; the
// rendering behind those reads is handed to PDFtoImage.
namespace System.Runtime.InteropServices.WindowsRuntime;

public static class WindowsRuntimeBufferExtensions
{
    public static Memory<byte> AsBuffer(this byte[] source) => source;
}
