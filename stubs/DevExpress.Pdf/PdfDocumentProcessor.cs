// Stand-in for DevExpress.Pdf's PdfDocumentProcessor, which no registry here serves, with only what
// WindowsPdfPrinter calls. The work is handed on to poppler-utils: pdfinfo reads each page's boxes
// and pdftoppm renders them; printing goes through System.Drawing.Printing.
#nullable enable
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DevExpress.Pdf;

public class PdfDocumentProcessor : IDisposable
{
    private const double PrintDpi = 300;

    private string? _file;

    public PdfDocument Document { get; } = new PdfDocument();

    public void LoadDocument(Stream stream)
    {
        _file = Path.GetTempFileName();
        using (var fs = File.Create(_file))
        {
            stream.CopyTo(fs);
        }

        var info = System.Text.Encoding.UTF8.GetString(Run("pdfinfo", "-box -f 1 -l 2147483647"));
        var box = new Regex(@"^Page\s+\d+ (MediaBox|CropBox):\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)", RegexOptions.Multiline);
        PdfRectangle? media = null;
        foreach (Match m in box.Matches(info))
        {
            double At(int group) => double.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
            var rect = new PdfRectangle(At(2), At(3), At(4), At(5));
            if (m.Groups[1].Value == "MediaBox")
            {
                media = rect;
            }
            else
            {
                Document.Pages.Add(new PdfPage(media ?? rect, rect));
            }
        }
    }

    /// <summary>Renders the page's CropBox on white, its longer side <paramref name="largestEdgeLength"/> pixels.</summary>
    public Bitmap CreateBitmap(int pageNumber, int largestEdgeLength)
    {
        var crop = Document.Pages[pageNumber - 1].CropBox;
        return Render(pageNumber, largestEdgeLength * 72.0 / Math.Max(crop.Width, crop.Height));
    }

    /// <summary>Prints every page at actual size, each from its current CropBox, with settings.Settings.</summary>
    public void Print(PdfPrinterSettings settings)
    {
        using var document = new PrintDocument
        {
            PrinterSettings = settings.Settings,
            DefaultPageSettings = settings.Settings.DefaultPageSettings,
        };
        var next = 0;
        document.PrintPage += (_, e) =>
        {
            var crop = Document.Pages[next].CropBox;
            using (var bitmap = Render(next + 1, PrintDpi))
            {
                // Graphics units are hundredths of an inch; a PDF point is 1/72 inch.
                e.Graphics.DrawImage(bitmap, new RectangleF(e.MarginBounds.Left, e.MarginBounds.Top,
                    (float)(crop.Width / 72 * 100), (float)(crop.Height / 72 * 100)));
            }
            e.HasMorePages = ++next < Document.Pages.Count;
        };
        document.Print();
    }

    private Bitmap Render(int pageNumber, double dpi)
    {
        // pdftoppm renders the file's MediaBox, so the current CropBox is cut out of it in pixels.
        var page = Document.Pages[pageNumber - 1];
        var scale = dpi / 72;
        var x = (int)Math.Round((page.CropBox.Left - page.FileMediaBox.Left) * scale);
        var y = (int)Math.Round((page.FileMediaBox.Top - page.CropBox.Top) * scale);
        var w = Math.Max(1, (int)Math.Round(page.CropBox.Width * scale));
        var h = Math.Max(1, (int)Math.Round(page.CropBox.Height * scale));
        var png = Run("pdftoppm", string.Format(CultureInfo.InvariantCulture,
            "-png -singlefile -f {0} -l {0} -r {1} -x {2} -y {3} -W {4} -H {5}", pageNumber, dpi, x, y, w, h));
        using var image = Image.FromStream(new MemoryStream(png));
        return new Bitmap(image);
    }

    private byte[] Run(string tool, string arguments)
    {
        var start = new ProcessStartInfo(tool, arguments + " \"" + _file + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(tool + ": " + error.Result.Trim());
        }

        return output.ToArray();
    }

    public void Dispose()
    {
        if (_file is not null)
        {
            File.Delete(_file);
        }
    }
}
