#nullable enable
using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZalvoVio;

/// <summary>
/// Main window: no system border, the TitleChrome in place of the caption and the web app below it.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly WebView2 _web;

    public MainForm()
    {
        Text = "TalveVan";
        FormBorderStyle = FormBorderStyle.None;
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;

        var icon = AppIconHelper.Load();
        if (icon is not null)
        {
            Icon = icon;
        }

        _web = new WebView2 { Dock = DockStyle.Fill, Source = new Uri(AppSettings.FixedServerUrl) };
        _web.WebMessageReceived += OnWebMessageReceived;

        // The page is added before the title bar so that docking gives the title bar the top edge
        // and the page the rest.
        Controls.Add(_web);
        Controls.Add(new TitleChrome(this, icon));

        Shown += (_, _) => AppUpdateChecker.CheckAsync(this);
    }

    /// <summary>
    /// The page's print bridge: it asks for the printer list and hands over base64 PDFs and raw
    /// label text; each print is answered with a printResult.
    /// </summary>
    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var root = doc.RootElement;
        string? Get(string name) => root.TryGetProperty(name, out var value) ? value.GetString() : null;

        switch (Get("type"))
        {
            case "getPrinters":
                Post(new
                {
                    type = "printers",
                    printers = WindowsRawPrinter.GetInstalledPrinterNames(),
                    defaultPrinter = WindowsPdfPrinter.GetDefaultPrinterName(),
                });
                break;
            case "printPdf":
                Print(() => WindowsPdfPrinter.PrintPdfBase64(Get("base64") ?? "", Get("printer")));
                break;
            case "printRaw":
                Print(() => WindowsRawPrinter.SendRawText(Get("printer") ?? "", Get("data") ?? "", Get("encoding") ?? ""));
                break;
        }
    }

    private void Print(Action print)
    {
        try
        {
            print();
            Post(new { type = "printResult", ok = true });
        }
        catch (Exception ex)
        {
            Post(new { type = "printResult", ok = false, error = ex.Message });
        }
    }

    private void Post(object message) => _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
}
