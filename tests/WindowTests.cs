using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalvoVio.Tests;

public class WindowTests
{
    [Fact]
    public void TitleBarDragsAndItsCloseButtonClosesTheWindow()
    {
        MainForm? window = null;
        Process? pointer = null;
        Point start = default;
        int ticks = 0, ticksAfterRelease = 0;
        var closed = Ui.Run(() => window = new MainForm(), form =>
        {
            var chrome = form.Controls.OfType<TitleChrome>().Single();
            if (++ticks < 5)
                return false;
            if (pointer == null)
            {
                // The real pointer presses on the title text, moves by (200, 133) and lets go.
                var title = chrome.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Label>().Single();
                var press = title.PointToScreen(new Point(title.Width / 2, title.Height / 2));
                start = form.Location;
                pointer = Process.Start("xdotool", $"mousemove {press.X} {press.Y} sleep 0.3 mousedown 1 sleep 0.3 " +
                    "mousemove_relative 100 60 sleep 0.2 mousemove_relative 100 73 sleep 0.3 mouseup 1")!;
                return false;
            }
            // Mono learns the new position from the X server's events a few ticks after the release.
            if (!pointer.HasExited || ++ticksAfterRelease < 3)
                return false;
            Assert.Equal(new Point(start.X + 200, start.Y + 133), form.Location);
            // On a narrow window the title lies under the buttons, which stay on top.
            form.Width = 220;
            var minimize = chrome.Controls.OfType<Button>().Single(b => b.Text == "─");
            Assert.Same(minimize, chrome.GetChildAtPoint(new Point(minimize.Left + 2, minimize.Top + 10)));
            chrome.Controls.OfType<Button>().Single(b => b.Text == "✕").PerformClick();
            return false;
        });

        Assert.True(closed);
        Assert.True(window!.IsDisposed);
    }
}
