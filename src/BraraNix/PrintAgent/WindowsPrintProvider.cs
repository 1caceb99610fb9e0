/*
 * Sends a job's bytes to a Windows printer through the spooler functions of winspool.drv, marked
 * as RAW, and lists the names of installed printers. Print opens the printer named by Direccion
 * and awaits the optional authorizeSending callback. It then starts a document and a page, writes
 * the buffer and ends both, with nested finally blocks so that EndDocPrinter and ClosePrinter run
 * once their matching start has succeeded. Every failing spooler call becomes a Win32Exception
 * built from the last P/Invoke error, which is why each import sets SetLastError.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BraraNix.PrintAgent;

/// <summary>
/// Windows printers, by name: the data goes RAW to the spooler, untouched by any driver.
/// </summary>
public sealed class WindowsPrintProvider : IPrintProvider
{
    /// <summary>
    /// Exact, case-sensitive match on the provider code.
    /// </summary>
    public bool CanHandle(Printer printer) => printer.Provider == "WINDOWS";

    public async Task<string?> Print(Printer printer, byte[] data, Func<Task>? authorizeSending, CancellationToken ct)
    {
        // If the printer cannot be opened, this throws before authorizeSending runs, so a job for
        // such a printer is never authorized.
        if (!OpenPrinter(printer.Direccion, out var impresora, IntPtr.Zero)) throw UltimoError();
        try
        {
            // The callback runs while the handle is open but before StartDocPrinter, so no job
            // reaches the spooler until it completes; if it throws, the outer finally still closes
            // the handle.
            if (authorizeSending is not null) await authorizeSending();
            // pOutputFile stays null, so the job goes to the printer itself; the RAW datatype
            // makes the spooler pass the bytes on without driver rendering.
            var documento = new DocInfo1 { pDocName = "BraraNix Print Agent", pDatatype = "RAW" };
            // StartDocPrinter returns a job identifier and returns zero on failure, hence the
            // comparison with 0 rather than a bool test.
            if (StartDocPrinter(impresora, 1, ref documento) == 0) throw UltimoError();
            try
            {
                if (!StartPagePrinter(impresora)) throw UltimoError();
                // The whole array goes to the spooler in a single call.
                if (!WritePrinter(impresora, data, data.Length, out _)) throw UltimoError();
                if (!EndPagePrinter(impresora)) throw UltimoError();
            }
            finally { EndDocPrinter(impresora); }
        }
        finally { ClosePrinter(impresora); }
        // Nothing is read back through the spooler, so this provider's result is always null.
        return null;
    }

    /// <summary>
    /// Names of the local printers and of the printer connections.
    /// </summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        // PRINTER_ENUM_LOCAL (2) and PRINTER_ENUM_CONNECTIONS (4), combined into 6.
        const int LocalYConexiones = 2 | 4;
        // This first call passes no buffer, only to learn the byte count that is needed; its false
        // return is expected and ignored.
        EnumPrinters(LocalYConexiones, null, 4, IntPtr.Zero, 0, out var necesario, out _);
        var buffer = Marshal.AllocHGlobal(necesario);
        try
        {
            if (!EnumPrinters(LocalYConexiones, null, 4, buffer, necesario, out _, out var cantidad)) throw UltimoError();
            // PRINTER_INFO_4: name, server name and attributes, padded to three pointers.
            return Enumerable.Range(0, cantidad)
                .Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, i * 3 * IntPtr.Size))!)
                .ToList();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Must be called right after the failing call, before another P/Invoke replaces the last
    /// error.
    /// </summary>
    private static Win32Exception UltimoError() => new(Marshal.GetLastPInvokeError());

    /// <summary>
    /// Sequential Unicode layout, so the three strings are marshaled as UTF-16 pointers in
    /// DOC_INFO_1 order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string? pDocName;
        public string? pOutputFile;
        public string? pDatatype;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DocInfo1 pDocInfo);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr pPrinterEnum, int cbBuf,
        out int pcbNeeded, out int pcReturned);
}
