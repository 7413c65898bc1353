/*
 * Drives TalveVan's print bridge the way its page would. TalveVanProcess writes one JSON message
 * per line to the program's standard input and reads its one-line JSON answer. PDF prints go to
 * the CUPS queue PDF, and Pdf.Printed picks up the new file it writes. Raw labels go to the queue
 * Labels, and LabelPrinter catches them on port 9100. One test calls
 * WindowsPdfPrinter.PrintPdfBytes directly, without the bridge.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ZalvoVio.Tests;

public class PrintTests
{
    [Fact]
    public void PagePrintsPdfsThroughTheBridge()
    {
        using var talveVan = new TalveVanProcess();

        var printers = talveVan.Ask("{\"type\":\"getPrinters\"}");
        Assert.Equal("printers", printers.GetProperty("type").GetString());
        Assert.Contains("PDF", printers.GetProperty("printers").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal("PDF", printers.GetProperty("defaultPrinter").GetString());

        // PDF y grows upward, so this 200 x 100 box spans y 592 to 692 on a 792-point page.
        // Measured from the top, that is 100 to 200 points, which is the ink box expected below.
        var letter = Convert.ToBase64String(Pdf.Page(612, 792, "72 592 200 100 re f"));
        var printed = Pdf.Printed(() =>
            Assert.True(talveVan.Ask("{\"type\":\"printPdf\",\"base64\":\"" + letter + "\"}").GetProperty("ok").GetBoolean()));
        Assert.Equal((612, 792), Pdf.Size(printed));
        Pdf.AssertInk((72, 100, 272, 200), printed);

        // With no printer field, Get returns null for the printer; the failure comes back as ok
        // false with the exception's message as error.
        var empty = talveVan.Ask("{\"type\":\"printPdf\",\"base64\":\"\"}");
        Assert.False(empty.GetProperty("ok").GetBoolean());
        Assert.Equal("Nothing to print (empty PDF).", empty.GetProperty("error").GetString());
        var invalid = talveVan.Ask("{\"type\":\"printPdf\",\"base64\":\"not base64!\",\"printer\":\"PDF\"}");
        Assert.Equal("Invalid PDF data.", invalid.GetProperty("error").GetString());
    }

    [Fact]
    public void PdfPagesAreTrimmedAndMatchedToPaper()
    {
        string Print(int width, int height, string content) =>
            Pdf.Printed(() => WindowsPdfPrinter.PrintPdfBytes(Pdf.Page(width, height, content), "PDF"));

        // A 3 x 11 inch receipt whose content ends 3 inches down prints a quarter inch below it.
        var receipt = Print(216, 792, "18 576 180 198 re f");
        // The ink spans 18 to 216 points from the top (792 − 774 and 792 − 576). 216 plus a
        // quarter inch (18 points) gives the trimmed height of 234.
        Assert.Equal((216, 234), Pdf.Size(receipt));
        Pdf.AssertInk((18, 18, 198, 216), receipt);

        // A blank receipt has nothing to measure and is not trimmed; a label less than twice as
        // tall as wide is no roll.
        Assert.Equal((216, 792), Pdf.Size(Print(216, 792, "")));
        // 360 is below 2 × 216 = 432, so this page is not treated as a roll and keeps its height.
        Assert.Equal((216, 360), Pdf.Size(Print(216, 360, "18 18 180 18 re f")));

        // A stock size is kept when it is at most 0.2 inch shorter than the page; else the page's own size.
        Assert.Equal((612, 792), Pdf.Size(Print(612, 799, "72 72 100 100 re f")));
        // 799 is 7 points over Letter's 792, within 0.2 inch (14.4 points); 900 is 108 over, so
        // the page keeps its own size.
        Assert.Equal((612, 900), Pdf.Size(Print(612, 900, "72 72 100 100 re f")));
    }

    [Fact]
    public void PagePrintsRawLabelsThroughTheBridge()
    {
        // The listener on port 9100 starts first, so it is accepting before any job is sent.
        using var printer = new LabelPrinter();
        using var talveVan = new TalveVanProcess();

        Assert.Contains("Labels", talveVan.Ask("{\"type\":\"getPrinters\"}").GetProperty("printers").EnumerateArray().Select(p => p.GetString()));
        var answer = talveVan.Ask("{\"type\":\"printRaw\",\"printer\":\"Labels\",\"data\":\"^XA^FDZoë^FS^XZ\",\"encoding\":\"windows-1252\"}");
        Assert.True(answer.GetProperty("ok").GetBoolean());
        // windows-1252 turns ë into the single byte 0xEB; the rest of the label is ASCII.
        Assert.Equal(Encoding.ASCII.GetBytes("^XA^FDZo").Concat(new byte[] { 0xEB }).Concat(Encoding.ASCII.GetBytes("^FS^XZ")), printer.NextJob());
    }

    [Fact]
    public void RawLabelsFollowTheEncodingAndReportErrors()
    {
        using var printer = new LabelPrinter();
        using var talveVan = new TalveVanProcess();
        byte[] Send(string encoding)
        {
            // The encoding argument is spliced in as a raw JSON fragment, so an empty string
            // leaves the field out entirely.
            Assert.True(talveVan.Ask("{\"type\":\"printRaw\",\"printer\":\"Labels\",\"data\":\"ë\"" + encoding + "}").GetProperty("ok").GetBoolean());
            return printer.NextJob();
        }

        // Both a missing encoding and an unknown name give 0xEB, the same as windows-1252, while
        // utf-8 gives the two bytes C3 AB.
        Assert.Equal(new byte[] { 0xEB }, Send(""));
        Assert.Equal(new byte[] { 0xEB }, Send(",\"encoding\":\"no-such-encoding\""));
        Assert.Equal(new byte[] { 0xC3, 0xAB }, Send(",\"encoding\":\"utf-8\""));

        var empty = talveVan.Ask("{\"type\":\"printRaw\",\"printer\":\"Labels\",\"data\":\"\"}");
        Assert.False(empty.GetProperty("ok").GetBoolean());
        Assert.Equal("No print data to send.", empty.GetProperty("error").GetString());
        var nobody = talveVan.Ask("{\"type\":\"printRaw\",\"printer\":\"Nobody\",\"data\":\"x\"}");
        Assert.Equal("Unable to open printer 'Nobody'.", nobody.GetProperty("error").GetString());
    }
}
