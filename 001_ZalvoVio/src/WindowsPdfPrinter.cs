/*
 * Prints a PDF given as base64 or bytes to a Windows printer with DevExpress's
 * PdfDocumentProcessor, at actual size, in portrait, with zero margins. The first page's crop box
 * sets the target paper size in hundredths of an inch. When that page is narrow and tall like roll
 * media, it is rendered to a bitmap and the lowest non-white row is found. The crop and media
 * boxes are then cut down to the content plus a quarter inch. The paper size is matched against
 * the printer's own list or built as a custom size. The default printer is used when no printer
 * name is given.
 */
#nullable enable
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using DevExpress.Pdf;

namespace ZalvoVio;

/// <summary>
/// PDF printing using the DevExpress PDF document processor.
/// </summary>
internal static class WindowsPdfPrinter
{
    /// <summary>
    /// Blank input and malformed base64 both raise InvalidOperationException, so callers get one
    /// exception type for bad data.
    /// </summary>
    public static void PrintPdfBase64(string base64, string? printerName = null)
    {
        if (string.IsNullOrWhiteSpace(base64))
            throw new InvalidOperationException("Nothing to print (empty PDF).");

        byte[] pdfBytes;
        try { pdfBytes = Convert.FromBase64String(base64); }
        catch { throw new InvalidOperationException("Invalid PDF data."); }

        PrintPdfBytes(pdfBytes, printerName);
    }

    public static void PrintPdfBytes(byte[] pdfBytes, string? printerName = null)
    {
        using var ms = new MemoryStream(pdfBytes);
        using var processor = new PdfDocumentProcessor();
        processor.LoadDocument(ms);
        if (processor.Document.Pages.Count == 0)
            throw new InvalidOperationException("PDF has no pages to print.");

        // Only the first page is measured and trimmed. Its crop box is in points, at 72 per inch:
        // a 226.8 by 792 point box is 3.15 by 11 inches, or 315 by 1100 hundredths.
        PdfPage page = processor.Document.Pages[0];
        var crop = page.CropBox;
        double pageWidthInches = crop.Width / 72.0;
        double pageHeightInches = crop.Height / 72.0;
        int pageWidth = Math.Max(1, (int)Math.Round(pageWidthInches * 100.0));
        int pageHeight = Math.Max(1, (int)Math.Round(pageHeightInches * 100.0));
        int printHeight = pageHeight;

        if (IsThermalRollPage(pageWidth, pageHeight))
        {
            int contentHeight = MeasurePdfContentHeightHundredths(processor, pageWidthInches, pageHeightInches);
            // A zero measurement, from a failure or a blank page, leaves the page as it is; so
            // does a measurement that already fills the page.
            if (contentHeight > 0 && contentHeight < pageHeight)
            {
                // Adds 25 hundredths below the last content row, capped at the page height. With
                // content at 400 the print height is 425, which is 306 points. The new crop keeps
                // the band from crop.Top down 306 points, clamped to the original bottom.
                printHeight = Math.Min(pageHeight, contentHeight + 25);
                double heightPoints = printHeight / 100.0 * 72.0;
                double top = crop.Top - heightPoints;
                if (top < crop.Bottom)
                    top = crop.Bottom;

                var trimmedCrop = new PdfRectangle(crop.Left, top, crop.Right, crop.Top);
                page.CropBox = trimmedCrop;
                // MediaBox is set as well, so rendering and the printed page both stop at the
                // trimmed edge.
                page.MediaBox = trimmedCrop;
            }
        }

        // When no printer is installed, GetDefaultPrinterName returns an empty string, which the
        // check below turns into an exception.
        string? printer = string.IsNullOrWhiteSpace(printerName)
            ? GetDefaultPrinterName()
            : printerName;
        if (string.IsNullOrWhiteSpace(printer))
            throw new InvalidOperationException("No Windows printer is installed.");

        var settings = new PdfPrinterSettings
        {
            ScaleMode = PdfPrintScaleMode.ActualSize,
            PageOrientation = PdfPrintPageOrientation.Portrait,
        };

        var ps = settings.Settings;
        ps.PrinterName = printer;
        ps.PrintToFile = false;
        ps.Copies = 1;
        // PaperSize works in hundredths of an inch, the same unit as pageWidth and printHeight.
        ps.DefaultPageSettings.PaperSize = ResolvePrintPaperSize(ps, pageWidth, printHeight);
        ps.DefaultPageSettings.Landscape = false;
        ps.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        processor.Print(settings);
    }

