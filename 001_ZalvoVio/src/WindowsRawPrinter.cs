/*
 * Sends bytes straight to a Windows print queue as a RAW job through the winspool spooler API, and
 * lists installed printer names for selection. SendRawText turns text into bytes using a named
 * code page, with 1252 as the fallback, and passes them to SendRaw. SendRaw opens the printer,
 * starts a document and a page, and writes the whole buffer in one call. It then ends the page,
 * ends the document and closes the printer, in reverse order of opening.
 */
#nullable enable
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalvoVio;

internal static class WindowsRawPrinter
{
    /// <summary>
    /// Laid out to match the spooler's level-1 document info: three wide-string pointers for the
    /// document name, the output file and the data type. DataType RAW tells the spooler to pass the
    /// bytes on without changing them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DocName = "Elraren Label";

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? OutputFile;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printerHandle, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printerHandle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(IntPtr printerHandle, int level, [In] DocInfo docInfo);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printerHandle);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printerHandle);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printerHandle);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printerHandle, IntPtr bytes, int count, out int written);

    /// <summary>
    /// Drops blank names and sorts the rest case-insensitively, so the list keeps a stable order
    /// for display.
    /// </summary>
    public static string[] GetInstalledPrinterNames()
    {
        return PrinterSettings.InstalledPrinters
            .Cast<string>()
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Empty text gives an empty byte array, which SendRaw rejects.
    /// </summary>
    public static void SendRawText(string printerName, string rawText, string encodingName)
    {
        SendRaw(printerName, ResolveEncoding(encodingName).GetBytes(rawText));
    }

    /// <summary>
    /// Throws InvalidOperationException for empty data or for any spooler step that fails.
    /// </summary>
    public static void SendRaw(string printerName, byte[] bytes)
    {
        if (bytes.Length == 0)
            throw new InvalidOperationException("No print data to send.");

        if (!OpenPrinter(printerName, out IntPtr handle, IntPtr.Zero))
            throw new InvalidOperationException($"Unable to open printer '{printerName}'.");

        // Each nested finally undoes only the step that succeeded above it. A failure at
        // StartPagePrinter still ends the document and closes the handle, in reverse order of
        // opening. The return values of the end and close calls are not checked.
        try
        {
            if (!StartDocPrinter(handle, 1, new DocInfo()))
                throw new InvalidOperationException("Unable to start label print job.");

            try
            {
                if (!StartPagePrinter(handle))
                    throw new InvalidOperationException("Unable to start label print page.");

                try
                {
                    // WritePrinter takes a raw pointer, so the managed array is copied into
                    // CoTaskMem. The inner finally frees that memory even when the write fails.
                    IntPtr unmanaged = Marshal.AllocCoTaskMem(bytes.Length);
                    try
                    {
                        Marshal.Copy(bytes, 0, unmanaged, bytes.Length);
                        // A short write counts as a failure: sending 512 bytes and getting 500
                        // back as written throws.
                        if (!WritePrinter(handle, unmanaged, bytes.Length, out int written) || written != bytes.Length)
                            throw new InvalidOperationException("Unable to write raw data to the printer.");
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(unmanaged);
                    }
                }
                finally
                {
                    EndPagePrinter(handle);
                }
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Blank names and names the runtime cannot resolve both fall back to code page 1252. The name
    /// is trimmed first, so " utf-8 " resolves the same way as "utf-8".
    /// </summary>
    private static Encoding ResolveEncoding(string? encodingName)
    {
        if (string.IsNullOrWhiteSpace(encodingName))
            return Encoding.GetEncoding(1252);

        try
        {
            return Encoding.GetEncoding(encodingName.Trim());
        }
        catch
        {
            return Encoding.GetEncoding(1252);
        }
    }
}
