/*
 * Lets the user pick part of the screen as a bitmap. `Capture` copies the whole virtual desktop
 * after a short cancellable delay. It then shows `ScreenSelectionForm` over it, which paints the
 * frozen image dimmed with the dragged rectangle left bright. A left drag of at least 4×4 pixels
 * clones that area and closes with OK. `Capture` then takes the clone, or returns null when the
 * form was closed another way.
 */
namespace TranslatorTool;

static class ScreenCapture
{
    public static async Task<Bitmap?> Capture(Settings settings, CancellationToken token)
    {
        await Task.Delay(180, token);
        Rectangle bounds = SystemInformation.VirtualScreen;
        // The product is computed in `long` to avoid int overflow. For example, 7680 × 4320 =
        // 33,177,600 pixels passes the 64,000,000 limit.
        if ((long)bounds.Width * bounds.Height > 64_000_000L) throw new InvalidOperationException("Desktop resolution exceeds the capture limit.");
        using Bitmap desktop = new(bounds.Width, bounds.Height);
        using (Graphics graphics = Graphics.FromImage(desktop))
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
        using ScreenSelectionForm selection = new(desktop, bounds, settings);
        using CancellationTokenRegistration registration = token.Register(() =>
        {
            if (selection.IsHandleCreated && !selection.IsDisposed)
            {
                try { selection.BeginInvoke(() => selection.Close()); }
                catch (InvalidOperationException) { }
            }
        });
        token.ThrowIfCancellationRequested();
        // Esc, right-click or a cancellation-triggered close all end here with null rather than an
        // exception.
        if (selection.ShowDialog() != DialogResult.OK) return null;
        token.ThrowIfCancellationRequested();
        // Takes ownership of the clone so the form's `Dispose` does not free it.
        return selection.TakeSelection();
    }
}

sealed class ScreenSelectionForm : Form
{
    private readonly Bitmap desktop;
    private readonly string instruction;
    /// <summary>
    /// Form client coordinates. The borderless form covers the virtual screen with scaling off, so
    /// they match desktop bitmap pixels 1:1.
    /// </summary>
    private Point start, current;
    private bool dragging;
    /// <summary>
    /// Owned by the form until `TakeSelection` hands it over.
    /// </summary>
    private Bitmap? selected;

    protected override CreateParams CreateParams { get { CreateParams parameters = base.CreateParams; parameters.ExStyle |= 0x80; return parameters; } }

    public ScreenSelectionForm(Bitmap desktop, Rectangle bounds, Settings settings)
    {
        this.desktop = desktop;
        instruction = UiText.Choose(settings, "拖动框选文字区域 · Esc / 右键取消", "Drag to select text · Esc / right-click to cancel", "ลากเพื่อเลือกข้อความ · Esc / คลิกขวาเพื่อยกเลิก");
        // Disabling scaling keeps the client-to-bitmap pixel mapping 1:1.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        KeyPreview = true;
        Shown += (_,_) => Activate();
    }
    /// <summary>
    /// Normalises any drag direction and clips to the bitmap. For example, (50,40) to (10,100)
    /// gives x=10, y=40, 40×60. A drag entirely outside the bitmap yields an empty rectangle.
    /// </summary>
    internal static Rectangle Selection(Point first, Point last, Size size) => Rectangle.Intersect(new Rectangle(
        Math.Min(first.X,last.X), Math.Min(first.Y,last.Y), Math.Abs(last.X-first.X), Math.Abs(last.Y-first.Y)), new Rectangle(Point.Empty,size));
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.DrawImageUnscaled(desktop, 0, 0);
        using SolidBrush dim = new(Color.FromArgb(120, 0, 0, 0));
        e.Graphics.FillRectangle(dim, ClientRectangle);
        Rectangle rect = Selection(start, current, desktop.Size);
        if (dragging && rect.Width > 0 && rect.Height > 0)
        {
            // Redraws the selected area from the original image so it shows undimmed.
            e.Graphics.DrawImage(desktop, rect, rect, GraphicsUnit.Pixel);
            using Pen pen = new(Theme.Accent, 2); e.Graphics.DrawRectangle(pen, rect);
        }
        // The hint goes on the monitor under the cursor. Subtracting `Left` and `Top` turns screen
        // coordinates into client ones, which also covers a virtual screen with a negative origin.
        Rectangle workArea = Screen.FromPoint(Cursor.Position).Bounds;
        Rectangle hintRectangle = new(workArea.Left - Left + 20, workArea.Top - Top + 20, Math.Min(600, workArea.Width - 40), 45);
        using SolidBrush hintBackground = new(Color.FromArgb(220, 25, 35, 45));
        e.Graphics.FillRectangle(hintBackground, hintRectangle);
        TextRenderer.DrawText(e.Graphics, instruction, Font, hintRectangle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right) { Close(); return; }
        if (e.Button != MouseButtons.Left) return;
        // Mouse capture keeps move and up events coming to this form while dragging.
        start = current = e.Location; dragging = true; Capture = true; Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (!dragging) return; current = e.Location; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e); if (!dragging || e.Button != MouseButtons.Left) return; current = e.Location; dragging = false; Capture = false;
        Rectangle r = Selection(start, current, desktop.Size);
        // Selections under 4 pixels on either side are ignored, and the form stays open for
        // another drag.
        if (r.Width < 4 || r.Height < 4) { Invalidate(); return; }
        // Copies the area into a separate 24-bit bitmap, so it remains valid after the desktop
        // image is disposed.
        selected = desktop.Clone(r, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        DialogResult = DialogResult.OK;
    }
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message message, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref message, keyData);
    }
    public Bitmap? TakeSelection() { Bitmap? value = selected; selected = null; return value; }
    /// <summary>
    /// Frees a clone that `Capture` never took.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) selected?.Dispose(); base.Dispose(disposing); }
}
