// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms), whose browser
// runtime cannot run here. It shows the address it was given. Each line on standard input is one
// message as the page would post it, raised as WebMessageReceived on the UI thread; at the end of
// standard input it stops reading.
#nullable enable
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Uri? _source;
    private bool _reading;

    public Uri? Source
    {
        get => _source;
        set
        {
            _source = value;
            Invalidate();
        }
    }

    public CoreWebView2 CoreWebView2 { get; } = new CoreWebView2();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_reading) return;
        _reading = true;
        new Thread(ReadMessages) { IsBackground = true }.Start();
    }

    private void ReadMessages()
    {
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var args = new CoreWebView2WebMessageReceivedEventArgs(line);
            BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, args)));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, _source?.ToString() ?? "", Font, ClientRectangle, Color.Black,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
