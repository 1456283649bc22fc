/*
 * Sends a byte buffer unchanged to a named Windows printer through the print spooler.
 * SendBytesToPrinter opens the printer, starts a document whose data type is RAW so the spooler
 * forwards the bytes as they are, starts a page and writes the buffer. It then ends the page, ends
 * the document and closes the printer, in reverse order. The winspool declarations and the
 * DOCINFOA class exist only to support that call, and the result is true only when WritePrinter
 * reports success.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace POS_Sistema.Services
{
    // ===================== IMPRESION RAW (WINDOWS PRINTER API) =====================

    /// <summary>
    /// Clase auxiliar para imprimir bytes RAW a través del spooler de Windows.
    /// Necesaria para comandos de cajón (ESC/POS kick).
    /// </summary>
    internal static class RawPrinterHelper
    {
        /// <summary>
        /// The ANSI entry points are used, so the strings passed here and in DOCINFOA are
        /// marshalled as LPStr.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Envía bytes RAW a la impresora especificada.
        /// </summary>
        public static bool SendBytesToPrinter(string szPrinterName, byte[] pBytes)
        {
            IntPtr hPrinter = IntPtr.Zero;
            var di = new DOCINFOA
            {
                pDocName = "Comando Cajón",
                pDataType = "RAW"
            };

            // Stays false if opening, starting the document or starting the page fails. The
            // nesting means each End or Close call runs only for a step that succeeded.
            var success = false;
            // A null printer name throws here, before any spooler call is made.
            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // WritePrinter reads from an unmanaged pointer, so the managed array is
                        // copied into a block of the same length first.
                        var pUnmanagedBytes = Marshal.AllocCoTaskMem(pBytes.Length);
                        Marshal.Copy(pBytes, 0, pUnmanagedBytes, pBytes.Length);
                        // The count of bytes written is discarded; success rests only on the
                        // call's return value.
                        success = WritePrinter(hPrinter, pUnmanagedBytes, pBytes.Length, out _);
                        Marshal.FreeCoTaskMem(pUnmanagedBytes);
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            return success;
        }

        /// <summary>
        /// Declared as a sequential class, so it is passed as a pointer to a structure whose fields
        /// keep this order: document name, output file and data type. pOutputFile is left null,
        /// which sends the output to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }
    }
}
