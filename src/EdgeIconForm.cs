using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;

namespace TranslatorTool;

/// <summary>The round icon the main window collapses to at a screen edge.</summary>
internal sealed class EdgeIconForm : Form
{
    private const int Diameter = 56;
    private readonly Action restore;
    private readonly ContextMenuStrip menu = LanguageMenus.Create();
    private Point? left;
    private Point pressedAt, startLocation;
    private bool pressed, dragged;

    public EdgeIconForm(Action restore, Action exit)
    {
        this.restore = restore;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
        BackColor = Theme.Accent; DoubleBuffered = true; Cursor = Cursors.Hand;
        ClientSize = new(Diameter, Diameter);
        using (GraphicsPath circle = new()) { circle.AddEllipse(0, 0, Diameter, Diameter); Region = new(circle); }
        // The menu follows the system language: the icon stands for the whole program, not for the window's chosen UI language.
        var labels = MenuLabels(CultureInfo.CurrentUICulture);
        menu.Items.Add(labels.Open, null, (_, _) => restore());
        menu.Items.Add(labels.Exit, null, (_, _) => exit());
        ContextMenuStrip = menu;
    }

    /// <summary>The collapsed icon should not take focus from the window the user is working in.</summary>
    protected override bool ShowWithoutActivation => true;

    public static (string Open, string Exit) MenuLabels(CultureInfo culture) => culture.TwoLetterISOLanguageName switch
    {
        "zh" => ("打开", "退出"),
        "th" => ("เปิด", "ออก"),
        _ => ("Open", "Exit"),
    };

    public void Place(Rectangle workingArea) =>
        Location = Snap(left ?? new Point(workingArea.Right - Width, workingArea.Top + (workingArea.Height - Height) / 2), Size, workingArea);

    /// <summary>Moves the icon flush to the nearest of the screen's four edges, keeping it wholly on the screen.</summary>
    public static Point Snap(Point location, Size size, Rectangle screen)
    {
        int x = Math.Clamp(location.X, screen.Left, screen.Right - size.Width);
        int y = Math.Clamp(location.Y, screen.Top, screen.Bottom - size.Height);
        int toLeft = x - screen.Left, toRight = screen.Right - size.Width - x, toTop = y - screen.Top, toBottom = screen.Bottom - size.Height - y;
        int nearest = Math.Min(Math.Min(toLeft, toRight), Math.Min(toTop, toBottom));
        if (nearest == toLeft) return new(screen.Left, y);
        if (nearest == toRight) return new(screen.Right - size.Width, y);
        return new(x, nearest == toTop ? screen.Top : screen.Bottom - size.Height);
    }

    public Bitmap RenderSurface()
    {
        Bitmap surface = new(Diameter, Diameter, PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(surface);
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using (SolidBrush fill = new(Theme.Accent)) g.FillEllipse(fill, 0, 0, Diameter - 1, Diameter - 1);
        using (Pen ring = new(Theme.Border, 2)) g.DrawEllipse(ring, 3, 3, Diameter - 7, Diameter - 7);
        // The same "文 over A" sign as the translate button, drawn large.
        using Font han = new("Microsoft YaHei", 17, FontStyle.Bold, GraphicsUnit.Pixel);
        using Font latin = new("Segoe UI", 19, FontStyle.Bold, GraphicsUnit.Pixel);
        g.DrawString("文", han, Brushes.White, 9, 8);
        g.DrawString("A", latin, Brushes.White, 25, 22);
        return surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using Bitmap surface = RenderSurface();
        e.Graphics.DrawImage(surface, 0, 0);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        pressed = true; dragged = false; pressedAt = Cursor.Position; startLocation = Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!pressed) return;
        Point now = Cursor.Position;
        // A few pixels of jitter during a click must not count as a drag.
        if (!dragged && Math.Abs(now.X - pressedAt.X) <= SystemInformation.DragSize.Width && Math.Abs(now.Y - pressedAt.Y) <= SystemInformation.DragSize.Height) return;
        dragged = true;
        Location = new(startLocation.X + now.X - pressedAt.X, startLocation.Y + now.Y - pressedAt.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !pressed) return;
        pressed = false;
        if (!dragged) { restore(); return; }
        Rectangle screen = Screen.FromPoint(new(Left + Width / 2, Top + Height / 2)).WorkingArea;
        Location = Snap(Location, Size, screen);
        left = Location;
    }

    /// <summary>Closing the icon (Alt+F4) would leave the program running with no window, so it brings the window back instead.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; restore(); }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) menu.Dispose();
        base.Dispose(disposing);
    }
}
