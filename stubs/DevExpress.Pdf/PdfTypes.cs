// Stand-in for DevExpress.Pdf's document model and print settings, which no registry here serves:
// only the members that WindowsPdfPrinter and the PdfDocumentProcessor stand-in use.
#nullable enable
using System.Collections.Generic;
using System.Drawing.Printing;

namespace DevExpress.Pdf;

public class PdfDocument
{
    public IList<PdfPage> Pages { get; } = new List<PdfPage>();
}

public class PdfPage
{
    internal PdfPage(PdfRectangle mediaBox, PdfRectangle cropBox)
    {
        FileMediaBox = MediaBox = mediaBox;
        CropBox = cropBox;
    }

    /// <summary>The MediaBox as the file holds it, which is what pdftoppm renders.</summary>
    internal PdfRectangle FileMediaBox { get; }

    public PdfRectangle MediaBox { get; set; }

    public PdfRectangle CropBox { get; set; }
}

/// <summary>A rectangle in PDF points, y growing upward.</summary>
public class PdfRectangle
{
    public PdfRectangle(double left, double bottom, double right, double top)
    {
        Left = left;
        Bottom = bottom;
        Right = right;
        Top = top;
    }

    public double Left { get; }
    public double Bottom { get; }
    public double Right { get; }
    public double Top { get; }
    public double Width => Right - Left;
    public double Height => Top - Bottom;
}

public enum PdfPrintScaleMode
{
    ActualSize,
}

public enum PdfPrintPageOrientation
{
    Portrait,
}

public class PdfPrinterSettings
{
    public PdfPrintScaleMode ScaleMode { get; set; }

    public PdfPrintPageOrientation PageOrientation { get; set; }

    public PrinterSettings Settings { get; } = new PrinterSettings();
}
