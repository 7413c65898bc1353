using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZalvoVio.Tests;

public class WindowTests
{
    [Fact]
    public void TitleBarDragsAndItsCloseButtonClosesTheWindow()
    {
        MainForm? window = null;
        var closed = Ui.Run(() => window = new MainForm(), form =>
        {
            var chrome = form.Controls.OfType<TitleChrome>().Single();
            // On a narrow window the title lies under the buttons, which stay on top.
            form.Width = 220;
            var minimize = chrome.Controls.OfType<Button>().Single(b => b.Text == "─");
            Assert.Same(minimize, chrome.GetChildAtPoint(new Point(minimize.Left + 2, minimize.Top + 10)));
            // Pressing on the title bar starts the caption drag through user32 (the stand-in here).
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(chrome, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            chrome.Controls.OfType<Button>().Single(b => b.Text == "✕").PerformClick();
            return false;
        });

        Assert.True(closed);
        Assert.True(window!.IsDisposed);
    }
}