    /// <summary>
    /// Treats a page as roll media when it is at most 4.5 inches wide and at least twice as tall as
    /// it is wide. A 315 by 1100 page qualifies; an 850 by 1100 letter page does not.
    /// </summary>
    private static bool IsThermalRollPage(int widthHundredths, int heightHundredths) =>
        widthHundredths > 0 && widthHundredths <= 450 && heightHundredths >= widthHundredths * 2;

    /// <summary>
    /// Returns the height, in hundredths, from the page top to the lowest row that holds content,
    /// or 0 when nothing is found or rendering throws. Page 1 is rendered with its longest edge at
    /// 120 pixels per inch, clamped to 200 to 2400 pixels, so an 11-inch page gives 1320. Rows are
    /// scanned from the bottom up, and the scan stops at the first pixel that is neither nearly
    /// transparent nor near white.
    /// </summary>
    private static int MeasurePdfContentHeightHundredths(
        PdfDocumentProcessor processor,
        double pageWidthInches,
        double pageHeightInches)
    {
        try
        {
            int bitmapSize = Math.Max(200, Math.Min(2400, (int)Math.Round(
                Math.Max(pageWidthInches, pageHeightInches) * 120.0)));

            using Bitmap? bitmap = processor.CreateBitmap(1, bitmapSize);
            if (bitmap == null || bitmap.Height <= 0)
                return 0;

            int lastContentY = -1;
            for (int y = bitmap.Height - 1; y >= 0; y--)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    if (pixel.A > 8 && (pixel.R < 250 || pixel.G < 250 || pixel.B < 250))
                    {
                        lastContentY = y;
                        break;
                    }
                }
                if (lastContentY >= 0)
                    break;
            }

            if (lastContentY < 0)
                return 0;

            // The row index is scaled back to inches by the bitmap's own height. Row 599 of 1320
            // on an 11-inch page gives 600/1320*11 = 5.0 inches, which rounds up to 500.
            double heightInches = (lastContentY + 1) / (double)bitmap.Height * pageHeightInches;
            return Math.Max(1, (int)Math.Ceiling(heightInches * 100.0));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Picks the printer paper whose width is within 30 hundredths of the target, with width misses
    /// weighted three times as heavily as height misses. The winner is kept only if it is at least
    /// the target height minus 20; otherwise a custom size of exactly the target is returned. For a
    /// 315 by 425 target, a 300 by 400 entry scores 15*3+25 = 70 and beats 315 by 1100, which
    /// scores 675. At 400 &lt; 405 it is then rejected, and the custom size is used.
    /// </summary>
    private static PaperSize ResolvePrintPaperSize(
        PrinterSettings printerSettings,
        int widthHundredths,
        int heightHundredths)
    {
        PaperSize? best = null;
        int bestScore = int.MaxValue;
        foreach (PaperSize ps in printerSettings.PaperSizes)
        {
            int dw = Math.Abs(ps.Width - widthHundredths);
            int dh = Math.Abs(ps.Height - heightHundredths);
            int score = dw * 3 + dh;
            if (dw > 30)
                continue;
            if (score < bestScore)
            {
                bestScore = score;
                best = ps;
            }
        }

        if (best is not null && Math.Abs(best.Width - widthHundredths) <= 30 &&
            best.Height >= heightHundredths - 20)
        {
            return best;
        }

        return new PaperSize("ElrarenPdfPage", widthHundredths, heightHundredths)
        {
            RawKind = (int)PaperKind.Custom,
        };
    }

    /// <summary>
    /// Checks each installed printer's IsDefaultPrinter. With no default it returns the first
    /// installed name, and with none installed it returns an empty string.
    /// </summary>
    public static string GetDefaultPrinterName()
    {
        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            var probe = new PrinterSettings { PrinterName = name };
            if (probe.IsDefaultPrinter)
                return name;
        }
        return PrinterSettings.InstalledPrinters.Count > 0
            ? PrinterSettings.InstalledPrinters[0]
            : "";
    }
}
