/*
 * Draws a custom title bar docked to the top of the form, with a centred icon-and-title group and
 * minimize, maximize and close buttons at the right edge. The constructor builds and wires the
 * controls, and LayoutChrome places them again on every resize. ToggleMax flips the form's window
 * state and swaps the maximize glyph to match. A left-button press on the bar, the group, the icon
 * or the title is handed to Windows as a caption drag, and a double-click on the bar, group or
 * title toggles maximize.
 */
#nullable enable
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalvoVio;

internal sealed class TitleChrome : Panel
{
    /// <summary>
    /// Height of the bar in pixels; the chrome buttons reuse it so they fill the bar's full height.
    /// </summary>
    private const int TitleHeight = 36;

    private readonly Form _form;
    private readonly Panel _brand;
    private readonly PictureBox _icon;
    private readonly Label _title;
    private readonly Button _btnMin;
    private readonly Button _btnMax;
    private readonly Button _btnClose;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// appIcon may be null; the PictureBox then stays empty but still keeps its 18-pixel slot in
    /// the group.
    /// </summary>
    public TitleChrome(Form form, Icon? appIcon)
    {
        _form = form;

        Height = TitleHeight;
        Dock = DockStyle.Top;
        BackColor = Color.FromArgb(248, 249, 251);
        Padding = new Padding(0);

        _icon = new PictureBox
        {
            Size = new Size(18, 18),
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(0, 0, 8, 0),
            BackColor = Color.Transparent
        };
        if (appIcon is not null)
        {
            // A failing bitmap conversion leaves the icon blank and lets the rest of the title bar
            // still be built.
            try { _icon.Image = appIcon.ToBitmap(); } catch { /* ignore icon errors */ }
        }

        _title = new Label
        {
            Text = "TalveVan  ·  v" + AppSettings.VersionName,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.25f, FontStyle.Regular),
            ForeColor = Color.FromArgb(20, 30, 45),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0),
            Padding = new Padding(0, 1, 0, 0)
        };

        // Auto-sizes to the icon plus the title text, so LayoutChrome can centre the group by its
        // measured width.
        _brand = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        _brand.Controls.Add(_icon);
        _brand.Controls.Add(_title);

        _btnMin = MakeChromeButton("─", "Minimize");
        _btnMax = MakeChromeButton("☐", "Maximize");
        _btnClose = MakeChromeButton("✕", "Close");

        // Only the close button gets the red hover and press colours; the other two keep the flat
        // transparent look.
        _btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 17, 35);
        _btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 15, 30);
        _btnClose.ForeColor = Color.FromArgb(40, 40, 40);

        _btnMin.Click += (_, _) => _form.WindowState = FormWindowState.Minimized;
        _btnMax.Click += (_, _) => ToggleMax();
        _btnClose.Click += (_, _) => _form.Close();

        // The buttons are added first and the brand after it; WinForms puts the control added
        // first on top, which gives the buttons the higher z-order if they overlap.
        Controls.Add(_btnClose);
        Controls.Add(_btnMax);
        Controls.Add(_btnMin);
        Controls.Add(_brand);

        // Button positions are computed from the current Width, so they are recalculated on each
        // resize.
        Resize += (_, _) => LayoutChrome();
        MouseDown += TitleMouseDown;
        _brand.MouseDown += TitleMouseDown;
        _icon.MouseDown += TitleMouseDown;
        _title.MouseDown += TitleMouseDown;
        DoubleClick += (_, _) => ToggleMax();
        _brand.DoubleClick += (_, _) => ToggleMax();
        _title.DoubleClick += (_, _) => ToggleMax();

        // Runs once here so the controls are placed before the first Resize event arrives.
        LayoutChrome();
    }

    private static Button MakeChromeButton(string text, string tip)
    {
        var b = new Button
        {
            Text = text,
            Size = new Size(46, TitleHeight),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(40, 40, 40),
            Font = new Font("Segoe UI", 9f),
            Cursor = Cursors.Hand,
            TabStop = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>
    /// Buttons are placed right to left from the edge: with Width 800, close goes at x 754,
    /// maximize at 708 and minimize at 662. The group is centred but kept at least 8 pixels from
    /// the left edge, so on a narrow bar it moves right instead of being clipped.
    /// </summary>
    private void LayoutChrome()
    {
        _btnClose.Location = new Point(Width - _btnClose.Width, 0);
        _btnMax.Location = new Point(_btnClose.Left - _btnMax.Width, 0);
        _btnMin.Location = new Point(_btnMax.Left - _btnMin.Width, 0);

        _brand.Left = Math.Max(8, (Width - _brand.Width) / 2);
        _brand.Top = Math.Max(0, (Height - _brand.Height) / 2);
    }

    private void ToggleMax()
    {
        _form.WindowState = _form.WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal
            : FormWindowState.Maximized;
        // The glyph is read back from the resulting WindowState, so it shows the state the form
        // actually ended in.
        _btnMax.Text = _form.WindowState == FormWindowState.Maximized ? "❐" : "☐";
    }

    /// <summary>
    /// Only the left button starts a drag. Releasing mouse capture frees the press, and sending
    /// WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) makes Windows treat it as a press on the caption,
    /// so the native move loop drags the window.
    /// </summary>
    private void TitleMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(_form.Handle, 0xA1, 2, 0);
    }
}
