using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PrivateWritingAssistant;

/// Putting a result on the clipboard as proper rich text, not as HTML for people to read.
/// Word and Outlook and Gmail all take the formatting from there, so bold and italics and
/// a heading stay bold and italic and a heading when someone pastes instead of going out
/// as <strong> in someone else's face.
static class AppClipboard
{
    public static void Set(string text, string html)
    {
        try
        {
            var data = new DataObject();
            // SetText throws on an empty string, so empty text goes on as a single space.
            data.SetText(text.Length > 0 ? text : " ");           // plain text first, for anything that won't take HTML
            if (!string.IsNullOrEmpty(html)) data.SetData(DataFormats.Html, CfHtml(html));
            // Tries 5 times, 60 ms apart, in case another process has the clipboard open.
            Clipboard.SetDataObject(data, copy: true, 5, 60);     // stays there after we have gone
        }
        catch (Exception e) when (e is ExternalException or ThreadStateException)
        {
            AppLog.Line("[clipboard] couldn't set it: " + e.GetType().Name);
        }
    }

    /// What was there before, saved, so the paste that isn't wanted can be taken back out.
    /// Returned as an IDataObject rather than carried around in mutable state.
    public static IDataObject? Save()
    {
        try
        {
            var held = Clipboard.GetDataObject();
            if (held == null) return null;
            // Copied format by format; one that won't come out is left behind rather than losing the rest.
            var copy = new DataObject();
            // Only formats actually stored, not the ones Windows could convert to.
            foreach (var format in held.GetFormats(false))
            {
                try
                {
                    var value = held.GetData(format, false);
                    if (value != null) copy.SetData(format, false, value);
                }
                catch (Exception e) when (e is ExternalException or OutOfMemoryException or ArgumentException) { }
            }
            return copy;
        }
        catch (ExternalException) { return null; }
    }

    public static void Restore(IDataObject? saved)
    {
        try
        {
            // Null means nothing could be saved, so an empty clipboard is what gets restored.
            if (saved == null) Clipboard.Clear();
            else Clipboard.SetDataObject(saved, copy: true, 5, 60);
        }
        catch (Exception e) when (e is ExternalException or ThreadStateException) { }
    }

    // The format wants exact byte offsets into the whole string, so they have to be worked
    // out rather than the header just saying 0000000000 all the way down.
    static string CfHtml(string fragment)
    {
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // D10 always writes ten digits, so the header is the same length with zeros as with real
        // offsets. It is ASCII, so its 105 characters are also 105 bytes.
        var start = string.Format(header, 0, 0, 0, 0).Length;
        const string before = "<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->";
        const string after = "<!--EndFragment--></body></html>";
        // Offsets count UTF-8 bytes, not characters. The 67-byte prefix puts StartFragment at 172,
        // and a fragment of "<b>é</b>" is 9 bytes, giving an EndFragment of 181.
        var startFragment = start + Encoding.UTF8.GetByteCount(before);
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        return string.Format(header, start, start + Encoding.UTF8.GetByteCount(before + fragment + after), startFragment, endFragment)
                 + before + fragment + after;
    }
}

sealed class UsageStatsDialog : Form
{
    readonly CheckBox toggle;
    public bool Switch => toggle.Checked;
    public bool PrivacyClicked { get; private set; }

    public UsageStatsDialog(string title, string text, bool on, string done, string privacy)
    {
        Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true; TopMost = true; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        RightToLeft = Strings.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = Strings.RightToLeft; Padding = new Padding(12);

        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        panel.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0), Margin = new Padding(0, 0, 0, 12) });
        toggle = new CheckBox { Text = title, Checked = on, AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        panel.Controls.Add(toggle);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = Padding.Empty };
        var ok = new Button { Text = done, AutoSize = true, DialogResult = DialogResult.OK };
        // Both buttons close the dialog with OK; only PrivacyClicked tells them apart.
        var link = new Button { Text = privacy, AutoSize = true, DialogResult = DialogResult.OK };
        link.Click += (_, _) => PrivacyClicked = true; // a link, not an answer
        buttons.Controls.Add(ok); buttons.Controls.Add(link);
        // Escape closes the dialog the same way as the done button.
        panel.Controls.Add(buttons); Controls.Add(panel); AcceptButton = ok; CancelButton = ok;
    }
}

/// A pale wash over the text being cleaned up, so it is clear which lines were touched.
/// A borderless, click-ignoring window that simply sits over the screen rectangles the
/// lines were read from; the magenta key is keyed out, so only the line boxes show.
sealed class WashWindow : Form
{
    const int WS_EX_TOOLWINDOW = 0x80, WS_EX_TOPMOST = 0x8, WS_EX_NOACTIVATE = 0x08000000,
        WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000;

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // Transparent plus layered lets clicks fall through to the window below. No-activate keeps
        // focus in the app being edited.
        get { var p = base.CreateParams; p.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_LAYERED; return p; }
    }

    readonly double strength;
    double fading;                      // below zero once the curtain has gone
    readonly System.Windows.Forms.Timer fade = new() { Interval = 30 };
    List<Rectangle> parts = new();

    public WashWindow(double strength)
    {
        this.strength = strength;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.None; TopMost = true;
        BackColor = Key; TransparencyKey = Key;
        Opacity = strength;
        fade.Tick += (_, _) =>
        {
            // Starting from 1.6, opacity holds at full for about 10 ticks (0.3 s) before it starts
            // to drop.
            fading -= 0.06;                       // near enough half a second
            // Opacity is put back after hiding so the next Show starts at full strength.
            if (fading <= 0) { fade.Stop(); Hide(); Opacity = strength; return; }
            Opacity = strength * Math.Min(1, fading);   // lift away rather than vanish all at once
        };
    }

    /// Shows the wash over the boxes at full strength, stopping any fade under way.
    public void Show(IReadOnlyList<Rectangle> boxes) { fade.Stop(); Opacity = strength; Cover(boxes); }

    /// Shows the wash over the boxes, then lets it fade away.
    public void Flash(IReadOnlyList<Rectangle> boxes)
    {
        Opacity = strength; Cover(boxes); fading = 1.6; fade.Start();
    }

    /// Covers exactly the given rectangles, not a covering rectangle round them all: two
    /// columns either side of the page would otherwise become one block.
    void Cover(IReadOnlyList<Rectangle> boxes)
    {
        if (boxes.Count == 0) { Hide(); return; }
        var all = boxes[0]; foreach (var b in boxes) all = Rectangle.Union(all, b);
        // Under the regions rather than scaled to fit, so the wash ceases beyond each line.
        parts = boxes.Select(b => new Rectangle(b.X - all.X, b.Y - all.Y, b.Width, b.Height)).ToList();
        Bounds = all;
        if (!Visible) Show();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var brush = new SolidBrush(Green);
        foreach (var part in parts) e.Graphics.FillRectangle(brush, part);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) fade.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Every pixel outside the parts keeps this colour and is keyed out, so Green must never equal
    /// it.
    /// </summary>
    static readonly Color Key = Color.FromArgb(255, 0, 255);
    static readonly Color Green = Color.FromArgb(0x3d, 0x85, 0x47);
}
